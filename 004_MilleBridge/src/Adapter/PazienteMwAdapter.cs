/*
 * Reads patient records as PazienteMW objects with every clinical section attached, and writes
 * them back as table rows. Each lookup checks its arguments, runs a query from the base
 * PazienteAdapter, and passes each patient found through MappaPazienteMw. MappaPazienteMw fills
 * the extra fields and asks one section adapter per list to load that list. StorePatient goes the
 * other way: GetDbModel has the same adapters turn the patient and its sections into rows grouped
 * by model type, GetBeansToStore puts those groups in a fixed order, and the base SaveOnDb writes
 * them. A per-instance cache of holder-doctor lookups is shared by every store that asks for the
 * holder check.
 */
using Beans;
using log4net;
using Elvetia.SqlFilter;
using Elvetia.SqlFilter.Criterion;
using MilleBridge.Adapter.Interface;
using Beans.Schede;
using MilleBridge.DBModel;
using Utility;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace MilleBridge.Adapter
{
    /// <summary>
    /// Base queries return IPaziente objects that are cast to PazienteMW and completed here, so
    /// this class adds the full-record read and the section-by-section write on top of the base
    /// patient queries.
    /// </summary>
    public class PazienteMwAdapter : PazienteAdapter, IPatientAdapter<PazienteMW>
    {
        /// <summary>
        /// Shared by every instance. Each public method logs here before rethrowing, so a failure
        /// inside a nested call is logged once at each level. For example, GetPatientFromCF logs it
        /// and so does the GetPatientFromCFLst it calls.
        /// </summary>
        static ILog logger = LogManager.GetLogger (typeof (PazienteMwAdapter));

        /// <summary>
        /// One adapter per section, all built in the constructor. All but allergAdapter and
        /// adaptUser are used twice: to read their section in MappaPazienteMw and to turn that
        /// section's items into rows in GetDbModel.
        /// </summary>
        IAccertamentoPrescrAdapter<Accertamento> accAdapter;
        ICertificatoAdapter<Certificato> certAdapter;
        IEsenzioniPrescrAdapter<Esenzione> eseAdapter;
        IIntolleranzaAdapter<Intolleranza> intollAdapter;
        IPpipPrescrAdapter<PPIP> ppipAdapter;
        IPressioneAdapter<MisurePressione> pressAdapter;
        IProblemaPrescrAdapter<Problema> probAdapter;
        ITerapiaAdapter<Terapia> terapAdapter;
        IVaccinoAdapter<Vaccino> vaccinoAdapter;
        IVisitaAdapter<Visita> visitaAdapter;
        IDescrizioniAdapter<SOVP> descAdapter;
        IImpegnativaAdapter<Impegnativa> impAdapter;
        IAllegatiAdapter<Allegato> allAdapter;
        IConsigliPrescrAdapter<Consiglio> consiglioAdapter;
        IRiabilitazioneAdapter<Richiesta> richAdapter;
        IPianiTerapeuticiAdapter<PianoTerapeutico> pianoAdapter;
        IRegistriAdapter<Registro> regAdapter;
        IConcessioniAdapter<Concessione> concAdapter;
        /// <summary>
        /// Used only on the read path in MappaPazienteMw; GetDbModel builds no rows from Allergie.
        /// </summary>
        IAllergiaAdapter<Allergia> allergAdapter;
        /// <summary>
        /// A single non-generic adapter serves RilevazioniAltezza, RilevazioniBMI, RilevazioniPeso
        /// and RilevazioniGlicemia, both when loading and when building rows.
        /// </summary>
        IMisureAdapter misureAdapter;
        IFamigliaAdapter<Famiglia> famAdapter;
        /// <summary>
        /// Resolves the holder doctor in GetTitolare, by id or by CF; GetTitolare rebuilds it if it
        /// has been set to null.
        /// </summary>
        IUserAdapter<IUser> adaptUser;
        /// <summary>
        /// Typed as the concrete class, and its lookup takes the patient's IdMw object rather than
        /// the id string used by the other section adapters.
        /// </summary>
        SchedaGerontologicaAdapter schGerAdapter;

        /// <summary>
        /// Cache of holder lookups kept for the life of this adapter, filled only by GetTitolare
        /// and never cleared. Keys are doctor ids and CF values in one shared key space. A lookup
        /// that found nothing is stored as null, so the same key is not queried again.
        /// </summary>
        Dictionary<string, IUser> titolari;

        /// <summary>
        /// Builds every section adapter from the same BackEnd given to the base class, so reads and
        /// writes of all sections use the same connection parameters. No query runs here, and the
        /// titolari cache starts empty.
        /// </summary>
        public PazienteMwAdapter(DBConnectionParams BackEnd) : base(BackEnd)
        {
            accAdapter = new AccertamentoPrescrAdapter(BackEnd);
            certAdapter = new CertificatoAdapter(BackEnd);
            eseAdapter = new EsenzioniPrescrAdapter(BackEnd);
            intollAdapter = new IntolleranzeAdapter(BackEnd);
            ppipAdapter = new PpipPrescrAdapter(BackEnd);
            pressAdapter = new PressioneAdapter(BackEnd);
            probAdapter = new ProblemaPrescrAdapter(BackEnd);
            terapAdapter = new TerapiaAdapter(BackEnd);
            vaccinoAdapter = new VaccinoAdapter(BackEnd);
            visitaAdapter = new VisitaAdapter(BackEnd);
            descAdapter = new DescrizioniAdpater(BackEnd);
            impAdapter = new ImpegnativaAdapter(BackEnd);
            allAdapter = new AllegatiAdapter(BackEnd);
            consiglioAdapter = new ConsigliPrescrAdapter(BackEnd);
            richAdapter = new RiabilitazioneAdapter(BackEnd);
            pianoAdapter = new PianiTerapeuticiAdapter(BackEnd);
            regAdapter = new RegistriAdapter(BackEnd);
            concAdapter = new ConcessioniAdapter(BackEnd);
            misureAdapter = new MisureAdapter(BackEnd);
            famAdapter = new FamigliaAdapter(BackEnd);
            allergAdapter = new AllergiaAdapter(BackEnd);
            adaptUser = new UserAdapter(BackEnd);

            schGerAdapter = new SchedaGerontologicaAdapter(BackEnd);

            titolari = new Dictionary<string, IUser>();
        }

        /// <summary>
        /// CleanList works on the caller's own list before the base query, so any change it makes
        /// is visible to the caller. Each patient found is then completed by MappaPazienteMw. That
        /// costs many section queries per patient, so time grows with the number of patients
        /// matched.
        /// </summary>
        public List<PazienteMW> GetPatientFromCFLst(List<string> cfLst)
        {
            try
            {
                CleanList(cfLst);
                List<PazienteMW> lstMw = new List<PazienteMW>();
                List<IPaziente> lst = this.GetPatientsFromCfLst<PazienteMW>(cfLst);
                foreach (IPaziente p in lst)
                {
                    PazienteMW pm = MappaPazienteMw(p);
                    if (pm != null)
                    {
                        lstMw.Add(pm);
                    }
                }
                return lstMw;
            }
            catch (Exception ex)
            {
                // The same log-and-rethrow pattern closes every public lookup, so callers still
                // receive the exception after it is recorded.
                logger.Error(this, ex);
                throw ex;
            }
        }


        /// <summary>
        /// Same flow as the one-argument overload, with userId also passed to the base query.
        /// CleanList runs before the userId check, so the list is already processed when the call
        /// then fails with Bad Parameter.
        /// </summary>
        public List<PazienteMW> GetPatientFromCFLst(string userId, List<string> cfLst)
        {
            try
            {
                CleanList(cfLst);
                if (string.IsNullOrEmpty(userId))
                {
                    throw new Exception("Bad Parameter: userid");
                }
                List<PazienteMW> lstMw = new List<PazienteMW>();
                List<IPaziente> lst = this.GetPatientsFromCfLst<PazienteMW>(userId, cfLst);
                foreach (IPaziente p in lst)
                {
                    PazienteMW pm = MappaPazienteMw(p);
                    if (pm != null)
                    {
                        lstMw.Add(pm);
                    }
                }
                return lstMw;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Wraps the id in a one-item list and reuses GetPatientFromIdLst. A patient is returned
        /// only when exactly one comes back: zero matches and two or more matches both give null,
        /// so the caller cannot tell them apart.
        /// </summary>
        public PazienteMW GetPatientFromId(string id)
        {
            try
            {
                if (string.IsNullOrEmpty(id))
                {
                    throw new Exception("Bad Parameter: id");
                }
                List<PazienteMW> lstMw = GetPatientFromIdLst(new List<string> { id });
                if (lstMw.Count == 1)
                {
                    return lstMw[0];
                }
                return null;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }


        /// <summary>
        /// Calls the base generic GetPatientFromIdLst&lt;PazienteMW&gt;. This non-generic method
        /// shares its name but not its type argument, so it does not call itself.
        /// </summary>
        public List<PazienteMW> GetPatientFromIdLst(List<string> IdLst)
        {
            try
            {
                CleanList(IdLst);
                List<PazienteMW> lstMw = new List<PazienteMW>();
                List<IPaziente> lst = this.GetPatientFromIdLst<PazienteMW>(IdLst);
                foreach (IPaziente p in lst)
                {
                    PazienteMW pm = MappaPazienteMw(p);
                    if (pm != null)
                    {
                        lstMw.Add(pm);
                    }
                }
                return lstMw;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Rejects a null or empty cf before any query. After that, as in GetPatientFromId, a
        /// single match is returned, and zero or several matches for one CF both give null.
        /// </summary>
        public PazienteMW GetPatientFromCF(string cf)
        {
            try
            {
                if (string.IsNullOrEmpty(cf))
                {
                    throw new Exception("Bad Parameter: cf");
                }
                List<PazienteMW> lstMw = GetPatientFromCFLst(new List<string> { cf });
                if (lstMw.Count == 1)
                {
                    return lstMw[0];
                }
                return null;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }


        /// <summary>
        /// Both arguments are checked before any query, userId first, so a call with both empty
        /// reports userid.
        /// </summary>
        public PazienteMW GetPatientFromCF(string userId, string cf)
        {
            try
            {
                if (string.IsNullOrEmpty(userId))
                {
                    throw new Exception("Bad Parameter: userid");
                }
                if (string.IsNullOrEmpty(cf))
                {
                    throw new Exception("Bad Parameter: cf");
                }
                List<string> lstCf = new List<string>();
                lstCf.Add(cf);
                List<PazienteMW> lstMw = GetPatientFromCFLst(userId, lstCf);
                if (lstMw.Count == 1)
                {
                    return lstMw[0];
                }
                return null;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
            
        }

        /// <summary>
        /// Passes -1 as maxresult, the same default that GetPatient declares for that parameter.
        /// </summary>
        public List<PazienteMW> SearchPatient(string name, string surname)
        {
            return SearchPatient(name, surname, -1);
        }

        /// <summary>
        /// Passes false for escludiRevocati and escludiDeceduti and null for titolare to the full
        /// overload.
        /// </summary>
        public List<PazienteMW> SearchPatient(string name, string surname, int maxresult)
        {
            return SearchPatient(name, surname, maxresult, false, false, null);
        }

        /// <summary>
        /// Only one of name and surname is required. The call fails only when both are null or
        /// empty; for example, a null name with surname set is accepted and both go to the base
        /// search as given.
        /// </summary>
        public List<PazienteMW> SearchPatient(string name, string surname, int maxresult, bool escludiRevocati, bool escludiDeceduti, string titolare)
        {
            try
            {
                if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(surname))
                {
                    throw new Exception("Bad Parameter: empty name and surname");
                }
                List<PazienteMW> lstMw = new List<PazienteMW>();
                List<IPaziente> lst = this.SearchPatient<PazienteMW>(name, surname, maxresult, escludiRevocati, escludiDeceduti, titolare);
                foreach (IPaziente p in lst)
                {
                    PazienteMW pm = MappaPazienteMw(p);
                    if (pm != null)
                    {
                        lstMw.Add(pm);
                    }
                }
                return lstMw;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Works in two phases. GetDbModel turns the patient and each section into rows grouped by
        /// model type in dizDbModel, then GetBeansToStore picks those groups in a fixed order for
        /// SaveOnDb. Returns SaveOnDb's result, or -1 without saving when no group was produced. A
        /// negative result from SaveOnDb becomes an exception.
        /// </summary>
        public int StorePatient(PazienteMW paz, bool checkTitolare, bool forceInsert)
        {
            // -1 survives only when lstToStore is empty; in that case nothing is written and no
            // exception is raised.
            int ret = -1;
            try
            {
                if (paz == null)
                {
                    throw new Exception("Paziente Mw null");
                }
                Dictionary<Type, IList> dizDbModel = new Dictionary<Type, IList>();

                // Throws before any row is built when checkTitolare is set and the named holder
                // cannot be found.
                GetDbModel(paz, checkTitolare, dizDbModel);

                
                // GetBeansToStore reads paziente.Medico.IdMw here, so the patient must carry a
                // doctor with an id for the store to go through.
                List<object> lstToStore = GetBeansToStore(dizDbModel, paz);

                if (lstToStore.Count > 0)
                {
                    // forceInsert is passed through unchanged; this method adds no logic of its
                    // own for it.
                    ret = SaveOnDb(lstToStore, forceInsert);
                    if (ret < 0)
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

            return ret;
        }

        /// <summary>
        /// Passes null for attiviAllaData to the overload below.
        /// </summary>
        public List<PazienteMW> GetPatientFromIdUser(string userId)
        {
            return GetPatientFromIdUser(userId, null);
        }

        /// <summary>
        /// Rejects a null or empty userId. The overloads that also take tipoConvenzione reject only
        /// null.
        /// </summary>
        public List<PazienteMW> GetPatientFromIdUser(string userId, DateTime? attiviAllaData)
        {
            if (string.IsNullOrEmpty(userId))
            {
                throw new Exception("Bad parameter: userid");
            }
            List<string> userIds = null;
            if (!string.IsNullOrEmpty(userId))
            {
                userIds = new List<string> { userId };
            }
            return GetPatientFromIdUser(userIds, attiviAllaData);
        }

        /// <summary>
        /// A null or empty list is rejected, but the entries themselves are not checked.
        /// tipoConvenzione and inseritiDopo are passed to the base query as null.
        /// </summary>
        public List<PazienteMW> GetPatientFromIdUser(List<string> userId, DateTime? attiviAllaData)
        {
            try
            {
                if (userId == null)
                {
                    throw new Exception("Bad parameter: userid");
                }
                if (userId.Count == 0)
                {
                    throw new Exception("Bad parameter: userid");
                }
                List<PazienteMW> lstMw = new List<PazienteMW>();
                List<IPaziente> lst = this.GetPatientFromIdUser<PazienteMW>(userId, attiviAllaData, null, null);
                foreach (IPaziente p in lst)
                {
                    PazienteMW pm = MappaPazienteMw(p);
                    if (pm != null)
                    {
                        lstMw.Add(pm);
                    }
                }
                return lstMw;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Only a null userId is rejected. An empty string passes the check and leaves userIds
        /// null, so the base query receives a null list instead of a one-item list.
        /// </summary>
        public List<PazienteMW> GetPatientFromIdUser(string userId, DateTime? attiviAllaData, Convenzione? tipoConvenzione)
        {
            try
            {
                if (userId == null)
                {
                    throw new Exception("Bad parameter: userid");
                }
                List<string> userIds = null;
                if (!string.IsNullOrEmpty(userId))
                {
                    userIds = new List<string> { userId };
                }

                List<PazienteMW> lstMw = new List<PazienteMW>();
                List<IPaziente> lst = this.GetPatientFromIdUser<PazienteMW>(userIds, attiviAllaData, tipoConvenzione, null);
                foreach (IPaziente p in lst)
                {
                    PazienteMW pm = MappaPazienteMw(p);
                    if (pm != null)
                    {
                        lstMw.Add(pm);
                    }
                }
                return lstMw;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Same as the overload above plus inseritiDopo, including the same handling of an empty
        /// userId.
        /// </summary>
        public List<PazienteMW> GetPatientFromIdUser(string userId, DateTime? attiviAllaData, Convenzione? tipoConvenzione, DateTime? inseritiDopo)
        {
            try
            {
                if (userId == null)
                {
                    throw new Exception("Bad parameter: userid");
                }
                List<string> userIds = null;
                if (!string.IsNullOrEmpty(userId))
                {
                    userIds = new List<string> { userId };
                }

                List<PazienteMW> lstMw = new List<PazienteMW>();
                List<IPaziente> lst = this.GetPatientFromIdUser<PazienteMW>(userIds, attiviAllaData, tipoConvenzione, inseritiDopo);
                foreach (IPaziente p in lst)
                {
                    PazienteMW pm = MappaPazienteMw(p);
                    if (pm != null)
                    {
                        lstMw.Add(pm);
                    }
                }
                return lstMw;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Checks no argument. Every filter, including the optional ones, goes straight to the base
        /// GetPatient&lt;PazienteMW&gt;, and each result is completed by MappaPazienteMw like the
        /// other lookups.
        /// </summary>
        public List<PazienteMW> GetPatient(List<string> cfLst, List<string> userId, List<string> idLst, string name, string surname, DateTime? nonRevocatiAllaData, DateTime? nonDecedutiAllaData, int maxresult = -1, List<string> extCodeLst = null, Convenzione? tipoConvenzione = null, DateTime? inseritiDopo = null)
        {
            try
            {
                List<PazienteMW> lstMw = new List<PazienteMW>();
                List<IPaziente> lst = this.GetPatient<PazienteMW>(cfLst, userId, idLst, name, surname, nonRevocatiAllaData, nonDecedutiAllaData, maxresult, extCodeLst, tipoConvenzione, inseritiDopo);
                foreach (IPaziente p in lst)
                {
                    PazienteMW pm = MappaPazienteMw(p);
                    if (pm != null)
                    {
                        lstMw.Add(pm);
                    }
                }
                return lstMw;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Completes one patient. It copies extra fields from the extended row and the profile row,
        /// makes sure Medico exists, then fills each section list from its adapter. That makes 27
        /// lookup calls per patient. Any failure is logged and rethrown, which ends the whole list
        /// the caller was building.
        /// </summary>
        private PazienteMW MappaPazienteMw(IPaziente p)
        {
            try
            {
                // Relies on the base query having created PazienteMW instances, which every caller
                // requests through the PazienteMW type argument.
                PazienteMW pm = p as PazienteMW;
                //Campi addizionali
                pazienti_nos02 p3 = GetInfoEstesePaziente(pm.IdMw.IdStr);
                pm.ServizioMilitare = p3.pa_sermil;
                pm.NotaPrivacy = p3.prv_nota;
                pm.Flash = p3.pa_flash;
                pm.Avvertenza = p3.pa_ini;
                //Cart_profilo
                cart_profilo p4 = GetProfiloPaziente(pm.IdMw.IdStr);
                // A patient without a profile row (e.g. one put through sync) has none of these.
                pm.NoteEmergenza = p4?.nl_emergenza_short;
                // The donor flags are only ever set to true here, never reset. When the profile
                // field is empty or the profile is missing, the value already on pm is kept.
                if (!string.IsNullOrEmpty(p4?.nl_donatore_flag))
                {
                    pm.IsDonatore = true;
                }
                if (!string.IsNullOrEmpty(p4?.nl_donatore_org))
                {
                    pm.IsDonatoreOrgani = true;
                }
                pm.Etnicita = p4?.feno;
                pm.StoriaClinica = p4?.wnote;
                // A Medico is always present after this step, so the visits lookup below can read
                // pm.Medico.IdMw (null for a patient without a holder).
                if (pm.Medico == null)
                {
                    pm.Medico = new User();
                }
                // Failures building the doctor id are swallowed on purpose, for example when
                // IDTitolare is null. Medico.IdMw then keeps whatever it had, which may be null:
                // the visits are then read by patient alone.
                try
                {
                    pm.Medico.IdMw = new IdMwUser(pm.IDTitolare.IdStr);
                }
                catch { }

                //recupero famiglia
                pm.FamigliaPaziente = famAdapter.GetFamigliaByID(p3.cod_fam);

                // From here each section is read by the patient's id string. The extra arguments
                // are each adapter's own filter values, passed the same way for every patient.
                pm.Accertamenti = accAdapter.GetAccertamenti(pm.IdMw.IdStr, null, null, null, false, false, true);
                pm.Allergie = allergAdapter.GetAllergieByPatient(pm.IdMw.IdStr, null, false, true);
                pm.Certificati = certAdapter.GetCertificatiByPatient(pm.IdMw.IdStr, null);
                pm.Esenzioni = eseAdapter.GetEsenzioniByPatient(pm.IdMw.IdStr, null, false, false);
                pm.Intolleranze =intollAdapter.GetIntolleranzeByPatient(pm.IdMw.IdStr, null, false, false);
                pm.PrestazioniIncentivanti = ppipAdapter.GetPpipByPatient(pm.IdMw.IdStr, null, null, null, null, null);
                pm.Pressioni = pressAdapter.GetPressioneByPatient(pm.IdMw.IdStr, null, false);

                pm.Problemi = probAdapter.GetProblemiByPatient(true, pm.IdMw.IdStr, null, false, false, false, false);

                pm.Terapie = terapAdapter.GetTerapieByPatient(pm.IdMw.IdStr, null, null, false, false);
                pm.Vaccini = vaccinoAdapter.GetVaccinoByPatient(pm.IdMw.IdStr, null, TipoEstrazioneVaccino.Tutti);
                // Visits are the only section filtered by both doctor and patient, which is why
                // Medico.IdMw is set before this line.
                pm.Visite = visitaAdapter.GetVisiteByPatient(pm.Medico.IdMw?.IdStr, pm.IdMw.IdStr, null, null, null);
                pm.Descrizioni = descAdapter.GetDescrizioniByPatient(pm.IdMw.IdStr, null, null);
                pm.Impegnative = impAdapter.GetImpegnativeByPatient(pm.IdMw.IdStr, null);
                pm.Allegati = allAdapter.GetAllegatiByPatient(pm.IdMw.IdStr, null, null);
                pm.Consigli = consiglioAdapter.GetConsigliByPatient(pm.IdMw.IdStr, null);
                pm.Richieste = richAdapter.GetRiabilitazioniByPatient(pm.IdMw.IdStr, null);
                pm.Concessioni = concAdapter.GetConcessioniByPatient(pm.IdMw.IdStr, null);
                // The four measurement series come from one adapter through four separate calls.
                pm.RilevazioniAltezza = misureAdapter.GetAltezzeByPatient(pm.IdMw.IdStr, null, false);
                pm.RilevazioniBMI = misureAdapter.GetBmiByPatient(pm.IdMw.IdStr, null, false);
                pm.RilevazioniPeso = misureAdapter.GetMisurePesoByPatient(pm.IdMw.IdStr, null, false);
                pm.RilevazioniGlicemia = misureAdapter.GetGlicemieByPatient(pm.IdMw.IdStr, null, false);
                pm.PianiTerapeutici = pianoAdapter.GetPianiByPatient(pm.IdMw.IdStr, null);
                pm.Registri = regAdapter.GetRegistriByPatient(pm.IdMw.IdStr, null);

                // The only lookup given the IdMw object itself rather than its IdStr.
                pm.SchedeGerontologicheCampania = schGerAdapter.GetSchedaGerontologicaByPatient(pm.IdMw, null, null);

                return pm;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Loads cart_profilo rows whose codice column equals the patient id. An empty id skips the
        /// query. Zero rows or more than one both return null, which MappaPazienteMw handles as a
        /// patient without a profile.
        /// </summary>
        private cart_profilo GetProfiloPaziente(string id)
        {
            try
            {
                if (!string.IsNullOrEmpty(id))
                {
                    ICriterion criterion = Restrictions.Eq("codice", DbType.String, id);
                    List<cart_profilo> lst = Storage.LoadData<cart_profilo>(criterion);
                    if (lst.Count == 1)
                    {
                        return lst[0];
                    }
                }
                return null;
            }            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
        }

        /// <summary>
        /// Queries the extended row through the base getFilter, with the id list in its third
        /// position, the other filters null and -1 as the last argument. As with the profile, only
        /// an exact single match is returned; zero or several give null.
        /// </summary>
        private pazienti_nos02 GetInfoEstesePaziente(string id)
        {
            try
            {
                List<string> lst = new List<string>();
                lst.Add(id);
                List<pazienti_nos02> lstP = getFilter(null, null, lst, null, null, null, null, -1);
                if (lstP.Count == 1)
                {
                    return lstP[0];
                }
                return null;
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
        }

        /// <summary>
        /// Finds the holder doctor in three steps and stops at the first hit: Medico's id, then
        /// Medico's CodiceFiscale, then the patient's CFTitolare. Each step reads titolari first
        /// and queries adaptUser only for an unseen key. Errors are logged and swallowed, so the
        /// caller gets null, or a user found before the error, and only GetDbModel decides whether
        /// that is fatal.
        /// </summary>
        private IUser GetTitolare(PazienteMW paziente)
        {
            if (adaptUser == null)
            {
                adaptUser = new UserAdapter(BackEnd);
            }
            IUser t = null;
            try
            {
                if (paziente.Medico != null)
                {
                    //cerco con id titolare
                    if (paziente.Medico.IdMw != null && !string.IsNullOrEmpty(paziente.Medico.IdMw.IdStr))
                    {
                        if (titolari.ContainsKey(paziente.Medico.IdMw.IdStr))
                        {
                            t = titolari[paziente.Medico.IdMw.IdStr];
                        }
                        else
                        {
                            t = adaptUser.GetUserFromId(paziente.Medico.IdMw.IdStr);
                            // Stored even when null. A later patient with the same doctor id then
                            // moves straight to the CF steps without a new query.
                            titolari.Add(paziente.Medico.IdMw.IdStr, t);
                        }
                    }
                    //cerco con cf medico
                    if (t == null && !string.IsNullOrEmpty(paziente.Medico.CodiceFiscale))
                    {
                        if (titolari.ContainsKey(paziente.Medico.CodiceFiscale))
                        {
                            t = titolari[paziente.Medico.CodiceFiscale];
                        }
                        else
                        {
                            t = adaptUser.GetUserFromCF(paziente.Medico.CodiceFiscale);
                            titolari.Add(paziente.Medico.CodiceFiscale, t);
                        }
                    }
                }
                //se non l'ho trovato con id titolare uso il cf dato nel paziente
                if (t == null && !string.IsNullOrEmpty(paziente.CFTitolare))
                {
                    if (titolari.ContainsKey(paziente.CFTitolare))
                    {
                        t = titolari[paziente.CFTitolare];
                    }
                    else
                    {
                        t = adaptUser.GetUserFromCF(paziente.CFTitolare);
                        titolari.Add(paziente.CFTitolare, t);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
            }
            return t;
        }

        /// <summary>
        /// Fills dizDbModel, keyed by model type, with rows for the patient, the family and each
        /// non-null section list. Null lists are skipped and empty ones add nothing. Each item is
        /// handed to its own adapter, which adds its rows to the shared dictionary.
        /// </summary>
        private void GetDbModel(PazienteMW paziente, bool checkTitolare, Dictionary<Type, IList> dizDbModel)
        {
            // The holder check runs only when requested and when the patient names a doctor or a
            // CFTitolare. With neither, it is skipped and no exception is thrown.
            if (checkTitolare)
            {
                if (paziente.Medico != null || !string.IsNullOrEmpty(paziente.CFTitolare))
                {
                    if (GetTitolare(paziente) == null)
                    {
                        throw new Exception("Titolare non trovato nel database Millewin");
                    }
                }
            }

            dizDbModel = GetIPazienteDbModel(paziente, dizDbModel);

            // Needs paziente.Medico to be non-null even when checkTitolare is false, because its
            // IdMw is read here and handed, with the patient id, to the family adapter.
            famAdapter.GetDbModel(paziente.FamigliaPaziente, paziente.Medico.IdMw, paziente.IdMw, dizDbModel, false);

            if (paziente.Problemi != null)
            {
                foreach (Problema pr in paziente.Problemi)
                {
                    probAdapter.GetDbModel(pr, dizDbModel);
                }
            }
            if (paziente.Esenzioni != null)
            {
                foreach (Esenzione esenz in paziente.Esenzioni)
                {
                    // The only section adapter that also receives the patient itself.
                    eseAdapter.GetDbModel(esenz, paziente, dizDbModel);
                }
            }
            if (paziente.Pressioni != null)
            {
                foreach (MisurePressione press in paziente.Pressioni)
                {
                    pressAdapter.GetDbModel(press, dizDbModel);
                }
            }
            if (paziente.Accertamenti != null)
            {
                foreach (Accertamento acc in paziente.Accertamenti)
                {
                    accAdapter.GetDbModel(acc, dizDbModel);
                }
            }
            if (paziente.RilevazioniAltezza != null)
            {
                // The four measurement series all go to misureAdapter.GetDbModel, called with each
                // item's own type.
                foreach (Altezza alt in paziente.RilevazioniAltezza)
                {
                    misureAdapter.GetDbModel(alt, dizDbModel);
                }
            }
            if (paziente.RilevazioniBMI != null)
            {
                foreach (BMI bmi in paziente.RilevazioniBMI)
                {
                    misureAdapter.GetDbModel(bmi, dizDbModel);
                }
            }
            if (paziente.RilevazioniPeso != null)
            {
                foreach (Peso peso in paziente.RilevazioniPeso)
                {
                    misureAdapter.GetDbModel(peso, dizDbModel);
                }
            }
            if (paziente.RilevazioniGlicemia != null)
            {
                foreach (Glicemia gli in paziente.RilevazioniGlicemia)
                {
                    misureAdapter.GetDbModel(gli, dizDbModel);
                }
            }
            if (paziente.PrestazioniIncentivanti != null)
            {
                foreach (PPIP ppip in paziente.PrestazioniIncentivanti)
                {
                    ppipAdapter.GetDbModel(ppip, dizDbModel);
                }
            }
            if (paziente.Terapie != null)
            {
                foreach (Terapia terap in paziente.Terapie)
                {
                    terapAdapter.GetDbModel(terap, dizDbModel);
                }
            }
            if (paziente.Vaccini != null)
            {
                foreach (Vaccino vacc in paziente.Vaccini)
                {
                    vaccinoAdapter.GetDbModel(vacc, dizDbModel);
                }
            }
            if (paziente.Descrizioni != null)
            {
                foreach (SOVP desc in paziente.Descrizioni)
                {
                    descAdapter.GetDbModel(desc, dizDbModel);
                }
            }
            if (paziente.Certificati != null)
            {
                foreach (Certificato cert in paziente.Certificati)
                {
                    certAdapter.GetDbModel(cert, dizDbModel);
                }
            }
            if (paziente.Richieste != null)
            {
                foreach (Richiesta rich in paziente.Richieste)
                {
                    richAdapter.GetDbModel(rich, dizDbModel);
                }
            }
            if (paziente.Impegnative != null)
            {
                foreach (Impegnativa imp in paziente.Impegnative)
                {
                    impAdapter.GetDbModel(imp, dizDbModel);
                }
            }
            if (paziente.Allegati != null)
            {
                foreach (Allegato alle in paziente.Allegati)
                {
                    allAdapter.GetDbModel(alle, dizDbModel);
                }
            }
            if (paziente.Intolleranze != null)
            {
                foreach (Intolleranza intol in paziente.Intolleranze)
                {
                    intollAdapter.GetDbModel(intol, dizDbModel);
                }
            }
            if (paziente.Consigli != null)
            {
                foreach (Consiglio cons in paziente.Consigli)
                {
                    consiglioAdapter.GetDbModel(cons, dizDbModel);
                }
            }
            if (paziente.PianiTerapeutici != null)
            {
                foreach (PianoTerapeutico pian in paziente.PianiTerapeutici)
                {
                    pianoAdapter.GetDbModel(pian, dizDbModel);
                }
            }
            if (paziente.Registri != null)
            {
                foreach (Registro reg in paziente.Registri)
                {
                    regAdapter.GetDbModel(reg, dizDbModel);
                }
            }
            if (paziente.Concessioni != null)
            {
                foreach (Concessione conc in paziente.Concessioni)
                {
                    concAdapter.GetDbModel(conc, dizDbModel);
                }
            }
            if (paziente.Visite != null)
            {
                foreach (Visita vis in paziente.Visite)
                {
                    visitaAdapter.GetDbModel(vis, dizDbModel);
                }
            }
            if (paziente.SchedeGerontologicheCampania != null)
            {
                foreach (SchedaGerontologica sg in paziente.SchedeGerontologicheCampania)
                {
                    schGerAdapter.GetDbModel(sg, dizDbModel);
                }
            }
        }

        /// <summary>
        /// Lets the problem adapter add its rows first, then copies each known group from
        /// dizDbModel into ret in a fixed order, from pazienti and famiglie down to cart_gero_camp.
        /// Only types named here are passed on, so a group under any other type in dizDbModel is
        /// left out. On an exception it logs and returns null instead of throwing.
        /// </summary>
        private List<object> GetBeansToStore(Dictionary<Type, IList> dizDbModel, PazienteMW paziente)
        {
            List<object> ret = null;
            try
            {
                // Runs before the groups are collected, so any rows it places in dizDbModel are
                // included below. It reads paziente.Medico.IdMw.IdStr, so a patient without a
                // doctor id ends in the catch block.
                probAdapter.AddProblemiMillewin(dizDbModel, paziente.IdMw.IdStr, paziente.Medico.IdMw.IdStr);

                ret = new List<object>();

                // Each entry added is the whole list for one type, as a single object. ret
                // therefore holds at most one element per type, not one per row.
                if (dizDbModel.ContainsKey(typeof(pazienti)))
                {
                    ret.Add(dizDbModel[typeof(pazienti)]);
                }
                if (dizDbModel.ContainsKey(typeof(famiglie)))
                {
                    ret.Add(dizDbModel[typeof(famiglie)]);
                }
                else
                {
                    // famiglie is the only type whose absence is logged; a missing group of any
                    // other type is skipped without a message.
                    logger.Warn("Skipped inserimento famiglia");
                }
                if (dizDbModel.ContainsKey(typeof(nos_002)))
                {
                    ret.Add(dizDbModel[typeof(nos_002)]);
                }
                if (dizDbModel.ContainsKey(typeof(cart_profilo)))
                {
                    ret.Add(dizDbModel[typeof(cart_profilo)]);
                }
                if (dizDbModel.ContainsKey(typeof(cart_accert)))
                {
                    ret.Add(dizDbModel[typeof(cart_accert)]);
                }
                if (dizDbModel.ContainsKey(typeof(cart_problemi)))
                {
                    ret.Add(dizDbModel[typeof(cart_problemi)]);
                }
                if (dizDbModel.ContainsKey(typeof(cart_pazpbl)))
                {
                    ret.Add(dizDbModel[typeof(cart_pazpbl)]);
                }
                if (dizDbModel.ContainsKey(typeof(cart_paz_ese)))
                {
                    ret.Add(dizDbModel[typeof(cart_paz_ese)]);
                }
                if (dizDbModel.ContainsKey(typeof(cart_press)))
                {
                    ret.Add(dizDbModel[typeof(cart_press)]);
                }
                if (dizDbModel.ContainsKey(typeof(cart_incent)))
                {
                    ret.Add(dizDbModel[typeof(cart_incent)]);
                }
                if (dizDbModel.ContainsKey(typeof(cart_terap)))
                {
                    ret.Add(dizDbModel[typeof(cart_terap)]);
                }
                if (dizDbModel.ContainsKey(typeof(cart_vaccini)))
                {
                    ret.Add(dizDbModel[typeof(cart_vaccini)]);
                }
                if (dizDbModel.ContainsKey(typeof(cart_descriz)))
                {
                    ret.Add(dizDbModel[typeof(cart_descriz)]);
                }
                if (dizDbModel.ContainsKey(typeof(cart_certif)))
                {
                    ret.Add(dizDbModel[typeof(cart_certif)]);
                }
                if (dizDbModel.ContainsKey(typeof(cart_impegnative)))
                {
                    ret.Add(dizDbModel[typeof(cart_impegnative)]);
                }
                if (dizDbModel.ContainsKey(typeof(cart_righe_impegnative)))
                {
                    ret.Add(dizDbModel[typeof(cart_righe_impegnative)]);
                }
                if (dizDbModel.ContainsKey(typeof(cart_immagini)))
                {
                    ret.Add(dizDbModel[typeof(cart_immagini)]);
                }
                if (dizDbModel.ContainsKey(typeof(cart_intoll)))
                {
                    ret.Add(dizDbModel[typeof(cart_intoll)]);
                }
                if (dizDbModel.ContainsKey(typeof(cart_consig)))
                {
                    ret.Add(dizDbModel[typeof(cart_consig)]);
                }
                if (dizDbModel.ContainsKey(typeof(cart_riabil)))
                {
                    ret.Add(dizDbModel[typeof(cart_riabil)]);
                }
                if (dizDbModel.ContainsKey(typeof(cart_concessioni_pip)))
                {
                    ret.Add(dizDbModel[typeof(cart_concessioni_pip)]);
                }
                if (dizDbModel.ContainsKey(typeof(cart_visite)))
                {
                    ret.Add(dizDbModel[typeof(cart_visite)]);
                }
                if (dizDbModel.ContainsKey(typeof(cart_scadenze)))
                {
                    ret.Add(dizDbModel[typeof(cart_scadenze)]);
                }
                if (dizDbModel.ContainsKey(typeof(cart_mlocal)))
                {
                    ret.Add(dizDbModel[typeof(cart_mlocal)]);
                }
                if (dizDbModel.ContainsKey(typeof(cart_virtual)))
                {
                    ret.Add(dizDbModel[typeof(cart_virtual)]);
                }
                if (dizDbModel.ContainsKey(typeof(autorizzazioni)))
                {
                    ret.Add(dizDbModel[typeof(autorizzazioni)]);
                }
                if (dizDbModel.ContainsKey(typeof(cart_gero_camp)))
                {
                    ret.Add(dizDbModel[typeof(cart_gero_camp)]);
                }
                               
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                ret = null;
            }
            return ret;

        }

        /// <summary>
        /// This explicit interface member is reachable only through an
        /// IPatientAdapter&lt;PazienteMW&gt; reference and always throws NotSupportedException, so
        /// callers must use the public GetPatientFromCF overloads.
        /// </summary>
        PazienteMW IPatientAdapter<PazienteMW>.GetPatientFromCF(string userId, string cf, bool includePatientsFromAssocianti, out string msgPatientNotFound)
        {
            throw new NotSupportedException();
        }
    }
}
