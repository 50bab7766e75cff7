/*
 * Reads therapy rows (cart_terap) into Beans.Terapia objects and writes them back, using criteria
 * built with Restrictions and the Storage, BackEnd and SaveOnDb members of AbstractAdapter. Read
 * paths filter by patient, dates, continuative flag, ATC and Minsan codes, then map each row with
 * Mappa, which can add PAI references from cart_virtual and drug details from a FarmacoAdapter.
 * Write paths go through the reverse Mappa: Store saves at once, while GetDbModel fills a shared
 * dictionary that Insert saves later. Delete matches rows by patient code and rowid and can record
 * each deletion in delstory. One instance keeps a lazily created drug adapter and a drug cache
 * that persist across calls.
 */
using Beans;
using Beans.Interface;
using Elvetia.SqlFilter.Criterion;
using MilleBridge.Adapter.Interface;
using MilleBridge.DBModel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using log4net;
using Utility;
using MilleBridge.Adapter.Abstract;

namespace MilleBridge.Adapter
{
    /// <summary>
    /// Store, Insert and Delete all use the reverse Mappa(Beans.Terapia), so field rules added
    /// there apply to all three. The read overloads all end in Mappa(cart_terap, ...).
    /// </summary>
    public class TerapiaAdapter : AbstractAdapter, ITerapiaAdapter<Beans.Terapia>
    {
        private static ILog logger = LogManager.GetLogger(typeof(TerapiaAdapter));

        /// <summary>
        /// Created on first use inside Mappa, only when extended drug info is requested, then
        /// reused by this instance.
        /// </summary>
        private IFarmacoAdapter<Beans.Farmaco> farmaAdapter;

        /// <summary>
        /// Drug cache keyed by the Minsan code (co_codifa), filled by Mappa and never cleared, so
        /// it lasts as long as the adapter. A lookup result is stored even when it is null, so a
        /// code is queried at most once per instance.
        /// </summary>
        private Dictionary<string, Beans.Farmaco> dizFarmaci = new Dictionary<string, Beans.Farmaco>();

        public TerapiaAdapter(DBConnectionParams BackEnd) : base(BackEnd)
        {

        }

        /// <summary>
        /// Wraps GetTerapiaByIDS with a one-element list and returns its first element. An empty
        /// id, or no matching row, gives null.
        /// </summary>
        public Beans.Terapia GetTerapiaByID(string idTerapia, string PatientId)
        {
            try
            {
                Beans.Terapia ret = null;
                if (!string.IsNullOrEmpty(idTerapia))
                {
                    // The patient code is part of the filter, so an id belonging to another
                    // patient yields nothing.
                    var lstRes = GetTerapiaByIDS(new List<string> { idTerapia }, PatientId);
                    if (lstRes != null && lstRes.Count > 0)
                    {
                        return lstRes[0];
                    }
                }
                return ret;
            }
            catch (Exception e)
            {
                logger.Error(e);
                throw e;
            }
        }

        /// <summary>
        /// Returns null, not an empty list, both for a null or empty id list and when no row
        /// matches, so callers must check for null. Matching rows need codice equal to PatientId
        /// and rowid in the list.
        /// </summary>
        public List<Beans.Terapia> GetTerapiaByIDS(List<string> listId, string PatientId)
        {
            try
            {
                if (listId == null || listId.Count <= 0) return null;

                List<Beans.Terapia> ret = null;

                // Restrictions.In receives a List<object>, so the string ids are copied into one.
                List<object> lstparam = new List<object>(listId.Count);
                foreach (string id in listId)
                {
                    lstparam.Add(id);
                }

                // Both conditions must hold: a row of another patient with a listed rowid is not
                // returned.
                ICriterion filter = Restrictions.And(
                     Restrictions.Eq("codice", System.Data.DbType.String, PatientId),
                     Restrictions.In("rowid", System.Data.DbType.String, lstparam)
                     );

                List<cart_terap> lst = Storage.LoadData<cart_terap>(filter);
                if (lst.Count > 0)
                {
                    ret = new List<Beans.Terapia>(lst.Count);
                    foreach (cart_terap terap in lst)
                    {
                        // Extended drug info is not fetched here, but recuperaRiferimentoPai takes
                        // its default of true, so each row costs one extra cart_virtual query.
                        ret.Add(Mappa(terap, false));
                    }
                }

                return ret;
            }
            catch (Exception e)
            {
                logger.Error(e);
                throw e;
            }
        }

        #region ITerapiaAdapter implementation


        /// <summary>
        /// A non-blank patient code with no dates and soloContinuativi false takes a fast path. It
        /// loads all rows of that patient and lets MappaTerapiePaziente read every PAI reference
        /// with one query instead of one per row. Any other combination goes to the list overload.
        /// </summary>
        public List<Beans.Terapia> GetTerapieByPatient(string codicePaziente, System.Nullable<DateTime> dataApertura, System.Nullable<DateTime> dataAggiornamento, bool soloContinuativi, bool recuperaInfoEsteseFarmaco)
        {
            if (!string.IsNullOrWhiteSpace(codicePaziente) && dataApertura == null && dataAggiornamento == null && !soloContinuativi)
            {
                // Only the patient code filters here, so ended and non-continuative therapies are
                // included as well.
                ICriterion filter = Restrictions.Eq("codice", System.Data.DbType.String, codicePaziente);

                List<cart_terap> terapiePazienteDB = Storage.LoadData<cart_terap>(filter);

                return MappaTerapiePaziente(terapiePazienteDB, recuperaInfoEsteseFarmaco);
            }
            else
            {
                // Stays null for an empty code, so the list overload adds no codice restriction
                // and rows of every patient match. A whitespace-only code is not empty, so it is
                // still used as a filter.
                List<IIdMw> pazienti = null;
                if (!string.IsNullOrEmpty(codicePaziente))
                {
                    pazienti = new List<IIdMw>();
                    pazienti.Add(new IdMwGeneric(codicePaziente));
                }

                System.Nullable<DateTime> dataEstrazione = null;
                if (dataApertura.HasValue)
                {
                    // dataApertura becomes an inclusive lower bound one day later. For example,
                    // dataApertura 10 March at 00:00 gives data_open >= 11 March 00:00, so rows
                    // opened on 10 March itself are left out.
                    dataEstrazione = dataApertura.Value.AddDays(1);
                }

                return GetTerapieByPatient(pazienti, dataEstrazione, dataAggiornamento, null, soloContinuativi, recuperaInfoEsteseFarmaco, null, null, null);
            }
        }

        /// <summary>
        /// Restrictions are collected in listaRestrictions and joined with AND. Inside that, exact
        /// ATC codes and LIKE patterns form one OR group. Each non-null row is mapped with
        /// recuperaRiferimentoPai true, so PAI references cost one query per row. A null argument
        /// adds no condition for that field.
        /// </summary>
        public List<Beans.Terapia> GetTerapieByPatient(List<IIdMw> codiciPaziente,
                                                       System.Nullable<DateTime> dataApertura,
                                                       System.Nullable<DateTime> dataAggiornamento,
                                                       System.Nullable<DateTime> dataFineEstrazione,
                                                       bool soloContinuativi,
                                                       bool recuperaInfoEsteseFarmaco,
                                                       List<string> codiciATC,
                                                       List<string> likeListATC,
                                                       List<string> codiciMinsan)
        {
            try
            {
                List<Beans.Terapia> listaRisultato = new List<Beans.Terapia>();
                List<Elvetia.SqlFilter.Criterion.ICriterion> listaRestrictions = new List<Elvetia.SqlFilter.Criterion.ICriterion>();

                // l'elenco di codici paziente
                if (codiciPaziente != null)
                {
                    List<object> l_cod = new List<object>();
                    foreach (var cod in codiciPaziente)
                    {
                        l_cod.Add(cod.IdStr);
                    }
                    listaRestrictions.Add(Restrictions.In("codice", System.Data.DbType.String, l_cod));
                }

                if (soloContinuativi)
                {
                    // Keeps only rows whose te_c_flag is exactly "C", the only value the reverse
                    // Mappa writes to that column.
                    listaRestrictions.Add(Restrictions.Eq("te_c_flag", System.Data.DbType.String, "C"));
                }
                if (dataAggiornamento != null)
                {
                    // Gt makes this strict: a row whose data_upd equals dataAggiornamento is not
                    // returned.
                    listaRestrictions.Add(Restrictions.Gt("data_upd", System.Data.DbType.Date, dataAggiornamento.Value));
                }

                // The data_open range is inclusive at both ends: Ge for the start here, Le for
                // dataFineEstrazione below.
                if (dataApertura.HasValue)
                {
                    listaRestrictions.Add(Restrictions.Ge("data_open", System.Data.DbType.Date, dataApertura.Value));
                }

                if (dataFineEstrazione.HasValue)
                {
                    listaRestrictions.Add(Restrictions.Le("data_open", System.Data.DbType.Date, dataFineEstrazione.Value));
                }

                // ATC conditions are OR-ed with each other, not AND-ed. For example, codiciATC
                // ["X01"] and likeListATC ["Y%", "Z%"] give co_atc IN ("X01") OR (co_atc LIKE "Y%"
                // OR co_atc LIKE "Z%"), and that whole group is then AND-ed with the other
                // restrictions.
                ICriterion che = null;
                List<ICriterion> lstChe = new List<ICriterion>();
                if (codiciATC != null)
                {
                    List<object> lstATC = new List<object>();
                    foreach (string atc in codiciATC)
                    {
                        lstATC.Add(atc);
                    }
                    lstChe.Add(Restrictions.In("co_atc", System.Data.DbType.String, lstATC));
                }

                if (likeListATC != null)
                {
                    List<ICriterion> lstChelst = new List<ICriterion>();
                    foreach (string atcLike in likeListATC)
                    {
                        // Each pattern goes to Restrictions.Like as given, so any wildcards must
                        // already be in the caller's strings.
                        lstChelst.Add(Restrictions.Like("co_atc", atcLike));
                    }
                    ICriterion chele = null;
                    // An empty likeListATC produces no LIKE group. A single pattern is used
                    // directly, without an Or wrapper.
                    if (lstChelst.Count != 0)
                    {
                        if (lstChelst.Count > 1)
                        {
                            chele = Restrictions.Or(lstChelst.ToArray());
                        }
                        else
                        {
                            chele = lstChelst[0];
                        }
                    }
                    if (chele != null)
                    {
                        lstChe.Add(chele);
                    }
                }

                // One ATC condition is used as it is; an exact list plus a LIKE group are joined
                // with Or.
                if (lstChe.Count > 0)
                {
                    if (lstChe.Count == 1)
                    {
                        che = lstChe[0];
                    }
                    else
                    {
                        che = Restrictions.Or(lstChe.ToArray());
                    }
                }

                if (che != null)
                {
                    listaRestrictions.Add(che);
                }

                // Codici Minsan
                if (codiciMinsan != null)
                {
                    List<object> lstminsaninparam = new List<object>(codiciMinsan.Count);
                    foreach (string cod in codiciMinsan)
                    {
                        lstminsaninparam.Add(cod);
                    }
                    // Unlike the patient and exact ATC lists, an empty Minsan list adds no
                    // restriction at all.
                    if (lstminsaninparam.Count > 0)
                    {
                        listaRestrictions.Add(Restrictions.In("co_codifa", System.Data.DbType.String, lstminsaninparam));
                    }
                }

                // No restriction leaves filters null; one is used directly; two or more are joined
                // with And.
                ICriterion filters = null;
                if (listaRestrictions.Count != 0)
                {
                    if (listaRestrictions.Count > 1)
                    {
                        // create Where
                        filters = Restrictions.And(listaRestrictions.ToArray());
                    }
                    else
                    {
                        filters = listaRestrictions[0];
                    }
                }

                List<cart_terap> lstCartTerap = Storage.LoadData<cart_terap>(filters);

                if (lstCartTerap.Count > 0)
                {
                    foreach (cart_terap cartTerap in lstCartTerap)
                    {
                        // Mappa either returns a Terapia or throws, and an exception here is
                        // logged and rethrown by the catch below.
                        Beans.Terapia tmpTerapia = Mappa(cartTerap, recuperaInfoEsteseFarmaco, true);
                        if (tmpTerapia != null)
                        {
                            listaRisultato.Add(tmpTerapia);
                        }
                    }
                }

                return listaRisultato;
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
        }

        /// <summary>
        /// Every patient's therapies changed after dataAggiornamento, without extended drug info.
        /// The null patient code sends the call down the general path.
        /// </summary>
        public List<Beans.Terapia> GetTerapie(System.Nullable<DateTime> dataAggiornamento)
        {
            return GetTerapieByPatient(null, null, dataAggiornamento, false, false);
        }

        /// <summary>
        /// Groups rows by IdPazienteMw. The grouping depends on how the IIdMw objects from
        /// MilleBridgeUtility.GetIdPatient compare as dictionary keys. Patients with no matching
        /// rows get no entry, and extended drug info is not fetched.
        /// </summary>
        public Dictionary<IIdMw, List<Beans.Terapia>> GetTerapiePazienteDaATC(List<IIdMw> pazienti, List<string> codiciATC, List<string> likeListATC, System.Nullable<DateTime> dataInizioEstrazione, System.Nullable<DateTime> dataFineEstrazione)
        {
            Dictionary<IIdMw, List<Beans.Terapia>> terapie = new Dictionary<IIdMw, List<Beans.Terapia>>();

            // dataInizioEstrazione is passed as is, without the one-day shift that the
            // single-patient overload applies.
            List<Beans.Terapia> elenco = GetTerapieByPatient(pazienti, dataInizioEstrazione, null, dataFineEstrazione, false, false, codiciATC, likeListATC, null);
            if (elenco != null)
            {
                foreach (Beans.Terapia terapia in elenco)
                {
                    if (terapie.ContainsKey(terapia.IdPazienteMw))
                    {
                        terapie[terapia.IdPazienteMw].Add(terapia);
                    }
                    else
                    {
                        List<Beans.Terapia> lstTerapie = new List<Beans.Terapia>();
                        lstTerapie.Add(terapia);
                        terapie.Add(terapia.IdPazienteMw, lstTerapie);
                    }
                }
            }


            return terapie;
        }

        #endregion

        #region Private and Protected Methods

        /// <summary>
        /// Maps rows keyed by rowid, checks that they belong to a single patient, then reads all of
        /// that patient's PAI references with one query. Mappa is called with
        /// recuperaRiferimentoPai false to avoid a per-row query. An empty input returns an empty
        /// list without touching cart_virtual.
        /// </summary>
        private List<Beans.Terapia> MappaTerapiePaziente(List<cart_terap> terapiePaziente, bool getInfoEsteseFarmaco)
        {
            Dictionary<string, Beans.Terapia> terapie = new Dictionary<string, Beans.Terapia>();
            string codicePaziente = null;
            foreach (cart_terap terap in terapiePaziente)
            {
                Beans.Terapia tmpTerapia = Mappa(terap, getInfoEsteseFarmaco, false);
                if (tmpTerapia != null)
                {
                    // Dictionary.Add throws on a repeated rowid, so two rows with the same rowid
                    // abort the whole call.
                    terapie.Add(terap.rowid, tmpTerapia);
                    // The first non-blank codice becomes the reference. Any later row with a
                    // different code throws "Too many patients".
                    if (string.IsNullOrWhiteSpace(codicePaziente))
                    {
                        codicePaziente = terap.codice;
                    }
                    else if (codicePaziente != terap.codice)
                    {
                        throw new Exception("Too many patients");
                    }
                }
            }

            // If rows exist but every codice is blank, codicePaziente stays blank and
            // GetRiferimentiPAIPaziente throws "Invalid patient id".
            if (terapiePaziente.Count > 0)
            {
                GetRiferimentiPAIPaziente(codicePaziente, terapie);
            }
            return terapie.Values.ToList();
        }

        /// <summary>
        /// Copies a cart_terap row into a new Terapia. Text columns are decoded along the way: ora,
        /// te_npezzi, stampato, data_fine, co_prezzo and the package part of the name. PAI
        /// references and drug details are added on request. Exceptions are logged and rethrown.
        /// </summary>
        private Beans.Terapia Mappa(cart_terap ter, bool recuperaInfoEsteseFarmaco, bool recuperaRiferimentoPai = true)
        {
            try
            {
                // The null checks below create the ATC, EsenzioneTerapia and Principio_Attivo
                // sub-objects only if the Terapia constructor leaves them null.
                Beans.Terapia terapia = new Beans.Terapia();
                terapia.IdPazienteMw = MilleBridgeUtility.GetIdPatient(ter.codice);
                terapia.DataPrecrizione = ter.data_open;
                terapia.DataAggiornamento = ter.data_upd;
                terapia.Id = ter.rowid;
                //----------------------
                if (!string.IsNullOrEmpty(ter.ora))
                {
                    // ora is split at its first colon and the two parts are added to data_open as
                    // read. For example, "9:05" adds 9 hours and 5 minutes. "14:30:00" leaves
                    // "30:00" as minutes, which fails to parse, so the date stays unchanged.
                    if (terapia.DataPrecrizione.HasValue && ter.ora.Contains(":"))
                    {
                        string strOre = ter.ora.Substring(0, ter.ora.IndexOf(":"));
                        string strMinuti = ter.ora.Substring(ter.ora.IndexOf(":") + 1);

                        int nOre, nMinuti;
                        if (Int32.TryParse(strOre, out nOre) && Int32.TryParse(strMinuti, out nMinuti))
                        {
                            terapia.DataPrecrizione = terapia.DataPrecrizione.Value.AddHours(nOre);
                            terapia.DataPrecrizione = terapia.DataPrecrizione.Value.AddMinutes(nMinuti);
                        }
                    }
                }
                //-------------------
                terapia.IdMedico = MilleBridgeUtility.GetIdUser(ter.userid);
                terapia.IdProblema = ter.pb_code;

                terapia.CodiceMinsan = ter.co_codifa;
                terapia.Nome = ter.co_des;
                //------------------
                int quantita;
                // A missing or non-numeric te_npezzi leaves Quantita at its default.
                if (Int32.TryParse(ter.te_npezzi, out quantita))
                {
                    terapia.Quantita = quantita;
                }
                terapia.Posologia = ter.po_des;
                terapia.CodiceMwContinuativo = ter.te_c_flag;
                terapia.TipoFinale = ter.te_tipo;
                terapia.Fascia = ter.te_fascia;

                //Esenzione
                if (terapia.EsenzioneTerapia == null)
                {
                    terapia.EsenzioneTerapia = new EsenzioneBase();
                }
                terapia.EsenzioneTerapia.Numero = ter.num_ese;
                terapia.EsenzioneTerapia.Sigla = ter.te_ese;

                //---------------------
                if (terapia.Principio_Attivo == null)
                {
                    terapia.Principio_Attivo = new PrincipioAttivo();
                }
                terapia.Principio_Attivo.CodicePrincipioAttivo = ter.te_attivo;

                // Empty gives null, "1" gives true and any other text gives false. This matches
                // the "1"/"0" that the reverse Mappa writes.
                if (string.IsNullOrEmpty(ter.stampato))
                {
                    terapia.Stampato = null;
                }
                else if (ter.stampato == "1")
                {
                    terapia.Stampato = true;
                }
                else
                {
                    terapia.Stampato = false;
                }

                DateTime dataFine;
                // data_fine is text, read with DateTime.TryParse under the current culture. An
                // unparsable value leaves DataFine unset.
                if (DateTime.TryParse(ter.data_fine, out dataFine))
                {
                    terapia.DataFine = dataFine;
                }


                // ATC
                if (terapia.ATC == null)
                {
                    terapia.ATC = new ATCcode();
                }
                terapia.ATC.CodiceAtc = ter.co_atc;

                terapia.TipoIniziale = ter.te_tipo_o;
                terapia.FasciaOriginale = ter.te_fascia_o;

                terapia.CodiceMwIndotto = ter.indotto;


                // Esenzione
                terapia.EsenzioneTerapia.Codice = ter.cod_ese;

                // Only a positive euro sets Prezzo, formatted with two decimals in the current
                // culture. For example, 12.5 gives "12.50", while 0 leaves Prezzo unset.
                if (ter.euro > 0)
                {
                    terapia.Prezzo = ter.euro.ToString("F2");
                }

                terapia.IdProblemaOriginale = ter.ur_pb_id;

                terapia.SomministrazioneGiornaliera = ter.somm_die;

                terapia.UnitaPerSomministrazione = ter.unita_per_somm;

                terapia.Durata = ter.durata;
                terapia.Tipo_Durata_Mw = Utils.StringToTipoDurataTerapia(ter.tipo_durata);


                // co_prezzo packs two flags. A first character of 'N' sets NonSostituibile and a
                // second character of 'C' sets Continuazione; a single "C" also sets
                // Continuazione. The reverse Mappa writes "N", " ", "NC" or " C". For example, "
                // C" sets only Continuazione. Text longer than two characters sets neither flag.
                if (string.IsNullOrEmpty(ter.co_prezzo))
                {
                    terapia.NonSostituibile = false;
                    terapia.Continuazione = false;
                }
                else if (ter.co_prezzo.Length == 1)
                {
                    if (ter.co_prezzo[0] == 'N')
                    {
                        terapia.NonSostituibile = true;
                    }
                    else if (ter.co_prezzo[0] == 'C')
                    {
                        terapia.Continuazione = true;
                    }
                }
                else if (ter.co_prezzo.Length == 2)
                {
                    if (ter.co_prezzo[0] == 'N')
                    {
                        terapia.NonSostituibile = true;
                    }
                    if (ter.co_prezzo[1] == 'C')
                    {
                        terapia.Continuazione = true;
                    }
                }


                terapia.Raggruppa = ter.te_query;

                // Confezione is the text after the first separator, trying '*', '®', '…' and '·'
                // in that order. For example, "NAME*20 CPR" gives "20 CPR". If that separator
                // appears again, only the text between its first two occurrences is kept.
                if (!string.IsNullOrEmpty(terapia.Nome))
                {
                    string[] splittato = terapia.Nome.Split('*');
                    if (splittato.Length == 1)
                    {
                        splittato = terapia.Nome.Split('®');
                    }
                    if (splittato.Length == 1)
                    {
                        splittato = terapia.Nome.Split('…');
                    }
                    if (splittato.Length == 1)
                    {
                        splittato = terapia.Nome.Split('·');
                    }
                    if (splittato.Length > 1)
                    {
                        terapia.Confezione = splittato[1];
                    }
                }

                // One cart_virtual query per therapy. Failures inside GetRiferimentiPAI are logged
                // and do not stop the mapping.
                if (recuperaRiferimentoPai)
                {
                    GetRiferimentiPAI(Storage, ter.codice, ter.rowid, terapia);
                }

                if (recuperaInfoEsteseFarmaco)
                {
                    if (farmaAdapter == null)
                    {
                        farmaAdapter = new FarmacoAdapter(BackEnd);
                    }
                    if (!string.IsNullOrEmpty(ter.co_codifa))
                    {
                        Beans.Farmaco farmaco = null;

                        // The cache avoids repeating the drug lookup for rows that share a Minsan
                        // code within this adapter's lifetime.
                        if (dizFarmaci.ContainsKey(ter.co_codifa))
                        {
                            farmaco = dizFarmaci[ter.co_codifa];
                        }
                        else
                        {
                            farmaco = farmaAdapter.GetFarmacoByMinsan(ter.co_codifa);
                            dizFarmaci.Add(ter.co_codifa, farmaco);
                        }

                        if (farmaco != null)
                        {

                            terapia.CodiceParticolarita = farmaco.CodiceParticolarita;

                            if (farmaco.RegimeSsn != null)
                            {
                                terapia.CodiceTabellaSsn = farmaco.RegimeSsn.Id;
                            }

                            //---------------
                            terapia.TipoProdotto = farmaco.TipoProdotto;

                            terapia.PrezzoRifGenerico = farmaco.EuroFarmacoGenerico;

                            terapia.CodiceTipoRicetta = farmaco.CodiceTipoRicetta;

                            terapia.CodiceForma = farmaco.CodiceFormaFarmaceuticaRidotta;

                            if (farmaco.NotaSsn != null)
                            {
                                terapia.NotaSSN = farmaco.NotaSsn.Id;
                            }

                            ///---------------
                            terapia.Principio_Attivo = farmaco.Principio_Attivo;

                            if (farmaco.Prescrivibile != null)
                            {
                                terapia.CodicePrescrivibilita = farmaco.Prescrivibile.Id;
                            }
                        }
                    }
                }

                return terapia;
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
        }



        /// <summary>
        /// Builds a cart_terap from a Terapia for saving or deleting. Missing dates fall back to
        /// DateTime.Now. Any exception is logged and gives null instead of being rethrown, and
        /// callers must cope with that null.
        /// </summary>
        private cart_terap Mappa(Beans.Terapia terap)
        {
            try
            {
                cart_terap ct = new cart_terap();

                //------------Farmaco---------
                if (terap.ATC != null)
                {
                    ct.co_atc = terap.ATC.CodiceAtc;
                }
                ct.co_codifa = terap.CodiceMinsan;
                ct.co_des = terap.Nome;

                //------------Esenzione-----------------
                if (terap.EsenzioneTerapia != null)
                {
                    ct.cod_ese = terap.EsenzioneTerapia.Codice;
                    ct.num_ese = terap.EsenzioneTerapia.Numero;
                    ct.te_ese = terap.EsenzioneTerapia.Sigla;
                }

                //------------------------
                if (terap.IdPazienteMw != null)
                {
                    ct.codice = terap.IdPazienteMw.IdStr;
                }

                if (terap.DataFine.HasValue)
                {
                    // Written as "dd/MM/yyyy" text; the read side parses it back with
                    // DateTime.TryParse.
                    ct.data_fine = terap.DataFine.Value.ToString("dd/MM/yyyy");
                }

                if (terap.DataPrecrizione.HasValue)
                {
                    ct.data_open = terap.DataPrecrizione.Value;
                    // ora repeats the time of data_open as "HH:mm", the form the read side splits
                    // at the colon.
                    ct.ora = terap.DataPrecrizione.Value.ToString("HH:mm");
                }
                else
                {
                    ct.data_open = DateTime.Now;
                    ct.ora = ct.data_open.ToString("HH:mm");
                }

                // data_upd falls back from DataAggiornamento to DataPrecrizione to DateTime.Now.
                // time_last then copies it, so both columns always hold the same value.
                if (terap.DataAggiornamento.HasValue)
                {
                    ct.data_upd = terap.DataAggiornamento.Value;
                }
                else if (terap.DataPrecrizione.HasValue)
                {
                    ct.data_upd = terap.DataPrecrizione.Value;
                }
                else
                {
                    ct.data_upd = DateTime.Now;
                }
                //--------------
                ct.time_last = ct.data_upd;

                // durata
                ct.durata = terap.Durata;

                // costo del rimborso
                decimal parsedValue;
                // Parsed with decimal.TryParse under the current culture. Text that fails leaves
                // euro at its default.
                if (decimal.TryParse(terap.Prezzo, out parsedValue))
                {
                    ct.euro = parsedValue;
                }

                ct.indotto = terap.CodiceMwIndotto;
                ct.pb_code = terap.IdProblema;
                ct.po_des = terap.Posologia;
                ct.rowid = terap.Id;

                ct.somm_die = terap.SomministrazioneGiornaliera;

                if (terap.Stampato != null)
                {
                    if (terap.Stampato.Value)
                    {
                        ct.stampato = "1";
                    }
                    else
                    {
                        ct.stampato = "0";
                    }
                }

                if (terap.Principio_Attivo != null)
                {
                    ct.te_attivo = terap.Principio_Attivo.CodicePrincipioAttivo;
                }

                // Any value other than "C" leaves te_c_flag unset.
                if (terap.CodiceMwContinuativo == "C")
                {
                    ct.te_c_flag = terap.CodiceMwContinuativo;
                }

                // te_fascia is written only for "C", "A", "X" or "H"; any other Fascia leaves it
                // unset. For "A" the value is written whether or not NotaSSN is set.
                if (terap.Fascia == "C")
                {
                    ct.te_fascia = terap.Fascia;
                }
                else if (terap.Fascia == "A" && !string.IsNullOrEmpty(terap.NotaSSN))
                {
                    ct.te_fascia = terap.Fascia;
                }
                else if (terap.Fascia == "A")
                {
                    ct.te_fascia = terap.Fascia;
                }
                else if (terap.Fascia == "X" || terap.Fascia == "H")
                {
                    ct.te_fascia = terap.Fascia;
                }

                // With no FasciaOriginale, te_fascia_o takes Fascia as given, even a value the
                // checks above did not copy into te_fascia.
                if (string.IsNullOrEmpty(terap.FasciaOriginale))
                {
                    ct.te_fascia_o = terap.Fascia;
                }
                else
                {
                    ct.te_fascia_o = terap.FasciaOriginale;
                }

                ct.te_tipo = terap.TipoFinale;
                // A null IdMedico leaves userid null.
                ct.userid = terap.IdMedico != null ? terap.IdMedico.IdStr : null;

                // Written as its string form so that the read side's Int32.TryParse can recover
                // it.
                ct.te_npezzi = terap.Quantita.ToString();

                ct.te_tipo_o = terap.TipoIniziale;

                ct.ur_pb_id = terap.IdProblemaOriginale;

                ct.unita_per_somm = terap.UnitaPerSomministrazione;

                if (terap.Tipo_Durata_Mw.HasValue)
                {
                    ct.tipo_durata = Utils.TipoDurataTerapiaToString(terap.Tipo_Durata_Mw.Value);
                }

                // Produces "N" or " " followed by an optional "C", for example "NC" or " C". This
                // is the layout the read side decodes by position.
                if (terap.NonSostituibile)
                {
                    ct.co_prezzo = "N";
                }
                else
                {
                    ct.co_prezzo = " ";
                }

                if (terap.Continuazione)
                {
                    ct.co_prezzo += "C";
                }

                ct.te_query = terap.Raggruppa;

                // Reads the stored PAI reference for this patient and rowid and writes it into the
                // caller's Terapia. Mapping for a save or delete therefore also refreshes
                // pai_protocollo and pai_procedura on the input object.
                GetRiferimentiPAI(Storage, ct.codice, ct.rowid, terap);

                return ct;
            }
            catch (Exception e)
            {
                logger.Error(this, e);

                return null;
            }
        }

        /// <summary>
        /// Looks up the one cart_virtual row for this therapy and splits its valore at '|' into
        /// pai_protocollo and pai_procedura. Only the first returned row is used. Errors are logged
        /// and swallowed, so a failed lookup leaves the fields as they were.
        /// </summary>
        private void GetRiferimentiPAI(MilleDbStorage storage, string codicePaziente, string id, Beans.Terapia terapia)
        {
            try
            {
                ICriterion filter = Restrictions.And(
                    Restrictions.Eq("codice", System.Data.DbType.String, codicePaziente),
                    Restrictions.Eq("virtual_id", System.Data.DbType.String, @"prescrizione_farmaco"),
                    Restrictions.Eq("virtual_sub_id", System.Data.DbType.String, id),
                    Restrictions.Eq("item_id", System.Data.DbType.String, @"riferimento_pai"));
                // valore is aliased to tempField so the result can load into
                // AddressUtils.tempClass.
                string query = "SELECT valore as tempField FROM cart_virtual ";
                List<AddressUtils.tempClass> riferimenti = storage.LoadData<AddressUtils.tempClass>(query, filter);
                if (riferimenti.Count > 0 && !string.IsNullOrWhiteSpace(riferimenti[0].tempField))
                {
                    // For example, "P1|X2" sets pai_protocollo "P1" and pai_procedura "X2".
                    string[] tmp = riferimenti[0].tempField.Split('|');

                    terapia.pai_protocollo = tmp[0];
                    terapia.pai_procedura = tmp[1];
                }

            }
            catch (Exception e)
            {
                logger.Error(this, e);
            }
        }

        /// <summary>
        /// Reads every PAI reference of one patient in a single query and attaches each one to the
        /// therapy whose rowid equals its virtual_sub_id. References with no matching therapy are
        /// ignored. There is no catch here, so storage errors reach the caller.
        /// </summary>
        private void GetRiferimentiPAIPaziente(string codicePaziente, Dictionary<string, Beans.Terapia> terapiePaziente)
        {
            if (string.IsNullOrWhiteSpace(codicePaziente))
            {
                throw new Exception("Invalid patient id");
            }
            ICriterion filter = Restrictions.And(
                Restrictions.Eq("virtual_id", System.Data.DbType.String, @"prescrizione_farmaco"),
                Restrictions.Eq("item_id", System.Data.DbType.String, @"riferimento_pai"),
                Restrictions.Eq("codice", System.Data.DbType.String, codicePaziente)
                );
            List<cart_virtual> riferimenti = Storage.LoadData<cart_virtual>(filter);
            foreach (cart_virtual riferimento in riferimenti)
            {
                if (terapiePaziente.ContainsKey(riferimento.virtual_sub_id))
                {
                    MappaRiferimentiPai(terapiePaziente[riferimento.virtual_sub_id], riferimento);
                }
            }
        }

        private Beans.Terapia MappaRiferimentiPai(Beans.Terapia terapia, cart_virtual virtuale)
        {
            // Uses the same "protocollo|procedura" layout as GetRiferimentiPAI. The same instance
            // is returned after being updated.
            string[] tmp = virtuale.valore.Split('|');

            terapia.pai_protocollo = tmp[0];
            terapia.pai_procedura = tmp[1];

            return terapia;
        }

        /// <summary>
        /// Maps each non-null therapy, trims it with LenghtChecker and saves everything in one
        /// SaveOnDb call. A null list returns false. Success requires SaveOnDb's count to equal
        /// terapie.Count: for example, 3 therapies and a result of 2 gives false.
        /// </summary>
        public bool Store(List<Beans.Terapia> terapie, bool forceInsert)
        {
            try
            {
                if (terapie == null) return false;

                bool resultStore = false;

                List<cart_terap> ctToStore = new List<cart_terap>();
                List<Object> ctToStoreGroup = new List<object>();

                foreach (Beans.Terapia tmpTerapia in terapie)
                {
                    if (tmpTerapia == null) continue;
                    cart_terap tmp = Mappa(tmpTerapia);
                    // LenghtChecker.GetInsertableObject gets false here and true in GetDbModel.
                    cart_terap insertable = LenghtChecker.GetInsertableObject<cart_terap>(tmp, false);
                    ctToStore.Add(insertable);
                }

                if (ctToStore.Count > 0)
                {
                    // The whole list goes in as a single element, the same shape Insert builds
                    // from the dictionary entry.
                    ctToStoreGroup.Add(ctToStore);
                    if (SaveOnDb(ctToStoreGroup, forceInsert) == terapie.Count)
                    {
                        resultStore = true;
                    }
                }

                return resultStore;
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
        }

        /// <summary>
        /// Collects the mapped row into dizDbModel instead of saving it, so a later Insert can save
        /// it. A failed mapping returns null and adds nothing.
        /// </summary>
        public void GetDbModel(Beans.Terapia objTerapia, Dictionary<Type, IList> dizDbModel)
        {
            cart_terap terap = Mappa(objTerapia);

            if (terap != null)
            {
                terap = LenghtChecker.GetInsertableObject<cart_terap>(terap, true);
                AddToDictionary(dizDbModel, terap);
            }
        }

        /// <summary>
        /// Saves only the cart_terap list found in dizDbModel; other entries are ignored. Returns
        /// true when SaveOnDb reports at least one row. Any exception, including a null dictionary,
        /// is logged and gives false.
        /// </summary>
        public bool Insert(Dictionary<Type, IList> dizDbModel, bool forceInsert)
        {
            bool resultStore = false;

            List<Object> modelToStore = null;

            try
            {
                modelToStore = new List<Object>();

                if (dizDbModel.ContainsKey(typeof(cart_terap)))
                {
                    modelToStore.Add(dizDbModel[typeof(cart_terap)]);
                }

                if (modelToStore.Count > 0 && SaveOnDb(modelToStore, forceInsert) > 0)
                {
                    resultStore = true;
                }
            }
            catch (Exception e)
            {
                logger.Error(this, e);
            }

            return resultStore;
        }

        /// <summary>
        /// Deletes each therapy by codice and rowid and returns the total DeleteData count, or -1
        /// for a null list. Mapping and per-row errors are logged, and those rows are skipped. Each
        /// mapping also reads PAI references, because the reverse Mappa calls GetRiferimentiPAI.
        /// </summary>
        public int Delete(List<Beans.Terapia> terapie, Beans.Interface.IIdMw userId, bool inserisciInDelStory)
        {
            if (terapie == null) return -1;

            int val = 0;

            List<cart_terap> terapeToDelete = new List<cart_terap>();
            try
            {
                foreach (Beans.Terapia tmpTerapia in terapie)
                {
                    if (tmpTerapia == null) continue;
                    cart_terap tmp = Mappa(tmpTerapia);
                    if (tmp != null)
                    {
                        terapeToDelete.Add(tmp);
                    }
                }

            }
            catch (Exception e)
            {
                logger.Error(e);
            }

            foreach (cart_terap daEliminare in terapeToDelete)
            {
                try
                {
                    List<ICriterion> lst = new List<ICriterion>();
                    if (!string.IsNullOrEmpty(daEliminare.codice))
                    {
                        lst.Add(Restrictions.Eq("codice", System.Data.DbType.String, daEliminare.codice));
                    }

                    if (!string.IsNullOrEmpty(daEliminare.rowid))
                    {
                        lst.Add(Restrictions.Eq("rowid", System.Data.DbType.String, daEliminare.rowid));
                    }

                    // Needs both codice and rowid to be non-empty, so a therapy missing either is
                    // silently not deleted.
                    if (lst.Count > 1)
                    {
                        ICriterion che = Restrictions.And(lst.ToArray());
                        delstory delS = null;
                        // The delstory record shares one timestamp between data_upd and time_last.
                        // If userId is null, reading IdStr throws, and that row is logged and
                        // skipped without being deleted.
                        if (inserisciInDelStory)
                        {
                            delS = new delstory();
                            delS.codice = daEliminare.codice;
                            delS.data_upd = DateTime.Now;
                            delS.ds_id = GetDelStoryUniqueId();
                            delS.riga_id = daEliminare.rowid;
                            delS.tabella = "cart_terap";
                            delS.time_last = delS.data_upd;
                            delS.userid = userId.IdStr;
                        }

                        // Per-row results are added up, so a row that fails adds nothing and the
                        // loop continues with the next one.
                        val += Storage.DeleteData<cart_terap>(che, delS);
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e);
                }
            }
            return val;
        }

        #endregion
    }
}
