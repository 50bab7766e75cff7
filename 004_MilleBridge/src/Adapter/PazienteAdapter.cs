/*
 * Loads, saves, deletes and re-codes patient records for a doctor's archive. The public lookups
 * check their arguments, wrap single values in lists and pass them to protected generic helpers.
 * Each helper calls the inherited getFilter with a fixed set of positional filters and hands the
 * rows to populatePatientList. That method converts the rows to IPaziente, fills in extra data in
 * several passes, and then runs one privacy query per patient. Most paths log and rethrow errors,
 * but GetTitolare and ChangePatientCode log them and return a fallback value.
 */
using Beans;
using log4net;
using MilleBridge.Adapter.Abstract;
using MilleBridge.Adapter.Interface;
using MilleBridge.DBModel;
using Elvetia.SqlFilter.Criterion;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Utility;
using Eu.Teltaza.MilleCommons.Utility;
using Eu.Teltaza.MilleCommons.Beans;

namespace MilleBridge.Adapter
{
    /// <summary>
    /// Binds the inherited generic lookups to Paziente as the concrete type. Storage and BackEnd
    /// come from the base class, and BackEnd is reused to build UserAdapter instances on demand.
    /// </summary>
    public class PazienteAdapter : AbstractPatientAdapter, IPatientAdapter<IPaziente>
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(PazienteAdapter));

        public PazienteAdapter(DBConnectionParams BackEnd) : base(BackEnd)
        {
        }

        #region GetPatient

        /// <summary>
        /// Searches by codice fiscale across every doctor. Unlike the userId overload, nothing here
        /// rejects a null or empty list before it reaches CleanList.
        /// </summary>
        public List<IPaziente> GetPatientFromCFLst(List<string> cfLst)
        {
            this.CleanList(cfLst);
            return GetPatientsFromCfLst<Paziente>(cfLst);
        }

        public List<IPaziente> GetPatientFromCFLst(string userId, List<string> cfLst)
        {
            // CleanList runs before the userId check, so the list is processed even when the call
            // then fails on a bad userId.
            this.CleanList(cfLst);
            if (string.IsNullOrEmpty(userId))
                throw new Exception("Bad Parameter: userid");

            return GetPatientsFromCfLst<Paziente>(userId, cfLst);
        }
        /// <summary>
        /// Uses an `as` cast, so an IPazienteBase that is not an IPaziente becomes a null entry in
        /// the list instead of raising an error.
        /// </summary>
        private IPaziente converter(Beans.Interface.IPazienteBase input)
        {
            return (input as IPaziente);
        }

        /// <summary>
        /// Returns null both when nothing matches and when the id matches more than one row.
        /// Duplicates are never resolved to the first hit.
        /// </summary>
        public IPaziente GetPatientFromId(string id)
        {
            if (string.IsNullOrEmpty(id)) 
                throw new Exception("Bad Parameter: id");

            var res = GetPatientFromIdLst(new List<string>() { id });
            if(res.Count == 1)
                return res[0];
            return null;
        }

        public List<IPaziente> GetPatientFromIdLst(List<string> IdLst)
        {
            this.CleanList(IdLst);
            return GetPatientFromIdLst<Paziente>(IdLst);
        }

        /// <summary>
        /// The search is not restricted to any doctor, so the same codice fiscale held in two
        /// archives gives null.
        /// </summary>
        public IPaziente GetPatientFromCF(string cf)
        {
            if (string.IsNullOrEmpty(cf))
                throw new Exception("Bad Parameter: cf");

            var res = GetPatientFromCFLst(new List<string>() { cf });
            if (res.Count == 1)
                return res[0];
            return null;
        }

        /// <summary>
        /// Restricts the search to the archive of the doctor identified by userid. It returns null
        /// unless exactly one patient matches.
        /// </summary>
        public IPaziente GetPatientFromCF(string userid, string cf)
        {
            if (string.IsNullOrEmpty(userid))
                throw new Exception("Bad Parameter: userid");

            if (string.IsNullOrEmpty(cf))
                throw new Exception("Bad Parameter: cf");

            var cfLst = new List<string>();
            cfLst.Add(cf);
            var res = GetPatientFromCFLst(userid, cfLst);

            if (res.Count == 1)
                return res[0];
            return null;
        }

        /// <summary>
        /// On a single match the message stays null. On every other outcome the method returns null
        /// and the out parameter explains why, quoting the doctor's codice fiscale, so callers
        /// should read the message whenever the result is null.
        /// </summary>
        public IPaziente GetPatientFromCF(string userid, string cf, bool includePatientsFromAssocianti, out string msgPatientNotFound)
        {
            msgPatientNotFound = null;

            if (string.IsNullOrEmpty(userid))
                throw new Exception("Bad Parameter: userid");

            if (string.IsNullOrEmpty(cf))
                throw new Exception("Bad Parameter: cf");

            var cfLst = new List<string>();
            cfLst.Add(cf);
            var res = GetPatientFromCFLst(userid, cfLst);

            if (res.Count == 1)
                return res[0];
            else if (res.Count == 0)
            {
                // Fallback used only when the doctor's own archive has no match. It fetches the
                // titolari who chose userid as their associate, searches the codice fiscale across
                // all archives, and keeps only patients whose IDTitolare is one of those titolari.
                if (includePatientsFromAssocianti)
                {
                    UserAdapter ua = new UserAdapter(this.BackEnd);
                    List<IUser> titolari = ua.GetTitolariACuiSonoAssociato(new IdMwUser(userid));
                    IEnumerable<Beans.IdMwUser> associantiIdList = titolari.Select(a => a.IdMw);
                    // Takes the codice fiscale for the message from the titolari entry whose id
                    // equals userid. If there is no such entry, the interpolated text is empty.
                    // SingleOrDefault throws if more than one entry matches.
                    string codiceFiscaleMedicoAssociato = titolari.SingleOrDefault(a => a.IdMw.IdStr == userid)?.CodiceFiscale;

                    // Example: userid A is associate of T1 and T2, and the unrestricted search
                    // returns one patient held by T1 and one held by X. Only T1's patient
                    // survives, the count is 1, and that patient is returned.
                    List<IPaziente> pazienti = GetPatientFromCFLst(cfLst).Where(u => associantiIdList.Contains(u.IDTitolare)).ToList();

                    if (pazienti.Count == 1)
                        return pazienti[0];
                    else if (pazienti.Count == 0)
                        msgPatientNotFound = $"Nessun paziente con codice fiscale {cf} trovato nell'archivio del medico {codiceFiscaleMedicoAssociato} nè dei titolari che lo hanno scelto come associato";
                    else
                        msgPatientNotFound = $"Trovati {pazienti.Count} pazienti con codice fiscale {cf} negli archivi dei titolari che hanno scelto {codiceFiscaleMedicoAssociato} come associato";
                }
                else
                {
                    // Loads the doctor only to put their codice fiscale into the not-found
                    // message.
                    UserAdapter ua = new UserAdapter(this.BackEnd);
                    IUser u = ua.GetUserFromId(userid);

                    msgPatientNotFound = $"Nessun paziente con codice fiscale {cf} trovato nell'archivio del medico {u.CodiceFiscale}";
                }
            }
            else
            {
                // More than one patient shares this codice fiscale inside the same doctor's
                // archive. The method reports the count instead of choosing one.
                UserAdapter ua = new UserAdapter(this.BackEnd);
                IUser u = ua.GetUserFromId(userid);

                msgPatientNotFound = $"Trovati {res.Count} pazienti con codice fiscale {cf} nell'archivio del medico {u.CodiceFiscale}";
            }

            return null;
        }
        
        /// <summary>
        /// Uses -1 as the maxresult value, the same default the generic helpers declare.
        /// </summary>
        public List<IPaziente> SearchPatient(string name, string surname)
        {
            return SearchPatient(name, surname, -1);
        }
        public List<IPaziente> SearchPatient(string name, string surname, int maxresult)
        {
            // At least one of name or surname must be non-empty. The other may be null or empty.
            if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(surname))
                throw new Exception("Bad Parameter: empty name and surname");
            return SearchPatient<Paziente>(name, surname, maxresult);
        }

        /// <summary>
        /// Forwards every filter unchanged without validation. All the lists, dates and the name
        /// pair are combined in a single getFilter call.
        /// </summary>
        public List<IPaziente> GetPatient(List<string> cfLst, List<string> userId, List<string> idLst, string name, string surname, DateTime? nonRevocatiAllaData, DateTime? nonDecedutiAllaData, int maxresult = -1, List<string> extCodeLst = null, Convenzione? tipoConvenzione = null, DateTime? inseritiDopo = null)
        {
            return GetPatient<Paziente>(cfLst, userId, idLst, name, surname, nonRevocatiAllaData, nonDecedutiAllaData, maxresult, extCodeLst, tipoConvenzione, inseritiDopo);
        }

        /// <summary>
        /// The two exclusion flags become DateTime.Now cutoffs inside the generic SearchPatient. An
        /// empty titolare means no doctor restriction.
        /// </summary>
        public List<IPaziente> SearchPatient(string name, string surname, int maxresult, bool escludiRevocati, bool escludiDeceduti, string titolare)
        {
            if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(surname))
                throw new Exception("Bad Parameter: empty name and surname");

            return SearchPatient<Paziente>(name, surname, maxresult, escludiRevocati, escludiDeceduti, titolare);
        }

        /// <summary>
        /// Looks the titolare up by id first and falls back to the patient's CFTitolare only when
        /// the id is missing or finds nobody. Any exception is logged and yields null, so
        /// StorePatient treats a failed lookup the same as a missing titolare.
        /// </summary>
        private IUser GetTitolare(IPaziente paziente)
        {
            UserAdapter adp = new UserAdapter(this.BackEnd);
            IUser titolare = null;
            try
            {
                if (paziente.IDTitolare != null && !string.IsNullOrEmpty(paziente.IDTitolare.IdStr))
                {
                    titolare = adp.GetUserFromId(paziente.IDTitolare.IdStr);
                }
                if(titolare == null && !string.IsNullOrEmpty(paziente.CFTitolare))
                {
                    titolare = adp.GetUserFromCF(paziente.CFTitolare);
                }
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
            }
            return titolare;
        }

        /// <summary>
        /// Stores the full record, not only the personal data.
        /// </summary>
        public int StorePatient(IPaziente paz, bool checkTitolare, bool forceInsert)
        {
            return StorePatient(paz, checkTitolare, forceInsert, false);
        }

        /// <summary>
        /// Returns -1 without throwing when the model produces no beans to save. A negative result
        /// from SaveOnDb is turned into an exception, so callers see -1 only in the nothing-to-save
        /// case.
        /// </summary>
        public int StorePatient(IPaziente paz, bool checkTitolare, bool forceInsert, bool soloDatiAnagrafici)
        {
            int result = -1;
            try
            {
                if (paz == null)
                    throw new Exception("Paziente null");
                if (checkTitolare && GetTitolare(paz) == null)
                    throw new Exception("Medico titolare non presente");

                // GetIPazienteDbModel groups the patient's database rows by their model type.
                // Storage.GetMillewinBeans then turns that dictionary into the flat list that
                // SaveOnDb writes.
                Dictionary<Type, IList> diz = new Dictionary<Type, IList>();
                diz = GetIPazienteDbModel(paz, diz, soloDatiAnagrafici);
                var lst = Storage.GetMillewinBeans(diz);
                if (lst.Count > 0)
                {
                    result = SaveOnDb(lst, forceInsert);
                    if (result < 0)
                    {
                        throw new Exception("Store failed");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
            return result;
        }

        /// <summary>
        /// The second argument is passed as cancellaFamiglia. No deletion-history entry is written
        /// and no doctor id is supplied.
        /// </summary>
        public bool DeletePatient(string IdPaziente, bool idFamiglia)
        {
            return DeletePatient(IdPaziente, idFamiglia, false, null);
        }

        /// <summary>
        /// Delegates to the inherited deletePatient, logging any failure before rethrowing it.
        /// </summary>
        public bool DeletePatient(string IdPaziente, bool cancellaFamiglia, bool insertInDelStory, string idMedico)
        {
            try
            {
                return deletePatient(IdPaziente, cancellaFamiglia, insertInDelStory, idMedico);
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }
        /// <summary>
        /// Wraps the single doctor id in a list and applies no date filter.
        /// </summary>
        public List<IPaziente> GetPatientFromIdUser(string userId)
        {
            if (string.IsNullOrEmpty(userId))
                throw new Exception("Bad parameter: userid");

            List<string> userIdList = null;
            if (!string.IsNullOrEmpty(userId))
            {
                userIdList = new List<string>();
                userIdList.Add(userId);
            }
            return GetPatientFromIdUser<Paziente>(userIdList, null);
        }

        /// <summary>
        /// attiviAllaData is used by the generic helper both as the not-revoked and the
        /// not-deceased cutoff.
        /// </summary>
        public List<IPaziente> GetPatientFromIdUser(string userId, DateTime? attiviAllaData)
        {
            if (string.IsNullOrEmpty(userId))
                throw new Exception("Bad parameter: userid");

            List<string> userIdList = null;
            if (!string.IsNullOrEmpty(userId))
            {
                userIdList = new List<string>();
                userIdList.Add(userId);
            }
            return GetPatientFromIdUser<Paziente>(userIdList, attiviAllaData);
        }

        /// <summary>
        /// Adds a filter on the type of convention to the date filter.
        /// </summary>
        public List<IPaziente> GetPatientFromIdUser(string userId, DateTime? attiviAllaData, Convenzione? tipoConvenzione)
        {
            if (string.IsNullOrEmpty(userId))
                throw new Exception("Bad parameter: userid");

            List<string> userIdList = null;
            if (!string.IsNullOrEmpty(userId))
            {
                userIdList = new List<string>();
                userIdList.Add(userId);
            }
            return GetPatientFromIdUser<Paziente>(userIdList, attiviAllaData, tipoConvenzione);
        }
        /// <summary>
        /// Adds a lower bound on insertion date to the date and convention filters.
        /// </summary>
        public List<IPaziente> GetPatientFromIdUser(string userId, DateTime? attiviAllaData, Convenzione? tipoConvenzione, DateTime? inseritiDopo)
        {
            if (string.IsNullOrEmpty(userId))
                throw new Exception("Bad parameter: userid");

            List<string> userIdList = null;
            if (!string.IsNullOrEmpty(userId))
            {
                userIdList = new List<string>();
                userIdList.Add(userId);
            }
            return GetPatientFromIdUser<Paziente>(userIdList, attiviAllaData, tipoConvenzione, inseritiDopo);
        }

        /// <summary>
        /// Rejects a null or empty list. Unlike the CF and id lists, this list is not passed
        /// through CleanList.
        /// </summary>
        public List<IPaziente> GetPatientFromIdUser(List<string> userId, DateTime? attiviAllaData)
        {
            if (userId == null)
                throw new Exception("Bad parameter: userid");
            if (userId.Count == 0)
                throw new Exception("Bad parameter: userid");

            return GetPatientFromIdUser<Paziente>(userId, attiviAllaData);
        }
        #endregion GetPatient


        #region implementation
        /// <summary>
        /// Pipeline shared by every lookup. Rows are converted to patients, and only when there is
        /// at least one row are the extra fields added and the privacy level read.
        /// </summary>
        protected List<IPaziente> populatePatientList<T>(List<pazienti_nos02> data, MilleDbStorage storage)
        {
            try
            {
                List<IPaziente> res = this.ProcessPatientList<T>(data, storage).ConvertAll(new Converter<Beans.Interface.IPazienteBase, IPaziente>(converter));
                // With no rows, the converted list goes back without any extra passes and without
                // opening a connection.
                if (data.Count > 0)
                {
                    res = IntegraNos(res, data);

                    // The patient codes from the rows are the keys for the next four passes. They
                    // run in this order, and each one returns the list the next one receives.
                    List<object> codici = data.Select(u => u.codice).ToList<object>();
                    
                    if (codici != null && codici.Count > 0)
                    {
                        res = IntegraProfiloPaz(res, codici, storage);
                        res = IntegraVirtual(res, codici, storage);
                        res = integraSole(res, codici, storage);
                        res = integraPazEse(res, codici, storage);
                    }

                    // Collects each non-null doctor id once, so integraUsers receives every
                    // titolare a single time even when many patients share one.
                    List<object> users = data.Select(u => u.pa_medi).Where(u => u != null).Distinct().ToList<object>();
                    
                    if (users != null && users.Count>0)
                    {
                        res = integraUsers(res, users, storage);
                    }

                    //Integrazione MvW - LIVELLO PRIVACY

                    string queryPrivacy = "select max(case when au.tipo = 'titolare' then 1 when au.tipo = 'collaboratori' then 2 when au.tipo = 'esterni' then 3 else 0 end )as privacy from pazienti p left outer join autorizzazioni au on au.codice = p.codice and attivata = '1' and coalesce(minorenne, '0') = case when date_part('year', age(current_date, p.nascita)) >= 18 then '0' else '1' end  where p.codice = @codice ";
                    // The query maps each active authorization whose minorenne flag fits the
                    // patient's current age (18 or more gives '0') to titolare 1, collaboratori 2,
                    // esterni 3, and anything else to 0, then takes the maximum. Example: a
                    // 17-year-old with an active titolare row flagged '1' and an esterni row
                    // flagged '0' gets 1. One connection and one command serve every patient, and
                    // only the parameter value changes per patient.
                    using(var conn = storage.CreateConnection())
                    {
                        using(var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = queryPrivacy;
                            var param = cmd.CreateParameter();
                            param.DbType = DbType.String;
                            param.ParameterName = "codice";
                            cmd.Parameters.Add(param);

                            foreach(var paz in res)
                            {
                                // The parameter is the patient's IdStr, which is compared with the
                                // codice column of pazienti.
                                cmd.Parameters[0].Value = paz.IdMw.IdStr;

                                using(var r = cmd.ExecuteReader())
                                {
                                    if (r.HasRows && r.Read())
                                    {
                                        try
                                        {
                                            // With no matching authorization the left join still
                                            // gives one row whose level is 0. A null maximum
                                            // arises only when no pazienti row has this code. Any
                                            // error while reading or casting the value is logged
                                            // as a warning and leaves LivelloPrivacy unchanged.
                                            if (!r.IsDBNull(r.GetOrdinal("privacy")))
                                            {
                                                paz.LivelloPrivacy = (LivelloPrivacy)r["privacy"];
                                            }
                                        }
                                        catch(Exception ex)
                                        {
                                            logger.Warn(this, ex);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    //FINE integrazine MvW - PRIVACY
                }
                return res;
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
        }

        /// <summary>
        /// For each patient, scans the rows for the one with the same code and copies its extra
        /// fields, stopping at the first match. The cost is patients times rows.
        /// </summary>
        List<IPaziente> IntegraNos(List<IPaziente> res, List<pazienti_nos02> data)
        {
            if (res == null)
                return null;
            foreach (IPaziente paz in res)
            {
                try
                {
                    foreach (pazienti_nos02 dataPaz in data)
                    {
                        if (dataPaz.codice == paz.IdMw.IdStr)
                        {
                            //Integro
                            paz.ServizioMilitare = dataPaz.pa_sermil;
                            paz.NotaPrivacy = dataPaz.prv_nota;
                            paz.Flash = dataPaz.pa_flash;
                            paz.Avvertenza = dataPaz.pa_ini;
                            
                            // Replaces any existing Referente with a new object built only from
                            // the first referent's name, phone and street.
                            paz.Referente = new Beans.Beans.PazienteBase();
                            paz.Referente.Nome = dataPaz.refer_1_nome_cogn;
                            paz.Referente.Telefono = dataPaz.refer_1_telefono;
                            paz.Referente.Residenza = new Indirizzo();
                            paz.Referente.Residenza.Via = dataPaz.refer_1_indirizzo;


                            // IDTitolare is overwritten only when the row carries a doctor id.
                            // Otherwise the value from the earlier conversion stays.
                            if (!string.IsNullOrWhiteSpace(dataPaz.pa_medi))
                            {
                                paz.IDTitolare = new IdMwUser(dataPaz.pa_medi);
                            }
                            
                            // Without a family code the existing FamigliaPaziente is left as it
                            // is. With one, only its Id is set, and the object is created if
                            // needed.
                            if (string.IsNullOrWhiteSpace(dataPaz.cod_fam))
                                break;

                            if (paz.FamigliaPaziente == null)
                                paz.FamigliaPaziente = new Famiglia();
                            paz.FamigliaPaziente.Id = dataPaz.cod_fam;

                            break;
                        }
                    }
                }
                catch(Exception e)
                {
                    // A failure on one patient is logged and skipped. Fields already copied for
                    // that patient remain, and the remaining patients are still processed.
                    logger.Error(e);
                    continue;
                }

            }
            return res;
        }

        /// <summary>
        /// Passes the code to Storage.load_cart_patient exactly as given, without converting it
        /// through IdMwPatient as the other code-based paths do.
        /// </summary>
        public JObject GetPatientsCart(string codice)
        {
            if (string.IsNullOrEmpty(codice))
                throw new Exception("Bad Parameter");

            try
            {
                return this.Storage.load_cart_patient(codice);
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        protected List<IPaziente> GetPatientsFromCfLst<T>(List<string> cfLst)
        {
            try
            {
                // getFilter's positional arguments are codici fiscali, doctor ids, patient ids,
                // name, surname, not-revoked date and not-deceased date.
                var data = getFilter(cfLst, null, null, null, null, null, null);
                return populatePatientList<T>(data, Storage);
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
        }

        protected List<IPaziente> GetPatientsFromCfLst<T>(string userid, List<string> cfLst)
        {
            try
            {
                List<string> userIdList = null;
                // An empty userid leaves the doctor list null, which removes the doctor
                // restriction. The public callers reject that case before reaching here.
                if (!string.IsNullOrEmpty(userid))
                {
                    userIdList = new List<string>();
                    userIdList.Add(userid);
                }
                var data = getFilter(cfLst, userIdList, null, null, null, null, null);
                return populatePatientList<T>(data, Storage);
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
        }

        protected List<IPaziente> GetPatientFromIdLst<T>(List<string> IdLst)
        {
            try
            {
                // A null list is refused, but an empty list still goes to getFilter.
                if (IdLst == null)
                    throw new Exception("Bad parameter: Id null");
                var data = getFilter(null, null, IdLst, null, null, null, null);
                return populatePatientList<T>(data, Storage);
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
        }

        protected List<IPaziente> SearchPatient<T>(string name, string surname, int maxresult = -1, bool escludiRevocati = false, bool escludiDeceduti = false, string titolare = null)
        {
            try
            {
                DateTime? nonMorti = null;
                DateTime? nonRevocati = null;
                // Each exclusion uses the current time as its cutoff date. When neither flag is
                // set, both cutoffs stay null.
                if (escludiRevocati)
                    nonRevocati = DateTime.Now;
                if (escludiDeceduti)
                    nonMorti = DateTime.Now;
                List<string> idMedico = null;
                if (!string.IsNullOrEmpty(titolare))
                {
                    idMedico = new List<string>();
                    idMedico.Add(titolare);
                }
                var data = getFilter(null, idMedico, null, name, surname, nonRevocati, nonMorti, maxresult);
                return populatePatientList<T>(data, Storage);
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
        }

        protected List<IPaziente> GetPatientFromIdUser<T>(List<string> userId, DateTime? attiviAllaData, Convenzione? tipoConvenzione = null, DateTime? inseritiDopo = null)
        {
            try
            {
                // The same date feeds both the not-revoked and the not-deceased filter, so
                // "active" means neither revoked nor deceased at that date.
                var data = getFilter(null, userId, null, null, null, attiviAllaData, attiviAllaData, -1, null, tipoConvenzione, inseritiDopo);
                return populatePatientList<T>(data, Storage);
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
        }

        protected List<IPaziente> GetPatient<T>(List<string> cfLst, List<string> userId, List<string> idLst, string name, string surname, DateTime? nonRevocatiAllaData, DateTime? nonDecedutiAllaData, int maxresult = -1, List<string> extCodeLst = null, Convenzione? tipoConvenzione = null, DateTime? inseritiDopo = null)
        {
            try
            {
                var data = getFilter(cfLst, userId, idLst, name, surname, nonRevocatiAllaData, nonDecedutiAllaData, maxresult, extCodeLst, tipoConvenzione, inseritiDopo);
                return populatePatientList<T>(data, Storage);
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
        }

        #endregion

        /// <summary>
        /// Draws random codes until one belongs to no patient. Each check is a full
        /// GetPatientFromId, including the extra passes and the privacy query. It then rewrites the
        /// codice column of the pazienti row that had the old code.
        /// </summary>
        public bool ChangePatientCode(string codice, out string newPatientCode)
        {
            int res = -1;
            newPatientCode = string.Empty;
            try
            {
                do
                {
                    newPatientCode = Utility.Deda32W0.GeneratePatientCode();
                } while(GetPatientFromId(new IdMwPatient(newPatientCode).IdStr) != null);

                // An empty generated code raises an error that the catch below logs, and the
                // method then returns false.
                if (!string.IsNullOrEmpty(newPatientCode))
                {
                    List<ICriterion> criterion = new List<ICriterion>();
                    // This list holds the column values to set, while the where criterion below
                    // selects the row by the old code converted through IdMwPatient.
                    criterion.Add(Elvetia.SqlFilter.Criterion.Restrictions.Eq("codice", DbType.String, newPatientCode));

                    ICriterion where = Elvetia.SqlFilter.Criterion.Restrictions.And(new List<ICriterion>()
                { Elvetia.SqlFilter.Criterion.Restrictions.Eq("codice", DbType.String, new IdMwPatient(codice).IdStr) }.ToArray());

                    // Only the pazienti table is updated by this call.
                    res = Storage.UpdateData<pazienti>(criterion, where, null);
                }
                else
                    throw new Exception("New patient code for 'ChangePatientCode' not found");

            }
            catch (Exception exc)
            {
                // Errors are logged but not rethrown. The caller gets false, and newPatientCode
                // may still hold the code that was generated.
                logger.Error(exc);
            }

            // Any non-negative count counts as success, including 0 rows when the old code matched
            // no patient.
            return res>=0;
        }
    }
}
