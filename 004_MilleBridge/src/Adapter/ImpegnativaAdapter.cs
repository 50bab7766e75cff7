/*
 * Moves prescription records between the Beans.Impegnativa bean and two tables: header rows in
 * cart_impegnative and their detail lines in cart_righe_impegnative, linked by patient code
 * (codice) and header rowid (rowid_imp). The read methods build SQL filters with Restrictions and
 * load headers through the inherited Storage. They then load or join the lines and pass both to a
 * MappaImpegnativa overload, which fills a bean and its RigaImpegnativa list. The write paths go
 * the other way: the write-side MappaImpegnativa produces a header only for a Modified bean, plus
 * a row for each Modified line; Store saves these, GetDbModel collects them into a caller's
 * dictionary and Delete uses them to find rows. A separate path returns decoded PDF print buffers
 * from app_queue, which works only when the constructor found that table.
 */
using Beans;
using Elvetia.SqlFilter.Criterion;
using MilleBridge.DBModel;
using MilleBridge.Queue;
using Utility;
using Eu.Teltaza.MilleCommons.Beans;
using Eu.Teltaza.MilleCommons.Utility;
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace MilleBridge.Adapter
{
    /// <summary>
    /// Relies on inherited members (Storage, SaveOnDb, AddToDictionary, GetDelStoryUniqueId). Its
    /// only own state is the queue flag and the data-access object, both set once in the
    /// constructor.
    /// </summary>
    public class ImpegnativaAdapter : Abstract.AbstractAdapter, Interface.IImpegnativaAdapter<Beans.Impegnativa>
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(ImpegnativaAdapter));
        /// <summary>
        /// Set once by the constructor. GetPdfImpegnativePaziente returns an empty dictionary
        /// whenever this is false.
        /// </summary>
        private bool existsAppQueue = false;
        /// <summary>
        /// Created only when the queue table exists, so it is null whenever existsAppQueue is
        /// false.
        /// </summary>
        private AdoQueueDao dao;

        public ImpegnativaAdapter(DBConnectionParams BackEnd) : base(BackEnd)
        {
            // A failure while probing for the table is logged and swallowed, so construction does
            // not fail here. The adapter then behaves as if no queue table existed, and PDF
            // lookups return an empty dictionary.
            try
            {
                existsAppQueue = Storage.tableExists("app_queue");
                if (existsAppQueue) dao = new AdoQueueDao(BackEnd);
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        /// <summary>
        /// Returns null when either argument is null or empty, when no header matches, and also
        /// when more than one header matches the rowid and patient pair; only a single match is
        /// mapped. Exceptions from the queries or the mapping are logged and rethrown.
        /// </summary>
        public Beans.Impegnativa GetImpegnativaByID(string idImpegnativa, string codicePaziente)
        {
            try
            {
                // The prescription id is wrapped in IdMwUser and the patient code in IdMwPatient,
                // and their IdStr values are what the queries compare. Both wrappers are built
                // before the emptiness check.
                Beans.IdMwUser iduser = new Beans.IdMwUser(idImpegnativa);
                Beans.IdMwPatient idpat = new Beans.IdMwPatient(codicePaziente);
                Beans.Impegnativa res = null;
                if (!string.IsNullOrEmpty(idImpegnativa) && !string.IsNullOrEmpty(codicePaziente))
                {
                    // The header is matched on rowid and patient code together; no query in this
                    // adapter uses rowid on its own as a key.
                    ICriterion c = Restrictions.And(
                        Restrictions.Eq("rowid", DbType.String, iduser.IdStr),
                        Restrictions.Eq("codice", DbType.String, idpat.IdStr)
                        );

                    var listaImpegnative = Storage.LoadData<cart_impegnative>(c, null);

                    if (listaImpegnative.Count == 1)
                    {
                        // Lines are fetched by a second query keyed on the stored header rowid
                        // plus the patient code, so lines of another patient that carry the same
                        // rowid_imp are not included.
                        c = Restrictions.And(
                            Restrictions.Eq("rowid_imp", DbType.String, listaImpegnative[0].rowid),
                            Restrictions.Eq("codice", DbType.String, idpat.IdStr)
                            );

                        var righeImpegnative = Storage.LoadData<cart_righe_impegnative>(c, null);

                        res = MappaImpegnativa(listaImpegnative[0], righeImpegnative);
                    }
                }
                return res;
            }
            catch (Exception e)
            {
                logger.Error(e);
                throw e;
            }
        }

        /// <summary>
        /// Every filter is off except the patient and the strict data_upd bound. A null patient
        /// adds no patient condition, and a null date adds no update condition.
        /// </summary>
        public List<Beans.Impegnativa> GetImpegnativeByPatient(string codicePaziente, DateTime? dataAggiornamento)
        {
            return GetImpegnative(codicePaziente, null, dataAggiornamento, null, null, null, false, false, false, false, null);
        }

        /// <summary>
        /// Convenience overload. It fixes titolareAdesso to false, so medicoTitolare is compared
        /// with the header's own titolare_id. It also passes no tariff rowid list and no excluded
        /// prescriber, and leaves soloAnnullate and soloSuggerite false.
        /// </summary>
        public List<Beans.Impegnativa> GetImpegnative(
        string codicePaziente,
        DateTime? dataApertura,
        DateTime? dataAggiornamento,
        DateTime? dataFineEstrazione,
        string medicoTitolare,
        string medicoPrescrittore,
        bool soloDematerializzate,
        bool soloRosse,
        bool soloFuoriLea,
        bool soloConcessiConProgettoDisabilitato,
        List<TipoImpegnativa> tipoPrescritto
    )
        {

            // This one flag drives two filters at once. When it is set, results need concessi_ssn
            // equal to S and a null commento; when it is unset, neither filter applies.
            if (soloConcessiConProgettoDisabilitato)
            {
                return GetImpegnative(
                    codicePaziente,
                    dataApertura,
                    dataAggiornamento,
                    dataFineEstrazione,
                    medicoTitolare,
                    false,
                    medicoPrescrittore,
                    soloDematerializzate,
                    soloRosse,
                    soloFuoriLea,
                    true,
                    true,
                    tipoPrescritto,
                    null,
                    null,
                    false,
                    false
                    );

            }
            else
            {
                return GetImpegnative(
                    codicePaziente,
                    dataApertura,
                    dataAggiornamento,
                    dataFineEstrazione,
                    medicoTitolare,
                    false,
                    medicoPrescrittore,
                    soloDematerializzate,
                    soloRosse,
                    soloFuoriLea,
                    false,
                    false,
                    tipoPrescritto,
                    null,
                    null,
                    false,
                    false
                    );
            }

        }

        /// <summary>
        /// Same as the full overload, with soloSuggerite fixed to false.
        /// </summary>
        public List<Beans.Impegnativa> GetImpegnative(
            string codicePaziente,
            DateTime? dataApertura,
            DateTime? dataAggiornamento,
            DateTime? dataFineEstrazione,
            string medicoTitolare,
            bool titolareAdesso,
            string medicoPrescrittore,
            bool soloDematerializzate,
            bool soloRosse,
            bool soloFuoriLea,
            bool soloConcessiSSN,
            bool soloConProgettoDisabilitato,
            List<TipoImpegnativa> tipoPrescritto,
            List<string> rowidOggettoImpegnativa,
            string escludiPrescrittore,
            bool soloAnnullate)
        {
            return GetImpegnative(
                codicePaziente,
                dataApertura,
                dataAggiornamento,
                dataFineEstrazione,
                medicoTitolare,
                titolareAdesso,
                medicoPrescrittore,
                soloDematerializzate,
                soloRosse,
                soloFuoriLea,
                soloConcessiSSN,
                soloConProgettoDisabilitato,
                tipoPrescritto,
                rowidOggettoImpegnativa,
                escludiPrescrittore,
                soloAnnullate,
                false
            );
        }

        /// <summary>
        /// Builds one header query in which each supplied argument adds a condition, all joined by
        /// And. It then loads the lines of every header found, with one extra query per header.
        /// Null strings, null dates, false flags and a null type list add nothing. Any exception,
        /// including the one raised for an empty tariff rowid list, is logged and rethrown.
        /// </summary>
        public List<Beans.Impegnativa> GetImpegnative(
            string codicePaziente,
            DateTime? dataApertura,
            DateTime? dataAggiornamento,
            DateTime? dataFineEstrazione,
            string medicoTitolare,
            bool titolareAdesso,
            string medicoPrescrittore,
            bool soloDematerializzate,
            bool soloRosse,
            bool soloFuoriLea,
            bool soloConcessiSSN,
            bool soloConProgettoDisabilitato,
            List<TipoImpegnativa> tipoPrescritto,
            List<string> rowidOggettoImpegnativa,
            string escludiPrescrittore,
            bool soloAnnullate,
            bool soloSuggerite
            )
        {
            try
            {
                List<Beans.Impegnativa> listaImpegnative = new List<Beans.Impegnativa>();

                // The optional joins to nos_002 and cart_righe_impegnative can return the same
                // header once for each matching joined row. Selecting only the header columns with
                // distinct collapses those duplicates into one row per header.
                string joinClause = "select distinct i.* from cart_impegnative i ";

                List<ICriterion> condList = new List<ICriterion>();
                if (!string.IsNullOrEmpty(codicePaziente))
                {
                    condList.Add(Restrictions.Eq("i.codice", DbType.String, codicePaziente));
                }

                if (dataAggiornamento.HasValue)
                {
                    // Strict greater-than, so a header whose data_upd equals dataAggiornamento
                    // exactly is excluded.
                    condList.Add(Restrictions.Gt("i.data_upd", System.Data.DbType.DateTime, dataAggiornamento.Value));
                }

                if (!string.IsNullOrEmpty(medicoTitolare))
                {
                    // titolareAdesso decides where the doctor is looked up. True joins nos_002 on
                    // the patient code and compares its pa_medi column; false compares the
                    // titolare_id stored on the header.
                    if (titolareAdesso)
                    {
                        joinClause = joinClause + " join nos_002 n on i.codice = n.codice ";
                        condList.Add(Restrictions.Eq("n.pa_medi", DbType.String, medicoTitolare));
                    }
                    else
                    {
                        condList.Add(Restrictions.Eq("i.titolare_id", DbType.String, medicoTitolare));
                    }

                }

                if (!string.IsNullOrEmpty(medicoPrescrittore))
                {
                    condList.Add(Restrictions.Eq("i.prescrittore_id", DbType.String, medicoPrescrittore));
                }

                if (dataApertura.HasValue)
                {
                    // Both bounds compare as DbType.Date and both are inclusive, so passing the
                    // same day for dataApertura and dataFineEstrazione keeps the headers opened on
                    // that day.
                    condList.Add(Restrictions.Ge("i.data_open", System.Data.DbType.Date, dataApertura.Value));
                }
                if (dataFineEstrazione.HasValue)
                {
                    condList.Add(Restrictions.Le("i.data_open", System.Data.DbType.Date, dataFineEstrazione.Value));
                }
                // A header counts here when its commento matches at least one of the four LIKE
                // patterns and does not match the cancellation pattern (case-insensitive).
                if (soloDematerializzate)
                {
                    List<ICriterion> orDemater = new List<ICriterion>();
                    orDemater.Add(Restrictions.Like("i.commento", "%#?2_@%"));
                    orDemater.Add(Restrictions.Like("i.commento", "%#?2._@%"));
                    orDemater.Add(Restrictions.Like("i.commento", "%#?03@%"));
                    orDemater.Add(Restrictions.Like("i.commento", "%#?0.3@%"));
                    var dematerOrClause = Restrictions.And(Restrictions.Or(orDemater.ToArray()), Restrictions.NotILike("i.commento", "%@?ANNULLATA@%"));
                    // Skip Cancellate
                    condList.Add(dematerOrClause);
                }
                // This is the complement of the dematerialized set on the same four patterns,
                // narrowed further to concessi_ssn other than N and to non-cancelled headers.
                // Setting soloDematerializzate and soloRosse together therefore returns no rows.
                if (soloRosse)
                {
                    var rosseAndClause =
                        Restrictions.And(
                            Restrictions.NotLike("i.commento", "%#?2_@%"),
                            Restrictions.NotLike("i.commento", "%#?2._@%"),
                            Restrictions.NotLike("i.commento", "%#?03@%"),
                            Restrictions.NotLike("i.commento", "%#?0.3@%")
                        );
                    //non fuori lea
                    var notFuoriLeaCriterion = Restrictions.NotEq("i.concessi_ssn", DbType.String, "N");

                    // Skip Cancellate
                    var notDelete = Restrictions.NotILike("i.commento", "%@?ANNULLATA@%");

                    var andCriterion = Restrictions.And(rosseAndClause, notFuoriLeaCriterion, notDelete);
                    condList.Add(andCriterion);
                }
                if (soloFuoriLea)
                {
                    condList.Add(Restrictions.Eq("i.concessi_ssn", DbType.String, "N"));
                    // Skip Cancellate
                    condList.Add(Restrictions.NotILike("i.commento", "%@?ANNULLATA@%"));
                }
                // Combined with soloFuoriLea, this requires concessi_ssn to be both S and N, so no
                // header passes.
                if (soloConcessiSSN)
                {
                    condList.Add(Restrictions.Eq("i.concessi_ssn", DbType.String, "S"));
                }
                if (soloConProgettoDisabilitato)
                {
                    // A null commento matches none of the LIKE patterns, so combining this filter
                    // with soloDematerializzate returns nothing.
                    condList.Add(Restrictions.IsNull("i.commento"));
                }

                // Each TipoImpegnativa is converted to its tipo_operaz code, and values that
                // convert to null or empty are dropped. If none survive, no type condition is
                // added, which widens the result rather than emptying it.
                if (tipoPrescritto != null)
                {
                    List<Object> codiceTipoImpegnativa = new List<Object>();
                    foreach (TipoImpegnativa tipoImpegnativa in tipoPrescritto)
                    {
                        string tipoImp = Utils.ConvertTipoImpegnativa(tipoImpegnativa);
                        if (!string.IsNullOrEmpty(tipoImp))
                        {
                            codiceTipoImpegnativa.Add(tipoImp);
                        }
                    }
                    if (codiceTipoImpegnativa.Count > 0)
                    {
                        condList.Add(Restrictions.In("i.tipo_operaz", DbType.String, codiceTipoImpegnativa));
                    }

                    // The tariff filter applies only when exactly one type code survived. With two
                    // or more codes, or with a null list, rowidOggettoImpegnativa is ignored. A
                    // list that is non-null but empty is rejected with an exception instead of
                    // matching nothing.
                    if (codiceTipoImpegnativa.Count == 1 && rowidOggettoImpegnativa != null)
                    {
                        if (rowidOggettoImpegnativa.Count > 0)
                        {
                            // The join lets the header query test ri.rowid_tar. It only decides
                            // which headers qualify, because every header's lines are reloaded in
                            // full afterwards.
                            joinClause = joinClause + " join cart_righe_impegnative ri on i.codice = ri.codice and i.rowid = ri.rowid_imp ";

                            List<Object> idTariffe = new List<Object>();
                            foreach (string rowid in rowidOggettoImpegnativa)
                            {
                                idTariffe.Add(rowid);
                            }

                            condList.Add(Restrictions.In("ri.rowid_tar", DbType.String, idTariffe));
                        }
                        else
                        {
                            logger.Warn("ImpegnativaAdapter: limitata la ricerca a una lista di id vuota");
                            throw new Exception("Indicare almeno un rowid per poter filtrare correttamente");
                        }
                    }
                }

                if (!string.IsNullOrEmpty(escludiPrescrittore))
                {
                    condList.Add(Restrictions.NotEq("i.prescrittore_id", DbType.String, escludiPrescrittore));
                }

                // Matches the same cancellation pattern that the other flags exclude, so combining
                // soloAnnullate with soloDematerializzate, soloRosse or soloFuoriLea returns no
                // rows.
                if (soloAnnullate)
                {
                    condList.Add(Restrictions.ILike("i.commento", "%@?ANNULLATA@%"));
                }
                if (soloSuggerite)
                {
                    // Compares marca_sra_s with the string 1. The read mapping exposes the same
                    // column under the Marche key marca_sra_s.
                    condList.Add(Restrictions.Eq("marca_sra_s", DbType.String, "1"));
                }

                ICriterion whereClause = null;

                // With no conditions, whereClause stays null; a single condition is used as is;
                // several are wrapped in one And. For example, a patient code plus soloFuoriLea
                // puts three entries in the list: codice, concessi_ssn = N and not cancelled.
                if (condList.Count != 0)
                {
                    if (condList.Count > 1)
                    {
                        whereClause = Restrictions.And(condList.ToArray());
                    }
                    else
                    {
                        whereClause = condList[0];
                    }
                }

                // Newest opening date first. The returned list keeps this order because headers
                // are mapped one by one in query order.
                string sortClause = " order by i.data_open DESC";


                var TestataList = Storage.LoadData<cart_impegnative>(joinClause, whereClause, sortClause);
                if (TestataList.Count > 0)
                {
                    foreach (cart_impegnative testata in TestataList)
                    {
                        // Lines are loaded per header by patient code and header rowid, with no
                        // tariff filter. A prescription selected through rowidOggettoImpegnativa
                        // therefore still carries all of its lines.
                        ICriterion c = Restrictions.And(
                        Restrictions.Eq("codice", DbType.String, testata.codice),
                        Restrictions.Eq("rowid_imp", DbType.String, testata.rowid)
                        );
                        var listaRighe = Storage.LoadData<cart_righe_impegnative>(c, null);

                        Beans.Impegnativa riga = MappaImpegnativa(testata, listaRighe);
                        if (riga != null)
                        {
                            listaImpegnative.Add(riga);
                        }
                    }
                }

                return listaImpegnative;
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
        }

        /// <summary>
        /// Returns the headers of all patients updated strictly after dataAggiornamento. Passing
        /// null turns off the date filter as well.
        /// </summary>
        public List<Beans.Impegnativa> GetImpegnative(DateTime? dataAggiornamento)
        {
           return GetImpegnativeByPatient(null, dataAggiornamento);
        }

        /// <summary>
        /// Builds a bean from one header row and line rows that were already loaded; it runs no
        /// queries. Most fields are copied one to one. The identifiers, exemption, SSN flag,
        /// package count and the values parsed out of commento are converted. Exceptions are logged
        /// and rethrown.
        /// </summary>
        private Beans.Impegnativa MappaImpegnativa(cart_impegnative ci, List<cart_righe_impegnative> righe_liste)
        {
            try
            {
                Beans.Impegnativa imp = new Beans.Impegnativa(false);
                imp.IdPazienteMw = MilleBridgeUtility.GetIdPatient(ci.codice);
                imp.Id = ci.rowid;
                imp.Data = ci.data_open;
                imp.DataAggiornamento = ci.data_upd;
                // A null otto_per_regione becomes an empty string, so the bean does not carry null
                // there.
                imp.OttoPerRegione = ci.otto_per_regione != null ? ci.otto_per_regione : string.Empty;
                // Doctor identifiers are converted only when the column has a value, so an empty
                // column leaves the matching bean property unset instead of wrapping an empty id.
                if (!string.IsNullOrEmpty(ci.userid))
                {
                    imp.IdMedico = MilleBridgeUtility.GetIdUser(ci.userid);
                }
                if (!string.IsNullOrEmpty(ci.titolare_id))
                {
                    imp.IdMedicoTitolare = MilleBridgeUtility.GetIdUser(ci.titolare_id);
                }

                if (!string.IsNullOrEmpty(ci.prescrittore_id))
                {
                    imp.IdMedicoPrescrittore = MilleBridgeUtility.GetIdUser(ci.prescrittore_id);
                }

                // Marche gets one entry for each non-empty marca_ column, keyed by the column
                // name. The write-side mapping recognises exactly these key names when it copies
                // the entries back.
                if (imp.Marche == null)
                {
                    imp.Marche = new Dictionary<string, string>();
                }

                if (!string.IsNullOrEmpty(ci.marca_a))
                {
                    imp.Marche.Add("marca_a", ci.marca_a);
                }
                if (!string.IsNullOrEmpty(ci.marca_r))
                {
                    imp.Marche.Add("marca_r", ci.marca_r);
                }

                if (imp.EsenzioneImpegnativa == null)
                {
                    // An Esenzione is created only if at least one of cod_ese, num_ese and
                    // icd9_ese is non-empty. When all three are empty, no Esenzione is attached.
                    if (!(string.IsNullOrEmpty(ci.cod_ese) && string.IsNullOrEmpty(ci.num_ese) && string.IsNullOrEmpty(ci.icd9_ese)))
                    {
                        imp.EsenzioneImpegnativa = new Esenzione();
                        imp.EsenzioneImpegnativa.Codice = ci.cod_ese;
                        imp.EsenzioneImpegnativa.Numero = ci.num_ese;
                        imp.EsenzioneImpegnativa.Icd9 = ci.icd9_ese;
                    }
                }

                // Utils.ConvertTipoImpegnativa turns tipo_operaz into TipoRicetta here. Its other
                // overload turns a TipoImpegnativa back into a tipo_operaz code for the filters
                // and for writes.
                imp.TipoRicetta = Utils.ConvertTipoImpegnativa(ci.tipo_operaz);

                imp.BAR1BAR2 = ci.id_imp;
                // S maps to true and N to false. Any other value, including null, leaves
                // IsConcessoSSN at the bean's default. On write, only a flag that has a value
                // produces S or N.
                if (ci.concessi_ssn == "S")
                {
                    imp.IsConcessoSSN = true;
                }
                else if( ci.concessi_ssn == "N")
                {
                    imp.IsConcessoSSN = false;
                }

                imp.Motivo = ci.motivo;

                imp.QuesitoDiagnostico = ci.sintesi;

                imp.Commento = ci.commento;

                imp.Urgenza = ci.urgenza;

                if (!string.IsNullOrEmpty(ci.marca_non_esente))
                {
                    imp.Marche.Add("marca_non_esente", ci.marca_non_esente);
                }
                if (!string.IsNullOrEmpty(ci.marca_stampa_pc))
                {
                    imp.Marche.Add("marca_stampa_pc", ci.marca_stampa_pc);
                }
                if (!string.IsNullOrEmpty(ci.marca_sra_s))
                {
                    imp.Marche.Add("marca_sra_s", ci.marca_sra_s);
                }
                if (!string.IsNullOrEmpty(ci.marca_sra_r))
                {
                    imp.Marche.Add("marca_sra_r", ci.marca_sra_r);
                }
                if (!string.IsNullOrEmpty(ci.marca_sra_a))
                {
                    imp.Marche.Add("marca_sra_a", ci.marca_sra_a);
                }
                if (!string.IsNullOrEmpty(ci.marca_urg_b))
                {
                    imp.Marche.Add("marca_urg_b", ci.marca_urg_b);
                }
                if (!string.IsNullOrEmpty(ci.marca_urg_d))
                {
                    imp.Marche.Add("marca_urg_d", ci.marca_urg_d);
                }
                if (!string.IsNullOrEmpty(ci.marca_urg_p))
                {
                    imp.Marche.Add("marca_urg_p", ci.marca_urg_p);
                }
                if (!string.IsNullOrEmpty(ci.marca_urg_u))
                {
                    imp.Marche.Add("marca_urg_u", ci.marca_urg_u);
                }
                imp.RossaNotaRiga1 = ci.nota_1;
                imp.RossaNotaRiga2 = ci.nota_2;
                // Asl is created if needed and always receives sigla_pr_asl, even when that value
                // is null.
                if (imp.Asl == null)
                {
                    imp.Asl = new Eu.Teltaza.MilleCommons.Beans.Asl();
                }
                imp.Asl.Codice = ci.sigla_pr_asl;

                imp.Tipo = ci.tipo_ricetta;

                // On failure, TryParse overwrites confezioni with 0, so the initial 1 never
                // reaches the bean. A non-numeric or null totale_conf leaves Confezioni at its
                // default, while for example 003 gives 3.
                int confezioni = 1;
                if (int.TryParse(ci.totale_conf, out confezioni))
                {
                    imp.Confezioni = confezioni;
                }

                // These seven values have no columns of their own; each is extracted from commento
                // by an ImpegnativaUtils helper. The write path rebuilds commento from the bean
                // with EncodeComment.
                imp.NRE = ImpegnativaUtils.GetNRE(imp.Commento);
                imp.NRBE = ImpegnativaUtils.GetNRBE(imp.Commento);
                imp.PINNRBE = ImpegnativaUtils.GetPINNRBE(imp.Commento);
                imp.Protocollo = ImpegnativaUtils.GetProtocollo(imp.Commento);
                imp.XdImpegnativa = ImpegnativaUtils.GetSACprotocol(imp.Commento);
                imp.TipoDematerializzazione = ImpegnativaUtils.GetTipo(imp.Commento);
                imp.Progetto = ImpegnativaUtils.GetProgetto(imp.Commento);
                imp.Prelievo = ci.prelievo;
                imp.Eta = ci.eta_r;
                imp.EsenzioneStampataSuRicetta = ci.num_ese_r;
                imp.CodiceIdentificativoIstituzionale = ci.retro_cod_ist;
                imp.CodiceIdentificativoPersonale = ci.retro_num_id_pers;
                imp.NumeroTessera = ci.retro_num_tessera;
                imp.RetroRicetta_StatoEstero = ci.retro_stato_estero;


                if (imp.ListaIdDettagli == null)
                {
                    imp.ListaIdDettagli = new List<RigaImpegnativa>();
                }

                // Every supplied line is mapped, in list order. Lines are not checked against the
                // header's rowid here, so the caller's query must already have selected the right
                // ones.
                foreach (cart_righe_impegnative riga in righe_liste)
                {
                    RigaImpegnativa imprs = new RigaImpegnativa(false);
                    imprs.Id = riga.rowid;
                    imprs.IdPrescrizione = riga.rowid_tar;
                    imprs.NumeroConfezioni = riga.num_pezzi;
                    imprs.DataAggiornamento = riga.data_upd;
                    imprs.PrescrizioneNumero = riga.num_ordine;

                    // EnableRegister is called on each line, and then on the header, only after
                    // all their properties are assigned. The write path later decides what to
                    // persist from the Modified flags of these same objects.
                    imprs.EnableRegister();

                    imp.ListaIdDettagli.Add(imprs);
                }
                imp.EnableRegister();

                return imp;
            }
            catch (Exception e)
            {
                logger.Error(e);
                throw e;
            }
        }
        /// <summary>
        /// Converts only the lines whose Modified flag is set into cart_righe_impegnative rows;
        /// unchanged lines are omitted. A line that throws is logged and skipped, so the others
        /// still go through. A failure outside the loop, such as a null ListaIdDettagli, is logged
        /// and null is returned.
        /// </summary>
        private List<cart_righe_impegnative> ConvertToCartRigheImpegnative(Beans.Impegnativa impegnativa)
        {
            try
            {

                List<cart_righe_impegnative> lista = new List<cart_righe_impegnative>();
                foreach (RigaImpegnativa riga in impegnativa.ListaIdDettagli)
                {
                    if (riga.Modified)
                    {
                        try
                        {

                            cart_righe_impegnative crsa = new cart_righe_impegnative();

                            // Without a patient id, codice stays unset on the row.
                            if (impegnativa.IdPazienteMw != null)
                            {
                                crsa.codice = impegnativa.IdPazienteMw.IdStr;
                            }
                            if (riga.DataAggiornamento.HasValue)
                            {
                                crsa.data_upd = riga.DataAggiornamento.Value;
                                crsa.time_last = riga.DataAggiornamento.Value;
                            }
                            crsa.data_upd = DateTime.Now;
                            crsa.time_last = DateTime.Now;
                            crsa.rowid_tar = riga.IdPrescrizione;
                            // num_pezzi is assigned only when NumeroConfezioni has a value;
                            // otherwise the row keeps the model's default.
                            if (riga.NumeroConfezioni.HasValue)
                                crsa.num_pezzi = riga.NumeroConfezioni.Value;

                            // A line without an Id is treated as new and receives a fresh id from
                            // getUid6. That id is written only to the row, not back to the
                            // RigaImpegnativa.
                            if (string.IsNullOrEmpty(riga.Id))
                            {
                                crsa.rowid = MilleBridgeUtility.getUid6();
                            }
                            else
                            {
                                crsa.rowid = riga.Id;
                            }
                            // The link to the header is the bean's Id, which is the same value the
                            // header row receives as its rowid.
                            crsa.rowid_imp = impegnativa.Id;

                            crsa.num_ordine = riga.PrescrizioneNumero;

                            lista.Add(crsa);
                        }
                        catch (Exception e)
                        {
                            logger.Error(this, e);
                        }
                    }
                }

                return lista;
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                return null;
            }
        }
        /// <summary>
        /// Returns a pair: the header row, or null when the bean is not Modified, and the converted
        /// Modified lines, which are built in both cases. For a modified bean it first overwrites
        /// impegnativa.Commento with the result of EncodeComment, which changes the caller's bean.
        /// It then copies the fields back to their columns, reversing the read mapping.
        /// </summary>
        private KeyValuePair<cart_impegnative, List<cart_righe_impegnative>> MappaImpegnativa(Beans.Impegnativa impegnativa)
        {
            try
            {
                cart_impegnative ci = new cart_impegnative();

                if (impegnativa.Modified == true)
                {
                    impegnativa.Commento = ImpegnativaUtils.EncodeComment(impegnativa);

                    if (impegnativa.EsenzioneImpegnativa != null)
                    {
                        ci.cod_ese = impegnativa.EsenzioneImpegnativa.Codice;
                        ci.icd9_ese = impegnativa.EsenzioneImpegnativa.Icd9;
                        ci.num_ese = impegnativa.EsenzioneImpegnativa.Numero;
                    }
                    if (impegnativa.IdPazienteMw != null)
                    {
                        ci.codice = impegnativa.IdPazienteMw.IdStr;
                    }
                    ci.commento = impegnativa.Commento;


                    if (impegnativa.IsConcessoSSN.HasValue)
                    {
                        ci.concessi_ssn = impegnativa.IsConcessoSSN.Value ? "S" : "N";
                    }

                    ci.data_open = impegnativa.Data;

                    // data_upd and time_last are stamped with the local clock at mapping time; the
                    // bean's DataAggiornamento is not written to the header.
                    ci.data_upd = DateTime.Now;

                    ci.time_last = DateTime.Now;

                    ci.id_imp = impegnativa.BAR1BAR2;

                    // Each Marche key that equals one of the eleven supported column names sets
                    // that column. Unknown keys are ignored, and a column whose key is absent
                    // stays unset.
                    if (impegnativa.Marche != null)
                    {
                        foreach (KeyValuePair<string, string> marca in impegnativa.Marche)
                        {
                            if (marca.Key == "marca_a")
                            {
                                ci.marca_a = marca.Value;
                            }
                            else if (marca.Key == "marca_r")
                            {
                                ci.marca_r = marca.Value;
                            }
                            else if (marca.Key == "marca_sra_s")
                            {
                                ci.marca_sra_s = marca.Value;
                            }
                            else if (marca.Key == "marca_sra_r")
                            {
                                ci.marca_sra_r = marca.Value;
                            }
                            else if (marca.Key == "marca_sra_a")
                            {
                                ci.marca_sra_a = marca.Value;
                            }
                            else if (marca.Key == "marca_urg_b")
                            {
                                ci.marca_urg_b = marca.Value;
                            }
                            else if (marca.Key == "marca_urg_d")
                            {
                                ci.marca_urg_d = marca.Value;
                            }
                            else if (marca.Key == "marca_urg_p")
                            {
                                ci.marca_urg_p = marca.Value;
                            }
                            else if (marca.Key == "marca_urg_u")
                            {
                                ci.marca_urg_u = marca.Value;
                            }
                            else if (marca.Key == "marca_non_esente")
                            {
                                ci.marca_non_esente = marca.Value;
                            }
                            else if (marca.Key == "marca_stampa_pc")
                            {
                                ci.marca_stampa_pc = marca.Value;
                            }
                        }
                    }

                    ci.motivo = impegnativa.Motivo;

                    ci.nota_1 = impegnativa.RossaNotaRiga1;

                    ci.nota_2 = impegnativa.RossaNotaRiga2;

                    ci.num_ese_r = impegnativa.EsenzioneStampataSuRicetta;

                    ci.otto_per_regione = impegnativa.OttoPerRegione;

                    ci.prelievo = impegnativa.Prelievo;

                    if (impegnativa.IdMedicoPrescrittore != null)
                    {
                        ci.prescrittore_id = impegnativa.IdMedicoPrescrittore.IdStr;
                    }

                    ci.retro_cod_ist = impegnativa.CodiceIdentificativoIstituzionale;

                    ci.retro_num_id_pers = impegnativa.CodiceIdentificativoPersonale;

                    ci.retro_num_tessera = impegnativa.NumeroTessera;

                    ci.retro_stato_estero = impegnativa.RetroRicetta_StatoEstero;

                    ci.eta_r = impegnativa.Eta;

                    // This rowid is the header key that Delete searches on and that the line rows
                    // point to through rowid_imp.
                    ci.rowid = impegnativa.Id;

                    if (impegnativa.Asl != null)
                    {
                        ci.sigla_pr_asl = impegnativa.Asl.Codice;
                    }

                    ci.sintesi = impegnativa.QuesitoDiagnostico;

                    ci.tipo_ricetta = impegnativa.Tipo;

                    if (impegnativa.TipoRicetta.HasValue)
                    {
                        ci.tipo_operaz = Utils.ConvertTipoImpegnativa(impegnativa.TipoRicetta.Value);
                    }

                    if (impegnativa.IdMedicoTitolare != null)
                    {
                        ci.titolare_id = impegnativa.IdMedicoTitolare.IdStr;
                    }

                    // Confezioni is written zero-padded to three digits, so 7 becomes 007. A count
                    // of 0 or less becomes 001, and 1234 stays 1234 because PadLeft never
                    // truncates.
                    if (impegnativa.Confezioni > 0)
                    {
                        ci.totale_conf = impegnativa.Confezioni.ToString().PadLeft(3, '0');
                    }
                    else
                    {
                        ci.totale_conf = "001";
                    }

                    ci.urgenza = impegnativa.Urgenza;

                    // userid falls back in order to IdMedico, then IdMedicoPrescrittore, then
                    // IdMedicoTitolare. With none of the three, it stays unset.
                    if (impegnativa.IdMedico != null)
                    {
                        ci.userid = impegnativa.IdMedico.IdStr;
                    }
                    else if (impegnativa.IdMedicoPrescrittore != null)
                    {
                        ci.userid = impegnativa.IdMedicoPrescrittore.IdStr;
                    }
                    else if (impegnativa.IdMedicoTitolare != null)
                    {
                        ci.userid = impegnativa.IdMedicoTitolare.IdStr;
                    }
                }
                else
                {
                    ci = null;
                }
                // Lines are converted even when the header was skipped, so an unchanged header
                // with edited lines yields a null key and a non-empty list.
                List<cart_righe_impegnative> listaRighe = ConvertToCartRigheImpegnative(impegnativa);

                return new KeyValuePair<cart_impegnative, List<cart_righe_impegnative>>(ci, listaRighe);
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                // On any failure both parts are null, so Store and GetDbModel leave this
                // prescription out without raising an error.
                return new KeyValuePair<cart_impegnative, List<cart_righe_impegnative>>(null, null);
            }
        }

        /// <summary>
        /// Maps each non-null bean, passes every header and line through
        /// LenghtChecker.GetInsertableObject with false, and saves them together through SaveOnDb.
        /// A null input returns false; exceptions are logged and rethrown.
        /// </summary>
        public bool Store(List<Beans.Impegnativa> impegnative, bool forceInsert)
        {
            try
            {
                if (impegnative == null)
                {
                    return false;
                }

                bool store = false;

                List<cart_impegnative> listaImpegnative = new List<cart_impegnative>();
                List<cart_righe_impegnative> listaRigheImpegnativa = new List<cart_righe_impegnative>();

                List<object> listaTotale = new List<object>();

                foreach (Beans.Impegnativa impegnativa in impegnative)
                {
                    if (impegnativa != null)
                    {
                        KeyValuePair<cart_impegnative, List<cart_righe_impegnative>> kvp = MappaImpegnativa(impegnativa);
                        // Headers and lines are gathered independently, so the lines of an
                        // unchanged header still enter listaRigheImpegnativa.
                        if (kvp.Key != null)
                        {
                            cart_impegnative ci = LenghtChecker.GetInsertableObject<cart_impegnative>(kvp.Key, false);
                            listaImpegnative.Add(ci);
                        }
                        if (kvp.Value != null)
                        {
                            foreach (cart_righe_impegnative rai in kvp.Value)
                            {
                                cart_righe_impegnative rotate = LenghtChecker.GetInsertableObject<cart_righe_impegnative>(rai, false);
                                listaRigheImpegnativa.Add(rotate);
                            }
                        }
                    }
                }
                // Nothing is saved unless at least one header was produced. A batch in which only
                // lines changed therefore writes nothing and returns false.
                if (listaImpegnative.Count > 0)
                {
                    // The header list is added before the line list, which fixes the order in
                    // which SaveOnDb receives them.
                    listaTotale.Add(listaImpegnative);
                    if (listaRigheImpegnativa.Count > 0)
                    {
                        listaTotale.Add(listaRigheImpegnativa);
                    }
                    // Success requires the count from SaveOnDb to reach the number of input beans,
                    // null entries included. For example, three beans of which one is null still
                    // need a result of at least 3.
                    if (SaveOnDb(listaTotale, forceInsert) >= impegnative.Count)
                    {
                        store = true;
                    }
                }

                return store;
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
        }

        /// <summary>
        /// Adds the header and its lines to the caller's Type-keyed dictionary through the
        /// inherited AddToDictionary instead of saving them. Each record goes through
        /// LenghtChecker.GetInsertableObject with true rather than the false that Store uses.
        /// Unlike Store, lines are added only when the header itself was produced, so a bean that
        /// is not Modified contributes nothing.
        /// </summary>
        public void GetDbModel(Beans.Impegnativa objImpegnativa, Dictionary<Type, System.Collections.IList> dizDbModel)
        {

            KeyValuePair<cart_impegnative, List<cart_righe_impegnative>> kvp = MappaImpegnativa(objImpegnativa);
            if (kvp.Key != null)
            {
                cart_impegnative ci = LenghtChecker.GetInsertableObject<cart_impegnative>(kvp.Key, true);
                AddToDictionary(dizDbModel, ci);
                if (kvp.Value != null && kvp.Value.Count > 0)
                {
                    foreach (cart_righe_impegnative rai in kvp.Value)
                    {
                        cart_righe_impegnative rotate = LenghtChecker.GetInsertableObject<cart_righe_impegnative>(rai, true);
                        AddToDictionary(dizDbModel, rotate);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes header rows found by patient code and rowid, and can record each deletion in
        /// delstory. Returns the sum of the counts that DeleteData reports; a null list returns -1
        /// rather than 0.
        /// </summary>
        public int Delete(List<Beans.Impegnativa> impegnative, Beans.Interface.IIdMw userId, bool inserisciInDelStory)
        {
            //import non avvenuto
            if (impegnative == null)
            {
                return -1;
            }

            int deleted = 0;

            List<cart_impegnative> listaImpegnative = new List<cart_impegnative>();
            List<cart_righe_impegnative> listaRigheImpegnativa = new List<cart_righe_impegnative>();

            try
            {
                foreach (Beans.Impegnativa impegnativa in impegnative)
                {
                    if (impegnativa != null)
                    {
                        // The mapping is reused here only to obtain codice and rowid. A Modified
                        // bean yields a full header, while an unmodified bean with a patient id
                        // gets a minimal header holding just those two values. An unmodified bean
                        // without a patient id is not deleted.
                        KeyValuePair<cart_impegnative, List<cart_righe_impegnative>> kvp = MappaImpegnativa(impegnativa);

                        if (kvp.Key != null)
                        {
                            listaImpegnative.Add(kvp.Key);
                        }
                        else if (impegnativa.IdPazienteMw != null)
                        {
                            cart_impegnative testata = new cart_impegnative();
                            testata.codice = impegnativa.IdPazienteMw.IdStr;
                            testata.rowid = impegnativa.Id;
                            listaImpegnative.Add(testata);
                        }
                        if (kvp.Value != null)
                        {
                            listaRigheImpegnativa.AddRange(kvp.Value);
                        }
                    }
                }

            }
            catch (Exception e)
            {
                // A failure while collecting headers is logged, and deletion continues with the
                // headers gathered so far.
                logger.Error(e);
            }

            foreach (cart_impegnative ci in listaImpegnative)
            {
                try
                {
                    List<ICriterion> critList = new List<ICriterion>();

                    if (!string.IsNullOrEmpty(ci.codice))
                    {
                        critList.Add(Restrictions.Eq("codice", System.Data.DbType.String, ci.codice));
                    }

                    if (!string.IsNullOrEmpty(ci.rowid))
                    {
                        critList.Add(Restrictions.Eq("rowid", System.Data.DbType.String, ci.rowid));
                    }

                    // Deletion requires both codice and rowid. If either is empty the header is
                    // skipped, so no call deletes by patient code alone.
                    if (critList.Count > 1)
                    {
                        ICriterion finalCrit = Restrictions.And(critList.ToArray());
                        //scrittura su delstory
                        delstory ds = null;
                        // The delstory row records the table, the patient, the row id, the user,
                        // and one timestamp used for both data_upd and time_last; it is passed to
                        // DeleteData together with the criterion. If userId is null this throws,
                        // and that header is logged and skipped.
                        if (inserisciInDelStory)
                        {
                            ds = new delstory();
                            ds.codice = ci.codice;
                            ds.data_upd = DateTime.Now;
                            ds.ds_id = GetDelStoryUniqueId();
                            ds.riga_id = ci.rowid;
                            ds.tabella = "cart_impegnative";
                            ds.time_last = ds.data_upd;
                            ds.userid = userId.IdStr;

                        }

                        // Each header is deleted inside its own try block, so one failure does not
                        // stop the rest. Only DeleteData calls that return normally add to the
                        // total.
                        deleted += Storage.DeleteData<cart_impegnative>(finalCrit, ds);
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e);
                }
            }


            return deleted;
        }

        /// <summary>
        /// Groups joined rows into a two-level cache keyed by patient code and then by header
        /// rowid. The first row of a header becomes a bean with one line, and each further row of
        /// that header appends one line. Rows that are null or lack codice or rowid are dropped.
        /// Example: rows (P1,A,l1), (P1,A,l2) and (P1,B,l3) give P1 → {A: lines l1 and l2; B: line
        /// l3}.
        /// </summary>
        private void addToDiz(Dictionary<string, Dictionary<string, Beans.Impegnativa>> dizImpegnative, cart_impegnative_con_righe cir)
        {
            if (cir == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(cir.codice) || string.IsNullOrEmpty(cir.rowid))
            {
                return;
            }
            if (dizImpegnative.ContainsKey(cir.codice))
            {
                var dizR = dizImpegnative[cir.codice];
                if (dizR.ContainsKey(cir.rowid))
                {
                    //aggiungi la riga alla prescrizione già presente in cache
                    Beans.RigaImpegnativa rigaImp = mappaRiga(cir);
                    dizImpegnative[cir.codice][cir.rowid].ListaIdDettagli.Add(rigaImp);
                }
                else
                {
                    Beans.Impegnativa impegnativa = MappaImpegnativa(cir);
                    dizR.Add(cir.rowid, impegnativa);
                }
            }
            else
            {
                Beans.Impegnativa impegnativa = MappaImpegnativa(cir);
                Dictionary<string, Beans.Impegnativa> dict = new Dictionary<string, Beans.Impegnativa>();
                dict.Add(cir.rowid, impegnativa);
                dizImpegnative.Add(cir.codice, dict);
            }
        }

        /// <summary>
        /// Uses a single joined query instead of one query per header: each result row is a header
        /// plus one line, and addToDiz regroups them. Because the join is an inner join, headers
        /// without lines never appear. A tariff filter restricts the lines themselves, so each
        /// returned prescription carries only its matching lines. Exceptions are logged and
        /// rethrown.
        /// </summary>
        public List<Beans.Impegnativa> GetImpegnativeTipo(
            string codicePaziente,
            DateTime? dataApertura,
            DateTime? dataFineEstrazione,
            string medicoTitolare,
            TipoImpegnativa tipoPrescritto,
            List<string> rowidOggettoImpegnativa)
        {
            Dictionary<string, Dictionary<string, Beans.Impegnativa>> dizImpegnative = new Dictionary<string, Dictionary<string, Beans.Impegnativa>>();

            try
            {
                List<Beans.Impegnativa> listaImpegnative = new List<Beans.Impegnativa>();

                // The line columns are selected under riga_ aliases so they do not clash with
                // header columns of the same name, such as rowid and data_upd, and can be read
                // into cart_impegnative_con_righe.
                string joinClause = "" +
                    "SELECT i.*, ri.rowid as riga_rowid, ri.num_ordine as riga_num_ordine, ri.data_upd as riga_data_upd, ri.time_last as riga_time_last, ri.num_pezzi as riga_num_pezzi, ri.rowid_tar as riga_rowid_tar " +
                    "FROM cart_impegnative i JOIN cart_righe_impegnative ri on i.codice = ri.codice and i.rowid = ri.rowid_imp ";

                List<ICriterion> condList = new List<ICriterion>();
                if (!string.IsNullOrEmpty(codicePaziente))
                {
                    condList.Add(Restrictions.Eq("i.codice", DbType.String, codicePaziente));
                }

                // Unlike GetImpegnative, there is no choice of column here: a titolare filter
                // always joins nos_002 and compares pa_medi.
                if (!string.IsNullOrEmpty(medicoTitolare))
                {
                    joinClause = joinClause + " join nos_002 n on i.codice = n.codice ";
                    condList.Add(Restrictions.Eq("n.pa_medi", DbType.String, medicoTitolare));
                }


                // dataApertura sets two lower bounds at once: an inclusive one on data_open and a
                // strict one on data_upd.
                if (dataApertura.HasValue)
                {
                    condList.Add(Restrictions.Ge("i.data_open", System.Data.DbType.Date, dataApertura.Value));
                    condList.Add(Restrictions.Gt("i.data_upd", System.Data.DbType.DateTime, dataApertura.Value));
                }
                if (dataFineEstrazione.HasValue)
                {
                    condList.Add(Restrictions.Le("i.data_open", System.Data.DbType.Date, dataFineEstrazione.Value));
                }

                // A single type is converted. If it converts to null or empty, no type condition
                // is added and every type is returned.
                string tipoImp = Utils.ConvertTipoImpegnativa(tipoPrescritto);
                if (!string.IsNullOrEmpty(tipoImp))
                {
                    condList.Add(Restrictions.Eq("i.tipo_operaz", DbType.String, tipoImp));
                }

                // A null or empty rowid list adds no condition here, whereas GetImpegnative throws
                // on an empty list.
                if (rowidOggettoImpegnativa != null && rowidOggettoImpegnativa.Count > 0)
                {
                    List<object> idTariffe = new List<object>();
                    foreach (string rowid in rowidOggettoImpegnativa)
                    {
                        idTariffe.Add(rowid);
                    }

                    condList.Add(Restrictions.In("ri.rowid_tar", DbType.String, idTariffe));
                }

                ICriterion whereClause = null;

                if (condList.Count != 0)
                {
                    if (condList.Count > 1)
                    {
                        whereClause = Restrictions.And(condList.ToArray());
                    }
                    else
                    {
                        whereClause = condList[0];
                    }
                }

                // No sort is requested, and the result is assembled by enumerating dictionaries,
                // so callers get no guaranteed order.
                string sortClause = "";
                var listaTestataeRighe = Storage.LoadData<MilleBridge.DBModel.cart_impegnative_con_righe>(
                joinClause,
                whereClause,
                sortClause
                );
                // Every joined row passes through addToDiz, which decides whether it starts a new
                // bean or extends the line list of an existing one.
                foreach (var cir in listaTestataeRighe)
                {
                    addToDiz(dizImpegnative, cir);
                }

                // Flattens the cache patient by patient into a single list.
                foreach (Dictionary<string, Beans.Impegnativa> imps in dizImpegnative.Values.ToList())
                {
                    if (imps.Values != null && imps.Values.Count > 0)
                    {
                        listaImpegnative.AddRange(imps.Values.ToList());
                    }
                }

                return listaImpegnative;
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
        }

        /// <summary>
        /// Same header mapping as the two-argument overload, but the bean starts with exactly one
        /// line, built from the riga_ columns of this joined row. Later rows of the same header are
        /// added by addToDiz through mappaRiga.
        /// </summary>
        private Beans.Impegnativa MappaImpegnativa(cart_impegnative_con_righe ci)
        {
            try
            {
                Beans.Impegnativa imp = new Beans.Impegnativa(false);
                imp.IdPazienteMw = MilleBridgeUtility.GetIdPatient(ci.codice);
                imp.Id = ci.rowid;
                imp.Data = ci.data_open;
                imp.DataAggiornamento = ci.data_upd;
                imp.OttoPerRegione = ci.otto_per_regione != null ? ci.otto_per_regione : string.Empty;
                if (!string.IsNullOrEmpty(ci.userid))
                {
                    imp.IdMedico = MilleBridgeUtility.GetIdUser(ci.userid);
                }
                if (!string.IsNullOrEmpty(ci.titolare_id))
                {
                    imp.IdMedicoTitolare = MilleBridgeUtility.GetIdUser(ci.titolare_id);
                }

                if (!string.IsNullOrEmpty(ci.prescrittore_id))
                {
                    imp.IdMedicoPrescrittore = MilleBridgeUtility.GetIdUser(ci.prescrittore_id);
                }

                if (imp.Marche == null)
                {
                    imp.Marche = new Dictionary<string, string>();
                }

                if (!string.IsNullOrEmpty(ci.marca_a))
                {
                    imp.Marche.Add("marca_a", ci.marca_a);
                }
                if (!string.IsNullOrEmpty(ci.marca_r))
                {
                    imp.Marche.Add("marca_r", ci.marca_r);
                }

                if (imp.EsenzioneImpegnativa == null)
                {
                    if (!(string.IsNullOrEmpty(ci.cod_ese) && string.IsNullOrEmpty(ci.num_ese) && string.IsNullOrEmpty(ci.icd9_ese)))
                    {
                        imp.EsenzioneImpegnativa = new Esenzione();
                        imp.EsenzioneImpegnativa.Codice = ci.cod_ese;
                        imp.EsenzioneImpegnativa.Numero = ci.num_ese;
                        imp.EsenzioneImpegnativa.Icd9 = ci.icd9_ese;
                    }
                }

                imp.TipoRicetta = Utils.ConvertTipoImpegnativa(ci.tipo_operaz);

                imp.BAR1BAR2 = ci.id_imp;
                if (ci.concessi_ssn == "S")
                {
                    imp.IsConcessoSSN = true;
                }
                else if (ci.concessi_ssn == "N")
                {
                    imp.IsConcessoSSN = false;
                }

                imp.Motivo = ci.motivo;

                imp.QuesitoDiagnostico = ci.sintesi;

                imp.Commento = ci.commento;

                imp.Urgenza = ci.urgenza;

                if (!string.IsNullOrEmpty(ci.marca_non_esente))
                {
                    imp.Marche.Add("marca_non_esente", ci.marca_non_esente);
                }
                if (!string.IsNullOrEmpty(ci.marca_stampa_pc))
                {
                    imp.Marche.Add("marca_stampa_pc", ci.marca_stampa_pc);
                }
                if (!string.IsNullOrEmpty(ci.marca_sra_s))
                {
                    imp.Marche.Add("marca_sra_s", ci.marca_sra_s);
                }
                if (!string.IsNullOrEmpty(ci.marca_sra_r))
                {
                    imp.Marche.Add("marca_sra_r", ci.marca_sra_r);
                }
                if (!string.IsNullOrEmpty(ci.marca_sra_a))
                {
                    imp.Marche.Add("marca_sra_a", ci.marca_sra_a);
                }
                if (!string.IsNullOrEmpty(ci.marca_urg_b))
                {
                    imp.Marche.Add("marca_urg_b", ci.marca_urg_b);
                }
                if (!string.IsNullOrEmpty(ci.marca_urg_d))
                {
                    imp.Marche.Add("marca_urg_d", ci.marca_urg_d);
                }
                if (!string.IsNullOrEmpty(ci.marca_urg_p))
                {
                    imp.Marche.Add("marca_urg_p", ci.marca_urg_p);
                }
                if (!string.IsNullOrEmpty(ci.marca_urg_u))
                {
                    imp.Marche.Add("marca_urg_u", ci.marca_urg_u);
                }
                imp.RossaNotaRiga1 = ci.nota_1;
                imp.RossaNotaRiga2 = ci.nota_2;
                if (imp.Asl == null)
                {
                    imp.Asl = new Eu.Teltaza.MilleCommons.Beans.Asl();
                }
                imp.Asl.Codice = ci.sigla_pr_asl;

                imp.Tipo = ci.tipo_ricetta;

                int confezioni = 1;
                if (int.TryParse(ci.totale_conf, out confezioni))
                {
                    imp.Confezioni = confezioni;
                }

                imp.NRE = ImpegnativaUtils.GetNRE(imp.Commento);
                imp.NRBE = ImpegnativaUtils.GetNRBE(imp.Commento);
                imp.PINNRBE = ImpegnativaUtils.GetPINNRBE(imp.Commento);
                imp.Protocollo = ImpegnativaUtils.GetProtocollo(imp.Commento);
                imp.XdImpegnativa = ImpegnativaUtils.GetSACprotocol(imp.Commento);
                imp.TipoDematerializzazione = ImpegnativaUtils.GetTipo(imp.Commento);
                imp.Progetto = ImpegnativaUtils.GetProgetto(imp.Commento);
                imp.Prelievo = ci.prelievo;
                imp.Eta = ci.eta_r;
                imp.EsenzioneStampataSuRicetta = ci.num_ese_r;
                imp.CodiceIdentificativoIstituzionale = ci.retro_cod_ist;
                imp.CodiceIdentificativoPersonale = ci.retro_num_id_pers;
                imp.NumeroTessera = ci.retro_num_tessera;
                imp.RetroRicetta_StatoEstero = ci.retro_stato_estero;

                if (imp.ListaIdDettagli == null)
                {
                    imp.ListaIdDettagli = new List<RigaImpegnativa>();
                }

                // Built with the same fields and the same EnableRegister call as in mappaRiga, so
                // the first line of a header and its later lines are constructed alike.
                RigaImpegnativa rigaImpProts = new RigaImpegnativa(false);
                rigaImpProts.Id = ci.riga_rowid;
                rigaImpProts.IdPrescrizione = ci.riga_rowid_tar;
                rigaImpProts.NumeroConfezioni = ci.riga_num_pezzi;
                rigaImpProts.DataAggiornamento = ci.riga_data_upd;
                rigaImpProts.PrescrizioneNumero = ci.riga_num_ordine;
                rigaImpProts.EnableRegister();

                imp.ListaIdDettagli.Add(rigaImpProts);

                imp.EnableRegister();
                return imp;
            }
            catch (Exception e)
            {
                logger.Error(e);
                throw e;
            }
        }

        /// <summary>
        /// Maps only the line part of a joined row, for rows whose header bean is already in the
        /// cache; the header columns of the row are ignored.
        /// </summary>
        private Beans.RigaImpegnativa mappaRiga(cart_impegnative_con_righe ci)
        {
            try
            {
                Beans.RigaImpegnativa rigaImpProts = new RigaImpegnativa(false);
                rigaImpProts.Id = ci.riga_rowid;
                rigaImpProts.IdPrescrizione = ci.riga_rowid_tar;
                rigaImpProts.NumeroConfezioni = ci.riga_num_pezzi;
                rigaImpProts.DataAggiornamento = ci.riga_data_upd;
                rigaImpProts.PrescrizioneNumero = ci.riga_num_ordine;
                rigaImpProts.EnableRegister();
                return rigaImpProts;

            }
            catch (Exception e)
            {
                logger.Error(e);
                throw e;
            }
        }

        /// <summary>
        /// Returns decoded PDF documents keyed by prescription id, taken from the app_queue rows
        /// that dao.FindAppQueueRow finds for the patient and the requested ids. A missing queue
        /// table or a blank patient code gives an empty dictionary. A failure in the query or the
        /// loop is logged, ends the scan and returns whatever was collected.
        /// </summary>
        public Dictionary<string, byte[]> GetPdfImpegnativePaziente(string codicePaziente, List<string> idImpegnative)
        {
            if (!existsAppQueue) return new Dictionary<string, byte[]>();

            if (string.IsNullOrWhiteSpace(codicePaziente))
            {
                logger.Error("codice paziente non valido");
                return new Dictionary<string, byte[]>();
            }

            var pdfImpegnativa = new Dictionary<string, byte[]>();
            try
            { 
                foreach (app_queue aq in dao.FindAppQueueRow(Storage, codicePaziente, idImpegnative, true, true))
                {
                    // Rows without a print buffer or a prescription id are skipped. Of the
                    // remaining rows, only those whose dataset_version starts with 2 or equals 0.3
                    // are decoded.
                    if (!string.IsNullOrWhiteSpace(aq.print_buffer) && !string.IsNullOrWhiteSpace(aq.prescription_id))
                    {
                        if (aq.dataset_version.StartsWith("2") || aq.dataset_version == "0.3")
                        {
                            try
                            {
                                // GetPrintStream returns a pair whose Key must contain pdf and
                                // whose Value is base64 text. A decoding error on one row is
                                // logged as a warning, and only that row is skipped.
                                var printStream = GenericUtils.GetPrintStream(aq.print_buffer);
                                if (printStream.Key.Contains("pdf"))
                                {
                                    // The id is passed through Tools.ConvertToHexIfNeeded before
                                    // it is used as the key. When two rows produce the same key,
                                    // the first row returned by the query is kept.
                                    var idImpeg = Tools.ConvertToHexIfNeeded(aq.prescription_id, 7);
                                    if (!pdfImpegnativa.ContainsKey(idImpeg))
                                    {
                                        // Convert.FromBase64String throws on malformed text, and
                                        // the surrounding catch turns that into a warning for this
                                        // row.
                                        pdfImpegnativa.Add(idImpeg, Convert.FromBase64String(printStream.Value));
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                logger.Warn(e);
                            }
                        }   
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }

            return pdfImpegnativa;
        }
    }
}
