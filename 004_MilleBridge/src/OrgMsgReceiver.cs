/*
 * Declares shared event-handler delegates, a lock-kind enum and the adapter contracts for looking
 * up, storing, deleting and updating "accertamento" records. The lock enum gives one value two
 * names. The prescription adapter contract uses the same shape as the problem adapter: Insert
 * consumes a dictionary of row lists keyed by model type, GetDbModel fills such a dictionary, and
 * Delete takes a user id and a flag for recording each deletion.
 */
using MilleBridge.Adapter.Interface;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Beans.Interface;
using Beans;
using Utility;
using Eu.Teltaza.MilleCommons.Beans;
using Eu.Teltaza.MilleCommons.Utility;
using log4net;
using System.Data.Odbc;
using MilleBridge.DBModel;
using Elvetia.SqlFilter;
using Elvetia.SqlFilter.Criterion;
using MilleBridge.Adapter.Abstract;

namespace MilleBridge
{
    public delegate void NotifyRecordAffectedEventHandler(object sender, RecordArgs e);
    /// <summary>
    /// Paziente shares Patient's underlying value, so the two compare equal and fall into the same
    /// switch case. Which name ToString reports for that value is not guaranteed.
    /// </summary>
    public enum SyncLockType
    {
        Patient,
        User,
        /// <summary>
        /// Same lock as Patient (BaseDao spells it in Italian).
        /// </summary>
        Paziente = Patient
    }
}

namespace MilleBridge.Adapter
{
    /// <summary>
    /// Delegate shape for adapter messages, carrying GenericAdapertMessageEventArgs.
    /// </summary>
    public delegate void GenericAdapertMessageHandler(object sender, GenericAdapertMessageEventArgs e);
}
namespace MilleBridge.Adapter.Interface
{
    /// <summary>
    /// Generic lookup contract, by one id, by a list of ids or by name. The name searches can be
    /// exact or partial, and optionally case-sensitive.
    /// </summary>
    public interface IAccertamentoAdapter<T>
    {
        T GetAccertamentoByID(String idAccertamento);
        List<T> GetAccertamentoByIDS(List<String> idAccertamento);
        List<T> GetAccertamentoByName(String name, bool isNameExact);
        List<T> GetAccertamentoByName(String name, bool isNameExact, bool caseSensitive);
        List<T> GetAccertamentiNonTranscodificati(String prefissoRegione);
    }
    /// <summary>
    /// The per-patient contract. Each overload of GetAccertamenti adds further filters: patient
    /// lists, date windows, codes and flags.
    /// </summary>
    public interface IAccertamentoPrescrAdapter<T>
    {
        #region Query
        T GetAccertamentoByID(String idAccertamento, String PatientId);
        List<T> GetAccertamentoByIDS(List<String> idAccertamento, String PatientId);
        List<T> GetAccertamenti(DateTime? dataAggiornamento, bool escludiMisure);
        List<T> GetAccertamenti(String codicePaziente, DateTime? apertiDopoData, DateTime? aggiornatiDopoData, List<String> ac_code, bool escludi_acc_figli, bool soloStampabili, bool escludiMisure);
        List<T> GetAccertamenti(List<IIdMw> codiciPaziente, string idMedico, DateTime? apertiDopoData, DateTime? apertiPrimaData, DateTime? aggiornatiDopoData, List<String> ac_code, bool escludi_acc_figli, bool soloStampabili, bool escludiMisure, bool soloValorizzati);
        List<T> GetAccertamenti(List<IIdMw> codiciPaziente, string idMedico, DateTime? apertiDopoData, DateTime? apertiPrimaData, DateTime? aggiornatiDopoData, List<String> ac_code, bool escludi_acc_figli, bool soloStampabili, bool escludiMisure, bool soloValorizzati, bool eseguitiDaIdMedico);
        Dictionary<IIdMw, List<T>> GetLastAccertamentoPerPaziente(List<IIdMw> codiciPaziente, List<String> codiciAccertamento, DateTime? dataInizio, DateTime? dataFine, bool soloValorizzati);
        List<T> GetAccertamentiFromMedico(string idMedico, List<String> codiciAccertamento, DateTime? dataInizio, DateTime? dataFine);
        List<T> GetAccertamentiEseguitiDalMedico(string idMedico, List<String> codiciAccertamento, DateTime? dataInizio, DateTime? dataFine);

        bool? GetOrigineSpesaIndotto(String indotto);
        DateTime? GetDataRichiesta(T acc);
        DateTime? GetDataEsecuzione(T acc);
        #endregion

        #region Store
        bool Store(List<T> accertamenti, bool forceInsert);
        bool Store(T accertamento, bool forceInsert, String accCode);
        /// <summary>
        /// Matches InsertAbstract's input: a dictionary from model type to a list of rows, which
        /// GetDbModel fills one object at a time.
        /// </summary>
        bool Insert(Dictionary<Type, System.Collections.IList> dizDbModel, bool forceInsert);
        void GetDbModel(T objAccertamento, Dictionary<Type, System.Collections.IList> dizDbModel);
        #endregion

        #region Delete
        /// <summary>
        /// Follows DeleteAbstract's parameters: the user id and a flag for whether a
        /// deletion-history entry is written for each row.
        /// </summary>
        int Delete(List<T> accertamenti, IIdMw userId, bool inserisciInDelStory);
        #endregion

        #region Update
        int AggiungiAllegatoARisultato(IIdMw idMwPaziente, String rowid, String valoreBreve, IIdMw idUser);
        #endregion

        List<T> GetAnaliti(IIdMw idPaziente, string idAccertamentoPadre);
    }
}
