/*
 * Generic contract over T for certificati. It looks one up by id and patient code, lists them by
 * patient or by update date alone, and writes through Store and Delete. GetDbModel adds an item's
 * rows to a caller-owned Dictionary<Type, IList>.
 */
using Beans;
using Beans.Interface;
using System;
using System.Collections;
using System.Collections.Generic;

namespace MilleBridge.Adapter.Interface
{
    public interface ICertificatoAdapter<T>
    {
        T GetCertificatoByID(string idCertificato, string codicePaziente);
        List<T> GetCertificatiByPatient(string codicePaziente, DateTime? dataAggiornamento);
        List<T> GetCertificati(DateTime? dataAggiornamento);
        bool Store(List<T> certificati, bool forceInsert);
        void GetDbModel(T objAllergia, Dictionary<Type, IList> dizDbModel);
        int Delete(List<T> certificati, IIdMw userId, bool inserisciInDelStory);
    }

}
