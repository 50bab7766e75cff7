/*
 * Converts between cart_accert rows and IAccertamento beans in both directions, then stores or
 * deletes them. On the read side, MappaAccertamento fills a bean from one row. When asked, it also
 * runs one cart_mlocal query and one cart_virtual query for that row. MappaAccertamentiPaziente
 * skips those per-row queries and instead loads all of a patient's extension and PAI rows once,
 * matching them to beans by rowid. On the write side, Mappa builds a cart_accert row and, when any
 * extension field is set, appends a cart_mlocal row to the caller's list. Store, InsertAbstract
 * and DeleteAbstract then pass those rows to the inherited Storage.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Beans;
using Beans.Interface;
using log4net;
using Elvetia.SqlFilter.Criterion;
using MilleBridge.DBModel;
using Newtonsoft.Json;
using Utility;

namespace MilleBridge.Adapter.Abstract
{
    public abstract class AbstractAccertamentoAdapter : AbstractAdapter
    {
        private static readonly log4net.ILog logger = LogManager.GetLogger(typeof(AbstractAccertamentoAdapter));

        public AbstractAccertamentoAdapter(DBConnectionParams BackEnd) : base(BackEnd)
        {
        }

        /// <summary>
        /// Maps every row with per-row lookups turned off and keys each bean by its Id, which is
        /// the row's rowid. If mapping a row throws, the row is logged and skipped, so the other
        /// rows are kept. The two patient-wide lookups run only when at least one bean was mapped
        /// and codice is non-empty. Otherwise extension and PAI fields stay as the new beans hold
        /// them.
        /// </summary>
        protected List<Accertamento> MappaAccertamentiPaziente(string codice, List<cart_accert> acc_list)
        {
            Dictionary<string, Accertamento> dizAccertamentiPaziente = new Dictionary<string, Accertamento>();
            foreach (cart_accert tacc in acc_list)
            {
                try
                {
                    Accertamento acc = MappaAccertamento<Accertamento>(this.Storage, tacc, false) as Accertamento;
                    if (acc != null)
                    {
                        // Dictionary.Add throws on a rowid it has already seen. The catch below
                        // logs that row, so the first row with a given rowid is the one kept.
                        dizAccertamentiPaziente.Add(acc.Id, acc);
                    }
                }
                catch (Exception e)
                {
                    logger.Warn(e);
                    logger.Warn(tacc);
                }
            }

            if (dizAccertamentiPaziente.Count > 0 && !String.IsNullOrEmpty(codice))
            {
                // Each lookup changes the beans in place and returns the same dictionary.
                // GetQuantitaPaziente has no catch of its own, so a failure there ends this
                // method.
                dizAccertamentiPaziente = GetQuantitaPaziente(codice, dizAccertamentiPaziente);
                dizAccertamentiPaziente = GetRiferimentiPAIPaziente(codice, dizAccertamentiPaziente);
            }
            return dizAccertamentiPaziente.Values.ToList();
        }



        #region ---------------- Converter------------------------


        /// <summary>
        /// T needs a public parameterless constructor and must implement IAccertamento. Otherwise
        /// the as-cast yields null and the next line throws. The storage argument is used only for
        /// the PAI lookup; the cart_mlocal lookup uses this.Storage.
        /// </summary>
        protected IAccertamento MappaAccertamento<T>(MilleDbStorage storage, cart_accert tacc, bool recuperaDatiDaAltreTabelle = true)
        {
            IAccertamento accertamento = System.Activator.CreateInstance<T>() as IAccertamento;
            accertamento.IdPazienteMw = MilleBridgeUtility.GetIdPatient(tacc.codice);
            accertamento.DataRegistrazione = tacc.data_open;
            accertamento.DataAggiornamento = tacc.data_upd;
            // Both ids get the rowid. Mappa writes RigaId back as rowid and falls back to Id only
            // when RigaId is empty.
            accertamento.RigaId = tacc.rowid;
            accertamento.Id = tacc.rowid;

            // ora is added on top of data_open. For example, "14:30" adds 14 hours and 30 minutes.
            // The text is split at the first ':' only, so "9:05:10" gives minutes "05:10". That
            // fails int.TryParse and leaves the date unchanged, as does any text without ':'.
            if (!string.IsNullOrEmpty(tacc.ora))
            {
                if (accertamento.DataRegistrazione.HasValue && tacc.ora.Contains(":"))
                {
                    string ore_cart_sigle_aziendali = tacc.ora.Substring(0, tacc.ora.IndexOf(":"));
                    string minuti_cart_sigle_aziendali = tacc.ora.Substring(tacc.ora.IndexOf(":") + 1);

                    int ore;
                    int minuti;

                    if (int.TryParse(ore_cart_sigle_aziendali, out ore) && int.TryParse(minuti_cart_sigle_aziendali, out minuti))
                    {
                        accertamento.DataRegistrazione = accertamento.DataRegistrazione.Value.AddHours(ore);
                        accertamento.DataRegistrazione = accertamento.DataRegistrazione.Value.AddMinutes(minuti);
                    }
                }
            }

            accertamento.IdMedico = MilleBridgeUtility.GetIdUser(tacc.userid);
            accertamento.IdEsecutore = accertamento.IdMedico;
            

            accertamento.ValoreNormale = tacc.ac_norma;
            string ac_norma = accertamento.ValoreNormale;
            if (!string.IsNullOrEmpty(ac_norma))
            {
                try
                {
                    // GetLine counts from 1, so this is the third line of the ac_norma text. Any
                    // exception from reading or converting it is swallowed, and the IdMedico
                    // default stays.
                    string idMwUser = GetLine(ac_norma, 3);
                    if (!string.IsNullOrEmpty(idMwUser))
                    {
                        accertamento.IdEsecutore = IdMwUser.GetIdMw(idMwUser);
                    }
                }
                catch (Exception) { }
            }
            accertamento.IdProblema = tacc.pb_code;
            accertamento.Nome = tacc.ac_des;
            accertamento.ValoreBreve = tacc.ac_val;
            accertamento.Risultato = tacc.ac_mem;
            // The object is created when the new instance holds none. Sigla, Numero and the later
            // Codice assignment all need it to be there.
            if (accertamento.EsenzioneApplicata == null)
            {
                accertamento.EsenzioneApplicata = new EsenzioneBase();
            }
            accertamento.EsenzioneApplicata.Sigla = tacc.ac_ese;
            accertamento.BrancaIniziale = tacc.ac_tipo;
            accertamento.EsenzioneApplicata.Numero = tacc.num_ese;
            accertamento.Associabilita = Utils.ConvertAssociabilita(tacc.ac_prn);
            accertamento.CodiceGiustificativo = tacc.ac_prezzo;
            // Only "0" and "1" are recognised after trimming, and an empty value gives null. Any
            // other text leaves InEvidenza as the new instance holds it. Stampato below follows
            // the same rule.
            if (String.IsNullOrEmpty(tacc.ac_query))
            {
                accertamento.InEvidenza = null;
            }
            else if (tacc.ac_query.Trim() == "0")
            {
                accertamento.InEvidenza = false;
            }
            else if (tacc.ac_query.Trim() == "1")
            {
                accertamento.InEvidenza = true;
            }
            if (string.IsNullOrEmpty(tacc.stampato))
            {
                accertamento.Stampato = null;
            }
            else if (tacc.stampato.Trim() == "0")
            {
                accertamento.Stampato = false;
            }
            else if (tacc.stampato.Trim() == "1")
            {
                accertamento.Stampato = true;
            }
            accertamento.CodiceMwRisultatoFuoriNorma = tacc.ac_out;
            accertamento.NumPrestazioni = tacc.ac_ripe;
            accertamento.CodiceAccertamento = tacc.ac_code;
            accertamento.CodiceAccertamentoNomenclatore = tacc.ac_nt_code;
            accertamento.FonteNomenclatore = tacc.ac_nt_fonte;
            accertamento.AcUm = tacc.ac_um;
            accertamento.OrigineSpesa = tacc.indotto;
            accertamento.EsenzioneApplicata.Codice = tacc.cod_ese;
            accertamento.Codificato = tacc.codificato;
            accertamento.IdAccertamentoPadre = tacc.rowid_master;
            // The price is kept as text. Mappa turns it back into euro with Decimal.TryParse and
            // leaves euro unset when parsing fails.
            accertamento.Prezzo = tacc.euro.ToString();
            accertamento.RowidProblemaOriginale = tacc.ur_pb_id;
            accertamento.DataRichiesta = tacc.data_richiesta;



            // These two calls cost one cart_mlocal query and one cart_virtual query per bean.
            // MappaAccertamentiPaziente passes false and does one query of each kind for the whole
            // patient instead.
            if (recuperaDatiDaAltreTabelle)
            {
                GetQuantita(accertamento);
                GetRiferimentiPAI(storage, tacc.codice, tacc.rowid, accertamento);
            }
            return accertamento;
        }

        /// <summary>
        /// Line numbers count from 1. ReadLine splits on \r, \n or \r\n. For example, "a\nb\nc"
        /// with 3 returns "c", and with 4 or 0 returns "". A null text makes the StringReader
        /// constructor throw, which is why the caller checks for empty first.
        /// </summary>
        public static string GetLine(string text, int lineNumber)
        {
            int currLineNumber = 0;
            using (System.IO.StringReader reader = new System.IO.StringReader(text))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    currLineNumber++;
                    if (lineNumber.Equals(currLineNumber)) return line;
                }
            }
            return "";
        }

        /// <summary>
        /// Finds the cart_virtual row for this patient and accertamento rowid, and uses only the
        /// first one found. Its valore is split on '|'. For example, "P1|X" sets pai_protocollo to
        /// "P1" and pai_procedura to "X". A valore with no '|' throws on the second index after the
        /// protocol is already set. Every exception is logged, not rethrown.
        /// </summary>
        private void GetRiferimentiPAI(MilleDbStorage storage, string codicePaziente, string id, IAccertamento accertamento)
        {
            try
            {
                ICriterion cr = Restrictions.And
                    (
                        Restrictions.Eq("codice", DbType.String, codicePaziente)
                        , Restrictions.Eq("virtual_id", DbType.String, "prescrizione_accertamento")
                        , Restrictions.Eq("virtual_sub_id", DbType.String, id)
                        , Restrictions.Eq("item_id", DbType.String, "riferimento_pai")
                    );
                List<cart_virtual> res = storage.LoadData<cart_virtual>(cr);
                if (res.Count > 0)
                {
                    string[] riferimenti = res[0].valore.Split('|');
                    accertamento.pai_protocollo = riferimenti[0];
                    accertamento.pai_procedura = riferimenti[1];
                }
            }
            catch (Exception e)
            {
                logger.Error(this, e);
            }
        }

        /// <summary>
        /// Same query as GetRiferimentiPAI but without the rowid filter, so it returns PAI rows for
        /// all of the patient's accertamenti. Each row is applied to the bean whose key equals
        /// virtual_sub_id. When several rows share a sub id, the last one wins. An exception stops
        /// the loop, keeps the updates made so far and still returns the dictionary.
        /// </summary>
        private Dictionary<string, Accertamento> GetRiferimentiPAIPaziente(string codicePaziente, Dictionary<string, Accertamento> accertamentiPaziente)
        {
            try
            {
                ICriterion cr = Restrictions.And
                    (
                        Restrictions.Eq("codice", DbType.String, codicePaziente)
                        , Restrictions.Eq("virtual_id", DbType.String, "prescrizione_accertamento")
                        , Restrictions.Eq("item_id", DbType.String, "riferimento_pai")
                    );
                List<cart_virtual> res = Storage.LoadData<cart_virtual>(cr);

                for (int i = 0; i < res.Count; i++)
                {
                    cart_virtual item = res[i];
                    if (accertamentiPaziente.ContainsKey(item.virtual_sub_id))
                    {
                        string[] riferimenti = item.valore.Split('|');
                        accertamentiPaziente[item.virtual_sub_id].pai_protocollo = riferimenti[0];
                        accertamentiPaziente[item.virtual_sub_id].pai_procedura = riferimenti[1];
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(this, e);
            }

            return accertamentiPaziente;
        }

        /// <summary>
        /// Builds the extension row for one bean and appends it to the list that was passed in.
        /// ref_rowid follows the same rule as the cart_accert rowid in Mappa (RigaId, else Id).
        /// That lets GetQuantita, GetQuantitaPaziente and DeleteAbstract find the row again by
        /// codice and ref_rowid.
        /// </summary>
        private List<cart_mlocal> ConvertAccertamentoToCartMlocal(IAccertamento accertamento, List<cart_mlocal> extension_model)
        {

            cart_mlocal mlocal = new cart_mlocal();
            if (accertamento.IdPazienteMw != null)
            {
                mlocal.codice = accertamento.IdPazienteMw.IdStr;
            }
            // The extension row takes its date from DataRegistrazione, then DataRichiesta, then
            // the current time. Unlike Mappa, it does not try DataEsecuzione first, so the two
            // rows can carry different times.
            if (accertamento.DataRegistrazione.HasValue)
            {
                mlocal.data_open = accertamento.DataRegistrazione.Value;
                mlocal.ora = accertamento.DataRegistrazione.Value.ToString("HH:mm");
            }
            else if (accertamento.DataRichiesta.HasValue)
            {
                mlocal.data_open = accertamento.DataRichiesta.Value;
                mlocal.ora = accertamento.DataRichiesta.Value.ToString("HH:mm");
            }
            else
            {
                mlocal.data_open = DateTime.Now;
                mlocal.ora = mlocal.data_open.ToString("HH:mm");
            }
            if (accertamento.DataAggiornamento.HasValue)
            {
                mlocal.data_upd = accertamento.DataAggiornamento.Value;
                mlocal.time_last = accertamento.DataAggiornamento.Value;
            }
            else
            {
                mlocal.data_upd = DateTime.Now;
                mlocal.time_last = mlocal.data_upd;
            }
            // A fresh rowid is drawn on every call, so the mapped row never carries the stored
            // row's rowid. Matching is therefore done through ref_rowid.
            mlocal.rowid = MilleBridgeUtility.getUid6();
            mlocal.userid = accertamento.IdMedico != null ? accertamento.IdMedico.IdStr : null;
            mlocal.padrone = "A1";
            // The layout is the cycle count padded to 3 characters followed by a "1"/"0" flag. For
            // example, MaxCiclo 5 with IsPngla gives "  51". MappaQuantita reads the flag at index
            // 3 and parses the count from the first 3 characters.
            mlocal.imp_code = accertamento.MaxCiclo.ToString().PadLeft(3) + (accertamento.IsPngla ? "1" : "0");
            if (!String.IsNullOrEmpty(accertamento.RigaId))
            {
                mlocal.ref_rowid = accertamento.RigaId;
            }
            else
            {
                mlocal.ref_rowid = accertamento.Id;
            }
            mlocal.descr = accertamento.Nota;
            // A Nota longer than 100 characters is cut to its first 100. For example, a
            // 130-character note is stored and read back as 100 characters.
            if (!string.IsNullOrWhiteSpace(mlocal.descr) && mlocal.descr.Length > 100)
            {
                mlocal.descr = mlocal.descr.Substring(0, 100);
            }
            mlocal.tipo = accertamento.CicloGruppo;
            // Quantita is stored as text, for example 3 as "3". MappaQuantita reads it back with
            // int.TryParse.
            mlocal.ext_ora = accertamento.Quantita.ToString();

            mlocal.ext_code = accertamento.CodiceAggiuntivo;

            mlocal = LenghtChecker.GetInsertableObject<cart_mlocal>(mlocal, true);

            extension_model.Add(mlocal);
            return extension_model;
        }

        /// <summary>
        /// Reverse of MappaAccertamento. Nullable flags and optional values are written only when
        /// set, so an unset InEvidenza or Stampato reaches the row as unset. On any exception it
        /// logs and returns null. Because the extension row is appended last, a null result means
        /// this call added nothing to extension_model.
        /// </summary>
        protected cart_accert Mappa(IAccertamento accertamento, List<cart_mlocal> extension_model)
        {
            try
            {
                cart_accert cart_accert = new cart_accert();
                cart_accert.ac_code = accertamento.CodiceAccertamento;
                cart_accert.ac_des = accertamento.Nome;
                cart_accert.ac_mem = accertamento.Risultato;
                cart_accert.ac_norma = accertamento.ValoreNormale;
                cart_accert.ac_nt_code = accertamento.CodiceAccertamentoNomenclatore;
                cart_accert.ac_nt_fonte = accertamento.FonteNomenclatore;
                cart_accert.ac_out = accertamento.CodiceMwRisultatoFuoriNorma;
                cart_accert.ac_prezzo = accertamento.CodiceGiustificativo;
                cart_accert.ac_prn = Utils.ConvertAssociabilita(accertamento.Associabilita);
                if (accertamento.InEvidenza.HasValue)
                {
                    cart_accert.ac_query = accertamento.InEvidenza.Value ? "1" : "0";
                }
                // Zero or a negative count leaves ac_ripe as the new row holds it.
                if (accertamento.NumPrestazioni > 0)
                {
                    cart_accert.ac_ripe = accertamento.NumPrestazioni;
                }
                cart_accert.ac_tipo = accertamento.BrancaIniziale;
                cart_accert.ac_um = accertamento.AcUm;
                cart_accert.ac_val = accertamento.ValoreBreve;
                if (accertamento.EsenzioneApplicata != null)
                {
                    cart_accert.cod_ese = accertamento.EsenzioneApplicata.Codice;
                    cart_accert.num_ese = accertamento.EsenzioneApplicata.Numero;
                    cart_accert.ac_ese = accertamento.EsenzioneApplicata.Sigla;
                }
                if (accertamento.IdPazienteMw != null)
                {
                    cart_accert.codice = accertamento.IdPazienteMw.IdStr;
                }
                cart_accert.codificato = accertamento.Codificato;
                // data_open prefers DataEsecuzione, then DataRegistrazione, then DataRichiesta,
                // then the current time. ora is always the "HH:mm" of whichever date was chosen.
                if (accertamento.DataEsecuzione.HasValue)
                {
                    cart_accert.data_open = accertamento.DataEsecuzione.Value;
                    cart_accert.ora = accertamento.DataEsecuzione.Value.ToString("HH:mm");
                }
                else if (accertamento.DataRegistrazione.HasValue)
                {
                    cart_accert.data_open = accertamento.DataRegistrazione.Value;
                    cart_accert.ora = accertamento.DataRegistrazione.Value.ToString("HH:mm");
                }
                else if (accertamento.DataRichiesta.HasValue)
                {
                    cart_accert.data_open = accertamento.DataRichiesta.Value;
                    cart_accert.ora = accertamento.DataRichiesta.Value.ToString("HH:mm");
                }
                else
                {
                    cart_accert.data_open = DateTime.Now;
                    cart_accert.ora = cart_accert.data_open.ToString("HH:mm");
                }
                if (accertamento.DataAggiornamento.HasValue)
                {
                    cart_accert.data_upd = accertamento.DataAggiornamento.Value;
                    cart_accert.time_last = accertamento.DataAggiornamento.Value;
                }
                else
                {
                    cart_accert.data_upd = DateTime.Now;
                    cart_accert.time_last = cart_accert.data_upd;
                }
                if (accertamento.DataRichiesta.HasValue)
                {
                    cart_accert.data_richiesta = accertamento.DataRichiesta.Value;
                }
                decimal parsedPrezzo;
                if (Decimal.TryParse(accertamento.Prezzo, out parsedPrezzo))
                {
                    cart_accert.euro = parsedPrezzo;
                }
                cart_accert.indotto = accertamento.OrigineSpesa;
                cart_accert.pb_code = accertamento.IdProblema;
                // RigaId wins over Id, matching the ref_rowid rule in
                // ConvertAccertamentoToCartMlocal so the two rows stay linked.
                if (String.IsNullOrEmpty(accertamento.RigaId))
                {
                    cart_accert.rowid = accertamento.Id;
                }
                else
                {
                    cart_accert.rowid = accertamento.RigaId;
                }
                cart_accert.rowid_master = accertamento.IdAccertamentoPadre;
                if (accertamento.Stampato.HasValue)
                {
                    cart_accert.stampato = accertamento.Stampato.Value ? "1" : "0";
                }
                cart_accert.ur_pb_id = accertamento.RowidProblemaOriginale;
                if (accertamento.IdMedico != null)
                {
                    cart_accert.userid = accertamento.IdMedico.IdStr;
                }

                // A cart_mlocal row is produced only when at least one extension field has a
                // value. For example, Quantita 0, MaxCiclo 0, IsPngla false and all three strings
                // empty produce only the cart_accert row.
                if (accertamento.Quantita > 0 || accertamento.MaxCiclo > 0 || !String.IsNullOrEmpty(accertamento.CicloGruppo) || !String.IsNullOrEmpty(accertamento.Nota) || accertamento.IsPngla || !String.IsNullOrEmpty(accertamento.CodiceAggiuntivo))
                {
                    extension_model = ConvertAccertamentoToCartMlocal(accertamento, extension_model);
                }

                return cart_accert;
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                return null;
            }

        }

        /// <summary>
        /// Does nothing when RigaId is empty. The patient filter is added only when a patient id is
        /// present. The mapping is applied only when exactly one row matches; zero or several
        /// matches leave the bean's extension fields untouched.
        /// </summary>
        private void GetQuantita(IAccertamento accertamento)
        {
            if (!String.IsNullOrEmpty(accertamento.RigaId))
            {
                List<ICriterion> cond = new List<ICriterion>();
                cond.Add(Restrictions.Eq("ref_rowid", DbType.String, accertamento.RigaId));
                cond.Add(Restrictions.Eq("padrone", DbType.String, "A1"));
                if (accertamento.IdPazienteMw != null)
                {
                    cond.Add(Restrictions.Eq("codice", DbType.String, accertamento.IdPazienteMw.IdStr));
                }
                ICriterion cr = Restrictions.And(cond.ToArray());
                List<cart_mlocal> mlocal_list = this.Storage.LoadData<cart_mlocal>(cr);

                if (mlocal_list.Count == 1)
                {
                    cart_mlocal mlocal = mlocal_list[0];
                    MappaQuantita(accertamento, mlocal);
                }
            }
        }

        /// <summary>
        /// Reverse of ConvertAccertamentoToCartMlocal. An empty imp_code leaves MaxCiclo and
        /// IsPngla untouched. Any other imp_code sets IsPngla, false unless the fourth character is
        /// "1". CicloGruppo, Nota and CodiceAggiuntivo are always overwritten, even with null.
        /// Quantita changes only when ext_ora parses as an int.
        /// </summary>
        private void MappaQuantita(IAccertamento accertamento, cart_mlocal mlocal)
        {
            if (!String.IsNullOrEmpty(mlocal.imp_code))
            {
                int maxciclo;
                // The count is the first 3 characters, as the writer pads it. For example, "  51"
                // gives "  5", which int.TryParse accepts as 5, and " 100" gives 10.
                if (mlocal.imp_code.Length >= 3 && int.TryParse(mlocal.imp_code.Substring(0, 3), out maxciclo))
                {
                    accertamento.MaxCiclo = maxciclo;
                }
                bool isPngla = false;
                if (mlocal.imp_code.Length >= 4)
                {
                    int pnglaNum = -1;
                    // For example, "  51" gives 1 and so true, while "  50" or "  5x" gives false.
                    if (int.TryParse(mlocal.imp_code.Substring(3, 1), out pnglaNum))
                    {
                        isPngla = pnglaNum == 1;
                    }
                }
                accertamento.IsPngla = isPngla;
            }
            accertamento.CicloGruppo = mlocal.tipo;
            accertamento.Nota = mlocal.descr;
            accertamento.CodiceAggiuntivo = mlocal.ext_code;
            int qty;
            if (!String.IsNullOrEmpty(mlocal.ext_ora) && int.TryParse(mlocal.ext_ora, out qty))
            {
                accertamento.Quantita = qty;
            }
        }

        /// <summary>
        /// Runs one query for all of the patient's "A1" rows and applies each row to the bean whose
        /// key equals its ref_rowid. Rows for other rowids are ignored. When several rows point at
        /// one bean, the last one applied wins. A row with a null ref_rowid makes ContainsKey
        /// throw, and that exception leaves this method.
        /// </summary>
        private Dictionary<string, Accertamento> GetQuantitaPaziente(string codicePaziente, Dictionary<string, Accertamento> dizAccertamentiPaziente)
        {
            List<ICriterion> cond = new List<ICriterion>();
            cond.Add(Restrictions.Eq("padrone", DbType.String, "A1"));
            cond.Add(Restrictions.Eq("codice", DbType.String, codicePaziente));

            ICriterion cr = Restrictions.And(cond.ToArray());
            List<cart_mlocal> mlocal_list = this.Storage.LoadData<cart_mlocal>(cr);




            for (int i = 0; i < mlocal_list.Count; i++)
            {
                cart_mlocal mlocal = mlocal_list[i];
                if (dizAccertamentiPaziente.ContainsKey(mlocal.ref_rowid))
                {
                    MappaQuantita(dizAccertamentiPaziente[mlocal.ref_rowid], mlocal);
                }
            }


            return dizAccertamentiPaziente;
        }

        /// <summary>
        /// Case-insensitive. Empty and "D", "H", "E", "L", "O" or "P" give false, and "S" gives
        /// true. Any other value gives null. For example, "s" gives true and "X" gives null.
        /// </summary>
        protected Nullable<bool> get__origine_spesa_indotto__from_indotto(string indotto)
        {
            Nullable<bool> indottone = null;
            if (String.IsNullOrEmpty(indotto))
            {
                indottone = false;
            }
            else if (indotto.ToUpper() == "D" || indotto.ToUpper() == "H" || indotto.ToUpper() == "E" || indotto.ToUpper() == "L" || indotto.ToUpper() == "O" || indotto.ToUpper() == "P")
            {
                indottone = false;
            }
            else if (indotto.ToUpper() == "S")
            {
                indottone = true;
            }
            return indottone;
        }

        /// <summary>
        /// Uses the bean's own request date when it is after year 1900. Otherwise it asks storage
        /// by patient id and the bean's Id. It returns null without a query when the patient id is
        /// missing.
        /// </summary>
        protected Nullable<DateTime> get_data_richiesta(IAccertamento acc)
        {
            Nullable<DateTime> dataAccertamentoRichiesta = get_dataRichiesta(acc);
            if (dataAccertamentoRichiesta.HasValue)
            {
                return dataAccertamentoRichiesta;
            }

            if (acc.IdPazienteMw != null)
            {
                return this.Storage.Get_data_richiesta_accertamento(acc.IdPazienteMw.IdStr, acc.Id);
            }
            return null;
        }

        private Nullable<DateTime> get_dataRichiesta(IAccertamento acc)
        {
            // Dates in year 1900 or earlier count as absent.
            if (acc.DataRichiesta != null && acc.DataRichiesta.HasValue && acc.DataRichiesta.Value.Year > 1900)
            {
                return acc.DataRichiesta;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Has a side effect on the bean. When Risultato or ValoreBreve holds non-blank text,
        /// DataEsecuzione is overwritten with DataRegistrazione, even when that is null. For
        /// example, ValoreBreve "  " changes nothing, while "12" copies the date. Calling this
        /// before Mappa therefore changes which date Mappa writes to data_open.
        /// </summary>
        protected Nullable<DateTime> get_dataEsecuzione(IAccertamento acc)
        {
            string risultatoTrimmed = null;
            string valoreBreveTrimmed = null;
            if (!String.IsNullOrEmpty(acc.Risultato))
            {
                risultatoTrimmed = acc.Risultato.Trim();
            }
            if (!String.IsNullOrEmpty(acc.ValoreBreve))
            {
                valoreBreveTrimmed = acc.ValoreBreve.Trim();
            }
            if (!String.IsNullOrEmpty(risultatoTrimmed) || !String.IsNullOrEmpty(valoreBreveTrimmed))
            {
                acc.DataEsecuzione = acc.DataRegistrazione;
            }

            if (acc.DataEsecuzione != null && acc.DataEsecuzione.HasValue && acc.DataEsecuzione.Value.Year > 1900)
            {
                return acc.DataEsecuzione;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Maps one bean, stores the cart_accert row and its optional cart_mlocal row in one
        /// SaveOnDb call, and returns true only when the save reports more than zero. A null bean
        /// returns false with no database call. Mappa logs its own errors, but any exception raised
        /// here is rethrown unchanged.
        /// </summary>
        protected bool Store(IAccertamento accertamento, bool forceInsert)
        {
            try
            {
                if (accertamento == null) return false;
                bool store_res = false;
                List<cart_accert> cart_accert_list = new List<cart_accert>();
                List<cart_mlocal> extension_model = new List<cart_mlocal>();
                List<object> to_store = new List<object>();

                #region Mapping
                if (accertamento != null)
                {
                    cart_accert td = Mappa(accertamento, extension_model);
                    LenghtChecker.GetInsertableObject<cart_accert>(td, false);

                    cart_accert_list.Add(td);
                }


                #endregion Mapping

                #region Mapping Extension_model
                List<cart_mlocal> extension_model_insertable = new List<cart_mlocal>();
                foreach (cart_mlocal ext_model in extension_model)
                {
                    cart_mlocal insertable_ext_model = LenghtChecker.GetInsertableObject<cart_mlocal>(ext_model, false);
                    extension_model_insertable.Add(insertable_ext_model);
                }

                // to_store holds lists, not rows: the cart_accert list first, then the extension
                // list only when it is non-empty.
                if (cart_accert_list.Count > 0)
                {
                    to_store.Add(cart_accert_list);
                    if (extension_model_insertable.Count > 0)
                    {
                        to_store.Add(extension_model_insertable);
                    }
                    int res = SaveOnDb(to_store, forceInsert);
                    if (res > 0)
                    {
                        store_res = true;
                    }
                }
                #endregion Mapping Extension_model


                return store_res;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Takes rows already grouped by type, as AddToDictionary builds them. The cart_accert list
        /// is always stored before the cart_mlocal list, and other types are ignored. It returns
        /// false when neither key is present, when the save reports zero or less, or on any
        /// exception. A null dictionary is one such exception; it is logged.
        /// </summary>
        public bool InsertAbstract(Dictionary<Type, System.Collections.IList> dizDbModel, bool forceInsert)
        {
            bool store_res = false;
            List<object> to_store = null;
            try
            {
                to_store = new List<object>();
                if (dizDbModel.ContainsKey(typeof(cart_accert)))
                {
                    to_store.Add(dizDbModel[typeof(cart_accert)]);
                }
                if (dizDbModel.ContainsKey(typeof(cart_mlocal)))
                {
                    to_store.Add(dizDbModel[typeof(cart_mlocal)]);
                }

                if (to_store.Count > 0)
                {
                    int res = SaveOnDb(to_store, forceInsert);
                    if (res > 0)
                    {
                        store_res = true;
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(this, e);
            }
            return store_res;
        }


        #endregion ---------------- Converter------------------------

        /// <summary>
        /// Rebuilds each non-null bean's row and extension row with Mappa, only to recover their
        /// codice, rowid and ref_rowid. Beans for which Mappa returns null are skipped. Returns -1
        /// for a null list or an exception, otherwise the count from the row overload.
        /// </summary>
        protected int DeleteAbstract(List<IAccertamento> accertamenti, IIdMw userId, bool inserisciInDelStory)
        {
            if (accertamenti == null) return -1;
            List<cart_accert> cart_accert_list = new List<cart_accert>();
            List<cart_mlocal> extension_model = new List<cart_mlocal>();
            try
            {
                foreach (var accertamento in accertamenti)
                {
                    if (accertamento != null)
                    {
                        cart_accert cart_accert = Mappa(accertamento, extension_model);
                        if (cart_accert != null)
                        {
                            cart_accert_list.Add(cart_accert);
                        }
                    }
                }

                return DeleteAbstract(cart_accert_list, extension_model, userId, inserisciInDelStory);
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
            return -1;
        }

        /// <summary>
        /// Deletes each cart_accert row by codice and rowid, then each cart_mlocal row by codice
        /// and ref_rowid. A failure on one row is logged and the loop moves on. The result is the
        /// sum of what DeleteData returns. With inserisciInDelStory, userId must be non-null;
        /// otherwise building the delstory throws and that row is skipped.
        /// </summary>
        protected int DeleteAbstract(List<cart_accert> listAccert, List<cart_mlocal> extension_model, IIdMw userId, bool inserisciInDelStory)
        {
            int res = 0;
            foreach (cart_accert t in listAccert)
            {
                try
                {
                    List<ICriterion> list = new List<ICriterion>();
                    if (!String.IsNullOrEmpty(t.codice))
                    {
                        list.Add(Restrictions.Eq("codice", DbType.String, t.codice));
                    }
                    if (!String.IsNullOrEmpty(t.rowid))
                    {
                        list.Add(Restrictions.Eq("rowid", DbType.String, t.rowid));
                    }

                    // More than one filter means both keys are present. A row missing either key
                    // is never deleted, so the delete cannot widen to a whole patient or to a
                    // rowid alone.
                    if (list.Count > 1)
                    {
                        ICriterion icr = Restrictions.And(list.ToArray());

                        delstory ds = null;
                        if (inserisciInDelStory)
                        {
                            ds = new delstory();
                            ds.codice = t.codice;
                            ds.data_upd = DateTime.Now;
                            ds.ds_id = GetDelStoryUniqueId();
                            ds.riga_id = t.rowid;
                            ds.tabella = typeof(cart_accert).Name;
                            ds.time_last = ds.data_upd;
                            ds.userid = userId.IdStr;
                        }
                        res += this.Storage.DeleteData<cart_accert>(icr, ds);
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e);
                }

            }
            foreach (cart_mlocal t in extension_model)
            {
                try
                {
                    List<ICriterion> list = new List<ICriterion>();
                    if (!String.IsNullOrEmpty(t.codice))
                    {
                        list.Add(Restrictions.Eq("codice", DbType.String, t.codice));
                    }
                    if (!String.IsNullOrEmpty(t.ref_rowid))
                    {
                        list.Add(Restrictions.Eq("ref_rowid", DbType.String, t.ref_rowid));
                    }

                    if (list.Count > 1)
                    {
                        ICriterion icr = Restrictions.And(list.ToArray());

                        delstory ds = null;
                        if (inserisciInDelStory)
                        {
                            ds = new delstory();
                            ds.codice = t.codice;
                            ds.data_upd = DateTime.Now;
                            ds.ds_id = GetDelStoryUniqueId();
                            // If the lookup on the next line finds no stored row, riga_id keeps
                            // this value. If it finds several, the last one's rowid is used.
                            ds.riga_id = t.rowid;
                            // The mapped row's rowid is a new one: name the stored row deleted.
                            foreach (cart_mlocal riga in this.Storage.LoadData<cart_mlocal>(icr)) ds.riga_id = riga.rowid;
                            ds.tabella = typeof(cart_mlocal).Name;
                            ds.time_last = ds.data_upd;
                            ds.userid = userId.IdStr;
                        }

                        res += this.Storage.DeleteData<cart_mlocal>(icr, ds);
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e);
                }

            }
            return res;
        }

    }
}
