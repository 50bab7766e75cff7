/*
 * Loads drug records (Beans.Farmaco) from the mn_v_* product tables and adds descriptions from a
 * generic lookup table and monograph texts. Every public method ends in MappaFarmaco. The code and
 * name searches run the shared join from GetSql and map each reader row directly. The remaining
 * public methods first select product codes by some criterion, then re-read each code through the
 * single-code GetFarmacoByMinsan, so each hit costs its own query plus its lookups. The only
 * per-instance state is dizFormeRidotte, filled once by the constructor and read by MappaFarmaco
 * to collapse form codes into groups; failures are logged and rethrown.
 */
using log4net;
using MilleBridge.DBModel;
using MilleBridge.Exceptions;
using Elvetia.SqlFilter;
using Elvetia.SqlFilter.Criterion;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace MilleBridge.Adapter
{
    /// <summary>
    /// Builds on AbstractAdapter, whose Storage member supplies the connections, LoadData and the
    /// lookup helpers used throughout.
    /// </summary>
    public class FarmacoAdapter : Abstract.AbstractAdapter, Interface.IFarmacoAdapter<Beans.Farmaco>
    {
        /// <summary>
        /// Instance field initializers run before the base constructor, so dizFormeRidotte already
        /// exists here and is fully populated before any product can be mapped.
        /// </summary>
        public FarmacoAdapter(Utility.DBConnectionParams BackEnd)
            : base(BackEnd)
        {
            popola_diz_forme_ridotte();
        }

        /// <summary>
        /// Returns the product whose codice_prodotto equals the code, or null in three cases: the
        /// code is null or empty, no row matches, or the query yields more than one row. Because
        /// the lookup tables are left-joined, a product that joins several rows also comes back as
        /// null rather than picking one.
        /// </summary>
        public Beans.Farmaco GetFarmacoByMinsan(string codiceMinsan)
        {
            try
            {
                // A null or empty code returns null without opening a connection.
                if (string.IsNullOrEmpty(codiceMinsan))
                {
                    return null;
                }

                Beans.Farmaco farmaco = null;

                string sql = GetSql() + "WHERE mn_v_prodotti.codice_prodotto = @mnVprodotti";

                using (var dbConnection = Storage.CreateConnection())
                {
                    using (var command = dbConnection.CreateCommand())
                    {
                        command.CommandText = sql;

                        // The code travels as a named parameter rather than inside the SQL text;
                        // its declared size is the code's own length.
                        DbParameter parameter = command.CreateParameter();
                        parameter.DbType = DbType.String;
                        parameter.ParameterName = "@mnVprodotti";
                        parameter.Size = codiceMinsan.Length;
                        parameter.Value = codiceMinsan;
                        command.Parameters.Add(parameter);

                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            bool prima = true;

                            // Il codice è univoco, ciclo per prendere 0 o 1
                            while (reader.Read())
                            {
                                if (prima) {
                                    farmaco = MappaFarmaco(Storage, reader);
                                    prima = false;
                                } else {
                                    // A second row discards the first mapping, so callers such as
                                    // GetDPC and the list methods treat null as "not found or not
                                    // unique" and skip the code.
                                    farmaco = null;
                                    break;
                                }
                            }
                        }
                    }
                }
                return farmaco;
            }
            catch (Exception ex)
            {
                // Logs the failure with the adapter instance as the log message, then rethrows so
                // the caller still receives the exception.
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Batch variant. It returns null for a null list and an empty list for an empty one;
        /// otherwise it returns every joined row whose code is in the list, in reader order. Unlike
        /// the single-code overload, a code matching several rows yields several entries, and a
        /// code with no product is simply absent. Entries must be non-null because their Length is
        /// read.
        /// </summary>
        public List<Beans.Farmaco> GetFarmacoByMinsan(List<string> codiceMinsan)
        {
            try
            {
                if (codiceMinsan == null)
                {
                    return null;
                }

                List<Beans.Farmaco> listaFarmaci = new List<Beans.Farmaco>();
                // Returning early on an empty list avoids a query and guarantees that the IN list
                // below gets at least one placeholder.
                if (codiceMinsan.Count == 0)
                {
                    return listaFarmaci;
                }

                using (var dbConnection = Storage.CreateConnection())
                {
                    using (var command = dbConnection.CreateCommand())
                    {
                        // The loop adds one numbered placeholder and one parameter per code. For
                        // ["A","B"] the text becomes "IN (@mnVprodotti0,@mnVprodotti1," before the
                        // trailing comma is cut.
                        string sql = GetSql() + "WHERE mn_v_prodotti.codice_prodotto IN (";

                        int i = 0;
                        foreach (string codMin in codiceMinsan)
                        {
                            sql += "@mnVprodotti" + i + ",";

                            DbParameter parameter = command.CreateParameter();
                            parameter.DbType = DbType.String;
                            parameter.ParameterName = "@mnVprodotti" + i;
                            parameter.Size = codMin.Length;
                            parameter.Value = codMin;
                            command.Parameters.Add(parameter);

                            i++;
                        }
                        // Drops the final comma and closes the list; the early return for an empty
                        // input guarantees a comma is there to drop.
                        command.CommandText = sql.Substring(0, sql.Length - 1) + ")";

                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                Beans.Farmaco farmaco = MappaFarmaco(Storage, reader);
                                listaFarmaci.Add(farmaco);
                            }
                        }
                    }
                }
                return listaFarmaci;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Searches by product description. When isNameExact is true it uses equality; otherwise it
        /// uses ilike with the name wrapped in % on both sides, so any description containing it
        /// matches. It returns every mapped row, possibly none. name must be non-null, because its
        /// Length sets the parameter size in both branches.
        /// </summary>
        public List<Beans.Farmaco> GetFarmacoByName(string name, bool isNameExact)
        {
            try
            {
                List<Beans.Farmaco> farmaco = new List<Beans.Farmaco>();
                string sql = GetSql() + "WHERE mn_v_prodotti.descrizione";
                if (isNameExact)
                {
                    sql += " = ";
                }
                else
                {
                    // ilike is the case-insensitive form of LIKE, so the partial search also
                    // ignores letter case.
                    sql += " ilike ";
                }
                sql += "@desc";

                using (var dbConnection = Storage.CreateConnection())
                {
                    using (var command = dbConnection.CreateCommand())
                    {
                        command.CommandText = sql;

                        DbParameter parameter = command.CreateParameter();
                        parameter.DbType = DbType.String;
                        parameter.ParameterName = "@desc";
                        if (isNameExact)
                        {
                            parameter.Value = name;
                            parameter.Size = name.Length;
                        }
                        else
                        {
                            // Example: "aspi" becomes "%aspi%" with size 6, the two extra
                            // characters being the wildcards. Any % or _ inside name also acts as
                            // a wildcard.
                            parameter.Value = "%" + name + "%";
                            parameter.Size = name.Length + 2;
                        }
                        command.Parameters.Add(parameter);

                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                farmaco.Add(MappaFarmaco(Storage, reader));
                            }
                        }
                    }
                }
                return farmaco;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Shared SELECT that stops after the last JOIN with no WHERE, so callers append their own
        /// condition. The aliases (v_code_prod, desc, prod_temper, presc_*, ssn_*, note_* and
        /// others) are the names MappaFarmaco reads with GetOrdinal, so renaming one here without
        /// updating the mapping makes GetOrdinal throw. The lookup joins test record_attivo = 'S'
        /// inside the ON clause, so an inactive lookup row only nulls its columns and the product
        /// row is still returned.
        /// </summary>
        private string GetSql()
        {
            // The note join key is note_ssn followed by the second character of commercio:
            // note_ssn "79" with commercio "AB" gives "79B". forma is cut to at most two
            // characters, matching the two-character keys of dizFormeRidotte.
            return "select mn_v_prodotti.codice_prodotto as v_code_prod, mn_v_prodotti.descrizione as desc, mn_v_prodotti.descr_alter, " +
                "mn_v_prodotti.codice_atc, mn_v_prodotti.gruppo_ter, mn_v_prodotti.co_attivo, mn_v_prodotti.tipo_prodotto, " +
                "mn_v_prodotti.cod_mono, mn_v_prodotti.co_iva, mn_v_prodotti.um, mn_v_prodotti.temperatura as prod_temper, " +
                "string(coalesce(mn_v_prodotti.composizione, ''),'','')\tas composizione, mn_v_prodotti.data_inizio_commer, " +
                "mn_v_prodotti.data_fine_commer, mn_v_prodotti.prima_reg, mn_v_prodotti.ditta, " +
                "left(string(coalesce(mn_v_prodotti.forma,''), '00',''),2) as forma, mn_v_prodotti.caratteris, mn_v_prodotti.contenitore, " +
                "mn_v_prodotti.stupef, string(coalesce(mn_prodotti_fast.classe, ''),'','') as classe_prodotto, mn_prodotti_fast.euro_pz1, " +
                "mn_prodotti_fast.max_ri_eur, string(coalesce(mn_prodotti_fast.particolar, ''),'','') as particolar, " +
                "mn_prodotti_fast.co_tiporic, mn_prodotti_fast.prescriv, mn_v_tbl_prescrivibilita.id_prescrivibilita, " +
                "mn_v_tbl_prescrivibilita.descrizione as presc_desc, mn_v_tbl_prescrivibilita.record_attivo as presc_attiv, " +
                "mn_v_tbl_prescrivibilita.fotocopie_allegate, mn_v_tbl_prescrivibilita.max_pezzi as presc_max_pezzi, " +
                "mn_v_tbl_prescrivibilita.multiprescrivibile, mn_v_tbl_prescrivibilita.des_estesa as dett_desc_presc, " +
                "mn_v_tbl_prescrivibilita.data_upd as presc_upd, mn_prodotti_fast.note_ssn, " +
                "string(coalesce(mn_prodotti_fast.commercio, '' ),'','') as commercio, " +
                "string(coalesce(mn_prodotti_fast.co_tabssn, ''),'','') as co_tabssn, mn_v_tbl_regime_ssn.id_regime_ssn, " +
                "mn_v_tbl_regime_ssn.descrizione as descrizioneSSN, mn_v_tbl_regime_ssn.record_attivo as ssn_attivo, " +
                "mn_v_tbl_regime_ssn.concedibile, mn_v_tbl_regime_ssn.percentuale_ticket, mn_v_tbl_regime_ssn.regime, " +
                "mn_v_tbl_regime_ssn.data_upd as ssn_upd, mn_v_tbl_note_prescrizione.id_nota_prescrizione, " +
                "mn_v_tbl_note_prescrizione.testo_nota, mn_v_tbl_note_prescrizione.chiedi_conferma, " +
                "mn_v_tbl_note_prescrizione.record_attivo as presc_att, mn_v_tbl_note_prescrizione.numeri_richiamo_legge, " +
                "mn_v_tbl_note_prescrizione.data_upd as note_upd, mn_v_tbl_note_prescrizione.descrizione as note_desc, " +
                "mn_v_tbl_note_prescrizione.registro_usl " +
                "from mn_v_prodotti " +
                "left outer JOIN mn_prodotti_fast on mn_v_prodotti.codice_prodotto = mn_prodotti_fast.codice_prodotto " +
                "left outer JOIN mn_v_tbl_prescrivibilita on mn_v_tbl_prescrivibilita.id_prescrivibilita = mn_prodotti_fast.prescriv AND mn_v_tbl_prescrivibilita.record_attivo = 'S' " +
                "left outer JOIN mn_v_tbl_regime_ssn on mn_v_tbl_regime_ssn.id_regime_ssn = mn_prodotti_fast.co_tabssn AND mn_v_tbl_regime_ssn.record_attivo = 'S' " +
                "left outer JOIN mn_v_tbl_note_prescrizione on mn_v_tbl_note_prescrizione.id_nota_prescrizione = (mn_prodotti_fast.note_ssn || SUBSTRING(coalesce(mn_prodotti_fast.commercio, ''),2 ,1))";
        }

        /// <summary>
        /// Turns DBNull into an empty string, so string properties filled through this helper are
        /// never null.
        /// </summary>
        private static string LeggiStringa(DbDataReader reader, string colonna)
        {
            return reader.IsDBNull(reader.GetOrdinal(colonna)) ? string.Empty : reader[colonna].ToString();
        }

        /// <summary>
        /// DBNull gives null; any other value goes through Convert.ToDateTime.
        /// </summary>
        private static DateTime? LeggiData(DbDataReader reader, string colonna)
        {
            if (reader.IsDBNull(reader.GetOrdinal(colonna)))
            {
                return null;
            }
            return Convert.ToDateTime(reader[colonna]);
        }

        /// <summary>
        /// Queries the generic lookup table for active rows (record_attivo "S") of one tipo whose
        /// campoCodice equals codice. campoCodice can be an SQL expression such as "trim(codice)"
        /// and is passed through as the filter key. MappaFarmaco uses the result only when exactly
        /// one row comes back; zero or several rows leave the description unset.
        /// </summary>
        private static List<mn_v_tbl_generica> CaricaTabellaGenerica(MilleDbStorage storage, string tipo, string campoCodice, string codice)
        {
            Dictionary<string, List<string>> filtri = new Dictionary<string, List<string>>();
            filtri.Add("record_attivo", new List<string> { "S" });
            filtri.Add("tipo", new List<string> { tipo });
            filtri.Add(campoCodice, new List<string> { codice });
            return storage.LoadTableGenericaInfo(filtri);
        }

        /// <summary>
        /// Maps the current row of the GetSql query into a Farmaco. Plain columns are copied
        /// directly. Each coded column with a non-null, non-empty value triggers its own
        /// CaricaTabellaGenerica query for a description, up to twelve such queries, plus one
        /// monograph query when cod_mono is set. Mapping a long result list therefore multiplies
        /// database round trips.
        /// </summary>
        private Beans.Farmaco MappaFarmaco(MilleDbStorage storage, DbDataReader reader)
        {
            try
            {
                Beans.Farmaco farmaco = new Beans.Farmaco();
                farmaco.CodiceMinsan = LeggiStringa(reader, "v_code_prod");
                farmaco.Nome = LeggiStringa(reader, "desc");
                farmaco.Descrizione_Alternativa = LeggiStringa(reader, "descr_alter");

                // ATC is created only when the column is non-null, so products without a code keep
                // whatever ATC the bean starts with.
                int ordAtc = reader.GetOrdinal("codice_atc");
                if (!reader.IsDBNull(ordAtc))
                {
                    farmaco.ATC = new Beans.ATCcode();
                    farmaco.ATC.CodiceAtc = reader[ordAtc].ToString();
                    if (!string.IsNullOrEmpty(farmaco.ATC.CodiceAtc))
                    {
                        // ATC codes are matched against trim(codice), while the ATTIVI lookup
                        // below compares the untrimmed codice column.
                        List<mn_v_tbl_generica> righe = CaricaTabellaGenerica(storage, "ATC", "trim(codice)", farmaco.ATC.CodiceAtc);
                        if (righe.Count == 1)
                        {
                            farmaco.ATC.Descrizione = righe[0].descrizione;
                        }
                    }
                }

                farmaco.Gruppo = LeggiStringa(reader, "gruppo_ter");

                int ordAttivo = reader.GetOrdinal("co_attivo");
                if (!reader.IsDBNull(ordAttivo))
                {
                    farmaco.Principio_Attivo.CodicePrincipioAttivo = reader[ordAttivo].ToString();
                    if (!string.IsNullOrEmpty(farmaco.Principio_Attivo.CodicePrincipioAttivo))
                    {
                        List<mn_v_tbl_generica> righe = CaricaTabellaGenerica(storage, "ATTIVI", "codice", farmaco.Principio_Attivo.CodicePrincipioAttivo);
                        if (righe.Count == 1)
                        {
                            farmaco.Principio_Attivo.Descrizione = righe[0].descrizione;
                        }
                    }
                }

                int ordTipoProdotto = reader.GetOrdinal("tipo_prodotto");
                if (!reader.IsDBNull(ordTipoProdotto))
                {
                    farmaco.CodiceTipoProdotto = reader[ordTipoProdotto].ToString();
                    if (!string.IsNullOrEmpty(farmaco.CodiceTipoProdotto))
                    {
                        List<mn_v_tbl_generica> righe = CaricaTabellaGenerica(storage, "T_PRODOTTO", "trim(codice)", farmaco.CodiceTipoProdotto);
                        if (righe.Count == 1)
                        {
                            farmaco.TipoProdotto = righe[0].descrizione;
                        }
                    }
                }

                // The monograph object always exists with empty text. When cod_mono is set, all
                // its lines are concatenated, each followed by a space, in the order
                // LoadMonografieInfo returns them.
                farmaco.TestoMonografia = new Beans.Monografia();
                farmaco.TestoMonografia.Id = LeggiStringa(reader, "cod_mono");
                farmaco.TestoMonografia.Testo = "";
                if (!string.IsNullOrEmpty(farmaco.TestoMonografia.Id))
                {
                    List<mn_v_mono_testi> testi = storage.LoadMonografieInfo(new List<string> { farmaco.TestoMonografia.Id }, "id_monografia");
                    // Starting from default(DateTime) keeps the latest data_upd among the lines. A
                    // monograph id with no text rows therefore ends with DateTime.MinValue as its
                    // update date.
                    DateTime ultimoAggiornamento = default(DateTime);
                    foreach (mn_v_mono_testi riga in testi)
                    {
                        farmaco.TestoMonografia.Testo += riga.testo_della_linea + " ";
                        if (riga.data_upd > ultimoAggiornamento)
                        {
                            ultimoAggiornamento = riga.data_upd;
                        }
                    }
                    farmaco.TestoMonografia.DataAggiornamento = ultimoAggiornamento;
                }

                farmaco.Iva = LeggiStringa(reader, "co_iva");
                farmaco.UnitaDiMisura = LeggiStringa(reader, "um");

                int ordTemperatura = reader.GetOrdinal("prod_temper");
                if (!reader.IsDBNull(ordTemperatura))
                {
                    string codiceTemperatura = reader[ordTemperatura].ToString();
                    if (!string.IsNullOrEmpty(codiceTemperatura))
                    {
                        List<mn_v_tbl_generica> righe = CaricaTabellaGenerica(storage, "TEMP_CONS", "trim(codice)", codiceTemperatura);
                        if (righe.Count == 1)
                        {
                            farmaco.Temperatura = righe[0].descrizione;
                        }
                    }
                }

                farmaco.Composizione = LeggiStringa(reader, "composizione");
                farmaco.Commercio = LeggiStringa(reader, "commercio");
                farmaco.DataInizioCommercio = LeggiData(reader, "data_inizio_commer");
                farmaco.DataFineCommercio = LeggiData(reader, "data_fine_commer");
                farmaco.DataPrimaRegistrazione = LeggiData(reader, "prima_reg");

                int ordDitta = reader.GetOrdinal("ditta");
                if (!reader.IsDBNull(ordDitta))
                {
                    farmaco.CodiceDitta = reader[ordDitta].ToString();
                    if (!string.IsNullOrEmpty(farmaco.CodiceDitta))
                    {
                        List<mn_v_tbl_generica> righe = CaricaTabellaGenerica(storage, "DITTE", "trim(codice)", farmaco.CodiceDitta);
                        if (righe.Count == 1)
                        {
                            farmaco.Ditta = righe[0].descrizione;
                        }
                    }
                }

                int ordForma = reader.GetOrdinal("forma");
                if (!reader.IsDBNull(ordForma))
                {
                    farmaco.CodiceFormaFarmaceutica = reader[ordForma].ToString();
                    if (!string.IsNullOrEmpty(farmaco.CodiceFormaFarmaceutica))
                    {
                        List<mn_v_tbl_generica> righe = CaricaTabellaGenerica(storage, "FORME_FARM", "trim(codice)", farmaco.CodiceFormaFarmaceutica);
                        if (righe.Count == 1)
                        {
                            farmaco.FormaFarmaceutica = righe[0].descrizione;
                        }
                    }
                }

                // Collapses the form code into its group: "08" gives code "07" and label "cp". A
                // code missing from the dictionary, such as "99", takes the two fallbacks below,
                // which copy the original code and the FORME_FARM description. If that lookup
                // found nothing, a mapped code still gets its group label while an unmapped one
                // gets no label.
                if (!string.IsNullOrEmpty(farmaco.CodiceFormaFarmaceutica) && dizFormeRidotte.ContainsKey(farmaco.CodiceFormaFarmaceutica))
                {
                    farmaco.CodiceFormaFarmaceuticaRidotta = dizFormeRidotte[farmaco.CodiceFormaFarmaceutica].Key;
                    farmaco.FormaFarmaceuticaRidotta = dizFormeRidotte[farmaco.CodiceFormaFarmaceutica].Value;
                }
                if (string.IsNullOrEmpty(farmaco.CodiceFormaFarmaceuticaRidotta))
                {
                    farmaco.CodiceFormaFarmaceuticaRidotta = farmaco.CodiceFormaFarmaceutica;
                }
                if (string.IsNullOrEmpty(farmaco.FormaFarmaceuticaRidotta))
                {
                    farmaco.FormaFarmaceuticaRidotta = farmaco.FormaFarmaceutica;
                }

                if (!reader.IsDBNull(reader.GetOrdinal("caratteris")))
                {
                    string codiceCaratteristica = reader["caratteris"].ToString();
                    if (!string.IsNullOrEmpty(codiceCaratteristica))
                    {
                        List<mn_v_tbl_generica> righe = CaricaTabellaGenerica(storage, "CARAT_CHIM", "trim(codice)", codiceCaratteristica);
                        if (righe.Count == 1)
                        {
                            farmaco.Caratteristica = righe[0].descrizione;
                        }
                    }
                }

                int ordContenitore = reader.GetOrdinal("contenitore");
                if (!reader.IsDBNull(ordContenitore))
                {
                    string codiceContenitore = reader[ordContenitore].ToString();
                    if (!string.IsNullOrEmpty(codiceContenitore))
                    {
                        List<mn_v_tbl_generica> righe = CaricaTabellaGenerica(storage, "T_CONTEN", "trim(codice)", codiceContenitore);
                        if (righe.Count == 1)
                        {
                            farmaco.Contenitore = righe[0].descrizione;
                        }
                    }
                }

                farmaco.CodiceStupefacente = LeggiStringa(reader, "stupef");

                // Prices are set only when strictly positive; null, zero or negative leave Prezzo
                // unset. "F2" rounds to two decimals in the current culture, so 12.5 becomes
                // "12.50" or "12,50" depending on its decimal separator.
                double prezzo = 0d;
                if (!reader.IsDBNull(reader.GetOrdinal("euro_pz1")))
                {
                    prezzo = Convert.ToDouble(reader["euro_pz1"]);
                }
                if (prezzo > 0d)
                {
                    farmaco.Prezzo = prezzo.ToString("F2");
                }

                double prezzoGenerico = 0d;
                if (!reader.IsDBNull(reader.GetOrdinal("max_ri_eur")))
                {
                    prezzoGenerico = Convert.ToDouble(reader["max_ri_eur"]);
                }
                if (prezzoGenerico > 0d)
                {
                    farmaco.EuroFarmacoGenerico = prezzoGenerico.ToString("F2");
                }

                // Id mirrors the join key in GetSql. It is note_ssn (a DBNull gives an empty
                // string through ToString), plus commercio from its second character on, trimmed.
                // Example: "79" and commercio "AB " give "79B"; a one-character commercio adds
                // nothing.
                farmaco.NotaSsn = new Beans.NotaSSN();
                farmaco.NotaSsn.Id = reader["note_ssn"].ToString();
                if (!string.IsNullOrEmpty(farmaco.Commercio) && farmaco.Commercio.Length > 1)
                {
                    farmaco.NotaSsn.Id += farmaco.Commercio.Substring(1).Trim();
                }

                // Note details are filled only when the join found an active note row. Flags
                // compare against literal codes ("1" for Conferma, "S" for the others), so any
                // other value, including an empty one, reads as false.
                int ordNota = reader.GetOrdinal("id_nota_prescrizione");
                if (!reader.IsDBNull(ordNota))
                {
                    farmaco.NotaSsn.Nota = LeggiStringa(reader, "testo_nota");
                    farmaco.NotaSsn.Conferma = reader["chiedi_conferma"].ToString() == "1";
                    farmaco.NotaSsn.Attivo = reader["presc_att"].ToString() == "S";
                    farmaco.NotaSsn.Descrizione = LeggiStringa(reader, "note_desc");
                    farmaco.NotaSsn.Legge = LeggiStringa(reader, "numeri_richiamo_legge");
                    farmaco.NotaSsn.OnRegistroUsl = reader["registro_usl"].ToString() == "S";
                    farmaco.NotaSsn.DataAggiornamento = Convert.ToDateTime(reader["note_upd"]);

                    // The confirmation text sits in the generic table under tipo CONFERMA, keyed
                    // by the note id with the prefix "NOTA"; particolarita below uses the prefix
                    // "PART" the same way.
                    List<mn_v_tbl_generica> righe = CaricaTabellaGenerica(storage, "CONFERMA", "codice", "NOTA" + reader[ordNota].ToString());
                    if (righe.Count == 1)
                    {
                        farmaco.NotaSsn.DettaglioConferma = righe[0].descrizione;
                    }
                }

                farmaco.Classe = LeggiStringa(reader, "classe_prodotto");

                int ordParticolarita = reader.GetOrdinal("particolar");
                if (!reader.IsDBNull(ordParticolarita))
                {
                    farmaco.CodiceParticolarita = reader[ordParticolarita].ToString();
                    if (!string.IsNullOrEmpty(farmaco.CodiceParticolarita))
                    {
                        List<mn_v_tbl_generica> righe = CaricaTabellaGenerica(storage, "PARTICOLAR", "trim(codice)", farmaco.CodiceParticolarita);
                        if (righe.Count == 1)
                        {
                            // Particolarita takes the extended text (estesa) rather than
                            // descrizione.
                            farmaco.Particolarita = righe[0].estesa;
                        }

                        List<mn_v_tbl_generica> conferme = CaricaTabellaGenerica(storage, "CONFERMA", "codice", "PART" + farmaco.CodiceParticolarita);
                        if (conferme.Count == 1)
                        {
                            farmaco.DettaglioParticolarita = conferme[0].descrizione;
                        }
                    }
                }

                int ordTipoRicetta = reader.GetOrdinal("co_tiporic");
                if (!reader.IsDBNull(ordTipoRicetta))
                {
                    farmaco.CodiceTipoRicetta = reader[ordTipoRicetta].ToString();
                    if (!string.IsNullOrEmpty(farmaco.CodiceTipoRicetta))
                    {
                        List<mn_v_tbl_generica> righe = CaricaTabellaGenerica(storage, "T_RICETTA", "trim(codice)", farmaco.CodiceTipoRicetta);
                        if (righe.Count == 1)
                        {
                            farmaco.TipoRicetta = righe[0].descrizione;
                        }
                    }
                }

                // Id comes from mn_prodotti_fast and is set even when no active prescrivibilita
                // row joined; the other fields are filled only when id_prescrivibilita is
                // non-null. MaxPezzi falls back to 0 on null, and Multiprescrivibile is true only
                // for "M".
                farmaco.Prescrivibile = new Beans.Prescrivibilita();
                farmaco.Prescrivibile.Id = LeggiStringa(reader, "prescriv");
                if (!reader.IsDBNull(reader.GetOrdinal("id_prescrivibilita")))
                {
                    farmaco.Prescrivibile.Descrizione = LeggiStringa(reader, "presc_desc");
                    farmaco.Prescrivibile.Attivo = reader["presc_attiv"].ToString() == "S";
                    farmaco.Prescrivibile.Fotocopie = LeggiStringa(reader, "fotocopie_allegate");
                    farmaco.Prescrivibile.MaxPezzi = reader.IsDBNull(reader.GetOrdinal("presc_max_pezzi")) ? 0 : Convert.ToInt32(reader["presc_max_pezzi"]);
                    farmaco.Prescrivibile.Multiprescrivibile = reader["multiprescrivibile"].ToString() == "M";
                    farmaco.Prescrivibile.DataAggiornamento = LeggiData(reader, "presc_upd");
                    farmaco.Prescrivibile.Dettaglio = LeggiStringa(reader, "dett_desc_presc");
                }

                // Same pattern for the SSN regime: Id always comes from co_tabssn, details come
                // only from an active joined regime row, and PercentualeTicket is 0 when null.
                farmaco.RegimeSsn = new Beans.RegimeSSN();
                farmaco.RegimeSsn.Id = LeggiStringa(reader, "co_tabssn");
                if (!reader.IsDBNull(reader.GetOrdinal("id_regime_ssn")))
                {
                    farmaco.RegimeSsn.Descrizione = LeggiStringa(reader, "descrizioneSSN");
                    farmaco.RegimeSsn.Attivo = reader["ssn_attivo"].ToString() == "S";
                    farmaco.RegimeSsn.Concedibile = reader["concedibile"].ToString() == "S";
                    farmaco.RegimeSsn.PercentualeTicket = reader.IsDBNull(reader.GetOrdinal("percentuale_ticket")) ? 0 : Convert.ToInt32(reader["percentuale_ticket"]);
                    farmaco.RegimeSsn.SiglaRegime = LeggiStringa(reader, "regime");
                    farmaco.RegimeSsn.DataAggiornamento = LeggiData(reader, "ssn_upd");
                }

                return farmaco;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Shared by all instances; every catch block logs through it before rethrowing.
        /// </summary>
        static private log4net.ILog logger = log4net.LogManager.GetLogger(typeof(FarmacoAdapter));

        /// <summary>
        /// Maps a two-character form code to its group as (group code, group label). Every member
        /// of a group points to the same pair, and the group's own code maps to itself.
        /// </summary>
        private Dictionary<string, KeyValuePair<string, string>> dizFormeRidotte = new Dictionary<string, KeyValuePair<string, string>>();

        /// <summary>
        /// Runs once per instance from the constructor. Each key may appear only once, because
        /// Dictionary.Add throws ArgumentException on a duplicate and construction would then fail.
        /// </summary>
        private void popola_diz_forme_ridotte()
        {
            dizFormeRidotte.Add("00", new KeyValuePair<string, string>("00", "varie"));

            dizFormeRidotte.Add("13", new KeyValuePair<string, string>("13", "bustine, polvere os"));
            // "14" joins group "13", so a product with either code reports reduced code "13" and
            // the same label.
            dizFormeRidotte.Add("14", new KeyValuePair<string, string>("13", "bustine, polvere os"));

            dizFormeRidotte.Add("07", new KeyValuePair<string, string>("07", "cp"));
            dizFormeRidotte.Add("08", new KeyValuePair<string, string>("07", "cp"));
            dizFormeRidotte.Add("09", new KeyValuePair<string, string>("07", "cp"));
            dizFormeRidotte.Add("10", new KeyValuePair<string, string>("07", "cp"));
            dizFormeRidotte.Add("11", new KeyValuePair<string, string>("07", "cp"));
            dizFormeRidotte.Add("18", new KeyValuePair<string, string>("07", "cp"));
            dizFormeRidotte.Add("19", new KeyValuePair<string, string>("07", "cp"));
            dizFormeRidotte.Add("43", new KeyValuePair<string, string>("07", "cp"));
            dizFormeRidotte.Add("46", new KeyValuePair<string, string>("07", "cp"));
            dizFormeRidotte.Add("74", new KeyValuePair<string, string>("07", "cp"));
            dizFormeRidotte.Add("77", new KeyValuePair<string, string>("07", "cp"));
            dizFormeRidotte.Add("54", new KeyValuePair<string, string>("07", "cp"));
            dizFormeRidotte.Add("57", new KeyValuePair<string, string>("07", "cp"));
            dizFormeRidotte.Add("66", new KeyValuePair<string, string>("07", "cp"));
            dizFormeRidotte.Add("67", new KeyValuePair<string, string>("07", "cp"));
            dizFormeRidotte.Add("75", new KeyValuePair<string, string>("07", "cp"));

            dizFormeRidotte.Add("26", new KeyValuePair<string, string>("26", "dermatologico"));
            dizFormeRidotte.Add("28", new KeyValuePair<string, string>("26", "dermatologico"));
            dizFormeRidotte.Add("42", new KeyValuePair<string, string>("26", "dermatologico"));
            dizFormeRidotte.Add("44", new KeyValuePair<string, string>("26", "dermatologico"));
            dizFormeRidotte.Add("45", new KeyValuePair<string, string>("26", "dermatologico"));
            dizFormeRidotte.Add("47", new KeyValuePair<string, string>("26", "dermatologico"));
            dizFormeRidotte.Add("48", new KeyValuePair<string, string>("26", "dermatologico"));
            dizFormeRidotte.Add("59", new KeyValuePair<string, string>("26", "dermatologico"));

            dizFormeRidotte.Add("37", new KeyValuePair<string, string>("37", "ginecologico"));
            dizFormeRidotte.Add("38", new KeyValuePair<string, string>("37", "ginecologico"));
            dizFormeRidotte.Add("39", new KeyValuePair<string, string>("37", "ginecologico"));
            dizFormeRidotte.Add("40", new KeyValuePair<string, string>("37", "ginecologico"));
            dizFormeRidotte.Add("52", new KeyValuePair<string, string>("37", "ginecologico"));
            dizFormeRidotte.Add("82", new KeyValuePair<string, string>("37", "ginecologico"));

            dizFormeRidotte.Add("32", new KeyValuePair<string, string>("32", "oftalmico"));
            dizFormeRidotte.Add("33", new KeyValuePair<string, string>("32", "oftalmico"));

            dizFormeRidotte.Add("69", new KeyValuePair<string, string>("69", "oftalmologici"));
            dizFormeRidotte.Add("70", new KeyValuePair<string, string>("69", "oftalmologici"));

            dizFormeRidotte.Add("15", new KeyValuePair<string, string>("15", "per os soluzione/sospensione"));
            dizFormeRidotte.Add("16", new KeyValuePair<string, string>("15", "per os soluzione/sospensione"));
            dizFormeRidotte.Add("17", new KeyValuePair<string, string>("15", "per os soluzione/sospensione"));
            dizFormeRidotte.Add("50", new KeyValuePair<string, string>("15", "per os soluzione/sospensione"));

            dizFormeRidotte.Add("36", new KeyValuePair<string, string>("36", "rettale"));
            dizFormeRidotte.Add("78", new KeyValuePair<string, string>("36", "rettale"));
            dizFormeRidotte.Add("79", new KeyValuePair<string, string>("36", "rettale"));
            dizFormeRidotte.Add("80", new KeyValuePair<string, string>("36", "rettale"));

            dizFormeRidotte.Add("34", new KeyValuePair<string, string>("34", "spray"));
            dizFormeRidotte.Add("49", new KeyValuePair<string, string>("34", "spray"));

            dizFormeRidotte.Add("01", new KeyValuePair<string, string>("01", "fiale"));
            dizFormeRidotte.Add("02", new KeyValuePair<string, string>("01", "fiale"));
            dizFormeRidotte.Add("03", new KeyValuePair<string, string>("01", "fiale"));
            dizFormeRidotte.Add("04", new KeyValuePair<string, string>("01", "fiale"));
            dizFormeRidotte.Add("73", new KeyValuePair<string, string>("01", "fiale"));
        }

        /// <summary>
        /// Builds a product list from the DPC rows of the generic table, whose estesa holds
        /// comma-separated product codes. With region and ASL it matches codice by the prefix
        /// codiceRegione+codiceASL, falling back to codiceRegione+"000" if nothing matches. With
        /// only the region it uses that region-wide prefix directly, and with neither it takes
        /// every DPC row. With only codiceASL no query runs and the result is empty.
        /// </summary>
        public List<Beans.Farmaco> GetDPC(string codiceRegione, string codiceASL)
        {
            try
            {
                List<Beans.Farmaco> listaFarmaci = new List<Beans.Farmaco>();

                List<mn_v_tbl_generica> dpcList = new List<mn_v_tbl_generica>();

                List<ICriterion> listaFiltri = new List<ICriterion>();
                listaFiltri.Add(Restrictions.Eq("tipo", DbType.String, "DPC"));

                // Example: region "12" and ASL "34" search codice LIKE "1234%", ordered by codice.
                if (!string.IsNullOrEmpty(codiceRegione) && !string.IsNullOrEmpty(codiceASL))
                {
                    listaFiltri.Add(Restrictions.Like("codice", codiceRegione + codiceASL + "%"));

                    ICriterion criterion = null;
                    if (listaFiltri.Count > 0)
                    {
                        if (listaFiltri.Count > 1)
                        {
                            criterion = Restrictions.And(listaFiltri.ToArray());
                        }
                        else
                        {
                            criterion = listaFiltri[0];
                        }
                    }

                    string sql = "select * from  mn_v_tbl_generica ";
                    dpcList = Storage.LoadData<mn_v_tbl_generica>(sql, criterion, " order by codice");
                    if (dpcList == null)
                    {
                        dpcList = new List<mn_v_tbl_generica>();
                    }
                }

                // Runs when the ASL search found nothing for a given region, or when only the
                // region was given; for region "12" the pattern is "12000%". The result replaces
                // dpcList entirely.
                if ((dpcList.Count == 0 && !string.IsNullOrEmpty(codiceRegione)) || (!string.IsNullOrEmpty(codiceRegione) && string.IsNullOrEmpty(codiceASL)))
                {
                    listaFiltri = new List<ICriterion>();
                    listaFiltri.Add(Restrictions.Eq("tipo", DbType.String, "DPC"));
                    listaFiltri.Add(Restrictions.Like("codice", codiceRegione + "000%"));

                    ICriterion criterion = null;
                    if (listaFiltri.Count > 0)
                    {
                        if (listaFiltri.Count > 1)
                        {
                            criterion = Restrictions.And(listaFiltri.ToArray());
                        }
                        else
                        {
                            criterion = listaFiltri[0];
                        }
                    }

                    string sql = "select * from  mn_v_tbl_generica ";
                    dpcList = Storage.LoadData<mn_v_tbl_generica>(sql, criterion, " order by codice");
                }
                else if (string.IsNullOrEmpty(codiceRegione) && string.IsNullOrEmpty(codiceASL))
                {
                    // Neither code given: every DPC row, ordered by codice.
                    string sql = "select * from  mn_v_tbl_generica ";
                    dpcList = Storage.LoadData<mn_v_tbl_generica>(sql, Restrictions.Eq("tipo", DbType.String, "DPC"), " order by codice");
                }
                // A null from the region-wide or unfiltered load is passed on as null; only the
                // first load's null was turned into an empty list.
                if (dpcList == null)
                {
                    return null;
                }

                foreach (mn_v_tbl_generica generica in dpcList)
                {
                    if (!string.IsNullOrEmpty(generica.estesa))
                    {
                        // Strips double quotes and line breaks, then splits on commas. Tokens are
                        // not trimmed, so a space after a comma stays part of the code. Example:
                        // estesa "A1","B2" yields A1 and B2.
                        string[] listaMinsan = generica.estesa.Replace("\"", "").Replace("\n", "").Replace("\r", "").Split(',');
                        foreach (string codiceMinsan in listaMinsan)
                        {
                            if (!string.IsNullOrEmpty(codiceMinsan))
                            {
                                // Each code costs a full single-code fetch. Codes that return null
                                // are skipped, while a code listed in several DPC rows is added
                                // once per occurrence.
                                Beans.Farmaco farmaco = GetFarmacoByMinsan(codiceMinsan);
                                if (farmaco != null)
                                {
                                    listaFarmaci.Add(farmaco);
                                }
                            }
                        }
                    }
                }

                return listaFarmaci;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Returns products matching any of three conditions: stupef in a fixed list, prescriv
        /// equal to "74", or co_attivo in a fixed list. The inner join drops products that have no
        /// mn_prodotti_fast row.
        /// </summary>
        public List<Beans.Farmaco> GetPsicotropi()
        {
            try
            {
                List<Beans.Farmaco> listaFarmaci = new List<Beans.Farmaco>();

                //SELECT p.*  FROM mn_v_prodotti p join mn_prodotti_fast f on p.codice_prodotto = f.codice_prodotto  WHERE p.stupef IN ('36', '37', '38', .....) OR (f.prescriv = '74') OR (p.co_attivo in ('230001' ,'248100' ,'46801' ,'748100' ,'240001'))'
                string sql = "select p.* from mn_v_prodotti p join mn_prodotti_fast f on p.codice_prodotto = f.codice_prodotto ";

                List<object> stupef = new List<object> { "36", "37", "38", "39", "40", "22", "23", "24" };
                List<object> co_attivo = new List<object> { "230001" ,"248100" ,"46801" ,"748100" ,"240001" };

                // Or joins the three tests into one WHERE condition; In expands each list into its
                // own set of values.
                ICriterion criterion = Restrictions.Or(Restrictions.In("p.stupef", DbType.String, stupef), Restrictions.Eq("f.prescriv", DbType.String, "74"), Restrictions.In("p.co_attivo", DbType.String, co_attivo));

                // Only codice_prodotto is taken from each row. Every product is then re-read
                // through GetFarmacoByMinsan for the full join and mapping, and codes that come
                // back null are dropped.
                List<mn_v_prodotti> listaProdotti = Storage.LoadData<mn_v_prodotti>(sql, criterion, null);
                foreach (mn_v_prodotti prodotto in listaProdotti)
                {
                    Beans.Farmaco farmaco = GetFarmacoByMinsan(prodotto.codice_prodotto);
                    if (farmaco != null)
                    {
                        listaFarmaci.Add(farmaco);
                    }
                }

                return listaFarmaci;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Selects products whose co_attivo equals principioAttivo through the LoadData overload
        /// without explicit SQL, then re-reads each by code; codes not resolving to exactly one row
        /// are dropped.
        /// </summary>
        public List<Beans.Farmaco> GetFarmaciByPrincipioAttivo(string principioAttivo)
        {
            try
            {
                List<Beans.Farmaco> listaFarmaci = new List<Beans.Farmaco>();

                ICriterion criterion = Restrictions.Eq("co_attivo", DbType.String, principioAttivo);

                List<mn_v_prodotti> listaProdotti = Storage.LoadData<mn_v_prodotti>(criterion, null);
                foreach (mn_v_prodotti prodotto in listaProdotti)
                {
                    Beans.Farmaco farmaco = GetFarmacoByMinsan(prodotto.codice_prodotto);
                    if (farmaco != null)
                    {
                        listaFarmaci.Add(farmaco);
                    }
                }

                return listaFarmaci;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Same select-then-re-read pattern, selecting every product whose codice_atc starts with
        /// B01AB.
        /// </summary>
        public List<Beans.Farmaco> GetEparine()
        {
            try
            {
                List<Beans.Farmaco> listaFarmaci = new List<Beans.Farmaco>();

                ICriterion criterion = Restrictions.Like("codice_atc", "B01AB%");

                List<mn_v_prodotti> listaProdotti = Storage.LoadData<mn_v_prodotti>(criterion, null);
                foreach (mn_v_prodotti prodotto in listaProdotti)
                {
                    Beans.Farmaco farmaco = GetFarmacoByMinsan(prodotto.codice_prodotto);
                    if (farmaco != null)
                    {
                        listaFarmaci.Add(farmaco);
                    }
                }

                return listaFarmaci;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Same select-then-re-read pattern, selecting products by the first character of
        /// codice_atc.
        /// </summary>
        public List<Beans.Farmaco> GetFarmaceuticaPresidi()
        {
            try
            {
                List<Beans.Farmaco> listaFarmaci = new List<Beans.Farmaco>();

                // Compares the first character of codice_atc with "A" in the database's ordering,
                // so only codes whose first character sorts before A are selected. Rows with a
                // null codice_atc never match, since the comparison is then unknown.
                ICriterion criterion = Restrictions.Lt("substr(codice_atc, 1, 1)", DbType.String, "A");

                List<mn_v_prodotti> listaProdotti = Storage.LoadData<mn_v_prodotti>(criterion, null);
                foreach (mn_v_prodotti prodotto in listaProdotti)
                {
                    Beans.Farmaco farmaco = GetFarmacoByMinsan(prodotto.codice_prodotto);
                    if (farmaco != null)
                    {
                        listaFarmaci.Add(farmaco);
                    }
                }

                return listaFarmaci;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                throw ex;
            }
        }
    }
}
