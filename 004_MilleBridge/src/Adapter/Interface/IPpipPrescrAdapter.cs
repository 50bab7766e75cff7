/*
 * Generic contract over T for Ppip records. Reads work by patient, by lists of patients, by update
 * date, or for items executed by a user on other doctors' patients. Writes use Insert for a list
 * or for a Dictionary<Type, IList> filled by GetDbModel, plus Delete and UpdateCommentoPPIP.
 */
using Beans.Interface;
using System;
using System.Collections;
using System.Collections.Generic;

namespace MilleBridge.Adapter.Interface
{
    public interface IPpipPrescrAdapter<T>
    {
        /// <summary>
        /// Takes the patient as IIdMw first and the id second, the reverse of the id-then-patient
        /// order in the other adapters.
        /// </summary>
        T GetPpipByID(IIdMw paziente, string idPpip);
        List<T> GetPpipByPatient(string codicePaziente, DateTime? dataAggiornamento, DateTime? dataInizio, DateTime? dataFine, List<string> codiciPpip, string tipo);
        /// <summary>
        /// Takes a list of patient codes and an idUser in place of the single patient of
        /// GetPpipByPatient.
        /// </summary>
        List<T> GetPpip(List<string> codiciPaziente,string idUser, DateTime? dataAggiornamento, DateTime? dataInizio, DateTime? dataFine, List<string> codiciPpip, string tipo);
        List<T> GetPpip(DateTime? dataAggiornamento);
        List<T> GetPpipEseguiteDaMeSuPazientiDiAltri(string idUser);
        List<T> GetPpipEseguiteDaMeSuPazientiDiAltri(string idUser, DateTime? dataInizio, DateTime? dataFine);
        /// <summary>
        /// Insert has two overloads, one for a List&lt;T&gt; and one for a dictionary of rows.
        /// </summary>
        bool Insert(List<T> pips, bool forceInsert);
        bool Insert(Dictionary<Type, IList> dizDbModel, bool forceInsert);
        void GetDbModel(T objPPIP, Dictionary<Type, IList> dizDbModel);
        int Delete(List<T> pips, IIdMw userId, bool inserisciInDelStory);
        void UpdateCommentoPPIP(IIdMw idPaziente, string IdprestazioneStr, string commento);
    }

}
