/*
 * Generic contract over T for descrizioni. Reads work by id, by patient filtered by update date
 * and codiceProblema, or by update date alone. Writes go through Store, Delete, or GetDbModel
 * filling a Dictionary<Type, IList> that Insert consumes.
 */
using Beans.Interface;
using System;
using System.Collections;
using System.Collections.Generic;

namespace MilleBridge.Adapter.Interface
{
    public interface IDescrizioniAdapter<T>
    {
        T GetDescrizioneByID(string idDescrizione, string codicePaziente);
        List<T> GetDescrizioniByPatient(string codicePaziente, DateTime? dataAggiornamento, string codiceProblema);
        /// <summary>
        /// Extends the three-argument overload with a nullable range, dataEffettuazioneDa to
        /// dataEffetuazioneA, placed after codiceProblema.
        /// </summary>
        List<T> GetDescrizioniByPatient(string codicePaziente, DateTime? dataAggiornamento, string codiceProblema, DateTime? dataEffettuazioneDa, DateTime? dataEffetuazioneA);
        List<T> GetDescrizioni(DateTime? dataAggiornamento);
        bool Store(List<T> descrizioni, bool forceInsert);
        bool Insert(Dictionary<Type, IList> dizDbModel, bool forceInsert);
        void GetDbModel(T objAllergia, Dictionary<Type, IList> dizDbModel);
        int Delete(List<T> descrizioni, IIdMw userId, bool inserisciInDelStory);
    }
}
