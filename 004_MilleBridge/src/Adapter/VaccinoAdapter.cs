/*
 * Maps vaccination records between the Vaccino bean and three tables. cart_vaccini holds the main
 * row, cart_virtual holds keyed side rows that share the patient code and point to the vaccine
 * rowid through virtual_sub_id, and cart_scadenze holds a due date. Reads build criteria, load
 * cart_vaccini rows and pass each one to Mappa(storage, row), which decodes fixed-width and
 * delimited side values and queries lookup tables. Writes call Mappa(vaccino), which first loads
 * existing side rows to reuse their rowids, then hand the rows to SaveOnDb or DeleteData. The
 * region code and the tbl_attributi flag, both read once in the constructor, steer the lookups.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Beans;
using Beans.Interface;
using log4net;
using MilleBridge.Adapter.Abstract;
using MilleBridge.Adapter.Interface;
using MilleBridge.DBModel;
using Elvetia.SqlFilter.Criterion;
using Utility;

namespace MilleBridge.Adapter
{
    /// <summary>
    /// Storage, BackEnd, SaveOnDb, AddToDictionary and GetDelStoryUniqueId are inherited members.
    /// The public methods are the query, insert and delete entry points, while the two Mappa
    /// overloads and the string builders are private helpers they share.
    /// </summary>
    public class VaccinoAdapter : AbstractAdapter, IVaccinoAdapter<Vaccino>
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(VaccinoAdapter));
        /// <summary>
        /// Region code read once by the constructor, and left null when that lookup throws. It is
        /// the regione filter in the tbl_attributi queries of createStringCatRischio and
        /// getInfoCategoriaRischio.
        /// </summary>
        private string codiceRegione;
        /// <summary>
        /// True only when the constructor confirmed that tbl_attributi exists. While false,
        /// GetMotivoVaccino returns an empty list, createStringCatRischio skips export-code lookups
        /// and getInfoCategoriaRischio returns its input unchanged.
        /// </summary>
        private bool hasTblAttributi = false;

        /// <summary>
        /// Width in characters of each vaccino_ext field. The same table pads fields on write
        /// (createVaccinoExtString, createStringCatRischio) and cuts them on read
        /// (AggiungiInfoVaccinoExt), so changing a width changes the stored layout in both
        /// directions.
        /// </summary>
        private Dictionary<VaccinoExtEnum, int> vExtLength = new Dictionary<VaccinoExtEnum, int>
        {
            { VaccinoExtEnum.Gravidanza, 1 },
            { VaccinoExtEnum.CatRischioPrimario, 3 },
            { VaccinoExtEnum.CatRischioSecondario, 3 },
            { VaccinoExtEnum.CatRischioSecuritaria, 3 },
            { VaccinoExtEnum.LuogoCodice, 3 },
            { VaccinoExtEnum.Pregresso, 1 },
            { VaccinoExtEnum.Tampone, 10 },
            { VaccinoExtEnum.RecapitoEmail, 60 },
            { VaccinoExtEnum.RecapitoCellulare, 30 },
            { VaccinoExtEnum.AccompagnatoreTipoVerificaDocumento, 1 }, // Char 1
            { VaccinoExtEnum.AccompagnatoreCodiceFiscale, 16 }
        };

        /// <summary>
        /// 1-based start position of each vaccino_ext field. Each start equals the previous start
        /// plus the previous width, for example CatRischioSecondario at 5 = 2 + 3. The last field
        /// ends at 116 + 16 - 1 = 131, the full length of a value carrying the accompanying-person
        /// fields. The reader subtracts 1 to turn a start into a Substring index.
        /// </summary>
        private Dictionary<VaccinoExtEnum, int> vExtStart = new Dictionary<VaccinoExtEnum, int>
        {
            { VaccinoExtEnum.Gravidanza, 1},
            { VaccinoExtEnum.CatRischioPrimario, 2 },
            { VaccinoExtEnum.CatRischioSecondario, 5 },
            { VaccinoExtEnum.CatRischioSecuritaria, 8},
            { VaccinoExtEnum.LuogoCodice, 11 },
            { VaccinoExtEnum.Pregresso, 14 },
            { VaccinoExtEnum.Tampone, 15 },
            { VaccinoExtEnum.RecapitoEmail, 25 },
            { VaccinoExtEnum.RecapitoCellulare, 85 },
            { VaccinoExtEnum.AccompagnatoreTipoVerificaDocumento, 115 },
            { VaccinoExtEnum.AccompagnatoreCodiceFiscale, 116 }
        };

        /// <summary>
        /// The two lookups are wrapped separately, so a failure in one still lets the other run.
        /// Neither failure leaves the constructor: each is only logged, and the fields keep their
        /// defaults of null and false.
        /// </summary>
        public VaccinoAdapter(DBConnectionParams BackEnd) : base(BackEnd)
        {
            try
            {
                this.codiceRegione = Storage.GetRecuperaCodiceRegione();
            }
            catch (Exception e)
            {
                logger.Error(e);
            }

            try
            {
                this.hasTblAttributi = Storage.tableExists("tbl_attributi");
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        /// <summary>
        /// Returns null unless both ids are non-empty and the combined rowid and patient-code
        /// filter matches exactly one cart_vaccini row; zero or several matches also give null.
        /// Load and mapping errors are logged and rethrown.
        /// </summary>
        public Vaccino GetVaccinoByID(string idVaccino, string codicePaziente)
        {
            try
            {
                Vaccino vacRet = null;
                if (!string.IsNullOrEmpty(idVaccino) && !string.IsNullOrEmpty(codicePaziente))
                {
                    List<Vaccino> lres = new List<Vaccino>();
                    ICriterion cAnd = Restrictions.And(Restrictions.Eq("rowid", DbType.String, idVaccino),
                                                      Restrictions.Eq("codice", DbType.String, codicePaziente)
                        );
                    List<cart_vaccini> rDB = Storage.LoadData<cart_vaccini>(cAnd);

                    if (rDB.Count == 1)
                    {
                        vacRet = Mappa(Storage, rDB[0]);

                    }
                }

                return vacRet;
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
        }

        /// <summary>
        /// Wraps a single patient code in an IdMwGeneric so the list-based GetVaccini can filter on
        /// it. A null or empty code leaves the list null, which removes the patient filter and
        /// returns matching vaccines of all patients. No start date, end date or vaccine codes are
        /// applied.
        /// </summary>
        public List<Vaccino> GetVaccinoByPatient(string codicePaziente, DateTime? dataAggiornamento, TipoEstrazioneVaccino vacciniDaEstrarre)
        {
            List<IIdMw> idPazienti = null;
            if (!string.IsNullOrEmpty(codicePaziente))
            {
                idPazienti = new List<IIdMw>();
                idPazienti.Add(new IdMwGeneric(codicePaziente));
            }

            return this.GetVaccini(idPazienti, null, dataAggiornamento, null, vacciniDaEstrarre, null);
        }

        /// <summary>
        /// Same query without the doctor join: an empty idUser is passed on, and the full overload
        /// treats that as no doctor filter.
        /// </summary>
        public List<Vaccino> GetVaccini(List<IIdMw> codiciPaziente,
                                   DateTime? dataInizioEstrazione,
                                   DateTime? dataAggiornamento,
                                   DateTime? dataFineEstrazione,
                                   TipoEstrazioneVaccino vacciniDaEstrarre,
                                   List<string> codiciVaccino)
        {
            return this.GetVaccini(codiciPaziente, "", dataInizioEstrazione, dataAggiornamento, dataFineEstrazione, vacciniDaEstrarre, codiciVaccino);
        }
        /// <summary>
        /// Forwards with no excluded rowids, so no NOT IN condition is built.
        /// </summary>
        public List<Vaccino> GetVaccini(List<IIdMw> codiciPaziente,
                                   string idUser,
                                   DateTime? dataInizioEstrazione,
                                   DateTime? dataAggiornamento,
                                   DateTime? dataFineEstrazione,
                                   TipoEstrazioneVaccino vacciniDaEstrarre,
                                   List<string> codiciVaccino)
        {
            return this.GetVaccini(codiciPaziente, idUser, dataInizioEstrazione, dataAggiornamento, dataFineEstrazione, vacciniDaEstrarre, codiciVaccino, null);
        }
        /// <summary>
        /// Builds one optional criterion per supplied filter, joins them with AND and loads the
        /// matching cart_vaccini rows. Each row is then mapped through Mappa(storage, row), which
        /// runs its own side-row queries. Null arguments add no criterion, so all nulls with Tutti
        /// returns every row. Any exception is logged and rethrown.
        /// </summary>
        public List<Vaccino> GetVaccini(List<IIdMw> codiciPaziente,
                                   string idUser,
                                   DateTime? dataInizioEstrazione,
                                   DateTime? dataAggiornamento,
                                   DateTime? dataFineEstrazione,
                                   TipoEstrazioneVaccino vacciniDaEstrarre,
                                   List<string> codiciVaccino,
                                   List<string> excludedRowids)
        {
            try
            {
                // Base statement. The doctor join below is appended to it as text, while the
                // criteria go to LoadData separately, so each criterion column carries the v. or
                // n. alias.
                string sqlVac = "SELECT v.* FROM cart_vaccini v ";
                List<Vaccino> lres = new List<Vaccino>();
                List<ICriterion> lco = new List<ICriterion>();

                // The patient filter matches the IdStr of each id against v.codice with IN.
                if (codiciPaziente != null)
                {
                    List<object> codici = new List<object>();
                    foreach (IIdMw cod in codiciPaziente)
                    {
                        codici.Add(cod.IdStr);
                    }
                    lco.Add(Restrictions.In("v.codice", DbType.String, codici));
                }

                // LEFT join to nos_002 on the patient code, then n.pa_medi must equal idUser.
                // Patients without a nos_002 row get a NULL pa_medi, fail the equality and drop
                // out, just like patients assigned to another user.
                if (!string.IsNullOrEmpty(idUser))
                {
                    sqlVac += "LEFT join nos_002 n on v.codice = n.codice ";
                    lco.Add(Restrictions.Eq("n.pa_medi", DbType.String, idUser));
                }

                // The column used for the date range depends on the extraction type.
                // EseguitiInFuturo and EseguitiOPrenotati range on va_data, the execution date;
                // every other type ranges on data_open. Both bounds are inclusive and compared as
                // DbType.Date.
                if (dataInizioEstrazione.HasValue)
                {
                    switch (vacciniDaEstrarre)
                    {
                        case TipoEstrazioneVaccino.EseguitiInFuturo:
                        case TipoEstrazioneVaccino.EseguitiOPrenotati:
                            lco.Add(Restrictions.Ge("v.va_data", System.Data.DbType.Date, dataInizioEstrazione.Value));
                            break;
                        default:
                            lco.Add(Restrictions.Ge("v.data_open", System.Data.DbType.Date, dataInizioEstrazione.Value));
                            break;
                    }
                }

                // Strictly greater than, so a row whose data_upd equals dataAggiornamento is not
                // returned.
                if (dataAggiornamento.HasValue)
                {
                    lco.Add(Restrictions.Gt("v.data_upd", System.Data.DbType.Date, dataAggiornamento.Value));
                }

                if (dataFineEstrazione.HasValue)
                {
                    switch (vacciniDaEstrarre)
                    {
                        case TipoEstrazioneVaccino.EseguitiInFuturo:
                        case TipoEstrazioneVaccino.EseguitiOPrenotati:
                            lco.Add(Restrictions.Le("v.va_data", System.Data.DbType.Date, dataFineEstrazione.Value));
                            break;
                        default:
                            lco.Add(Restrictions.Le("v.data_open", System.Data.DbType.Date, dataFineEstrazione.Value));
                            break;
                    }
                }

                // Type conditions: Prenotati keeps rows with no va_data but with a va_scad,
                // EseguitiInFuturo keeps rows with a va_data, and EseguitiOPrenotati also excludes
                // fatto_io equal to "X". Tutti and any other type add no condition here.
                if (vacciniDaEstrarre == TipoEstrazioneVaccino.Prenotati)
                {
                    lco.Add(Restrictions.IsNull("v.va_data"));
                    lco.Add(Restrictions.IsNotNull("v.va_scad"));
                }
                else if (vacciniDaEstrarre == TipoEstrazioneVaccino.EseguitiInFuturo)
                {
                    lco.Add(Restrictions.IsNotNull("v.va_data"));
                }
                else if (vacciniDaEstrarre == TipoEstrazioneVaccino.EseguitiOPrenotati)
                {
                    lco.Add(Restrictions.IsNotNull("v.va_data"));
                    lco.Add(Restrictions.NotEq("v.fatto_io", DbType.String, "X"));
                }

                // Vaccine codes are matched against v.va_code with IN; a null list skips this
                // filter.
                if (codiciVaccino != null)
                {
                    List<object> codici = new List<object>();
                    foreach (string cod in codiciVaccino)
                    {
                        codici.Add(cod);
                    }
                    lco.Add(Restrictions.In("v.va_code", DbType.String, codici));
                }

                // The exclusion applies only to a non-empty list and becomes rowid NOT IN the
                // given values.
                if (excludedRowids != null && excludedRowids.Count > 0)
                {
                    List<object> rowids = new List<object>();
                    foreach (string rowid in excludedRowids)
                    {
                        rowids.Add(rowid);
                    }
                    lco.Add(Restrictions.NotIn("v.rowid", DbType.String, rowids));
                }

                // No criteria gives a null criterion, which is passed to LoadData as it is. A
                // single criterion is used alone, and two or more are wrapped in one AND.
                ICriterion c = null;
                if (lco.Count > 0)
                {
                    if (lco.Count > 1)
                    {
                        c = Restrictions.And(lco.ToArray());
                    }
                    else
                    {
                        c = lco[0];
                    }
                }
                // Mappa queries cart_virtual, and when tbl_attributi exists also cprobl, for every
                // row, so the number of queries grows with the number of vaccines returned.
                List<cart_vaccini> rDB = Storage.LoadData<cart_vaccini>(sqlVac, c, null);
                if (rDB.Count > 0)
                {
                    foreach (cart_vaccini vd in rDB)
                    {
                        Vaccino v = Mappa(Storage, vd);
                        if (v != null)
                        {
                            lres.Add(v);
                        }

                    }
                }
                return lres;
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }

        }

        /// <summary>
        /// Every patient and every extraction type, limited to rows whose data_upd is later than
        /// dataAggiornamento; a null date returns all rows.
        /// </summary>
        public List<Vaccino> GetVaccini(DateTime? dataAggiornamento)
        {
            return this.GetVaccinoByPatient(null, dataAggiornamento, TipoEstrazioneVaccino.Tutti);
        }

        /// <summary>
        /// Loads with Tutti, the given patient and vaccine codes and the data_open range, then
        /// groups the vaccines by patient. Patients with no vaccines get no key.
        /// </summary>
        public Dictionary<IIdMw, List<Vaccino>> GetVacciniEffettuatiDaCodice(List<IIdMw> codiciPaziente,
                                                                        List<string> codiciVaccino,
                                                                        DateTime? dataInizio,
                                                                        DateTime? dataFine)
        {
            try
            {
                Dictionary<IIdMw, List<Vaccino>> vacciniEffettuti = new Dictionary<IIdMw, List<Vaccino>>();

                List<Vaccino> vaccini = GetVaccini(codiciPaziente, dataInizio, null, dataFine, TipoEstrazioneVaccino.Tutti, codiciVaccino);
                if (vaccini != null)
                {
                    foreach (Vaccino v in vaccini)
                    {
                        // The keys are the IdPazienteMw objects built in Mappa, so two vaccines
                        // share a list only when their ids are equal under that id type's Equals
                        // and GetHashCode.
                        if (vacciniEffettuti.ContainsKey(v.IdPazienteMw))
                        {
                            vacciniEffettuti[v.IdPazienteMw].Add(v);
                        }
                        else
                        {
                            List<Vaccino> tmp = new List<Vaccino>();
                            tmp.Add(v);
                            vacciniEffettuti.Add(v.IdPazienteMw, tmp);
                        }
                    }
                }
                return vacciniEffettuti;
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }

        }

        /// <summary>
        /// Loads the side rows of one vaccine: same patient code, virtual_id "vaccino",
        /// virtual_sub_id equal to the vaccine rowid, and one of the seven item_id keys. The reader
        /// uses them to decode values and the writer uses them to reuse existing rowids. Errors are
        /// logged and rethrown.
        /// </summary>
        private List<cart_virtual> getCodiceMedicoResponsabileInformazioniAggiuntive(MilleDbStorage storage, string codicePaziente, string id)
        {
            List<string> l = new List<string>() { "id_inoculatore_mw", "codice_inoculazione", "vaccino_ext", "codice_no_vax", "import_timestamp", "id_vaccino_esterno", "reazione_vaccino" };
            try
            {
                List<ICriterion> f = new List<ICriterion>();
                f.Add(Restrictions.Eq("codice", DbType.String, codicePaziente));
                f.Add(Restrictions.Eq("virtual_id", DbType.String, "vaccino"));
                f.Add(Restrictions.Eq("virtual_sub_id", DbType.String, id));

                List<ICriterion> l1 = new List<ICriterion>();
                foreach (String s in l)
                {
                    l1.Add(Restrictions.Eq("item_id", DbType.String, s));
                }

                // The item_id alternatives are ORed together and then ANDed with the three fixed
                // conditions, giving codice AND virtual_id AND virtual_sub_id AND (item_id = … OR
                // …).
                f.Add(Restrictions.Or(l1.ToArray()));

                ICriterion c = Restrictions.And(f.ToArray());

                return storage.LoadData<cart_virtual>(c);
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
        }

        /// <summary>
        /// Returns one "code|description" string per matching codice_inoculazione row, built by
        /// GetAttributi from the query's two columns. Without tbl_attributi it returns an empty
        /// list before querying. Query errors are logged, and whatever was already read is
        /// returned.
        /// </summary>
        private List<string> GetMotivoVaccino(string regione, Vaccino vaccino)
        {
            List<string> lDati = new List<string>();

            if (!hasTblAttributi)
            {
                return lDati;
            }

            try
            {
                // SQL substr is 1-based, so substr(valore,51,10) reads characters 51 to 60, the
                // same slot the reader takes as CodiceProblema with Substring(50, 10). If the slot
                // holds a slash, the part before it is matched to cp_code and the part after it to
                // cp_cod2. With no slash, the trimmed slot is matched to cp_code with cp_cod2
                // '00'. The description subquery keeps one row, ordered by cp_mar and then
                // frequenza, both descending.
                string cSql = @"select 
                CASE WHEN patindex('%/%',substr(valore,51,10)) = 0 THEN
                trim(substr(valore,51 ,10)) ELSE
                left(substr(valore, 51, 10), patindex('%/%',substr(valore,51,10)) - 1) END AS CODEICD9,
                CASE WHEN patindex('%/%',substr(valore,51,10)) = 0 THEN 
                (SELECT cp_descr FROM cprobl WHERE 
                 cp_code = trim(substr(valore,51 ,10)) AND cp_cod2='00' ORDER BY cp_mar desc, frequenza desc LIMIT 1)
                ELSE
                (SELECT cp_descr from 
                cprobl
                where 
                cp_code = trim(left(substr(valore, 51, 10), patindex('%/%',substr(valore,51,10)) - 1 ))
                AND cp_cod2=
                trim(substr(substr(valore, 51, 10), patindex('%/%',substr(valore,51,10)) + 1))
                ORDER BY cp_mar desc, frequenza desc LIMIT 1)
                END  AS Descrizione
                from cart_virtual 
                WHERE virtual_id = 'vaccino' AND item_id='codice_inoculazione'
                AND codice = @codice AND virtual_sub_id = @rowid";

                // Named parameters that GetAttributi binds: the patient IdStr and the vaccine
                // rowid. A null IdPazienteMw throws here, and the catch below logs it.
                Dictionary<string, string> parametri = new Dictionary<string, string>
                {
                    { "@codice", vaccino.IdPazienteMw.IdStr },
                    { "@rowid", vaccino.Id }
                };

                GetAttributi(lDati, cSql, parametri);
            }
            catch (Exception e)
            {
                logger.Error(this, e);
            }

            return lDati;
        }

        /// <summary>
        /// Returns a new empty list for any input without querying; Mappa stores it as
        /// AssociazioneVaccinale.
        /// </summary>
        private List<string> GetAssociazioneVaccinale(string regione, string codiceVaccino, string aicVaccino)
        {
            return new List<string>();
        }

        /// <summary>
        /// Runs a raw parameterized query on a connection from Storage.CreateConnection and appends
        /// one string per row to result. Every parameter is bound as a string. The using blocks
        /// dispose the connection, command and reader even when reading throws, and exceptions
        /// propagate to the caller.
        /// </summary>
        private void GetAttributi(List<string> result, string sql, Dictionary<string, string> parametri)
        {
            using (DbConnection connection = Storage.CreateConnection())
            {
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    if (parametri != null)
                    {
                        foreach (KeyValuePair<string, string> par in parametri)
                        {
                            DbParameter p = command.CreateParameter();
                            p.DbType = DbType.String;
                            p.ParameterName = par.Key;
                            // A null value is bound as an empty string rather than DBNull, so it
                            // matches only columns that hold an empty string.
                            p.Value = par.Value ?? "";
                            command.Parameters.Add(p);
                        }
                    }
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Columns are joined with '|'. A DBNull formats as an empty string, so
                            // a row ("A1", DBNull) becomes "A1|".
                            string cod = string.Format("{0}", reader[0]);
                            for (var f = 1; f < reader.FieldCount; f++)
                            {
                                cod = string.Format("{0}|{1}", cod, reader[f]);
                            }
                            result.Add(cod);
                        }
                        reader.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Overwrites the valore of the existing codice_inoculazione side row for this patient and
        /// vaccine rowid and lets the database set data_upd. When no such row exists, the UPDATE
        /// changes nothing and no row is inserted. Returns null on success; errors are logged and
        /// rethrown.
        /// </summary>
        public string SetInformazioniAggiuntiveVaccino(string codicePaziente, string id,
            string sitoInoculo, string viaSomministrazione, string campagna, string percorso, string codiceInvio, string diagnosi, string codice_pip, 
            string comune_istat, string distretto, bool oscurato)
        {
            try
            {
                // Creazione stringa per VIRTUAL.VALORE
                string sql = "UPDATE cart_virtual "
                            + $"SET "
                            + $"valore=@valore , data_upd = current_timestamp "
                            + $"WHERE "
                            + $"codice = @codice "
                            + $"and virtual_id = 'vaccino' AND virtual_sub_id = @rowid AND item_id = 'codice_inoculazione'";

                using (DbConnection connection = Storage.CreateConnection())
                {
                    using (DbCommand command = connection.CreateCommand())
                    {
                        command.CommandText = sql;

                        DbParameter p1 = command.CreateParameter();
                        p1.DbType = DbType.String;
                        p1.ParameterName = "@codice";
                        p1.Value = codicePaziente;
                        command.Parameters.Add(p1);

                        DbParameter p2 = command.CreateParameter();
                        p2.DbType = DbType.String;
                        p2.ParameterName = "@rowid";
                        p2.Value = id;
                        command.Parameters.Add(p2);

                        DbParameter p3 = command.CreateParameter();
                        p3.DbType = DbType.String;
                        p3.ParameterName = "@valore";

                        // Builds the 91-character layout the reader decodes: site 5, route 10,
                        // campaign 1, path 1, sending code 33, diagnosis 10, PIP 10, ISTAT 10,
                        // district 10, hidden flag 1. PadRight never shortens, so a value longer
                        // than its slot shifts every later field. Campaign and path are copied as
                        // given, not converted to 0 or 1.
                        string sValue =
                            (sitoInoculo?.Trim() ?? "").PadRight(5, ' ') + 
                            (viaSomministrazione?.Trim() ?? "").PadRight(10, ' ') + 
                            (campagna?.Trim() ?? "").PadRight(1, ' ') +
                            (percorso?.Trim() ?? "").PadRight(1, ' ') +
                            (codiceInvio?.Trim() ?? "").PadRight(33, ' ') + 
                            (diagnosi?.Trim() ?? "").PadRight(10, ' ') + 
                            (codice_pip?.Trim() ?? "").PadRight(10, ' ') +
                            (comune_istat?.Trim() ?? "").PadRight(10, ' ') +
                            (distretto?.Trim() ?? "").PadRight(10, ' ') +
                            (oscurato?"1":"0").PadRight(1, ' ')
                            ;
                        p3.Value = sValue;
                        command.Parameters.Add(p3);

                        command.ExecuteNonQuery();
                    }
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
        /// Looks up the drug by CodiceCodifa through a new FarmacoBaseAdapter on the same BackEnd
        /// and returns its ATC code. A null vaccine, an empty code or no drug found gives null.
        /// </summary>
        public string GetAtc(Vaccino vacc)
        {
            string atc = null;
            if (vacc != null && !string.IsNullOrEmpty(vacc.CodiceCodifa))
            {
                FarmacoBaseAdapter fbAdapter = new FarmacoBaseAdapter(BackEnd);
                IFarmacoBase farmacoBase = fbAdapter.GetFarmacoByMinsan(vacc.CodiceCodifa);
                if (farmacoBase != null)
                {
                    atc = farmacoBase.ATC.CodiceAtc;
                }
            }
            return atc;
        }

        /// <summary>
        /// Builds a Vaccino from one cart_vaccini row, then overlays values from that row's
        /// cart_virtual side rows. Each side value is decoded in its own try, so a bad value is
        /// logged and skipped. An error outside those blocks is logged and rethrown, which fails
        /// the caller's whole load.
        /// </summary>
        private Vaccino Mappa(MilleDbStorage storage, cart_vaccini cv)
        {
            try
            {
                Vaccino v = new Vaccino();
                // If building an IdMwPatient from the patient code throws, the code falls back to
                // IdMwGeneric, so the id type depends on the stored code.
                try
                {
                    v.IdPazienteMw = new IdMwPatient(cv.codice);
                }
                catch
                {
                    v.IdPazienteMw = new IdMwGeneric(cv.codice);
                }
                v.DataRegistrazione = cv.data_open;
                v.CodiceCatRischio = cv.ora;
                v.DataAggiornamento = cv.data_upd;
                v.Id = cv.rowid;
                // A userid shorter than 7 characters is right-padded with '0', so "1234" becomes
                // "1234000" before IdMwUser is built; the row object itself is changed too. userid
                // must not be null, because its Length is read first.
                if (cv.userid.Length < 7)
                {
                    cv.userid = cv.userid.PadRight(7, '0');
                }
                v.IdMedico = new IdMwUser(cv.userid);
                v.CodiceProblema = cv.pb_code;
                v.Nome = cv.va_tipo;
                v.Note = cv.va_note;
                v.DataEsecuzione = cv.va_data;
                v.DataScadenza = cv.va_scad;
                if (cv.va_rich.HasValue)
                {
                    v.NumeroRichiamo = "" + cv.va_rich.Value;
                }
                v.CodiceVaccino = cv.va_code;
                v.CodiceCodifa = cv.co_codifa;
                v.Descrizione = cv.co_des;
                // Utils decodes fatto_io into a place and an ASL-supplied flag. The writer encodes
                // the same pair back with Utils.LuogoEsecuzioneVaccinoToString.
                KeyValuePair<LuogoEsecuzioneVaccino?, bool?> luogo = Utils.StringToLuogoEsecuzioneVaccino(cv.fatto_io);
                v.Luogo = luogo.Key;
                v.FornitoDaAsl = luogo.Value;
                v.Dose = cv.dose;
                v.Lotto = cv.lotto;
                v.FlagReazioniAvverse = cv.flag_reazioni_avverse;

                // Side rows are told apart by exact item_id strings. The query loads only the
                // seven known keys, so every row reaching this loop falls into one of the
                // branches.
                List<cart_virtual> vDb = this.getCodiceMedicoResponsabileInformazioniAggiuntive(storage, cv.codice, cv.rowid);
                if (vDb != null && vDb.Count > 0)
                {
                    foreach (cart_virtual virt in vDb)
                    {
                        if (!string.IsNullOrEmpty(virt.item_id) && virt.item_id == "id_inoculatore_mw")
                        {
                            /* Codice medico responsabile */
                            try
                            {
                                // Same fallback as for the patient id: a value that makes IdMwUser
                                // throw is kept as an IdMwGeneric.
                                v.IdMedicoResponsabile = new IdMwUser(virt.valore);
                            }
                            catch
                            {
                                v.IdMedicoResponsabile = new IdMwGeneric(virt.valore);
                            }
                        }
                        else if (!string.IsNullOrEmpty(virt.item_id) && virt.item_id == "codice_no_vax")
                        {
                            /* Codice No Vax */
                            try
                            {
                                // The writer stores "code : description", and splitting on ':'
                                // then trimming recovers both parts. A value without ':' sets
                                // NoVaxCodice, then throws on parts[1]; the empty catch swallows
                                // that and leaves the description unset. A description that
                                // contains ':' is cut at its first colon.
                                string[] parts = virt.valore.Split(':');
                                v.NoVaxCodice = parts[0].Trim();
                                v.NoVaxDescrizione = parts[1].Trim();
                            }
                            catch { }
                        }
                        else if (!string.IsNullOrEmpty(virt.item_id) && virt.item_id == "codice_inoculazione")
                        {
                            // This decoder reads both the 47- and 91-character layouts. Each
                            // branch checks the length before the next field is read, and the last
                            // field present takes whatever remains unpadded. Example: a
                            // 47-character value stops at CodiceInvio, the trimmed Substring(17).
                            try
                            {
                                if (!string.IsNullOrEmpty(virt.valore))
                                {
                                    if (virt.valore.Length > 5)
                                    {
                                        v.SitoInoculo = (String.IsNullOrWhiteSpace(virt.valore.Substring(0, 5)) ? "" : virt.valore.Substring(0, 5)).Trim();

                                        if (virt.valore.Length <= 15)
                                        {
                                            v.ViaDiSomministrazione = virt.valore.Substring(5).Trim();
                                        }
                                        else
                                        {
                                            v.ViaDiSomministrazione = (String.IsNullOrWhiteSpace(virt.valore.Substring(5, 10)) ? "" : virt.valore.Substring(5, 10)).Trim();

                                            if (virt.valore.Length <= 16)
                                            {
                                                // With exactly 16 characters, the last one is the
                                                // campaign flag: "0" gives false and anything else,
                                                // including a space, gives true. Longer values
                                                // follow the next branch, where a blank flag gives
                                                // null.
                                                v.CampagnaVaccinale = virt.valore.Substring(15) == "0" ? false : true;
                                            }
                                            else
                                            {
                                                v.CampagnaVaccinale = string.IsNullOrWhiteSpace(virt.valore.Substring(15, 1)) ? (bool?)null : virt.valore.Substring(15, 1) == "0" ? false : true;
                                                if (virt.valore.Length <= 17)
                                                {
                                                    v.PercorsoVaccinale = virt.valore.Substring(16) == "0" ? false : true;
                                                }
                                                else
                                                {
                                                    v.PercorsoVaccinale = string.IsNullOrWhiteSpace(virt.valore.Substring(16, 1)) ? (bool?)null : virt.valore.Substring(16, 1) == "0" ? false : true;
                                                    if (virt.valore.Length <= 50)
                                                    {
                                                        v.CodiceInvio = virt.valore.Substring(17).Trim();
                                                    }
                                                    else
                                                    {
                                                        v.CodiceInvio = (String.IsNullOrWhiteSpace(virt.valore.Substring(17, 33)) ? "" : virt.valore.Substring(17, 33)).Trim();
                                                        if (virt.valore.Length <= 60)
                                                        {
                                                            // The CodiceProblema taken from cart_vaccini.pb_code
                                                            // is replaced here whenever the value is longer than
                                                            // 50 characters. In the longer layout a blank slot
                                                            // sets it to an empty string.
                                                            v.CodiceProblema = virt.valore.Substring(50);
                                                        }
                                                        else
                                                        {
                                                            v.CodiceProblema = (String.IsNullOrWhiteSpace(virt.valore.Substring(50, 10)) ? "" : virt.valore.Substring(50, 10)).Trim();
                                                            if (virt.valore.Length <= 70)
                                                            {
                                                                v.CodicePip = virt.valore.Substring(60);
                                                            }
                                                            else
                                                            {
                                                                v.CodicePip = (String.IsNullOrWhiteSpace(virt.valore.Substring(60, 10)) ? "" : virt.valore.Substring(60, 10)).Trim();
                                                                if (virt.valore.Length <= 80)
                                                                {
                                                                    v.CodiceIstatLuogoVaccinazione = virt.valore.Substring(70);
                                                                }
                                                                else
                                                                {
                                                                    v.CodiceIstatLuogoVaccinazione = (String.IsNullOrWhiteSpace(virt.valore.Substring(70, 10)) ? "" : virt.valore.Substring(70, 10)).Trim();
                                                                    if (virt.valore.Length <= 90)
                                                                    {
                                                                        v.CodiceDistrettoLuogoVaccinazione = virt.valore.Substring(80);
                                                                    }
                                                                    else
                                                                    {
                                                                        v.CodiceDistrettoLuogoVaccinazione = (String.IsNullOrWhiteSpace(virt.valore.Substring(80, 10)) ? "" : virt.valore.Substring(80, 10)).Trim();
                                                                        // Only "1" at index 90 marks the record as hidden;
                                                                        // anything after that character is ignored.
                                                                        v.Oscurato = virt.valore.Substring(90, 1) == "1";
                                                                        
                                                                    }
                                                                }

                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }

                                    }
                                    else
                                    {
                                        // A value of 5 characters or fewer holds only the
                                        // inoculation site.
                                        v.SitoInoculo = virt.valore.Trim();
                                    }
                                }

                            }
                            catch (Exception ex)
                            {
                                logger.Warn(ex);
                            }
                        }
                        else if (!string.IsNullOrWhiteSpace(virt.item_id) && virt.item_id == "vaccino_ext")
                        {
                            try
                            {

                                // cv.ora, the single risk category also mapped to
                                // CodiceCatRischio, is passed in too, so it reaches
                                // CategorieDiRischio only for vaccines that have a vaccino_ext
                                // row. The list is then enriched with export codes and
                                // descriptions, a step that also drops entries without a Millewin
                                // code.
                                v = AggiungiInfoVaccinoExt(virt.valore, cv.ora, v);
                                v.CategorieDiRischio = getInfoCategoriaRischio(cv.va_code, v.CategorieDiRischio);

                            }
                            catch (Exception ex)
                            {
                                logger.Error(ex);
                            }
                        }
                        else if (!string.IsNullOrEmpty(virt.item_id) && virt.item_id == "import_timestamp")
                        {
                            try
                            {
                                v.ImportTimestamp = virt.valore;
                            }
                            catch (Exception ex)
                            {
                                logger.Error(ex);
                            }
                        }
                        else if (!string.IsNullOrEmpty(virt.item_id) && virt.item_id.Equals("id_vaccino_esterno"))
                        {
                            try
                            {
                                v.IdEsterno = virt.valore;
                            }
                            catch (Exception ex2)
                            {
                                logger.Error(ex2);
                            }
                        }
                        else if (!string.IsNullOrEmpty(virt.item_id) && virt.item_id.Equals("reazione_vaccino"))
                        {
                            try
                            {
                                if (!string.IsNullOrWhiteSpace(virt.valore) && virt.valore.Length >= 10)
                                {
                                    // Layout: characters 0-9 hold the yyyy-MM-dd date or blanks,
                                    // 10-29 the reaction letters, and from 30 on the '|'-separated
                                    // descriptions. A 25-character value gives 15 letter
                                    // characters and no descriptions. A date that fails exact
                                    // parsing leaves DataReazioneAvversa unset, but the letters
                                    // are still read.
                                    string testoData = virt.valore.Substring(0, 10);
                                    string lettereTipo = virt.valore.Length > 10 ? virt.valore.Length > 30 ? virt.valore.Substring(10, 20) : virt.valore.Substring(10) : null;
                                    string descrizioni = virt.valore.Length > 30 ? virt.valore.Substring(30) : null;
                                    if (!string.IsNullOrWhiteSpace(testoData) && DateTime.TryParseExact(testoData, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dataReazioneAvversa))
                                    {
                                        v.DataReazioneAvversa = dataReazioneAvversa;
                                    }
                                    // Keys 0 to 4 fix the slot of each type. The description
                                    // segments are written in reverse order, A S R I F, so the
                                    // segment at index indiceSegmento belongs to key 4 - indiceSegmento.
                                    Dictionary<int, ReazioneAvversaVaccino> reazioni = new Dictionary<int, ReazioneAvversaVaccino>();
                                    if (!string.IsNullOrWhiteSpace(lettereTipo))
                                    {
                                        if (lettereTipo.Contains("F"))
                                        {
                                            reazioni.Add(0, new ReazioneAvversaVaccino(TipoReazioneAvversa.ReazioneFebbrile));
                                        }
                                        if (lettereTipo.Contains("I"))
                                        {
                                            reazioni.Add(1, new ReazioneAvversaVaccino(TipoReazioneAvversa.ReazioneInfiltrato));
                                        }
                                        if (lettereTipo.Contains("R"))
                                        {
                                            reazioni.Add(2, new ReazioneAvversaVaccino(TipoReazioneAvversa.ReazioneRiassorbimento));
                                        }
                                        if (lettereTipo.Contains("S"))
                                        {
                                            reazioni.Add(3, new ReazioneAvversaVaccino(TipoReazioneAvversa.ReazioneSistemica));
                                        }
                                        if (lettereTipo.Contains("A"))
                                        {
                                            reazioni.Add(4, new ReazioneAvversaVaccino(TipoReazioneAvversa.ReazioneAlRiflesso));
                                        }
                                    }
                                    if (!string.IsNullOrWhiteSpace(descrizioni))
                                    {
                                        // Each segment is "description$date" or just a
                                        // description. For "||||febbre" the split gives five
                                        // segments and only the last, index 4, has text, so it
                                        // goes to key 0, the febrile reaction. A segment whose key
                                        // has no letter is dropped.
                                        string[] descDataReazioni = descrizioni.Split('|');
                                        int indiceSegmento = 0;
                                        foreach (string descData in descDataReazioni)
                                        {
                                            string dataReazioneAvv = null;
                                            string descrReazioneAvv = null;
                                            if (descData.Contains("$"))
                                            {
                                                descrReazioneAvv = descData.Substring(0, descData.IndexOf("$"));
                                                dataReazioneAvv = descData.Substring(descData.IndexOf("$") + 1);
                                            }
                                            else
                                            {
                                                descrReazioneAvv = descData;
                                            }
                                            if (!string.IsNullOrWhiteSpace(descrReazioneAvv) && reazioni.ContainsKey(4 - indiceSegmento))
                                            {
                                                reazioni[4 - indiceSegmento].DescrizioneReazioneAvversa = descrReazioneAvv;
                                            }
                                            if (!string.IsNullOrWhiteSpace(dataReazioneAvv) && DateTime.TryParseExact(dataReazioneAvv, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dataReazioneDesc))
                                            {
                                                if (reazioni.ContainsKey(4 - indiceSegmento))
                                                {
                                                    reazioni[4 - indiceSegmento].DataReazioneAvversa = dataReazioneDesc;
                                                }
                                            }
                                            indiceSegmento++;
                                        }
                                    }
                                    // Only reactions whose letter appeared in the letter field end
                                    // up in the list; a description or date alone never creates a
                                    // reaction.
                                    v.ReazioniAvverse = reazioni.Values.ToList();
                                }
                            }
                            catch (Exception ex)
                            {
                                logger.Error(ex);
                            }
                        }
                    }
                }

                // When no id_vaccino_esterno row exists, the sending code from codice_inoculazione
                // also serves as the external id.
                if (!string.IsNullOrEmpty(v.CodiceInvio) && string.IsNullOrEmpty(v.IdEsterno))
                {
                    v.IdEsterno = v.CodiceInvio;
                }

                v.AssociazioneVaccinale = GetAssociazioneVaccinale(this.codiceRegione, v.CodiceVaccino, v.CodiceCodifa);

                // Runs one more SQL query per vaccine when tbl_attributi exists. Its failures are
                // logged inside and do not stop the mapping.
                v.MotivoVaccinazione = GetMotivoVaccino(this.codiceRegione, v);

                return v;
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
        }

        /// <summary>
        /// Converts a Vaccino into the rows to save, keyed by table type. There is always one
        /// cart_vaccini row, cart_virtual rows only for side values that are set, and one
        /// cart_scadenze row when a due date exists. It reads cart_virtual first so that existing
        /// side rows keep their rowid. Each side row has its own try, so a failure only drops that
        /// row with a warning; other errors are logged and the partial dictionary is returned.
        /// </summary>
        private Dictionary<Type, IList> Mappa(Vaccino vaccino)
        {
            Dictionary<Type, IList> dic = new Dictionary<Type, IList>();
            try
            {
                cart_vaccini cv = new cart_vaccini();
                List<cart_virtual> lvirt = null;

                if (vaccino.IdPazienteMw != null)
                {
                    cv.codice = vaccino.IdPazienteMw.IdStr;
                }
                // data_open falls back from registration to execution to update date, and finally
                // to the current time. The side rows and the due-date row copy it, and its HH:mm
                // part fills their ora column.
                if (vaccino.DataRegistrazione.HasValue)
                {
                    cv.data_open = vaccino.DataRegistrazione.Value;
                }
                else if (vaccino.DataEsecuzione.HasValue)
                {
                    cv.data_open = vaccino.DataEsecuzione.Value;
                }
                else if (vaccino.DataAggiornamento.HasValue)
                {
                    cv.data_open = vaccino.DataAggiornamento.Value;
                }
                else
                {
                    cv.data_open = DateTime.Now;
                }
                cv.ora = vaccino.CodiceCatRischio;
                // data_upd and time_last use a different order: update, then registration, then
                // execution, then now.
                if (vaccino.DataAggiornamento.HasValue)
                {
                    cv.data_upd = vaccino.DataAggiornamento.Value;
                    cv.time_last = vaccino.DataAggiornamento.Value;
                }
                else if (vaccino.DataRegistrazione.HasValue)
                {
                    cv.data_upd = vaccino.DataRegistrazione.Value;
                    cv.time_last = vaccino.DataRegistrazione.Value;
                }
                else if (vaccino.DataEsecuzione.HasValue)
                {
                    cv.data_upd = vaccino.DataEsecuzione.Value;
                    cv.time_last = vaccino.DataEsecuzione.Value;
                }
                else
                {
                    cv.data_upd = DateTime.Now;
                    cv.time_last = DateTime.Now;
                }
                cv.rowid = vaccino.Id;
                if (vaccino.IdMedico != null)
                {
                    cv.userid = vaccino.IdMedico.IdStr;
                }
                cv.pb_code = vaccino.CodiceProblema;
                cv.va_tipo = vaccino.Nome;
                cv.va_note = vaccino.Note;
                cv.va_data = vaccino.DataEsecuzione;
                cv.va_scad = vaccino.DataScadenza;
                cv.va_code = vaccino.CodiceVaccino;
                cv.co_codifa = vaccino.CodiceCodifa;
                cv.co_des = vaccino.Descrizione;
                cv.fatto_io = Utils.LuogoEsecuzioneVaccinoToString(vaccino.Luogo, vaccino.FornitoDaAsl);
                cv.dose = vaccino.Dose;
                // NumeroRichiamo is parsed as an integer. Text that does not parse, such as "2a",
                // leaves va_rich unset instead of failing.
                int vr;
                if(Int32.TryParse(vaccino.NumeroRichiamo, out vr))
                {
                    cv.va_rich = vr;
                }
                cv.lotto = vaccino.Lotto;
                cv.flag_reazioni_avverse = vaccino.FlagReazioniAvverse;
                dic.Add(typeof(cart_vaccini), new List<cart_vaccini>() { cv });


                string codice_inoculatore_id = null;
                string codice_inoculazione_id = null;
                string vaccino_externo_id = null;
                string no_vax_id = null;
                string import_timestamp = null;
                string id_vaccino_esterno = null;
                string reazioni_avverse_id = null;
                string codice_inoculazione_valore = null;
                string vaccino_ext_valore = null;

                // Collects the rowid of each stored side row by item_id so the rows rebuilt below
                // update the same records. The stored codice_inoculazione and vaccino_ext values
                // are kept as well: their length decides which layout is written, and one
                // character of the old vaccino_ext is copied.
                List<cart_virtual> virtualVaccini = this.getCodiceMedicoResponsabileInformazioniAggiuntive(Storage, cv.codice, cv.rowid);
                if (virtualVaccini != null && virtualVaccini.Count > 0)
                {
                    foreach (cart_virtual virt in virtualVaccini)
                    {
                        if (virt.item_id == "id_inoculatore_mw")
                        {
                            codice_inoculatore_id = virt.rowid;
                        }
                        else if (virt.item_id == "codice_inoculazione")
                        {
                            codice_inoculazione_id = virt.rowid;
                            codice_inoculazione_valore = virt.valore;
                        }
                        else if (virt.item_id == "vaccino_ext")
                        {
                            vaccino_externo_id = virt.rowid;
                            vaccino_ext_valore = virt.valore;
                        }
                        else if (virt.item_id == "codice_no_vax")
                        {
                            no_vax_id = virt.rowid;
                        }
                        else if (virt.item_id == "import_timestamp")
                        {
                            import_timestamp = virt.rowid;
                        }
                        else if (virt.item_id == "id_vaccino_esterno")
                        {
                            id_vaccino_esterno = virt.rowid;
                        }
                        else if (virt.item_id == "reazione_vaccino")
                        {
                            reazioni_avverse_id = virt.rowid;
                        }

                    }
                }


                // Written only when the responsible doctor has a non-empty IdStr. Every side row
                // shares the patient code, timestamps, userid, virtual_id "vaccino" and a
                // virtual_sub_id equal to the vaccine rowid; rows differ only in item_id and
                // valore.
                if (vaccino.IdMedicoResponsabile != null && !string.IsNullOrEmpty(vaccino.IdMedicoResponsabile.IdStr))
                {
                    cart_virtual v = new cart_virtual();
                    if (vaccino.IdPazienteMw != null)
                    {
                        v.codice = vaccino.IdPazienteMw.IdStr;
                    }
                    v.data_open = cv.data_open;
                    v.data_upd = cv.data_upd;
                    v.item_id = "id_inoculatore_mw";
                    v.ora = cv.data_open.ToString("HH:mm");
                    // A stored inoculatore row keeps its rowid; otherwise getUid6 supplies a new
                    // one. Each side row below follows the same pattern.
                    if (string.IsNullOrEmpty(codice_inoculatore_id))
                    {
                        v.rowid = MilleBridgeUtility.getUid6();
                    }
                    else
                    {
                        v.rowid = codice_inoculatore_id;
                    }
                    v.time_last = v.data_upd;
                    v.userid = cv.userid;
                    v.valore = vaccino.IdMedicoResponsabile.IdStr;
                    v.virtual_id = "vaccino";
                    v.virtual_sub_id = cv.rowid;
                    if (lvirt == null)
                    {
                        lvirt = new List<cart_virtual>();
                    }
                    lvirt.Add(v);
                }

                try
                {
                    // The row is written when at least one of site, route, campaign flag, path
                    // flag or sending code is set. If all five are empty the row is skipped, even
                    // when the extended fields hold values.
                    if (!(string.IsNullOrWhiteSpace(vaccino.SitoInoculo) &&
                         string.IsNullOrWhiteSpace(vaccino.ViaDiSomministrazione) &&
                         vaccino.CampagnaVaccinale == null &&
                         vaccino.PercorsoVaccinale == null &&
                         string.IsNullOrWhiteSpace(vaccino.CodiceInvio)
                        )
                    )
                    {
                        cart_virtual v = new cart_virtual();
                        if (vaccino.IdPazienteMw != null)
                        {
                            v.codice = vaccino.IdPazienteMw.IdStr;
                        }
                        v.data_open = cv.data_open;
                        v.data_upd = cv.data_upd;
                        v.item_id = "codice_inoculazione";
                        v.ora = cv.data_open.ToString("HH:mm");
                        if (string.IsNullOrEmpty(codice_inoculazione_id))
                        {
                            v.rowid = MilleBridgeUtility.getUid6();
                        }
                        else
                        {
                            v.rowid = codice_inoculazione_id;
                        }
                        v.time_last = v.data_upd;
                        v.userid = cv.userid;
                        v.valore = 
                                CreaInfoAggiuntive(vaccino.SitoInoculo, vaccino.ViaDiSomministrazione, vaccino.CampagnaVaccinale, vaccino.PercorsoVaccinale, vaccino.CodiceInvio);
                        // CreaInfoAggiuntive returns 47 characters. When the stored value already
                        // used the longer layout (over 50 characters), the new value is padded to
                        // 50 and extended with the problem, PIP, ISTAT and district codes at 10
                        // characters each plus the hidden flag, giving 91. Otherwise the short
                        // form is kept and those fields are not stored.
                        if (codice_inoculazione_valore != null && codice_inoculazione_valore.Length > 50)
                        {
                            v.valore = v.valore.PadRight(50, ' ')
                                + createSubstringFixedLength(vaccino.CodiceProblema, 10)
                                + createSubstringFixedLength(vaccino.CodicePip, 10)
                                + createSubstringFixedLength(vaccino.CodiceIstatLuogoVaccinazione, 10)
                                + createSubstringFixedLength(vaccino.CodiceDistrettoLuogoVaccinazione, 10)
                                + (vaccino.Oscurato == true ? "1" : "0");
                        }
                        v.virtual_id = "vaccino";
                        v.virtual_sub_id = cv.rowid;
                        if (lvirt == null)
                        {
                            lvirt = new List<cart_virtual>();
                        }
                        lvirt.Add(v);
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn(ex);
                }

                try
                {
                    // Written only with a non-blank NoVaxCodice. A null description concatenates
                    // as empty, giving "code : ".
                    if (!string.IsNullOrWhiteSpace(vaccino.NoVaxCodice))
                    {
                        cart_virtual v = new cart_virtual();
                        if (vaccino.IdPazienteMw != null)
                        {
                            v.codice = vaccino.IdPazienteMw.IdStr;
                        }
                        v.data_open = cv.data_open;
                        v.data_upd = cv.data_upd;
                        v.item_id = "codice_no_vax";
                        v.ora = cv.data_open.ToString("HH:mm");
                        if (string.IsNullOrEmpty(no_vax_id))
                        {
                            v.rowid = MilleBridgeUtility.getUid6();
                        }
                        else
                        {
                            v.rowid = no_vax_id;
                        }
                        v.time_last = v.data_upd;
                        v.userid = cv.userid;
                        v.valore = vaccino.NoVaxCodice + " : " + vaccino.NoVaxDescrizione;
                        v.virtual_id = "vaccino";
                        v.virtual_sub_id = cv.rowid;
                        if (lvirt == null)
                        {
                            lvirt = new List<cart_virtual>();
                        }
                        lvirt.Add(v);
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn(ex);
                }

                try
                {
                    // createVaccinoExtString yields 114 characters. When the stored value is
                    // longer, its character at index 114, the document-check type, is copied
                    // unchanged and the current AccompagnatoreCodiceFiscale is appended in 16
                    // characters, for 131 in total.
                    string vaccinoExtString = this.createVaccinoExtString(vaccino);
                    if (vaccino_ext_valore != null && vaccino_ext_valore.Length > vaccinoExtString.Length)
                    {
                        vaccinoExtString += createSubstringFixedLength(vaccino_ext_valore.Substring(vaccinoExtString.Length), vExtLength[VaccinoExtEnum.AccompagnatoreTipoVerificaDocumento])
                            + createSubstringFixedLength(vaccino.AccompagnatoreCodiceFiscale, vExtLength[VaccinoExtEnum.AccompagnatoreCodiceFiscale]);
                    }
                    if (!string.IsNullOrWhiteSpace(vaccinoExtString) || !string.IsNullOrWhiteSpace(vaccino_externo_id))
                    {
                        cart_virtual v = new cart_virtual();
                        if (vaccino.IdPazienteMw != null)
                        {
                            v.codice = vaccino.IdPazienteMw.IdStr;
                        }
                        v.data_open = cv.data_open;
                        v.data_upd = cv.data_upd;
                        v.item_id = "vaccino_ext";
                        v.ora = cv.data_open.ToString("HH:mm");
                        if (string.IsNullOrEmpty(vaccino_externo_id))
                        {
                            v.rowid = MilleBridgeUtility.getUid6();
                        }
                        else
                        {
                            v.rowid = vaccino_externo_id;
                        }
                        v.time_last = v.data_upd;
                        v.userid = cv.userid;
                        v.valore = vaccinoExtString;
                        v.virtual_id = "vaccino";
                        v.virtual_sub_id = cv.rowid;
                        if (lvirt == null)
                        {
                            lvirt = new List<cart_virtual>();
                        }
                        // An entirely blank value is not added even when a stored row exists, so
                        // clearing every field produces no vaccino_ext row in the result.
                        if (!string.IsNullOrWhiteSpace(v.valore))
                        {
                            lvirt.Add(v);
                        }
                    }

                }
                catch (Exception ex)
                {
                    logger.Warn(ex);
                }

                try
                {
                    if (!string.IsNullOrWhiteSpace(vaccino.ImportTimestamp))
                    {
                        cart_virtual v = new cart_virtual();
                        if (vaccino.IdPazienteMw != null)
                        {
                            v.codice = vaccino.IdPazienteMw.IdStr;
                        }
                        v.data_open = cv.data_open;
                        v.data_upd = cv.data_upd;
                        v.item_id = "import_timestamp";
                        v.ora = cv.data_open.ToString("HH:mm");
                        if (string.IsNullOrEmpty(import_timestamp))
                        {
                            v.rowid = MilleBridgeUtility.getUid6();
                        }
                        else
                        {
                            v.rowid = import_timestamp;
                        }
                        v.time_last = v.data_upd;
                        v.userid = cv.userid;
                        v.valore = vaccino.ImportTimestamp;
                        v.virtual_id = "vaccino";
                        v.virtual_sub_id = cv.rowid;
                        if (lvirt == null)
                        {
                            lvirt = new List<cart_virtual>();
                        }
                        lvirt.Add(v);
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn(ex);
                }
                try
                {
                    // The external id is stored verbatim. The reader copies CodiceInvio into
                    // IdEsterno when no such row exists, so reading a vaccine and saving it back
                    // can create this row.
                    if (!string.IsNullOrWhiteSpace(vaccino.IdEsterno))
                    {
                        cart_virtual v = new cart_virtual();
                        if (vaccino.IdPazienteMw != null)
                        {
                            v.codice = vaccino.IdPazienteMw.IdStr;
                        }
                        v.data_open = cv.data_open;
                        v.data_upd = cv.data_upd;
                        v.item_id = "id_vaccino_esterno";
                        v.ora = cv.data_open.ToString("HH:mm");
                        if (string.IsNullOrEmpty(id_vaccino_esterno))
                        {
                            v.rowid = MilleBridgeUtility.getUid6();
                        }
                        else
                        {
                            v.rowid = id_vaccino_esterno;
                        }
                        v.time_last = v.data_upd;
                        v.userid = cv.userid;
                        v.valore = vaccino.IdEsterno;
                        v.virtual_id = "vaccino";
                        v.virtual_sub_id = cv.rowid;
                        if (lvirt == null)
                        {
                            lvirt = new List<cart_virtual>();
                        }
                        lvirt.Add(v);
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn(ex);
                }
                try
                {
                    // Written when there is at least one reaction or a reaction date.
                    // createReazioneString builds the value, and the reazione_vaccino branch of
                    // the reader decodes it.
                    if ((vaccino.ReazioniAvverse != null && vaccino.ReazioniAvverse.Count > 0) || vaccino.DataReazioneAvversa != null)
                    {
                        cart_virtual v = new cart_virtual();
                        if (vaccino.IdPazienteMw != null)
                        {
                            v.codice = vaccino.IdPazienteMw.IdStr;
                        }
                        v.data_open = cv.data_open;
                        v.data_upd = cv.data_upd;
                        v.item_id = "reazione_vaccino";
                        v.ora = cv.data_open.ToString("HH:mm");
                        if (string.IsNullOrEmpty(reazioni_avverse_id))
                        {
                            v.rowid = MilleBridgeUtility.getUid6();
                        }
                        else
                        {
                            v.rowid = reazioni_avverse_id;
                        }
                        v.time_last = v.data_upd;
                        v.userid = cv.userid;
                        v.valore = this.createReazioneString(vaccino);
                        v.virtual_id = "vaccino";
                        v.virtual_sub_id = cv.rowid;
                        if (lvirt == null)
                        {
                            lvirt = new List<cart_virtual>();
                        }
                        lvirt.Add(v);
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn(ex);
                }

                // The cart_virtual key is present only when at least one side row was built.
                if (lvirt != null && lvirt.Count > 0)
                {
                    dic.Add(typeof(cart_virtual), lvirt);
                }

                // The due-date row reuses the vaccine rowid with tabella "V". Its date keeps only
                // year, month and day, dropping the time part of DataScadenza.
                if (vaccino.DataScadenza != null)
                {
                    try
                    {
                        cart_scadenze scadenze = new cart_scadenze();
                        if (vaccino.IdPazienteMw != null)
                        {
                            scadenze.codice = vaccino.IdPazienteMw.IdStr;
                        }
                        scadenze.rowid = cv.rowid;
                        scadenze.tabella = "V";
                        scadenze.data_open = cv.data_open;
                        scadenze.data_upd = cv.data_upd;
                        scadenze.time_last = cv.time_last;
                        scadenze.userid = cv.userid;
                        scadenze.data_scad = new DateTime(vaccino.DataScadenza.Value.Year, vaccino.DataScadenza.Value.Month, vaccino.DataScadenza.Value.Day);
                        scadenze.descr = cv.va_tipo;
                        dic.Add(typeof(cart_scadenze), new List<cart_scadenze>() { scadenze });
                    }
                    catch (Exception ex)
                    {
                        logger.Warn(ex);
                    }
                }

            }
            catch (Exception e)
            {
                logger.Error(e);
            }

            return dic;
        }

        /// <summary>
        /// Encodes reactions as a 10-character date or blanks, then the reaction letters, padded to
        /// 30, then the description segments A, S, R, I, F, where each segment after A starts with
        /// '|'. Example: a febrile reaction described "febbre", a systemic one with no text and no
        /// overall date give 10 spaces, "FS", 18 spaces, then "||||febbre". Reactions with a null
        /// type are skipped.
        /// </summary>
        private string createReazioneString(Vaccino vaccino)
        {
            string dataReaz = "";
            if (vaccino.DataReazioneAvversa != null)
            {
                dataReaz = vaccino.DataReazioneAvversa.Value.ToString("yyyy-MM-dd");
            }
            else
            {
                dataReaz = dataReaz.PadRight(10);
            }

            if (vaccino.ReazioniAvverse != null && vaccino.ReazioniAvverse.Count > 0)
            {
                foreach (ReazioneAvversaVaccino reazioneAvv in vaccino.ReazioniAvverse)
                {
                    if (reazioneAvv != null)
                    {
                        if(reazioneAvv.TipoReazione != null)
                        {
                            if (reazioneAvv.TipoReazione == TipoReazioneAvversa.ReazioneFebbrile)
                            {
                                dataReaz += "F";
                            }
                            else if (reazioneAvv.TipoReazione == TipoReazioneAvversa.ReazioneInfiltrato)
                            {
                                dataReaz += "I";
                            }
                            else if (reazioneAvv.TipoReazione == TipoReazioneAvversa.ReazioneRiassorbimento)
                            {
                                dataReaz += "R";
                            }
                            else if (reazioneAvv.TipoReazione == TipoReazioneAvversa.ReazioneSistemica)
                            {
                                dataReaz += "S";
                            }
                            else if (reazioneAvv.TipoReazione == TipoReazioneAvversa.ReazioneAlRiflesso)
                            {
                                dataReaz += "A";
                            }
                        }
                    }
                }
            }
            // Padding to 30 puts the first description segment at index 30, where the reader
            // starts looking for descriptions.
            dataReaz = dataReaz.PadRight(30);


            if (vaccino.ReazioniAvverse != null && vaccino.ReazioniAvverse.Count > 0)
            {
                string dataReazF = "|";
                string dataReazI = "|";
                string dataReazR = "|";
                string dataReazS = "|";
                string dataReazA = "";
                foreach (ReazioneAvversaVaccino reazioneAvv in vaccino.ReazioniAvverse)
                {
                    if (reazioneAvv != null)
                    {
                        if (reazioneAvv.TipoReazione != null)
                        {
                            if (reazioneAvv.TipoReazione == TipoReazioneAvversa.ReazioneFebbrile)
                            {
                                dataReazF += this.createDescReazioneString(reazioneAvv);
                            }
                            else if (reazioneAvv.TipoReazione == TipoReazioneAvversa.ReazioneInfiltrato)
                            {
                                dataReazI += this.createDescReazioneString(reazioneAvv);
                            }
                            else if (reazioneAvv.TipoReazione == TipoReazioneAvversa.ReazioneRiassorbimento)
                            {
                                dataReazR += this.createDescReazioneString(reazioneAvv);
                            }
                            else if (reazioneAvv.TipoReazione == TipoReazioneAvversa.ReazioneSistemica)
                            {
                                dataReazS += this.createDescReazioneString(reazioneAvv);
                            }
                            else if (reazioneAvv.TipoReazione == TipoReazioneAvversa.ReazioneAlRiflesso)
                            {
                                dataReazA += this.createDescReazioneString(reazioneAvv);
                            }
                        }
                    }
                }
                // Two reactions of the same type both append to one segment, with nothing between
                // their texts.
                dataReaz = dataReaz + dataReazA + dataReazS + dataReazR + dataReazI + dataReazF;
            }
            else
            {
                // Without reactions the four separators are still written, so the reader finds
                // five empty segments and assigns nothing.
                dataReaz += "||||";
            }

            return dataReaz;
        }

        /// <summary>
        /// Returns the description, or an empty string when it is blank, followed by "$" and the
        /// yyyy-MM-dd date if one is set. A date alone gives "$" plus the date, which the reader
        /// splits at '$'.
        /// </summary>
        private string createDescReazioneString(ReazioneAvversaVaccino r)
        {
            string desc = r.DescrizioneReazioneAvversa;
            if (string.IsNullOrWhiteSpace(desc))
            {
                desc = "";
            }
            if (r.DataReazioneAvversa != null)
            {
                desc += "$";
                desc += r.DataReazioneAvversa.Value.ToString("yyyy-MM-dd");
            }
            return desc;
        }
        
        /// <summary>
        /// Builds the 47-character short layout of codice_inoculazione: site 5, route 10, campaign
        /// flag, path flag, sending code 30. Flags are written as "1", "0" or a space for null,
        /// which the reader turns back into true, false or null.
        /// </summary>
        private string CreaInfoAggiuntive(string sitoInoculo, string viaDiSomministrazione, bool? campagnaVaccinale, bool? percorsoVaccinale, string codiceInvio)
        {
            //Stringa per VIRTUAL.VALORE
            if (sitoInoculo?.Length > 5)
            {
                // Length limits are checked before trimming, so " ABCDE" with a leading space is
                // cleared even though it would fit once trimmed. A cleared field is stored as
                // blanks and only a warning is logged.
                sitoInoculo = "";
                logger.Warn("Impossibile salvare sito di Inoculazione: codice troppo lungo ");

            }
            if (viaDiSomministrazione?.Length > 10)
            {
                viaDiSomministrazione = "";
                logger.Warn("Impossibile salvare via Di Somministrazione: campo troppo lungo ");
            }
            if (codiceInvio?.Length > 30)
            {
                codiceInvio = "";
                logger.Warn("Impossibile salvare codice di Invio: campo troppo lungo ");
            }


            string valore = (sitoInoculo?.Trim() ?? "").PadRight(5, ' ') + (viaDiSomministrazione?.Trim() ?? "").PadRight(10, ' ');

            if (campagnaVaccinale != null)
            {
                if (campagnaVaccinale.Value)
                {
                    valore += "1";
                }
                else
                {
                    valore += "0";
                }
            }
            else
            {
                valore += " ";
            }

            if (percorsoVaccinale != null)
            {
                if (percorsoVaccinale.Value)
                {
                    valore += "1";
                }
                else
                {
                    valore += "0";
                }
            }
            else
            {
                valore += " ";
            }

            // The sending code gets 30 characters here. The extended writer pads the whole short
            // value to 50, which widens this slot to the 33 characters the reader expects.
            valore += (codiceInvio?.Trim() ?? "").PadRight(30, ' ');

            return valore;
        }

        /// <summary>
        /// Maps one vaccine and appends its rows to the caller's dictionary through
        /// AddToDictionary, passing each row through LenghtChecker.GetInsertableObject with true.
        /// Nothing is saved here; Insert(Dictionary, bool) can save the collected dictionary.
        /// </summary>
        public void GetDbModel(Vaccino objVaccino, Dictionary<Type, IList> dizDbModel)
        {
            Dictionary<Type, IList> dizM = this.Mappa(objVaccino);
            foreach (var el in dizM)
            {
                if (el.Key != null)
                {
                    if (el.Value != null)
                    {
                        if (el.Key == typeof(cart_vaccini))
                        {
                            foreach (cart_vaccini item in el.Value)
                            {
                                cart_vaccini p = LenghtChecker.GetInsertableObject<cart_vaccini>(item, true);
                                this.AddToDictionary<cart_vaccini>(dizDbModel, p);
                            }
                        }
                        else if (el.Key == typeof(cart_virtual))
                        {
                            foreach (cart_virtual item in el.Value)
                            {
                                cart_virtual p = LenghtChecker.GetInsertableObject<cart_virtual>(item, true);
                                this.AddToDictionary<cart_virtual>(dizDbModel, p);
                            }
                        }
                        else if (el.Key == typeof(cart_scadenze))
                        {
                            foreach (cart_scadenze item in el.Value)
                            {
                                cart_scadenze p = LenghtChecker.GetInsertableObject<cart_scadenze>(item, true);
                                this.AddToDictionary<cart_scadenze>(dizDbModel, p);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps every vaccine, passes each row through LenghtChecker with false and saves all
        /// tables in one SaveOnDb call. A null list returns false. A vaccine that Mappa only partly
        /// converted still adds the rows it produced. Errors are logged and rethrown.
        /// </summary>
        public bool Insert(List<Vaccino> vaccini, bool forceInsert)
        {
            try
            {
                if (vaccini == null)
                {
                    return false;
                }

                bool result = false;

                List<cart_vaccini> lc = new List<cart_vaccini>();
                List<cart_virtual> lvirt = new List<cart_virtual>();
                List<cart_scadenze> lscad = new List<cart_scadenze>();

                List<object> lmm = new List<object>();


                foreach (Vaccino c in vaccini)
                {

                    Dictionary<Type, IList> appoDic = this.Mappa(c);


                    foreach (var el in appoDic)
                    {
                        if (el.Key != null)
                        {
                            if (el.Value != null)
                            {
                                if (el.Key == typeof(cart_vaccini))
                                {
                                    foreach (cart_vaccini item in el.Value)
                                    {
                                        cart_vaccini p = LenghtChecker.GetInsertableObject<cart_vaccini>(item, false);
                                        lc.Add(p);
                                    }
                                }
                                else if (el.Key == typeof(cart_virtual))
                                {
                                    foreach (cart_virtual item in el.Value)
                                    {
                                        cart_virtual p = LenghtChecker.GetInsertableObject<cart_virtual>(item, false);
                                        lvirt.Add(p);
                                    }
                                }
                                else if (el.Key == typeof(cart_scadenze))
                                {
                                    foreach (cart_scadenze item in el.Value)
                                    {
                                        cart_scadenze p = LenghtChecker.GetInsertableObject<cart_scadenze>(item, false);
                                        lscad.Add(p);
                                    }
                                }
                            }
                        }
                    }
                }

                // Nothing is saved unless at least one cart_vaccini row exists. SaveOnDb receives
                // the main rows first, then the side rows, then the due dates.
                if (lc.Count > 0)
                {
                    lmm.Add(lc);
                    if (lvirt.Count > 0)
                    {

                        lmm.Add(lvirt);
                    }
                    if (lscad.Count > 0)
                    {
                        lmm.Add(lscad);
                    }

                    int savedRows = SaveOnDb(lmm, forceInsert);
                    // Success means SaveOnDb reported at least as many rows as there were
                    // vaccines: for three vaccines, a return of 3 or more gives true.
                    if (savedRows >= vaccini.Count)
                    {
                        result = true;
                    }
                }

                return result;
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
        }

        /// <summary>
        /// Deletes the main and side rows of each vaccine, optionally recording each deletion in
        /// delstory, and returns the sum of what DeleteData reports. A null list returns -1. All
        /// vaccines are mapped first; a mapping error stops that collection and is logged, and the
        /// rows already collected are still deleted.
        /// </summary>
        public int Delete(List<Vaccino> vaccini, IIdMw userId, bool inserisciInDelStory)
        {
            if (vaccini == null)
            {
                return -1;
            }

            int result = 0;

            List<cart_vaccini> lc = new List<cart_vaccini>();
            List<cart_virtual> lvirt = new List<cart_virtual>();
            List<cart_scadenze> lscad = new List<cart_scadenze>();
            try
            {
                foreach (Vaccino c in vaccini)
                {
                    if (c != null)
                    {

                        // Mappa supplies the rowids. Because it reads the stored side rows, only
                        // side items the Vaccino still has a value for are targeted.
                        Dictionary<Type, IList> appoDic = this.Mappa(c);


                        foreach (var el in appoDic)
                        {
                            if (el.Key != null)
                            {
                                if (el.Value != null)
                                {
                                    if (el.Key == typeof(cart_vaccini))
                                    {
                                        foreach (cart_vaccini item in el.Value)
                                        {
                                            cart_vaccini p = LenghtChecker.GetInsertableObject<cart_vaccini>(item, false);
                                            lc.Add(p);
                                        }
                                    }
                                    else if (el.Key == typeof(cart_virtual))
                                    {
                                        foreach (cart_virtual item in el.Value)
                                        {
                                            cart_virtual p = LenghtChecker.GetInsertableObject<cart_virtual>(item, false);
                                            lvirt.Add(p);
                                        }
                                    }
                                    else if (el.Key == typeof(cart_scadenze))
                                    {
                                        foreach (cart_scadenze item in el.Value)
                                        {
                                            cart_scadenze p = LenghtChecker.GetInsertableObject<cart_scadenze>(item, false);
                                            lscad.Add(p);
                                        }
                                    }
                                }
                            }

                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e);

            }

            foreach (cart_vaccini v in lc)
            {
                try
                {
                    List<ICriterion> l = new List<ICriterion>();
                    if (!string.IsNullOrEmpty(v.codice))
                    {
                        l.Add(Restrictions.Eq("codice", DbType.String, v.codice));
                    }
                    if (!string.IsNullOrEmpty(v.rowid))
                    {
                        l.Add(Restrictions.Eq("rowid", DbType.String, v.rowid));
                    }
                    // A main row is deleted only when both the patient code and the rowid are
                    // known; otherwise it is skipped without a log entry.
                    if (l.Count > 1)
                    {

                        ICriterion cAnd = Restrictions.And(l.ToArray());

                        delstory d = null;
                        // With inserisciInDelStory, a delstory entry records the table and rowid
                        // under a fresh id from GetDelStoryUniqueId. userId is then required, and
                        // a failure on one row is logged without stopping the others.
                        if (inserisciInDelStory)
                        {
                            d = new delstory();
                            d.codice = v.codice;
                            d.data_upd = DateTime.Now;
                            d.ds_id = GetDelStoryUniqueId();
                            d.riga_id = v.rowid;
                            d.tabella = "cart_vaccini";
                            d.time_last = d.data_upd;
                            d.userid = userId.IdStr;
                        }

                        result += Storage.DeleteData<cart_vaccini>(cAnd, d);

                    }
                }
                catch (Exception e)
                {
                    logger.Error(e);
                }
            }
            // Side rows also need both the patient code and the rowid. Each rowid was either
            // reused from a stored row or freshly generated by Mappa, and only a reused one can
            // match a stored row.
            foreach (cart_virtual virt in lvirt)
            {
                try
                {
                    List<ICriterion> l = new List<ICriterion>();
                    if (!string.IsNullOrEmpty(virt.codice) && !string.IsNullOrEmpty(virt.rowid))
                    {
                        l.Add(Restrictions.Eq("codice", DbType.String, virt.codice));
                        l.Add(Restrictions.Eq("rowid", DbType.String, virt.rowid));
                    }
                    if (l.Count > 1)
                    {

                        ICriterion cAnd = Restrictions.And(l.ToArray());

                        delstory d = null;
                        if (inserisciInDelStory)
                        {
                            d = new delstory();
                            d.codice = virt.codice;
                            d.data_upd = DateTime.Now;
                            d.ds_id = GetDelStoryUniqueId();
                            d.riga_id = virt.rowid;
                            d.tabella = "cart_virtual";
                            d.time_last = d.data_upd;
                            d.userid = userId.IdStr;
                        }

                        result += Storage.DeleteData<cart_virtual>(cAnd, d);
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e);
                }
            }


            return result;
        }

        /// <summary>
        /// Saves a dictionary filled by GetDbModel in the order main rows, due dates, side rows.
        /// Returns true when SaveOnDb reports more than zero rows. Any exception, including one
        /// from a null dictionary, is logged and gives false.
        /// </summary>
        public bool Insert(Dictionary<Type, IList> dizDbModel, bool forceInsert)
        {
            bool result = false;
            List<object> lmm = null;
            try
            {
                lmm = new List<object>();
                if (dizDbModel.ContainsKey(typeof(cart_vaccini)))
                {
                    lmm.Add(dizDbModel[typeof(cart_vaccini)]);
                }
                if (dizDbModel.ContainsKey(typeof(cart_scadenze)))
                {
                    lmm.Add(dizDbModel[typeof(cart_scadenze)]);
                }

                if (dizDbModel.ContainsKey(typeof(cart_virtual)))
                {
                    lmm.Add(dizDbModel[typeof(cart_virtual)]);
                }

                if (lmm.Count > 0 && SaveOnDb(lmm, forceInsert) > 0)
                {
                    result = true;
                }

            }
            catch (Exception e)
            {
                logger.Error(this, e);
            }
            return result;
        }


        /// <summary>
        /// Fills the vaccino_ext fields of v and rebuilds CategorieDiRischio, replacing any list
        /// already there. Returns v itself; when both inputs are blank, v is returned untouched.
        /// </summary>
        private Vaccino AggiungiInfoVaccinoExt(string cart_virtual_value, string categoria_rischio_singola, Vaccino v)
        {
            if (string.IsNullOrWhiteSpace(cart_virtual_value) && string.IsNullOrWhiteSpace(categoria_rischio_singola))
            {
                return v;
            }

            /* Il campo categoria_rischio_singola viene salvato in caso di GEV per evitare di aprire un nuovo VIR per il motore*/
            v.CategorieDiRischio = new List<CATEGORIA_RISCHIO>(); 
            // The single category from cart_vaccini.ora is added first, as
            // TipoCategoriaRischio.Singola.
            if (!string.IsNullOrWhiteSpace(categoria_rischio_singola))
            {
                CATEGORIA_RISCHIO cR = new CATEGORIA_RISCHIO();
                cR.TipoCategoriaRischio = TipoCategoriaRischio.Singola;
                cR.CodiceMillewin = categoria_rischio_singola;
                v.CategorieDiRischio.Add(cR);
            }
            /* Il campo cart_virtual_value viene salvato per le categorie secondari (vir), per la categoria primaria (motore) 
            e per tutte quelle informazioni riferite agli inoculi (e al paziente) */
            if (!string.IsNullOrWhiteSpace(cart_virtual_value))
            {
                // Fields are read in the enum's declared order, and only those with a start
                // position are read. A field whose start lies beyond the value's length is
                // skipped.
                foreach (VaccinoExtEnum vExt in Enum.GetValues(typeof(VaccinoExtEnum)))
                {
                    if (vExtStart.ContainsKey(vExt))
                    {
                        if (cart_virtual_value.Length >= vExtStart[vExt])
                        {
                            int start = vExtStart[vExt] - 1;
                            int length = vExtLength[vExt];
                            // Each field is cut, padded to its width and trimmed on the right.
                            // Example: for a 20-character value, Tampone starts at index 14, so
                            // Substring(14) yields 6 characters padded to 10; RecapitoEmail starts
                            // at 25, beyond 20, and is skipped. Blank fields set nothing, and a
                            // blank risk category adds no entry.
                            String value = cart_virtual_value.Substring(start).PadRight(length, ' ').Substring(0, length).TrimEnd();
                            if (!string.IsNullOrWhiteSpace(value))
                            {
                                if(vExt == VaccinoExtEnum.Gravidanza)
                                {
                                    v.Gravidanza = value;
                                }
                                else if (vExt == VaccinoExtEnum.CatRischioPrimario)
                                {
                                    CATEGORIA_RISCHIO cR1 = new CATEGORIA_RISCHIO();
                                    cR1.TipoCategoriaRischio = TipoCategoriaRischio.Primaria;
                                    cR1.CodiceMillewin = value;
                                    if (!string.IsNullOrWhiteSpace(cR1.CodiceMillewin))
                                    {
                                        v.CategorieDiRischio.Add(cR1);
                                    }
                                }
                                else if (vExt == VaccinoExtEnum.CatRischioSecondario)
                                {
                                    CATEGORIA_RISCHIO cR2 = new CATEGORIA_RISCHIO();
                                    cR2.TipoCategoriaRischio = TipoCategoriaRischio.Secondaria;
                                    cR2.CodiceMillewin = value;
                                    if (!string.IsNullOrWhiteSpace(cR2.CodiceMillewin))
                                    {
                                        v.CategorieDiRischio.Add(cR2);
                                    }
                                }
                                else if (vExt == VaccinoExtEnum.CatRischioSecuritaria)
                                {
                                    CATEGORIA_RISCHIO cR3 = new CATEGORIA_RISCHIO();
                                    cR3.TipoCategoriaRischio = TipoCategoriaRischio.Sicurezza;
                                    cR3.CodiceMillewin = value;
                                    if (!string.IsNullOrWhiteSpace(cR3.CodiceMillewin))
                                    {
                                        v.CategorieDiRischio.Add(cR3);
                                    }
                                }
                                else if (vExt == VaccinoExtEnum.LuogoCodice)
                                {
                                    v.LuogoCodice = value;
                                }
                                else if (vExt == VaccinoExtEnum.Pregresso)
                                {
                                    v.PregressoCovid = value;
                                }
                                else if (vExt == VaccinoExtEnum.Tampone)
                                {
                                    v.TamponeCovid = value;
                                }
                                else if (vExt == VaccinoExtEnum.RecapitoEmail)
                                {
                                    v.RecapitoEmail = value;
                                }
                                else if (vExt == VaccinoExtEnum.RecapitoCellulare)
                                {
                                    v.RecapitoCellulare = value;
                                }
                                else if (vExt == VaccinoExtEnum.AccompagnatoreCodiceFiscale)
                                {
                                    v.AccompagnatoreCodiceFiscale = value;
                                }
                            }
                        }
                    }
                    
                }
            }

            return v;
        }

        /// <summary>
        /// Returns exactly length characters: blank or null input gives spaces, shorter input is
        /// right-padded and longer input is cut. For length 3, "A" gives "A  " and "ABCDE" gives
        /// "ABC".
        /// </summary>
        private string createSubstringFixedLength(string stringToCut, int length)
        {
            string padded = "";
            if (string.IsNullOrWhiteSpace(stringToCut))
            {
                padded = padded.PadRight(length, ' ');
            }
            else
            {
                padded = stringToCut.PadRight(length, ' ').Substring(0, length);
            }
            return padded;
        }

        /// <summary>
        /// Produces the 9-character risk-category block of vaccino_ext: primary, secondary and
        /// security codes of 3 characters each. A category with a Millewin code is used directly;
        /// otherwise its export code is translated through tbl_attributi. When several categories
        /// share a type, the last one processed wins. A failure on one category is logged, and its
        /// slot keeps any value set by an earlier category of that type or stays blank.
        /// </summary>
        private string createStringCatRischio(Vaccino vac)
        {
            /* se il codice millewin è null il codice esportazione è stato modificato dall'utente, 
             * quindi occorre recuperare il corrispettivo codice millewin in cart_virtual e se non esistente fare rilevazione errore 
             * attenzione anche qui potrebbe esisere il problema di attributi duplicati da farmaco base in lettura */
            string cRRet = "";
            string cCatPrim = "";
            string cCatSecon = "";
            string cCatSicur = "";
            if (vac.CategorieDiRischio != null)
            {
                foreach (CATEGORIA_RISCHIO chkRischio in vac.CategorieDiRischio)
                {
                    try
                    {
                        if (string.IsNullOrWhiteSpace(chkRischio.CodiceMillewin))
                        {
                            if (!string.IsNullOrWhiteSpace(chkRischio.CodiceEsportazione) && hasTblAttributi)
                            {
                                //check codice esportazione
                                string cVal = "";
                                // Export codes are stored in tbl_attributi with a type prefix: CR
                                // for secondary, CM for security, CS for primary;
                                // getInfoCategoriaRischio strips the same prefixes on read. A
                                // Singola category gets no prefix and is skipped.
                                if (chkRischio.TipoCategoriaRischio == TipoCategoriaRischio.Secondaria)
                                {
                                    cVal = "CR";
                                }
                                else if (chkRischio.TipoCategoriaRischio == TipoCategoriaRischio.Sicurezza)
                                {
                                    cVal = "CM";
                                }
                                else if (chkRischio.TipoCategoriaRischio == TipoCategoriaRischio.Primaria)
                                {
                                    cVal = "CS";
                                }

                                if (!string.IsNullOrWhiteSpace(cVal))
                                {
                                    cVal += chkRischio.CodiceEsportazione.Trim();

                                    // Finds this region's risk-category attributes whose cod_reg
                                    // value equals the prefixed export code. The codice of the
                                    // first match is the candidate Millewin code.
                                    ICriterion cAttr = Restrictions.And(Restrictions.Eq("tabella", DbType.String, "categoria_rischio"),
                                                                  Restrictions.Eq("attributo", DbType.String, "cod_reg"),
                                                                  Restrictions.Eq("regione", DbType.String, codiceRegione),
                                                                  Restrictions.Eq("valore", DbType.String, cVal)
                                        );
                                    List<tbl_attributi> lVet = Storage.LoadData<tbl_attributi>(cAttr);
                                    if (lVet != null && lVet.Count > 0)
                                    {
                                        string codMillewin = lVet[0].codice;
                                        try
                                        {
                                            // With several candidates and a vaccine code, the
                                            // tab_vac attributes of that vaccine narrow the choice
                                            // to a candidate linked to it. If none is found, or
                                            // that lookup fails, the first candidate stays.
                                            if (lVet.Count > 1 && !string.IsNullOrWhiteSpace(vac.CodiceVaccino))
                                            {
                                                List<object> lListCodMillewin = new List<object>();
                                                foreach (var vett in lVet)
                                                {
                                                    lListCodMillewin.Add(vett.codice);
                                                }

                                                ICriterion cAttrVac = Restrictions.And(Restrictions.Eq("tabella", DbType.String, "tab_vac"),
                                                                Restrictions.Eq("attributo", DbType.String, "categoria_rischio"),
                                                                Restrictions.Eq("regione", DbType.String, codiceRegione),
                                                                Restrictions.In("valore", DbType.String, lListCodMillewin),
                                                                Restrictions.Eq("upper(codice)", DbType.String, vac.CodiceVaccino.ToUpperInvariant())
                                                );
                                                List<tbl_attributi> lVettVac = Storage.LoadData<tbl_attributi>(cAttrVac);
                                                if (lVettVac != null && lVettVac.Count > 0)
                                                {
                                                    if (!string.IsNullOrWhiteSpace(lVettVac[0].valore))
                                                    {
                                                        codMillewin = lVettVac[0].valore;
                                                    }
                                                }
                                            }
                                        }
                                        catch(Exception ex) { logger.Warn(ex); };
                                        // A candidate may be stored as vaccine code, one separator
                                        // character, then category code, the form
                                        // getInfoCategoriaRischio builds with '_'. For vaccine
                                        // "FLU" and candidate "FLU_12", Substring(4) leaves "12".
                                        if (!string.IsNullOrWhiteSpace(codMillewin)
                                            && !string.IsNullOrWhiteSpace(vac.CodiceVaccino)
                                            && codMillewin.StartsWith(vac.CodiceVaccino))
                                        {
                                            codMillewin = codMillewin.Substring(vac.CodiceVaccino.Length + 1);
                                        }
                                        if (chkRischio.TipoCategoriaRischio == TipoCategoriaRischio.Secondaria)
                                        {
                                            cCatSecon = codMillewin;
                                        }
                                        else if (chkRischio.TipoCategoriaRischio == TipoCategoriaRischio.Sicurezza)
                                        {
                                            cCatSicur = codMillewin;
                                        }
                                        else if (chkRischio.TipoCategoriaRischio == TipoCategoriaRischio.Primaria)
                                        {
                                            cCatPrim = codMillewin;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            //check codice millewin
                            if (chkRischio.TipoCategoriaRischio == TipoCategoriaRischio.Secondaria)
                            {
                                cCatSecon = chkRischio.CodiceMillewin;
                            }
                            else if (chkRischio.TipoCategoriaRischio == TipoCategoriaRischio.Sicurezza)
                            {
                                cCatSicur = chkRischio.CodiceMillewin;
                            }
                            else if (chkRischio.TipoCategoriaRischio == TipoCategoriaRischio.Primaria)
                            {
                                cCatPrim = chkRischio.CodiceMillewin;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        logger.Error(e);
                    }
                }
            }

            // Each slot is cut or padded to 3 characters, so a type with no category still takes
            // three blanks.
            cRRet += createSubstringFixedLength(cCatPrim, vExtLength[VaccinoExtEnum.CatRischioPrimario]);
            cRRet += createSubstringFixedLength(cCatSecon, vExtLength[VaccinoExtEnum.CatRischioSecondario]);
            cRRet += createSubstringFixedLength(cCatSicur, vExtLength[VaccinoExtEnum.CatRischioSecuritaria]);

            return cRRet;
        }

        /// <summary>
        /// Writes vaccino_ext in the order set by vExtStart: Gravidanza(1), three risk
        /// categories(3+3+3), LuogoCodice(3), Pregresso(1), Tampone(10), email(60), mobile(30). The
        /// total length is 114. The two accompanying-person fields from position 115 on are not
        /// written here; the save appends them when the stored row already holds them.
        /// </summary>
        private string createVaccinoExtString(Vaccino vac)
        {
            string vExt = "";
            // la categoria di rischio singola NON viene she salvata in Vaccino_ext pk viene applicata a cart_vaccini

            vExt += createSubstringFixedLength(vac.Gravidanza, vExtLength[VaccinoExtEnum.Gravidanza]);
            // createStringCatRischio contributes the 9 characters at positions 2 to 10.
            vExt += createStringCatRischio(vac);
            vExt += createSubstringFixedLength(vac.LuogoCodice, vExtLength[VaccinoExtEnum.LuogoCodice]);
            vExt += createSubstringFixedLength(vac.PregressoCovid, vExtLength[VaccinoExtEnum.Pregresso]);
            vExt += createSubstringFixedLength(vac.TamponeCovid, vExtLength[VaccinoExtEnum.Tampone]);
            vExt += createSubstringFixedLength(vac.RecapitoEmail, vExtLength[VaccinoExtEnum.RecapitoEmail]);
            vExt += createSubstringFixedLength(vac.RecapitoCellulare, vExtLength[VaccinoExtEnum.RecapitoCellulare]);

            return vExt;
        }

        /// <summary>
        /// Returns a new list of the categories that have a Millewin code, with CodiceEsportazione
        /// and DescrizioneCategoriaDiRischio filled from tbl_attributi for the non-Singola ones.
        /// Null or empty input returns a new empty list; without tbl_attributi the input list
        /// itself is returned unfiltered. The entries are changed in place.
        /// </summary>
        private List<CATEGORIA_RISCHIO> getInfoCategoriaRischio(string mwCodiceVaccino, List<CATEGORIA_RISCHIO> categorieRischio)
        {
            List<CATEGORIA_RISCHIO> cRet = new List<CATEGORIA_RISCHIO>();

            if (categorieRischio == null)
            {
                return cRet;
            }
            else if (categorieRischio.Count == 0)
            {
                return cRet;
            }
            else if (!hasTblAttributi)
            {
                logger.Warn("Tbl attributi non presente: impossibile completare le informazioni");
                return categorieRischio;
            }

            foreach (CATEGORIA_RISCHIO catRischio in categorieRischio)
            {
                if (catRischio != null && !string.IsNullOrWhiteSpace(catRischio.CodiceMillewin))
                {
                    if (catRischio.TipoCategoriaRischio == TipoCategoriaRischio.Singola)
                    {
                        //categoria di rischio singola
                        cRet.Add(catRischio);
                    }
                    else
                    {
                        if (hasTblAttributi)
                        {
                            try
                            {
                                // The first lookup uses the vaccine-specific key: vaccine code,
                                // '_' and category code, for example "FLU_12".
                                ICriterion cAttr = Restrictions.And(Restrictions.Eq("tabella", DbType.String, "categoria_rischio"),
                                                                  Restrictions.Eq("attributo", DbType.String, "cod_reg"),
                                                                  Restrictions.Eq("regione", DbType.String, codiceRegione),
                                                                  Restrictions.Eq("codice", DbType.String, mwCodiceVaccino + "_" + catRischio.CodiceMillewin)
                                    );
                                // A failed lookup is logged, and the category is still added with
                                // whatever values it already had.
                                List<tbl_attributi> lVet = Storage.LoadData<tbl_attributi>(cAttr);
                                if (lVet != null && lVet.Count > 0)
                                {
                                    catRischio.CodiceEsportazione = lVet[0].valore;
                                    catRischio.DescrizioneCategoriaDiRischio = lVet[0].descrizione;
                                }
                                // If the first lookup gave no description, the bare category code
                                // is tried; a match there overwrites the export code found before.
                                if (string.IsNullOrEmpty(catRischio.DescrizioneCategoriaDiRischio))
                                {
                                    cAttr = Restrictions.And(Restrictions.Eq("tabella", DbType.String, "categoria_rischio"),
                                                                  Restrictions.Eq("attributo", DbType.String, "cod_reg"),
                                                                  Restrictions.Eq("regione", DbType.String, codiceRegione),
                                                                  Restrictions.Eq("codice", DbType.String, catRischio.CodiceMillewin)
                                    );
                                    lVet = Storage.LoadData<tbl_attributi>(cAttr);
                                    if (lVet != null && lVet.Count > 0)
                                    {
                                        catRischio.CodiceEsportazione = lVet[0].valore;
                                        catRischio.DescrizioneCategoriaDiRischio = lVet[0].descrizione;
                                    }
                                }

                                // The stored export code carries its type prefix. When the first
                                // two characters match the category's type, the code is trimmed
                                // and they are removed, so a secondary "CR05" becomes "05". A
                                // prefix belonging to another type is left in place.
                                if (!string.IsNullOrWhiteSpace(catRischio.CodiceEsportazione))
                                {
                                    if (catRischio.TipoCategoriaRischio == TipoCategoriaRischio.Secondaria
                                        && catRischio.CodiceEsportazione.ToUpperInvariant().StartsWith("CR"))
                                    {
                                        catRischio.CodiceEsportazione = catRischio.CodiceEsportazione.Trim().Substring(2);
                                    }
                                    else if (catRischio.TipoCategoriaRischio == TipoCategoriaRischio.Primaria
                                        && catRischio.CodiceEsportazione.ToUpperInvariant().StartsWith("CS"))
                                    {
                                        catRischio.CodiceEsportazione = catRischio.CodiceEsportazione.Trim().Substring(2);
                                    }
                                    else if (catRischio.TipoCategoriaRischio == TipoCategoriaRischio.Sicurezza
                                        && catRischio.CodiceEsportazione.ToUpperInvariant().StartsWith("CM"))
                                    {
                                        catRischio.CodiceEsportazione = catRischio.CodiceEsportazione.Trim().Substring(2);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                logger.Error(ex);
                            }
                        }
                        cRet.Add(catRischio);
                    }
                }
            }
            
            return cRet;
        }
    }
}
