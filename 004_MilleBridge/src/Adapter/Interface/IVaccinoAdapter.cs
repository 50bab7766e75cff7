/*
 * Declares a generic contract for querying records of type T and for writing and deleting them.
 * Records can be found by id, by one patient, or by patient lists with date windows, a
 * TipoEstrazioneVaccino kind and code filters. Of the two Insert overloads, one takes Vaccino
 * beans directly and the other takes the Type-keyed row lists that GetDbModel fills.
 */
using Beans;
using System;
using System.Collections;
using System.Collections.Generic;
using Beans.Interface;
using MilleBridge.DBModel;

namespace MilleBridge.Adapter.Interface
{
    public interface IVaccinoAdapter<T>
    {
        T GetVaccinoByID(string idVaccino, string codicePaziente);
        List<T> GetVaccinoByPatient(string codicePaziente, DateTime? dataAggiornamento, TipoEstrazioneVaccino vacciniDaEstrarre);
        List<T> GetVaccini(List<IIdMw> codiciPaziente, DateTime? dataInizioEstrazione, DateTime? dataAggiornamento, DateTime? dataFineEstrazione, TipoEstrazioneVaccino vacciniDaEstrarre, List<String> codiciVaccino);
        List<T> GetVaccini(List<IIdMw> codiciPaziente, String idUser, DateTime? dataInizioEstrazione, DateTime? dataAggiornamento, DateTime? dataFineEstrazione, TipoEstrazioneVaccino vacciniDaEstrarre, List<String> codiciVaccino);
        /// <summary>
        /// Each later GetVaccini overload adds one parameter to the one before it: first idUser,
        /// then excludedRowids.
        /// </summary>
        List<T> GetVaccini(List<IIdMw> codiciPaziente, String idUser, DateTime? dataInizioEstrazione, DateTime? dataAggiornamento, DateTime? dataFineEstrazione, TipoEstrazioneVaccino vacciniDaEstrarre, List<String> codiciVaccino, List<String> excludedRowids);
        List<T> GetVaccini(DateTime? dataAggiornamento);
        string GetAtc(T vacc);
        Boolean Insert(List<Vaccino> vaccini, Boolean forceInsert);
        /// <summary>
        /// Results are grouped under each patient's IIdMw key.
        /// </summary>
        Dictionary<IIdMw, List<T>> GetVacciniEffettuatiDaCodice(List<IIdMw> codiciPaziente, List<String> codiciVaccino, DateTime? dataInizio, DateTime? dataFine);
        void GetDbModel(T objVaccino, Dictionary<Type, IList> dizDbModel);
        Int32 Delete(List<T> vaccini, IIdMw userId, Boolean inserisciInDelStory);
        /// <summary>
        /// Takes the patient code and record id first, then the extra string fields and an oscurato
        /// flag, and returns a String.
        /// </summary>
        String SetInformazioniAggiuntiveVaccino(String codicePaziente, String id, String sitoInoculo, String viaSomministrazione, String campagna, String percorso, String codiceInvio, String diagnosi, String codice_pip, String comune_istat, String distretto, Boolean oscurato);
        Boolean Insert(Dictionary<Type, IList> dizDbModel, Boolean forceInsert);
    }
}
