/*
 * Generic contract over T for esenzioni. Reads work by id, by patient with active and expired
 * flags, by doctor with lists of patients and codes, or by update date. Writes use Store and
 * Delete, or GetDbModel followed by Insert on a shared Dictionary<Type, IList>.
 */
using Beans;
using Beans.Interface;
using System;
using System.Collections;
using System.Collections.Generic;

namespace MilleBridge.Adapter.Interface
{
    public interface IEsenzioniPrescrAdapter<T>
    {
        T GetEsenzioneByID(string idEsenzione, string codice);
        List<T> GetEsenzioniByPatient(string codicePaziente, DateTime? dataAggiornamento, bool soloAttive, bool soloScadute);
        /// <summary>
        /// Takes lists for codicePaziente and codiciEsenzioni, so a single call can span many
        /// patients and codes for one IIdMw doctor.
        /// </summary>
        List<T> GetEsenzioni(IIdMw idMedico, List<string> codicePaziente, DateTime? dataAggiornamento, bool soloAttive, bool soloScadute, List<string> codiciEsenzioni);
        List<T> GetEsenzioni(DateTime? dataAggiornamento);
        bool Store(List<T> esenzioni, bool forceInsert);
        /// <summary>
        /// Unlike the other adapters' GetDbModel, this one also needs a PazienteMW to build an
        /// item's rows.
        /// </summary>
        void GetDbModel(T objAllergia, PazienteMW paz, Dictionary<Type, IList> dizDbModel);
        bool Insert(Dictionary<Type, IList> dizDbModel, bool forceInsert);
        int Delete(List<T> esenzioni, IIdMw userId, bool inserisciInDelStory);
    }
}
