/*
 * Generic contract over T for concessioni. It reads one item by id and patient, or lists them by
 * patient or by update date. It writes through Store, Delete, or GetDbModel followed by Insert.
 */
using Beans.Interface;
using System;
using System.Collections;
using System.Collections.Generic;

namespace MilleBridge.Adapter.Interface
{
    public interface IConcessioniAdapter<T>
    {
        T GetConcessioneByID(string idConcessione, string codicePaziente);
        List<T> GetConcessioniByPatient(string codicePaziente, DateTime? dataAggiornamento);
        List<T> GetConcessioni(DateTime? dataAggiornamento);
        bool Store(List<T> concessioni, bool forceInsert);
        void GetDbModel(T objAllergia, Dictionary<Type, IList> dizDbModel);
        int Delete(List<T> concessioni, IIdMw userId, bool inserisciInDelStory);
        /// <summary>
        /// Writes a Dictionary&lt;Type, IList&gt; such as one filled by GetDbModel, so several
        /// items can be written in one call.
        /// </summary>
        bool Insert(Dictionary<Type, IList> dizDbModel, bool forceInsert);
    }
}
