/*
 * Generic contract over T for intolleranze. Reads work by id, by patient with evidence and
 * problem-derived flags, or by update date. Writes go through Store and Delete, or GetDbModel
 * filling a Dictionary<Type, IList> that Insert consumes.
 */
using Beans;
using Beans.Interface;
using System;
using System.Collections;
using System.Collections.Generic;

namespace MilleBridge.Adapter.Interface
{
    public interface IIntolleranzaAdapter<T>
    {
        T GetIntolleranzaByID(string idIntolleranza, string codicePaziente);
        List<T> GetIntolleranzeByPatient(string codicePaziente, DateTime? dataAggiornamento, bool soloEvidenze, bool includiIntolleranzeDaProblema);
        /// <summary>
        /// Inserts a nullable dataCreazione between the update date and the bool flags of the
        /// four-argument overload.
        /// </summary>
        List<T> GetIntolleranzeByPatient(string codicePaziente, DateTime? dataAggiornamento, DateTime? dataCreazione, bool soloEvidenze, bool includiIntolleranzeDaProblema);
        /// <summary>
        /// Keeps includiIntolleranzeDaProblema even in the bulk query by update date alone.
        /// </summary>
        List<T> GetIntolleranze(DateTime? dataAggiornamento, bool includiIntolleranzeDaProblema);
        bool Store(List<T> problemi, bool forceInsert);
        bool Insert(Dictionary<Type, IList> dizDbModel, bool forceInsert);
        void GetDbModel(T objIntolleranza, Dictionary<Type, IList> dizDbModel);
        int Delete(List<T> intolleranze, IIdMw userId, bool inserisciInDelStory);
    }
}
