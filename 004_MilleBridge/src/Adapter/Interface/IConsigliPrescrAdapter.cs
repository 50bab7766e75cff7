/*
 * Generic contract over T for consigli. Reads work by id plus patient code, by patient with a
 * nullable update date, or by update date alone. Writes use Store, Delete and GetDbModel, which
 * adds rows to a caller-owned Dictionary<Type, IList>.
 */
using Beans.Interface;
using System;
using System.Collections;
using System.Collections.Generic;

namespace MilleBridge.Adapter.Interface
{
    public interface IConsigliPrescrAdapter<T>
    {
        T GetConsiglioByID(string idConsiglio, string codicePaziente);
        List<T> GetConsigliByPatient(string codicePaziente, DateTime? dataAggiornamento);
        List<T> GetConsigli(DateTime? dataAggiornamento);
        bool Store(List<T> consigli, bool forceInsert);
        void GetDbModel(T objAllergia, Dictionary<Type, IList> dizDbModel);
        int Delete(List<T> consigli, IIdMw userId, bool inserisciInDelStory);
    }
}
