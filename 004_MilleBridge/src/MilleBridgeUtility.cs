/*
 * Builds parameterized SQL text and ADO.NET commands for a fixed set of tables, converts rows
 * between DataTables, plain objects, data readers, JSON and delimited text, and resolves back-end
 * connection settings. The _condition dictionary is the shared source of key columns.
 * CreateWhereSqlQuery turns it into WHERE text, the Build*SQL methods embed that text, and the
 * Build*Command methods add one DbParameter for each @name they emit. setParameterOncommand later
 * fills those parameters by name from a DataRow, an object or a JObject, so a command can be built
 * once for a DataTable shape and filled row by row. Text import goes through XSplit, which cuts
 * one quoted, comma-separated record into fields that the LinesMapTo* methods assign to properties
 * by position. The only mutable shared state is lastUidTick, which keeps getUid results increasing
 * within the process.
 */
using Beans;
using Beans.Interface;
using log4net;
using MilleBridge.DBModel;
using MilleBridge.Provider;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Utility;

namespace MilleBridge
{
    public class MilleBridgeUtility
    {
        /// <summary>
        /// UTC epoch reference, so CurrentTimeMillis counts from the Unix epoch whatever the local
        /// time zone is.
        /// </summary>
        private static readonly DateTime Jan1st1970 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Milliseconds since the Unix epoch in UTC. The cast to long truncates the fractional
        /// part, and using UtcNow keeps the count from jumping when the local offset or daylight
        /// saving changes.
        /// </summary>
        private static long CurrentTimeMillis()
        {
			return (long)(DateTime.UtcNow - Jan1st1970).TotalMilliseconds;
        }
        /// <summary>
        /// Digit count used by getUid6. Seven six-bit digits carry the low 42 bits of the value
        /// being encoded.
        /// </summary>
        private static int MAX_CIFRE = 7;
        /// <summary>
        /// Writes the low nCifre*6 bits of inx as nCifre characters, most significant digit first,
        /// because each new digit is prepended to Id. Higher bits are dropped, and small values are
        /// left-padded with the character at index 0. Example: inx 9029 with nCifre 3 gives 9029
        /// &amp; 63 = 5, then 141 &amp; 63 = 13, then 2 &amp; 63 = 2, so the indexes are 2, 13, 5
        /// and the result is "2D5".
        /// </summary>
        private static string convertiInBase64(long inx, int nCifre)
        {
            char[] Base64IdChar = new char[]{
                '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 
                'A', 'B', 'C', 'D', 'E', 'F', 'G', 'H', 'I', 'J', 
                'K', 'L', 'M', 'N', 'O', 'P', 'Q', 'R', 'S', 
                'T', 'U', 'V', 'X', 'Y', 'W', 'Z', '(', ')', '<', 
                '>', '[', ']', '{', '}', '+', '-', '/', '*',
                '^', '\u00b6', '=', ':', '.', ',', ';', '?', '!', '|', 
                '_', '@', '&', '\u00a9', '$', '#'};
            long mask = 0x3F;  //this value is 63
            int cifra;
            string Id = "";
            for (int i = 0; i < nCifre; i++)
            {
                // The low six bits select the character, and the shift below moves the next six
                // bits into place for the following digit.
                cifra = (int)(inx & mask);
                Id = Base64IdChar[cifra].ToString() + Id;
                inx >>= 6;
            }
            return Id;
        }
        /// <summary>
        /// Shared by every getUid call whatever its maxCifre, so callers that ask for different
        /// digit counts still draw from one increasing sequence.
        /// </summary>
        private static long lastUidTick = 0;
        /// <summary>
        /// Folds a fresh GUID into 32 bits. Bytes 0 to 2 are each XORed with the bytes 4, 8 and 12
        /// positions later, byte 3 is used as is, and BitConverter reads bytes 0 to 3 in machine
        /// byte order. The low 16 bits and the high 16 bits, the latter masked in place rather than
        /// shifted down, each become an 11-character block, for 22 characters in all.
        /// </summary>
        public static string getGUid()
        {
            byte[] ba = Guid.NewGuid().ToByteArray();
            for (int i = 0; i < 3; i++)
            {
                ba[i] = (byte)(ba[i] ^ ba[i + 4]);
                ba[i] = (byte)(ba[i] ^ ba[i + 8]);
                ba[i] = (byte)(ba[i] ^ ba[i + 12]);
            }
            int value=BitConverter.ToInt32(ba, 0);
            return convertiInBase64(GetLSB(value), 11) + convertiInBase64(GetMSB(value), 11);
        }

        public static string getUid6()
        {
            return getUid(MAX_CIFRE);
        }
        public static string getUid(int maxCifre)
        {
            // Multiplying by 10000 turns milliseconds into 100-nanosecond ticks, and the shift
            // right by 20 divides by 1,048,576, so inx advances about once every 104.86 ms.
            // Example: 1000 ms gives 10,000,000 ticks, and 10,000,000 >> 20 = 9 steps.
            long inx = CurrentTimeMillis()*10000 >> 20;

            // lastUidTick is static and holds the last value handed out, so a second call within the
            // same ~105 ms step, or after the clock moves back, still gets a strictly larger value
            // within this process.
            if (inx <= lastUidTick)
            {
                inx = lastUidTick + 1;
            }
            // Only the low maxCifre*6 bits appear in the string (42 bits for getUid6), but
            // lastUidTick stores the full inx, so the comparison above still works on the
            // untruncated value.
            string result = convertiInBase64(inx, maxCifre);
            lastUidTick = inx;
            return result;

        }

        /// <summary>
        /// Builds a single-quoted SQL string literal by doubling every embedded quote. Example:
        /// it's becomes 'it''s'. A null Value throws on the Replace call.
        /// </summary>
        public static string Quote(string Value)
        {
            return "'" + Value.Replace("'", "''") + "'";
        }

        /// <summary>
        /// Keeps bits 16 to 31 where they are, without shifting them down. Example: 0x12345678
        /// gives 0x12340000.
        /// </summary>
        public static int GetMSB(int intValue)
        {
            return (int)(intValue & unchecked((int)4294901760L));
        }
        /// <summary>
        /// Keeps bits 0 to 15. Example: 0x12345678 gives 0x5678, which is 22136.
        /// </summary>
        public static int GetLSB(int intValue)
        {
            return (int)(intValue & (int)65535);
        }
        /// <summary>
        /// Key columns for each table name. CreateWhereSqlQuery, the update, delete and exists
        /// builders and the conditional insert builder all read this map, and BuildSQLForUpdate
        /// leaves these columns out of its SET list. The indexer lookups throw KeyNotFoundException
        /// for a table that is not listed, and the default comparer is case-sensitive, so
        /// DataTable.TableName must match a key exactly.
        /// </summary>
        public static readonly Dictionary<string, List<string>> _condition = new Dictionary<string, List<string>>()
           {
               // Tabelle Prontuario
               { "mn_prodotti_fast", new List<string>() { "codice_prodotto" } },
               { "mn_v_interazioni", new List<string>() { "id_principio_attivo_1", "id_principio_attivo_2" } },
               { "mn_v_mono_testi", new List<string>() { "id_monografia", "id_sezione" } },
               { "mn_v_prodotti", new List<string>() { "codice_prodotto" } },
               { "mn_v_tbl_descrizione_interazioni", new List<string>() { "id_descrizione_interazione" } },
               { "mn_v_tbl_generica", new List<string>() { "tipo", "codice" } },
               { "mn_v_tbl_note_prescrizione", new List<string>() { "id_nota_prescrizione" } },
               { "mn_v_tbl_prescrivibilita", new List<string>() { "id_prescrivibilita" } },
               { "mn_v_tbl_regime_ssn", new List<string>() { "id_regime_ssn" } },
               { "mn_v_unipos_cap_gram", new List<string>() { "codice_prodotto", "id_principio_attivo" } },
               { "tab_vac", new List<string>() { "co_vaccino" } },

               // Tabelle Farmaceutico
               { "cprobl", new List<string>() { "rowid" } },
               { "mille_testi", new List<string>() { "rowid" } },
               { "mille_formule_testi", new List<string>() { "rowid" } },
               { "mot_ese", new List<string>() { "rowid" } },
               { "comu_diz", new List<string>() { "code1" } },
               { "tab_inc", new List<string>() { "rowid" } },
               { "extra_states", new List<string>() { "code1" } },
               { "generic_tab_acc", new List<string>() { "rowid" } },
               { "posol", new List<string>() { "po_rowid" } },
               { "tab_sede", new List<string>() { "co_tab_sed" } },
               { "tab_cap", new List<string>() { "id_cap" } },

               //Tabelle locali 
               { "users", new List<string>() { "userid" } },
               { "user_opzioni", new List<string>() { "userid", "opzione" } },
               { "agendae", new List<string>() { "rowid" } },
               { "agenda", new List<string>() { "rowid" } },
               { "crossage", new List<string>() { "rowid" } },
               { "phone", new List<string>() { "rowid" } },
               { "ut_story", new List<string>() { "userid" } },
               { "delstory", new List<string>() { "ds_id" } },

               // Tabelle Catalogo 
               { "tab_acc", new List<string>() { "rowid" } },
               { "gru_acc", new List<string>() { "co_gru_acc" } },
               { "lnk_acc", new List<string>() { "rowid" } },
               { "tables", new List<string>() { "tableid" } },
               { "transcod_referti", new List<string>() { "id" } },
               { "elenco_tabelle", new List<string>() { "tabella" } },
               
               // Database applicativo 
               { "app_queue", new List<string>() { "id" } },
               
               // Tabelle pazienti server e non in nos002 
               { "nos_002", new List<string>() { "codice" } },
               { "nos_0022", new List<string>() { "codice"} },
               { "pazienti", new List<string>() { "codice" } },
               { "famiglie", new List<string>() { "cod_fam" } },              
               
               // Tabelle dossier sanitario
               { "autorizzazioni", new List<string>() { "codice", "tipo" } },
               { "cart_accert", new List<string>() { "codice", "rowid" } },
               { "cart_certif", new List<string>() { "codice", "rowid" } },
               { "cart_concessioni_pip", new List<string>() { "codice", "rowid" } },
               { "cart_consig", new List<string>() { "codice", "rowid" } },
               { "cart_descriz", new List<string>() { "codice", "rowid" } },
               { "cart_gero_camp", new List<string>() { "codice", "rowid" } },
               { "cart_immagini", new List<string>() { "codice", "rowid", "numero", "tipo" } },
               { "cart_impegnative", new List<string>() { "codice", "rowid" } },
               { "cart_incent", new List<string>() { "codice", "rowid" } },
               { "cart_intoll", new List<string>() { "codice", "rowid" } },
               { "cart_mlocal", new List<string>() { "codice", "rowid" } },
               { "cart_origine_accert", new List<string>() { "codice", "rowid" } },
               { "cart_paz_ese", new List<string>() { "codice", "rowid" } },
               { "cart_pazpbl", new List<string>() { "codice", "pb_code" } },
               { "cart_press", new List<string>() { "codice", "rowid" } },
               { "cart_problemi", new List<string>() { "codice", "rowid" } },
               { "cart_profilo", new List<string>() { "codice" } },
               { "cart_registri", new List<string>() { "codice", "rowid" } },
               { "cart_riabil", new List<string>() { "codice", "rowid" } },
               { "cart_righe_impegnative", new List<string>() { "codice", "rowid" } },
               { "cart_scadenze", new List<string>() { "codice", "rowid", "tabella" } },
               { "cart_terap", new List<string>() { "codice", "rowid" } },
               { "cart_vaccini", new List<string>() { "codice", "rowid" } },
               { "cart_virtual", new List<string>() { "codice", "rowid" } },
               { "cart_visite", new List<string>() { "codice", "rowid" } }    ,
               {"tbl_attr_categoria",new List<string>(){"tabella","attributo","codice","regione","valore"} },
               {"tbl_attr_atc",new List<string>(){"tabella","attributo","codice","regione","valore"} },
               {"tbl_attr_tab_vac_categoria",new List<string>(){"tabella","attributo","codice","regione","valore"}},
               {"tbl_attr_attivo",new List<string>(){"tabella","attributo","codice","regione","valore"} },
               {"tbl_attr_descrizione",new List<string>(){"tabella","attributo","codice","regione","valore"}},
               {"tbl_attr_patologia",new List<string>(){"tabella","attributo","codice","regione","valore"}},
               {"tbl_attr_minsan",new List<string>(){"tabella","attributo","codice","regione","valore"}},
               {"tbl_attr_farmaci",new List<string>(){"tabella","attributo","codice","regione","valore"}},
               {"tbl_attr_pregresso_covid",new List<string>(){"tabella","attributo","codice","regione","valore"}},
           };
        /// <summary>
        /// The four tables for which MustBeFull returns false. None of them appears in
        /// TabelleFarmaceutico.
        /// </summary>
        public static readonly List<string> IncrementalSystemTables = new List<string>()
            {
                "mn_v_tbl_generica",
                "mn_v_interazioni",
                "mn_v_mono_testi",
                "mn_v_prodotti"
            };

        /// <summary>
        /// Table names in a fixed sequence: cart_ tables and autorizzazioni first, then pazienti
        /// and nos_002 last. Each name is also a _condition key, so the command builders accept it.
        /// </summary>
        public static readonly List<string> SyncOrderTables = new List<string>()
        {
            "cart_visite",
            "cart_impegnative",
            "cart_righe_impegnative",
            "cart_accert",
            "cart_terap",
            "cart_problemi",
            "cart_pazpbl",
            "autorizzazioni",
            "cart_certif",
            "cart_concessioni_pip",
            "cart_consig",
            "cart_descriz",
            "cart_gero_camp",
            "cart_immagini",
            "cart_incent",
            "cart_intoll",
            "cart_mlocal",
            "cart_origine_accert",
            "cart_paz_ese",
            "cart_press",
            "cart_profilo",
            "cart_registri",
            "cart_riabil",
            "cart_scadenze",
            "cart_vaccini",
            "pazienti",
            "nos_002"
        };
        /// <summary>
        /// The ten mn_ table names. Each one is also a _condition key.
        /// </summary>
        public static readonly List<string> TabelleProntuario = new List<string>()
                        {
                    "mn_prodotti_fast",
                    "mn_v_interazioni",
                    "mn_v_mono_testi",
                    "mn_v_prodotti",
                    "mn_v_tbl_descrizione_interazioni",
                    "mn_v_tbl_generica",
                    "mn_v_tbl_note_prescrizione",
                    "mn_v_tbl_prescrivibilita",
                    "mn_v_tbl_regime_ssn",
                    "mn_v_unipos_cap_gram",
                
                        };
        /// <summary>
        /// Table names consulted by MustBeFull, where membership forces a true result. The last
        /// entry is also the physical name that AlterSystemTableName maps the tbl_attr_* names to.
        /// </summary>
        public static readonly List<string> TabelleFarmaceutico = new List<string>()
        {
            "generic_tab_acc",
            "tab_vac",
            "cprobl",
            "mot_ese",
            "comu_diz",
            "extra_states",
            "mille_testi",
            "mille_formule_testi",
            "tab_inc",
            "posol",
            "tab_sede",
            "tbl_attributi"
        };

        /// <summary>
        /// Table name to raw SQL predicate text, with no parameters. The empty entries carry no
        /// predicate. The tbl_attr_* entries each select one slice of a shared table by its tabella
        /// and attributo values, which pairs them with the AlterSystemTableName mappings below.
        /// </summary>
        public static readonly Dictionary<string, string> SystemCustomCondition = new Dictionary<string, string>()
       {
            { "mille_testi", "biblioteca = 1 " },
            { "mille_formule_testi", "coalesce(trim(parentid),'') = '' OR (select biblioteca from mille_testi where mille_formule_testi.parentid = mille_testi.rowid) = 1 "},
            { "posol", "NOT PO_ROWID like 'A%'"},
            { "generic_tab_acc", " acc_tipo_orig in ('RIC', 'PRE') OR coalesce(acc_tipo_orig,'') like '-%' OR coalesce(acc_flag, '') = 'P' " },
            { "tab_inc", " rowid < '1' or rowid like 'ACC%' "},
            { "tab_vac", " co_tab_vac not like 'C%' "},
            { "mot_ese", " rowid < '1' "},
            { "comu_diz", "" }, // Tutto
            { "tbl_attr_categoria" , "tabella = 'tab_vac' and attributo='categoria_rischio'"},
            { "tbl_attr_atc","tabella = 'vaccini_desc' and attributo='atc'" },
            { "tbl_attr_tab_vac_categoria","tabella = 'categoria_rischio' and attributo='cod_reg'" },
            { "tbl_attr_attivo","tabella = 'vaccini_attivo' and attributo='cod_reg'" },
            { "tbl_attr_descrizione","tabella = 'vaccini' and attributo='vaccini_desc'" },
            { "tbl_attr_patologia","tabella = 'vaccini_desc2' and attributo='icd9'"},
            { "tbl_attr_minsan","tabella = 'tab_vac' and attributo='minsan'" },
            { "tbl_attr_farmaci","tabella = 'tab_vac' and attributo='farmaco'"},
            { "tbl_attr_pregresso_covid","tabella = 'vaccini_tabelle' and attributo='pregresso_covid'" },
            { "trans_049", "" } // Tutto
       };

        /// <summary>
        /// Maps a logical table name to the table that is actually read. generic_tab_acc goes to
        /// tab_acc_ctlg, and tbl_attr and every tbl_attr_* name go to tbl_attributi, whose rows for
        /// each logical name are told apart by the filters in SystemCustomCondition.
        /// </summary>
        public static readonly Dictionary<string, string> AlterSystemTableName = new Dictionary<string, string>()
       {
            { "generic_tab_acc", "tab_acc_ctlg" },
            { "tbl_attr", "tbl_attributi" },
            { "tbl_attr_categoria" , "tbl_attributi"},
            { "tbl_attr_atc","tbl_attributi" },
            { "tbl_attr_tab_vac_categoria","tbl_attributi" },
            { "tbl_attr_attivo","tbl_attributi" },
            { "tbl_attr_descrizione","tbl_attributi" },
            { "tbl_attr_patologia","tbl_attributi"},
            { "tbl_attr_minsan","tbl_attributi" },
            { "tbl_attr_farmaci","tbl_attributi"},
            { "tbl_attr_pregresso_covid","tbl_attributi" }
       };

        /// <summary>
        /// Table names that include both the logical tbl_attr_* forms and the physical
        /// tbl_attributi name, plus names such as tab_acc_mw and trans049 that do not appear in
        /// _condition.
        /// </summary>
        public static readonly List<string> AggiornamentiRegionali = new List<string>()
        {
            "tab_vac",
            "mn_prodotti_fast",
            "gru_acc",
            "lnk_acc",
            "tab_acc",
            "tab_inc",
            "tables",
            "elenco_tabelle",
            "generic_tab_acc",
            "extra_states",
            "tab_acc_mw",
            "trans049",
            "tbl_attr",
            "tbl_attr_categoria",
            "tbl_attr_descrizione",
            "tbl_attr_attivo",
            "tbl_attr_tab_vac_categoria",
            "tbl_attr_atc",
            "tbl_attr_patologia",
            "tbl_attr_minsan",
            "tbl_attr_farmaci",
            "tbl_attr_pregresso_covid",
            "tbl_attributi",
            "transcod_referti"
        };
        /// <summary>
        /// Table names grouped as one set. Several of them have a matching filter in
        /// CatalogueCustomCondition.
        /// </summary>
        public static readonly List<string> TabelleCatalogo = new List<string>()
        {
            "gru_acc",
            "lnk_acc",
            "tab_acc",
            "tables",
            "elenco_tabelle",
            "transcod",
            "trans049"
        };
        /// <summary>
        /// Table name to raw SQL predicate text. The lnk_acc filter keeps rows for which some
        /// gru_acc row with biblioteca '1' or '2' matches on gru_code = co_gru_acc. Those are the
        /// same biblioteca values that the gru_acc entry filters on.
        /// </summary>
        public static readonly Dictionary<string, string> CatalogueCustomCondition = new Dictionary<string, string>()
        {
            {"tab_acc", " rowid not like 'C0%' "},
            {"lnk_acc", " EXISTS( SELECT 1 FROM gru_acc WHERE gru_code = co_gru_acc AND biblioteca in ('1', '2')) "},
            {"gru_acc", " biblioteca in ('1', '2') "},
            {"tables", " tabella like 'catalogo%'"},
            {"elenco_tabelle", " tabella like 'catalogo%'"}
        };


        /// <summary>
        /// One column name for each of twelve cart_ tables.
        /// </summary>
        public static readonly Dictionary<string, string> CampoMaster = new Dictionary<string, string>()
        {
            { "cart_pazpbl", "pb_code" },
            { "cart_problemi", "cp_code" },
            { "cart_accert", "ac_des" },
            { "cart_certif", "ce_des" },
            { "cart_consig", "cg_des" },
            { "cart_descriz", "de_descr" },
            { "cart_incent", "descriz" },
            { "cart_intoll", "in_codes" },
            { "cart_paz_ese", "motese" },
            { "cart_riabil", "ri_des" },
            { "cart_terap", "co_des" },
            { "cart_vaccini", "va_tipo" },
        };

        /// <summary>
        /// Eleven cart_ table names. The list overlaps CampoMaster but is not the same: cart_press
        /// appears only here, and cart_incent and cart_intoll appear only there.
        /// </summary>
        public static readonly List<string> TabelleConPbCode = new List<string>()
        {
            "cart_pazpbl",
            "cart_accert",
            "cart_certif",
            "cart_consig",
            "cart_descriz",
            "cart_paz_ese",
            "cart_press",
            "cart_problemi",
            "cart_riabil",
            "cart_terap",
            "cart_vaccini",
        };

        /// <summary>
        /// Fills the provider's conditional-insert template by plain text substitution. #COLUMNS#
        /// and #VALUES# receive the column names and their provider-formatted parameters,
        /// #DATACOLUMNS# and #UPDATECOLUMNS# receive dt.-qualified lists, and each suffixMap key is
        /// then replaced with a key-column WHERE clause. The template must therefore alias the
        /// incoming data as dt and the target table as tbl.
        /// </summary>
        public static string BuildContitionalInsertSQL(DataTable table, IProvider provider, Dictionary<string,string> suffixMap)
        {
            StringBuilder sbLocalValuesStatement = new StringBuilder("");
            StringBuilder sbLocalColumnNamesStatement = new StringBuilder("");
            StringBuilder sbDtColumnNamesStatement = new StringBuilder("");
            StringBuilder sbUpdColumnNamesStatement = new StringBuilder("");

            // The first column is written without a separator, and every later column adds ", " to
            // all four lists at once, so the lists stay aligned position by position.
            bool firstCycleLocal = true;
            foreach (DataColumn field in table.Columns)
            {
                if (firstCycleLocal)
                {
                    firstCycleLocal = false;
                }
                else
                {
                    sbLocalValuesStatement.Append(", ");
                    sbLocalColumnNamesStatement.Append(", ");
                    sbDtColumnNamesStatement.Append(", ");
                    sbUpdColumnNamesStatement.Append(", ");
                }
                // The VALUES text for each column comes from the provider, so its parameter syntax
                // can differ from the plain @name used in the other builders.
                sbLocalValuesStatement.Append(provider.ConditionalParseParameter(field.ColumnName));
                sbLocalColumnNamesStatement.Append(field.ColumnName);
                sbDtColumnNamesStatement.Append("dt."+field.ColumnName);
                // Produces pairs such as tbl.note = dt.note, for the update part of the template.
                sbUpdColumnNamesStatement.Append("tbl."+field.ColumnName + " = dt." + field.ColumnName);
            }
            string ContitionalInsert = provider.ConditionalSqlInsert();
            ContitionalInsert = ContitionalInsert.Replace("#COLUMNS#", sbLocalColumnNamesStatement.ToString());
            ContitionalInsert = ContitionalInsert.Replace("#TABLENAME#", table.TableName);
            ContitionalInsert = ContitionalInsert.Replace("#VALUES#", sbLocalValuesStatement.ToString());
            ContitionalInsert = ContitionalInsert.Replace("#UPDATECOLUMNS#", sbUpdColumnNamesStatement.ToString());
            ContitionalInsert = ContitionalInsert.Replace("#DATACOLUMNS#", sbDtColumnNamesStatement.ToString());
            // Each key is replaced by CreateWhereSqlQuery output with the suffix appended to the
            // parameter names and tbl. prepended to the columns. Example: cart_visite with the
            // value "_a" gives "tbl.codice = @codice_a AND tbl.rowid = @rowid_a".
            // BuildContitionalInsertCommand then adds parameters for exactly these suffixed names.
            foreach (string suffixKeyStr in suffixMap.Keys)
            {
                ContitionalInsert = ContitionalInsert.Replace(suffixKeyStr, CreateWhereSqlQuery(table.TableName, suffixMap[suffixKeyStr], "tbl."));
            }
            return ContitionalInsert;
         }

        public static string BuildInsertSQL(DataTable table, IProvider provider, string columnToSkip="")
        {
            StringBuilder sbLocalValuesStatement = new StringBuilder("INSERT INTO " + table.TableName + " (");
            StringBuilder sbLocalValuesStatement1 = new StringBuilder("VALUES (");
            bool firstCycleLocal = true;
            bool hasIdentity = false;
            string identType = null;
            foreach (DataColumn field in table.Columns)
            {
                // columnToSkip is pipe-delimited, with a pipe on both sides of every name, for
                // example "|time_last|rowid|". A bare "rowid" with no pipes matches nothing.
                if (!string.IsNullOrEmpty(columnToSkip) && columnToSkip.Contains("|" + field.ColumnName + "|"))
                {
                    continue;
                }

                // Identity columns get their value from the database, so they are left out of both
                // lists and only their type is remembered for the cast below.
                if (field.AutoIncrement)
                {
                    hasIdentity = true;
                    // Maps the CLR type name to a SQL type name. Int32 and any type not listed
                    // fall to int, and SByte maps to tinyint. With several identity columns, the
                    // last one decides the type.
                    switch (field.DataType.Name)
                    {
                        case "Int16":
                            identType = "smallint";
                            break;
                        case "SByte":
                            identType = "tinyint";
                            break;
                        case "Int64":
                            identType = "bigint";
                            break;
                        case "Decimal":
                            identType = "decimal";
                            break;
                        default:
                            identType = "int";
                            break;
                    };
                    continue;
                }

                if (firstCycleLocal)
                {
                    firstCycleLocal = false;
                }
                else
                {
                    sbLocalValuesStatement.Append(", ");
                    sbLocalValuesStatement1.Append(", ");
                }
                // Column names go through the provider's keyword escaping, but the parameter names
                // stay as the raw column name, which matches the "@" + ColumnName parameters
                // created in BuildInsertCommand.
                sbLocalValuesStatement.Append(provider.ManageDatabaeKeyword(field.ColumnName));
                sbLocalValuesStatement1.Append("@");
                sbLocalValuesStatement1.Append(field.ColumnName);
            }
            sbLocalValuesStatement.Append(") ");
            sbLocalValuesStatement.Append(sbLocalValuesStatement1.ToString());
            sbLocalValuesStatement.Append(")");
            // scope_identity() is the SQL Server function that returns the last identity value
            // generated in the current scope. Example result: "INSERT INTO t (a, b) VALUES (@a,
            // @b); SELECT CAST(scope_identity() AS bigint)". The caller can read the new key as
            // the command's scalar result.
            if (hasIdentity)
            {
                sbLocalValuesStatement.Append("; SELECT CAST(scope_identity() AS ");
                sbLocalValuesStatement.Append(identType);
                sbLocalValuesStatement.Append(")");
            }
            return sbLocalValuesStatement.ToString();
        }

        public static string BuildSQLForUpdate(DataTable table, IProvider provider, string columnToSkip, Dictionary<string, string> preserveCustomValues = null)
        {
            StringBuilder sbUpdateStatement1 = new StringBuilder("UPDATE " + table.TableName + " SET ");
            bool firstCycle = true;
           
            var tableName = table.TableName;
            // Throws KeyNotFoundException when the table has no _condition entry.
            List<string> colList = _condition[tableName];
            foreach (DataColumn field in table.Columns)
            {
                // La condizione della where non deve essere presente nella update
                if (!colList.Contains(field.ColumnName))
                {
                    // The same pipe-delimited skip test as in BuildInsertSQL. It is applied only
                    // to non-key columns, so key columns always stay in the WHERE clause.
                    if (!string.IsNullOrEmpty(columnToSkip) && columnToSkip.Contains("|" + field.ColumnName + "|"))
                    {
                        continue;
                    }

                    // Escape dei campi per la update (parole chiave se presenti)
                    if (firstCycle)
                    {
                        firstCycle = false;
                    }
                    else
                    {
                        sbUpdateStatement1.Append(", ");
                    }

                    // preserveCustomValues maps a column to SQL condition text. When that
                    // condition holds for the stored row, the column keeps its current value;
                    // otherwise it takes the new parameter. Example: {"note": "note IS NOT NULL "}
                    // gives "note = CASE WHEN note IS NOT NULL THEN note ELSE @note END".
                    if (preserveCustomValues != null &&
                        preserveCustomValues.ContainsKey(field.ColumnName))
                    {
                        sbUpdateStatement1.Append(provider.ManageDatabaeKeyword(field.ColumnName));
                        sbUpdateStatement1.Append(" = ");
                        sbUpdateStatement1.Append("CASE WHEN ");
                        sbUpdateStatement1.Append(preserveCustomValues[field.ColumnName]);
                        sbUpdateStatement1.Append("THEN ");
                        sbUpdateStatement1.Append(provider.ManageDatabaeKeyword(field.ColumnName));
                        sbUpdateStatement1.Append(" ELSE @");
                        sbUpdateStatement1.Append(field.ColumnName);
                        sbUpdateStatement1.Append(" END ");
                       
                    }
                    else
                    {
                        sbUpdateStatement1.Append(provider.ManageDatabaeKeyword(field.ColumnName));
                        sbUpdateStatement1.Append(" = @");
                        sbUpdateStatement1.Append(field.ColumnName);

                    }
                }             
            }

            // Concatenazione del di base della where
            sbUpdateStatement1.Append(" WHERE ");
            // The WHERE parameters use the plain @key names. Key columns never appear in SET, so
            // the names cannot collide with SET parameters.
            sbUpdateStatement1.Append(CreateWhereSqlQuery(tableName));
        
            return sbUpdateStatement1.ToString();
        }

        public static string BuildSQLForDelete(DataTable table)
        {
            var tableName = table.TableName;
            StringBuilder sbUpdateStatement1 = new StringBuilder("DELETE FROM " + table.TableName + " WHERE ");
            sbUpdateStatement1.Append(CreateWhereSqlQuery(tableName));
            return sbUpdateStatement1.ToString();
        }

        /// <summary>
        /// Builds "SELECT &lt;selectColumn&gt; FROM t WHERE ...". selectColumn is inserted as raw
        /// text, so it may be a literal such as 1 or a column name.
        /// </summary>
        private static string BuildSQLIfExist(DataTable table, string selectColumn)
        {
            var tableName = table.TableName;
            StringBuilder ifExistsStatement = new StringBuilder("SELECT " + selectColumn + " FROM " + table.TableName + " WHERE ");
            ifExistsStatement.Append(CreateWhereSqlQuery(tableName));
            return ifExistsStatement.ToString();
        }

        private static string CreateWhereSqlQuery(string table,string suffix="",string prefix="")
        {
            var colList = _condition[table];
            StringBuilder sb = new StringBuilder();
            bool first = true;
            foreach (var col in colList)
            {
              
                if (!first)
                {
                    sb.Append(" AND ");
                }
                sb.Append(prefix + col + " = @"+col + suffix);
                first = false;
            }

            return sb.ToString();
        }

       /// <summary>
       /// Fills every parameter of a prepared command from one DataRow, looking the column up by
       /// parameter name. Both the DbType and the value are set on each call, so the same command
       /// can be filled for row after row.
       /// </summary>
       public static void setParameterOncommand(DbCommand command, DataRow row, Dictionary<string, string>.ValueCollection suffixLst = null)
        {
            for (int i = 0; i < command.Parameters.Count; i++)
            {
                // Drops the first character of the name, which is the "@" that every builder here
                // puts in front of the name.
                string fieldName = command.Parameters[i].ParameterName.Substring(1);
                
                // Rimozione del suffisso per i campi con codice
                if (suffixLst != null && suffixLst.Count > 0)
                {
                    // Removes the first suffix that matches, so a suffixed parameter such as
                    // @rowid_a reads row["rowid"]. This is how the suffixed key parameters of
                    // BuildContitionalInsertCommand get their values.
                    foreach (string suffix in suffixLst)
                    {
                        if (fieldName.EndsWith(suffix))
                        {
                            fieldName = fieldName.Substring(0, fieldName.Length - suffix.Length);
                            break;
                        }
                    }
                }

                // Assegnamento dei valori

                object obj = row[fieldName];
                // Enum.Parse with ignoreCase maps CLR type names onto DbType members with the same
                // name, for example String, Int32, Decimal and DateTime. A type with no DbType of
                // that name throws ArgumentException. A parameter whose name matches no column
                // makes the DataRow indexer throw before this line.
                command.Parameters[i].DbType = (DbType)Enum.Parse(typeof(DbType), row.Table.Columns[fieldName].DataType.Name, true);
                // A DBNull already stored in the row is not null, so SetCommandValue passes it
                // through unchanged.
                command.Parameters[i].Value = SetCommandValue(obj);
            }
        }

        /// <summary>
        /// Reads each parameter's value from the public property named after the parameter, with
        /// every "@" removed, through reflection. The name match is case-sensitive, a missing
        /// property makes InvokeMember throw, and DbType is left as the builder set it.
        /// </summary>
        public static void setParameterOncommand(DbCommand command, Object toProcessData)
        {
            Type t = toProcessData.GetType();

            for (int i = 0; i < command.Parameters.Count; i++)
            {
                string paramName = command.Parameters[i].ParameterName.Replace("@", "");
                object valore = t.InvokeMember(paramName, System.Reflection.BindingFlags.GetProperty, null, toProcessData, null);

                command.Parameters[i].Value = SetCommandValue(valore);
            }
        }

        public static void setParameterOncommand(DbCommand command, JObject toProcessData)
        {
            for (int i = 0; i < command.Parameters.Count; i++)
            {
                // Looks the value up under the parameter name without its first character. A
                // missing key gives null, and the .Value access below then throws. An array or
                // object token fails the JValue cast. A JSON null has a null Value, which becomes
                // DBNull.
                JValue valore = (JValue)toProcessData[command.Parameters[i].ParameterName.Substring(1)];

                command.Parameters[i].Value = SetCommandValue(valore.Value);
            }
        }

        /// <summary>
        /// Converts a value for ADO.NET. A null reference becomes DBNull.Value, and strings lose
        /// every '\0' character. All other values are returned as they are, and the DateTime,
        /// decimal and int branches only unbox and box them again.
        /// </summary>
        private static object SetCommandValue(object value)
        {
            if (value == null)
            {
                return System.DBNull.Value;

            }
            else
            {
                if (value is string)
                {
                    var strValue = value as string;

                    // Pulizia del null-termination char '\0'
                    if (!string.IsNullOrEmpty(strValue))
                    {
                        // Removes every NUL, one at a time. Example: "A\0B\0" becomes "AB". An
                        // empty string is returned as empty, not as DBNull.
                        int idx = strValue.IndexOf('\0');
                        while (idx >= 0)
                        {
                            strValue = strValue.Remove(idx, 1);
                            idx = strValue.IndexOf('\0');
                        }
                    }

                    return strValue;
                }
                else if (value is DateTime)
                {
                    return (DateTime)value;
                }
                else if (value is decimal)
                {
                    return (decimal)value;
                }
                else if (value is int)
                {
                    return (int)value;
                }
                else
                {
                    return value;
                }
            }
        }

        /// <summary>
        /// Creates a DELETE command with one parameter for each _condition key column of the table,
        /// and no value-column parameters. Every key column must exist in tmpDT, because a key
        /// missing from the DataTable gets no parameter while the SQL still names it.
        /// </summary>
        public static DbCommand BuildDeleteCommand(DbConnection connection, DbTransaction transaction, DataTable tmpDT, IProvider provider)
        {
            List<string> whereColList = new List<string>();
            whereColList.AddRange(_condition[tmpDT.TableName]);
            var updateStatement1 = BuildSQLForDelete(tmpDT);
            DbCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandType = CommandType.Text;
            command.CommandText = updateStatement1;

            foreach (DataColumn colField in tmpDT.Columns)
            {
                // Remove returns true only the first time a key column is seen. The loop stops as
                // soon as every key has a parameter, so the rest of the columns are not visited.
                if (whereColList.Remove(colField.ColumnName))
                {                                       
                    DbParameter parameter = command.CreateParameter();
                    parameter.ParameterName = "@" + colField.ColumnName;
                    // DbType is set from the column type before the provider adjusts the parameter
                    // for that type.
                    parameter.DbType = (DbType)Enum.Parse(typeof(DbType), colField.DataType.Name, true);
                    provider.PrepareParameter(parameter, colField.DataType);
                    command.Parameters.Add(parameter);

                    if (whereColList.Count == 0)
                    {
                        break;
                    }
                }
            }

            // Prepare is called while Parameters already holds every name and DbType the SQL text
            // uses.
            command.Prepare();

            return command;
        }

        public static DbCommand BuildUpdateCommand(DbConnection connection, DbTransaction transaction, DataTable tmpDT, IProvider provider, string columnToSkip = "", Dictionary<string, string> preserveCustomValues = null)
        {
            var updateStatement1 = BuildSQLForUpdate(tmpDT, provider,columnToSkip, preserveCustomValues);
            DbCommand command = connection.CreateCommand();
            if (transaction != null)
            {
                command.Transaction = transaction;
            }
            command.CommandType = CommandType.Text;
            command.CommandText = updateStatement1;

            foreach (DataColumn colField in tmpDT.Columns)
            {
                if (string.IsNullOrEmpty(columnToSkip) || !columnToSkip.Contains("|" + colField.ColumnName + "|") )
                {
                    DbParameter parameter = command.CreateParameter();
                    parameter.ParameterName = "@" + colField.ColumnName;
                    provider.PrepareParameter(parameter, colField.DataType);
                    parameter.DbType = (DbType)Enum.Parse(typeof(DbType), colField.DataType.Name, true);
                    command.Parameters.Add(parameter);
                }

            }

            command.Prepare();

            return command;
        }

        /// <summary>
        /// Creates an existence-check SELECT with parameters for the key columns only. Unlike the
        /// delete builder, it does not call the provider's PrepareParameter.
        /// </summary>
        public static DbCommand BuildIfExistCommand(DbConnection connection, DbTransaction transaction, DataTable tmpDT, string selectColumn = "1")
        {
            List<string> whereColList = new List<string>();
            whereColList.AddRange(_condition[tmpDT.TableName]);
            var ifExistsStatement = BuildSQLIfExist(tmpDT, selectColumn);
            DbCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandType = CommandType.Text;
            command.CommandText = ifExistsStatement;

            foreach (DataColumn colField in tmpDT.Columns)
            {
                if (whereColList.Remove(colField.ColumnName))
                {
                    DbParameter parameter = command.CreateParameter();
                    parameter.ParameterName = "@" + colField.ColumnName;
                    parameter.DbType = (DbType)Enum.Parse(typeof(DbType), colField.DataType.Name, true);

                    command.Parameters.Add(parameter);


                    if (whereColList.Count == 0)
                    {
                        break;
                    }
                }
            }

            command.Prepare();

            return command;
        }

        /// <summary>
        /// Creates the conditional-insert command. The parameters are derived from the finished SQL
        /// text rather than from the column list, so only names that actually appear in the
        /// provider's template become parameters.
        /// </summary>
        public static DbCommand BuildContitionalInsertCommand(DbConnection connection, DbTransaction transaction, DataTable tmpDT, IProvider provider, Dictionary<string, string> suffixMap)
        {
            // The provider reads the table schema on the same connection and transaction before
            // the SQL text is built.
            provider.ReadTableSchema(connection, transaction, tmpDT.TableName);
            var insertStatement = BuildContitionalInsertSQL(tmpDT, provider,suffixMap);
            DbCommand command = connection.CreateCommand();
            if (transaction != null)
            {
                command.Transaction = transaction;
            }
            command.CommandType = CommandType.Text;
            command.CommandText = insertStatement;

            foreach (DataColumn colField in tmpDT.Columns)
            {
                string parameterKey="@" + colField.ColumnName;
                // This is a substring test, so "@codice" also matches inside "@codice_a". A column
                // parameter may therefore be added even when only its suffixed form appears in the
                // text.
                if (command.CommandText.Contains(parameterKey))
                {
                    DbParameter parameter = command.CreateParameter();
                    parameter.ParameterName = parameterKey;
                    parameter.DbType = (DbType)Enum.Parse(typeof(DbType), colField.DataType.Name, true);
                    command.Parameters.Add(parameter);
                }
            }
            // Adds one parameter for each key column and suffix pair found in the text, typed from
            // the unsuffixed column. Example: the keys codice and rowid with the suffix "_a" add
            // @codice_a and @rowid_a. setParameterOncommand strips the suffix again to fill them
            // from the row.
            foreach(string whereCol in _condition[tmpDT.TableName])
            {
                foreach(string suffix in suffixMap.Values)
                {
                    var key= "@" + whereCol+suffix;
                    if (command.CommandText.Contains(key))
                    {
                        DbParameter parameter = command.CreateParameter();
                        parameter.ParameterName = key;
                        parameter.DbType = (DbType)Enum.Parse(typeof(DbType), tmpDT.Columns[whereCol].DataType.Name, true);
                        command.Parameters.Add(parameter);
                    }
                }
            }
            command.Prepare();
            return command;
        }

        /// <summary>
        /// Creates the INSERT command with a parameter for every non-skipped column, in column
        /// order. No DbType is parsed here; the provider's PrepareParameter is the only step that
        /// configures each parameter.
        /// </summary>
        public static DbCommand BuildInsertCommand(DbConnection connection, DbTransaction transaction, DataTable tmpDT, IProvider provider, string columnToSkip = "")
        {
            var insertStatement = BuildInsertSQL(tmpDT, provider, columnToSkip);
            DbCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandType = CommandType.Text;
            command.CommandText = insertStatement;

            foreach (DataColumn colField in tmpDT.Columns)
            {
                if (!string.IsNullOrEmpty(columnToSkip) && columnToSkip.Contains("|" + colField.ColumnName + "|"))
                {
                    continue;
                }

                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = "@" + colField.ColumnName;
                provider.PrepareParameter(parameter, colField.DataType);
                command.Parameters.Add(parameter);
            }
            command.Prepare();

            return command;
        }

        /// <summary>
        /// -1 means leave the command's timeout at its current value; any other value is assigned
        /// directly.
        /// </summary>
        public static void setTimeOutOnCommand(DbCommand command, Int32 timeout)
        {
            if (timeout != -1)
                command.CommandTimeout = timeout;
        }

        /// <summary>
        /// Adds a named parameter with no value and no type, to be filled later through
        /// Parameters[name].
        /// </summary>
        public static void AddParametertOnCommand(DbCommand command, string parameterName)
        {
            DbParameter parameter = command.CreateParameter();

            parameter.ParameterName = parameterName;

            command.Parameters.Add(parameter);
        }

        public static void AddParametertOnCommand(DbCommand command, string parameterName, object value)
        {
            AddParametertOnCommand(command, parameterName);

            // Reads the parameter back by name after adding it, and turns a null value into
            // DBNull.Value.
            command.Parameters[parameterName].Value = value == null ? DBNull.Value : value;
        }

        /// <summary>
        /// Builds an UPDATE from hard-coded WHERE clauses instead of _condition. The branch is
        /// chosen by the first matching name test, so order matters: any name starting with cart_
        /// takes the codice/rowid clause, StartsWith("users") also matches users_for_sync, and
        /// StartsWith("tab_acc") covers every name with that prefix.
        /// </summary>
        [Obsolete]
        public static string BuildUpdateSQL(DataTable table, string column_list_to_update = "")
        {
            StringBuilder sbUpdateStatement1 = new StringBuilder("UPDATE " + table.TableName + " SET ");

            bool firstCycle = true;
            string tabName = table.TableName;

           foreach (DataColumn colField in table.Columns)
            {
                // An empty column_list_to_update updates every column, keys included. Otherwise
                // the match is by substring, so a list holding "codice_prodotto" also selects a
                // column named "codice".
                if (string.IsNullOrEmpty(column_list_to_update) || column_list_to_update.Contains(colField.ColumnName))
                {
                    if (firstCycle)
                    {
                        firstCycle = false;
                    }
                    else
                    {
                        sbUpdateStatement1.Append(", ");
                    }
                    // A column named level is written in double quotes, while every other column
                    // name is written bare.
                    if (colField.ColumnName.Equals("level"))
                    {
                        sbUpdateStatement1.Append("\"" + colField.ColumnName + "\"");
                    }
                    else
                    {
                        sbUpdateStatement1.Append(colField.ColumnName);
                    }
                    sbUpdateStatement1.Append(" = @");
                    sbUpdateStatement1.Append(colField.ColumnName);
                }
            }

            if (table.TableName.StartsWith("cart_"))
            {
                sbUpdateStatement1.Append(" WHERE codice = @codice AND rowid = @rowid");
            }
            else if (table.TableName.StartsWith("app_"))
            {
                sbUpdateStatement1.Append(" WHERE id = @id");
            }
            else if (table.TableName.Equals("famiglie"))
            {
                sbUpdateStatement1.Append(" WHERE code_capo = @code_capo");
            }
            else if (table.TableName.Equals("pazienti") || table.TableName.Equals("nos_002"))
            {
                sbUpdateStatement1.Append(" WHERE codice = @codice");
            }
            else if (table.TableName.StartsWith("users"))
            {
                sbUpdateStatement1.Append(" WHERE userid = @userid");
            }
            else if (table.TableName.StartsWith("user_opzioni"))
            {
                sbUpdateStatement1.Append(" WHERE  userid = @userid AND opzione = @opzione");
            }
            else if (table.TableName.StartsWith("phone"))
            {
                sbUpdateStatement1.Append(" WHERE userid = @userid");
            }
            else if (table.TableName.Equals("crossage") || table.TableName.Equals("agenda"))
            {
                sbUpdateStatement1.Append(" WHERE userid = @userid");
            }
            else if (tabName == "mn_prodotti_fast")
            {
                sbUpdateStatement1.Append(" WHERE codice_prodotto = @codice_prodotto");
            }
            else if (tabName == "mn_v_interazioni")
            {
                sbUpdateStatement1.Append(" WHERE id_principio_attivo_1 = @id_principio_attivo_1 AND id_principio_attivo_2 = @id_principio_attivo_2");
            }
            else if (tabName == "mn_v_mono_testi")
            {
                sbUpdateStatement1.Append(" WHERE id_monografia = @id_monografia AND id_sezione = @id_sezione");
            }
            else if (tabName == "mn_v_prodotti")
            {
                sbUpdateStatement1.Append(" WHERE codice_prodotto = @codice_prodotto");
            }
            else if (tabName == "mn_v_tbl_descrizione_interazioni")
            {
                sbUpdateStatement1.Append(" WHERE id_descrizione_interazione = @id_descrizione_interazione");
            }
            else if (tabName == "mn_v_tbl_generica")
            {
                sbUpdateStatement1.Append(" WHERE tipo = @tipo AND codice = @codice");
            }
            else if (tabName == "mn_v_tbl_note_prescrizione")
            {
                sbUpdateStatement1.Append(" WHERE id_nota_prescrizione = @id_nota_prescrizione");
            }  
            else if (tabName == "mn_v_tbl_prescrivibilita")
            {
                sbUpdateStatement1.Append(" WHERE id_prescrivibilita = @id_prescrivibilita");
            }
            else if (tabName == "mn_v_tbl_regime_ssn")
            {
                sbUpdateStatement1.Append(" WHERE id_regime_ssn = @id_regime_ssn");
            }
            else if (tabName== "mn_v_unipos_cap_gram")
            {
                sbUpdateStatement1.Append(" WHERE codice_prodotto = @codice_prodotto AND id_principio_attivo = @id_principio_attivo");
            }

            else if (tabName == "cprobl")
            {
                sbUpdateStatement1.Append(" WHERE rowid = @rowid");
            }
            else if (tabName == "mille_testi")
            {
                sbUpdateStatement1.Append(" WHERE rowid = @rowid");
            }
            else if (tabName == "mille_formule_testi")
            {
                sbUpdateStatement1.Append(" WHERE rowid = @rowid");
            }
            else if (tabName == "mot_ese")
            {
                sbUpdateStatement1.Append(" WHERE rowid = @rowid");
            }
            else if (tabName == "comu_diz")
            {
                sbUpdateStatement1.Append(" WHERE code1 = @code1");
            }
            else if (tabName == "tab_vac")
            {
                sbUpdateStatement1.Append(" WHERE co_vaccino = @co_vaccino");
            }
            else if (table.TableName.StartsWith("tab_acc") || table.TableName.Equals("tab_inc")|| table.TableName.Equals("lnk_acc"))
            {
                sbUpdateStatement1.Append(" WHERE rowid = @rowid");
            }
            else if (tabName == "gru_acc")
            {
                sbUpdateStatement1.Append(" WHERE co_gru_acc = @co_gru_acc");
            }
            else if (table.TableName.Equals("tables") || table.TableName.Equals("elenco_tabelle"))
            {
                sbUpdateStatement1.Append(" WHERE tabella = @tabella");
            }

            // ALTRE TABELLE
            else if (table.TableName.Equals("mn_v_tbl_note_prescrizione_upd") || table.TableName.Equals("mn_v_tbl_note_prescrizione"))
            {
                sbUpdateStatement1.Append(" WHERE id_nota_prescrizione = @id_nota_prescrizione");
            }
            else if (table.TableName.Equals("mn_prodotti_fast_upd"))
            {
                sbUpdateStatement1.Append(" WHERE codice_prodotto = @codice_prodotto AND codice_regione = @codice_regione");
            }

            else if (table.TableName.Equals("tab_vac_upd"))
            {
                sbUpdateStatement1.Append(" WHERE co_vaccino = @co_vaccino AND co_regione = @co_regione");
            }

            return sbUpdateStatement1.ToString();
        }

        /// <summary>
        /// Builds "SELECT 1 FROM t" with a WHERE clause chosen by name tests in a fixed order. The
        /// cart_ and app_ prefixes are checked before the exact names.
        /// </summary>
        [Obsolete]
        public static string BuildIfExistsSQL(DataTable table)
        {
            // anky accumulates the SQL text; the WHERE clause is appended to it below.
            StringBuilder anky = new StringBuilder("SELECT 1 FROM " + table.TableName);

            if (table.TableName.StartsWith("cart_"))
            {
                anky.Append(" WHERE codice = @codice AND rowid = @rowid");
            }
            else if (table.TableName.StartsWith("app_"))
            {
                anky.Append(" WHERE id = @id");
            }
            else if (table.TableName.Equals("pazienti") || table.TableName.Equals("nos_002"))
            {
                anky.Append(" WHERE codice = @codice");
            }
            else if (table.TableName.Equals("gru_acc"))
            {
                anky.Append(" WHERE co_gru_acc = @co_gru_acc");
            }
            else if (table.TableName.Equals("tab_acc") || table.TableName.Equals("tab_inc") || table.TableName.Equals("lnk_acc"))
            {
                anky.Append(" WHERE rowid = @rowid");
            }
            else if (table.TableName.Equals("tables") || table.TableName.Equals("elenco_tabelle"))
            {
                anky.Append(" WHERE tabella = @tabella");
            }

            // ALTRE TABELLE
            else if (table.TableName.Equals("mn_v_tbl_note_prescrizione_upd") || table.TableName.Equals("mn_v_tbl_note_prescrizione"))
            {
                anky.Append(" WHERE id_nota_prescrizione = @id_nota_prescrizione");
            }
            else if (table.TableName.Equals("mn_prodotti_fast_upd"))
            {
                anky.Append(" WHERE codice_prodotto = @codice_prodotto AND codice_regione = @codice_regione");
            }
            else if (table.TableName.Equals("tab_vac"))
            {
                anky.Append(" WHERE co_vaccino = @co_vaccino");
            }
            else if (table.TableName.Equals("tab_vac_upd"))
            {
                anky.Append(" WHERE co_vaccino = @co_vaccino AND  co_regione = @co_regione");
            }
            else if (table.TableName.Equals("users"))
            {
                anky.Append(" WHERE userid = @userid");
            }

            return anky.ToString();
        }

        /// <summary>
        /// Returns a WHERE clause with a leading space, or an empty string for a name that matches
        /// nothing. Exact names are checked before the cart_ prefix, and the _upd names have their
        /// own key sets.
        /// </summary>
        [Obsolete]
        private static string _get_where_from_table_name(string table_name)
        {
            StringBuilder sb = new StringBuilder("");
            if (table_name == "mn_prodotti_fast")
            {
                sb.Append(" WHERE codice_prodotto = @codice_prodotto");
            }
            else if (table_name == "mn_v_interazioni")
            {
                sb.Append(" WHERE id_principio_attivo_1 = @id_principio_attivo_1 AND id_principio_attivo_2 = @id_principio_attivo_2");
            }
            else if (table_name == "mn_v_mono_testi")
            {
                sb.Append(" WHERE id_monografia = @id_monografia AND id_sezione = @id_sezione");
            }
            else if (table_name == "mn_v_prodotti")
            {
                sb.Append(" WHERE codice_prodotto = @codice_prodotto");
            }
            else if (table_name == "mn_v_tbl_descrizione_interazioni")
            {
                sb.Append(" WHERE id_descrizione_interazione = @id_descrizione_interazione");
            }
            else if (table_name == "mn_v_tbl_generica")
            {
                sb.Append(" WHERE tipo = @tipo AND codice = @codice");
            }
            else if (table_name == "mn_v_tbl_note_prescrizione")
            {
                sb.Append(" WHERE id_nota_prescrizione = @id_nota_prescrizione");
            }
            else if (table_name == "mn_v_tbl_prescrivibilita")
            {
                sb.Append(" WHERE id_prescrivibilita = @id_prescrivibilita");
            }
            else if (table_name == "mn_v_tbl_regime_ssn")
            {
                sb.Append(" WHERE id_regime_ssn = @id_regime_ssn");
            }
            else if (table_name == "mn_v_unipos_cap_gram")
            {
                sb.Append(" WHERE codice_prodotto = @codice_prodotto AND id_principio_attivo = @id_principio_attivo");
            }
            else if (table_name == "cprobl")
            {
                sb.Append(" WHERE rowid = @rowid");
            }
            else if (table_name == "mille_testi")
            {
                sb.Append(" WHERE rowid = @rowid");
            }
            else if (table_name == "mille_formule_testi")
            {
                sb.Append(" WHERE rowid = @rowid");
            }
            else if (table_name == "mot_ese")
            {
                sb.Append(" WHERE rowid = @rowid");
            }
            else if (table_name == "comu_diz")
            {
                sb.Append(" WHERE code1 = @code1");
            }
            else if (table_name == "tab_vac")
            {
                sb.Append(" WHERE co_vaccino = @co_vaccino");
            }
            else if (table_name == "tab_inc")
            {
                sb.Append(" WHERE rowid = @rowid");
            }
            else if (table_name.StartsWith("cart_"))
            {
                sb.Append(" WHERE codice = @codice AND rowid = @rowid");
            }
            else if (table_name.Equals("mn_v_tbl_note_prescrizione_upd") || table_name.Equals("mn_v_tbl_note_prescrizione"))
            {
                sb.Append(" WHERE id_nota_prescrizione = @id_nota_prescrizione");
            }
            else if (table_name.Equals("tab_vac_upd"))
            {
                sb.Append(" WHERE co_vaccino = @co_vaccino AND  co_regione = @co_regione");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Selects time_last by default, but id_descrizione_interazione for mn_v_interazioni and
        /// frequenza for cprobl. The WHERE clause comes from _get_where_from_table_name.
        /// </summary>
        [Obsolete]
        public static string BuildIfExistsPharmaBookSQL(DataTable table)
        {
            StringBuilder anky = new StringBuilder("SELECT time_last FROM " + table.TableName);

            string table_name = table.TableName;

            if (table_name == "mn_v_interazioni")
            {
                anky = new StringBuilder("SELECT id_descrizione_interazione FROM " + table.TableName);
            }
            else if (table_name == "cprobl")
            {
                anky = new StringBuilder("SELECT frequenza FROM " + table.TableName);
            }


            anky.Append(_get_where_from_table_name(table_name));

            return anky.ToString();
        }

        /// <summary>
        /// Builds "DELETE FROM t" plus the WHERE clause from _get_where_from_table_name. For a name
        /// that matches nothing, that clause is empty.
        /// </summary>
        [Obsolete]
        public static string BuildDeletePharmaBookSQL(DataTable table)
        {
            string table_name = table.TableName;

            StringBuilder anky = new StringBuilder("DELETE FROM " + table_name);

            anky.Append(_get_where_from_table_name(table_name));

            return anky.ToString();
        }

        /// <summary>
        /// Selects time_last with a WHERE clause for the cart_, app_, famiglie, pazienti and
        /// nos_002 names.
        /// </summary>
        [Obsolete]
        public static string BuildIfExistsPatientSQL(DataTable table)
        {
            StringBuilder anky = new StringBuilder("SELECT time_last FROM " + table.TableName);

            if (table.TableName.StartsWith("cart_"))
            {
                anky.Append(" WHERE codice = @codice AND rowid = @rowid");
            }
            else if (table.TableName.StartsWith("app_"))
            {
                anky.Append(" WHERE id = @id");
            }
            else if (table.TableName.Equals("famiglie"))
            {
                anky.Append(" WHERE code_capo = @code_capo");
            }
            else if (table.TableName.Equals("pazienti") || table.TableName.Equals("nos_002"))
            {
                anky.Append(" WHERE codice = @codice");
            }

            return anky.ToString();
        }

        /// <summary>
        /// Renames the caller's DataTable from users_for_sync to users in place, a change that
        /// stays after the call, and then selects time_last by user or row key.
        /// </summary>
        [Obsolete]
        public static string BuildIfExistsUsersSQL(DataTable table)
        {
            if (table.TableName.Equals("users_for_sync"))
            {
                table.TableName = "users";
            }

            StringBuilder anky = new StringBuilder("SELECT time_last FROM " + table.TableName);

            // StartsWith, so any name beginning with users, including names longer than users,
            // takes the userid clause.
            if (table.TableName.StartsWith("users"))
            {
                anky.Append(" WHERE userid = @userid");
            }
            else if (table.TableName.StartsWith("user_opzioni"))
            {
                anky.Append(" WHERE userid = @userid AND opzione = @opzione"); // userid,opzione
            }
            else if (table.TableName.StartsWith("phone"))
            {
                anky.Append(" WHERE userid = @userid");
            }
            else if (table.TableName.Equals("crossage") || table.TableName.Equals("agendae"))
            {
                anky.Append(" WHERE rowid = @rowid");
            }
            return anky.ToString();
        }

        /// <summary>
        /// Appends one row, built from the object's public properties, to the named table in the
        /// DataSet. The table is created on the first call, with one column for each property and
        /// Nullable&lt;T&gt; unwrapped to T.
        /// </summary>
        [Obsolete]
        public static void ObjectToTableConvert(object p_obj, ref DataSet p_ds, string p_tableName)
        {
            Type objType = p_obj.GetType();
            PropertyInfo[] objPropInfo = objType.GetProperties();

            // Columns are created only when the table is missing. Later calls reuse those columns,
            // so every object passed with the same table name must expose the same properties in
            // the same order.
            if (p_ds.Tables[p_tableName] == null)
            {
                p_ds.Tables.Add(p_tableName);
                // Assegna il nome della tabella al dataset (passata come parametro)
                foreach (PropertyInfo propInfo in objPropInfo)
                {
                    // Aggiunge, mano a mano, le colonne con nome e tipo alla tabella del dataset
                    p_ds.Tables[p_tableName].Columns.Add(propInfo.Name, Nullable.GetUnderlyingType(propInfo.PropertyType) ?? propInfo.PropertyType);
                }
            }
            object[] objValues = new object[objPropInfo.Length];

            for (int i = 0; i <= objValues.Length - 1; i++)
            {
                objValues[i] = objType.InvokeMember(objPropInfo[i].Name, BindingFlags.GetProperty, null, p_obj, null);
            }

            // acceptChanges true leaves the row in the Unchanged state. No primary key is set on
            // this table, so LoadDataRow appends rather than updating an existing row.
            p_ds.Tables[p_tableName].LoadDataRow(objValues, true);
        }
		
		/// <summary>
		/// Creates an empty table whose columns mirror the object's public properties, with
		/// nullable types unwrapped. The objType variable is reused to hold each column type.
		/// </summary>
		[Obsolete]
        public static DataTable CreateTableFromObject(object p_obj, string p_tableName)
        {
            Type objType = p_obj.GetType();
            PropertyInfo[] objPropInfo = objType.GetProperties();

            DataTable tbl = new DataTable(p_tableName);

            foreach (PropertyInfo propInfo in objPropInfo)
            {
                objType = (Nullable.GetUnderlyingType(propInfo.PropertyType) != null ?
                            Nullable.GetUnderlyingType(propInfo.PropertyType) :
                            propInfo.PropertyType);
                // Aggiunge, mano a mano, le colonne con nome e tipo alla tabella del dataset
                tbl.Columns.Add(propInfo.Name, objType);
            }

            return tbl;

        }

        /// <summary>
        /// Clears p_table and loads exactly one row built from the object's properties. The values
        /// are placed by position, so p_table's columns must be in the object's property order.
        /// </summary>
        [Obsolete]
        public static DataTable ObjectToTableConvert(object p_obj, DataTable p_table)
        {
            Type objType = p_obj.GetType();
            PropertyInfo[] objPropInfo = objType.GetProperties();

            object[] objValues = new object[objPropInfo.Length];

            for (int i = 0; i <= objValues.Length - 1; i++)
            {
                objValues[i] = objType.InvokeMember(objPropInfo[i].Name, BindingFlags.GetProperty, null, p_obj, null);
            }

            p_table.Clear();
            p_table.LoadDataRow(objValues, true);
            return p_table;
        }

        /// <summary>
        /// Like the overload above, but when bUpdateTimeLastToNow is true the data_upd and
        /// time_last values are replaced with the current time instead of being read from the
        /// object.
        /// </summary>
        [Obsolete]
        public static DataTable ObjectToTableConvert(object p_obj, DataTable p_table, bool bUpdateTimeLastToNow)
        {
            Type objType = p_obj.GetType();
            PropertyInfo[] objPropInfo = objType.GetProperties();

            object[] objValues = new object[objPropInfo.Length];

            for (int i = 0; i <= objValues.Length - 1; i++)
            {
                if (!bUpdateTimeLastToNow)
                {
                    objValues[i] = objType.InvokeMember(objPropInfo[i].Name, BindingFlags.GetProperty, null, p_obj, null);
                    continue;
                }
                if (objPropInfo[i].Name == "data_upd" || objPropInfo[i].Name == "time_last")
                {
                    // DateTime.Now is local time, not UTC.
                    objValues[i] = DateTime.Now;
                }
                else
                {
                    objValues[i] = objType.InvokeMember(objPropInfo[i].Name, BindingFlags.GetProperty, null, p_obj, null);
                }
            }

            p_table.Clear();
            p_table.LoadDataRow(objValues, true);
            return p_table;
        }

        /// <summary>
        /// Groups consecutive beans of the same runtime type into one DataTable named after that
        /// type. Example: the types A, A, B, A produce three tables, A with 2 rows, B with 1 and A
        /// with 1, because a type that reappears after a different one starts a new table. An empty
        /// input returns an empty list.
        /// </summary>
        public static List<DataTable> ObjectToTableConvert(List<object> beans)
        {
            var tables = new List<DataTable>();
            DataTable tbl=null;
            Type objType=null;
            PropertyInfo[] objPropInfo=null;

            string name = null;

            foreach (var p_obj in beans)
            {
                // A type change closes the current table and starts a new one. Since every table
                // gets a row in the same iteration that creates it, the Rows.Count check passes
                // for any table that was started.
                if (name==null || !p_obj.GetType().Name.Equals(name))
                {
                    if(tbl!=null && tbl.Rows.Count>0)
                        tables.Add(tbl);

                    objType = p_obj.GetType();
                    name = objType.Name;
                    objPropInfo = objType.GetProperties();
                    tbl = new DataTable(objType.Name);
                    // The same users_for_sync to users rename as in BuildIfExistsUsersSQL, so the
                    // resulting table name matches a _condition key.
                    if (tbl.TableName.Equals("users_for_sync"))
                    {
                        tbl.TableName = "users";
                    }

                    foreach (PropertyInfo propInfo in objPropInfo)
                    {
                        // Aggiunge, mano a mano, le colonne con nome e tipo alla tabella del dataset
                        tbl.Columns.Add(propInfo.Name, Nullable.GetUnderlyingType(propInfo.PropertyType) ?? propInfo.PropertyType);
                    }
                }

                object[] objValues = new object[objPropInfo.Length];

                for (int i = 0; i <= objValues.Length - 1; i++)
                {
                    objValues[i] = objType.InvokeMember(objPropInfo[i].Name, BindingFlags.GetProperty, null, p_obj, null);
                }

                tbl.LoadDataRow(objValues, true);
            }
            // Adds the last table, which the loop never reaches because no type change follows it.
            if (tbl != null && tbl.Rows.Count > 0)
                tables.Add(tbl);
            return tables;
        }

        public static DataTable ObjectToTableConvert(Object p_obj, String p_tableName)
        {
            return ObjectToTableConvert(p_obj, p_tableName, false);
        }
        /// <summary>
        /// Builds a table whose columns mirror the object's properties. When generateRow is false,
        /// one row with the object's values is loaded; when it is true, the table has columns only.
        /// </summary>
        public static DataTable ObjectToTableConvert(Object p_obj, String p_tableName, Boolean generateRow)
        {
            Type objType = p_obj.GetType();
            PropertyInfo[] objPropInfo = objType.GetProperties();
            DataTable p_table = new DataTable(p_tableName);

            foreach (PropertyInfo propInfo in objPropInfo)
            {
                // Aggiunge, mano a mano, le colonne con nome e tipo alla tabella del dataset
                p_table.Columns.Add(propInfo.Name, Nullable.GetUnderlyingType(propInfo.PropertyType) ?? propInfo.PropertyType);
            }

            if (!generateRow)
            {
                object[] objValues = new object[objPropInfo.Length];

                for (int i = 0; i <= objValues.Length - 1; i++)
                {
                    objValues[i] = objType.InvokeMember(objPropInfo[i].Name, BindingFlags.GetProperty, null, p_obj, null);
                }

                p_table.LoadDataRow(objValues, true);
            }
            return p_table;
        }

        /// <summary>
        /// Writes one line per entity, with every readable property value followed by "|" and null
        /// written as empty. Example: Id = 5, Name = null gives "5||". Values containing "|" or
        /// line breaks would shift fields when SteamToList reads them back.
        /// </summary>
        public static string GenericListToStream<T>(List<T> list)
        {
            StringBuilder sb = new StringBuilder();
            foreach (T entity in list)
            {
                StringBuilder String = new StringBuilder();
                foreach (var prop in entity.GetType().GetProperties())
                {
                    if (prop.CanRead)
                    {
                        var value = prop.GetValue(entity, null);
                        String.Append((value != null ? value.ToString() : null) + "|");
                    }
                }
                sb.AppendLine(String.ToString());
            }

            return sb.ToString();
        }

        /// <summary>
        /// Reads the format written by GenericListToStream. Every non-empty line becomes a new T,
        /// and property i takes field i. An empty field leaves the property at its default.
        /// </summary>
        public static List<T> SteamToList<T>(string stream)
        {
            var list = new List<T>();
            var entity = default(T);

            // Splitting on \r and \n separately and dropping empty entries accepts both \r\n and
            // \n line endings and skips blank lines.
            foreach (string rec in stream.Split(new[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                entity = Activator.CreateInstance<T>();
                string[] fields = rec.Split(new[] { "|" }, StringSplitOptions.None);
                // A line with fewer fields than T has properties throws IndexOutOfRangeException.
                // The trailing "|" written by GenericListToStream gives one extra empty field,
                // which is ignored.
                for (var i = 0; i < entity.GetType().GetProperties().Length; i++)
                {
                    if (!string.IsNullOrEmpty(fields[i]))
                    {
                        var prop = entity.GetType().GetProperties()[i];

                        // Only properties declared exactly as DateTime are converted, using the
                        // current culture. Every other property receives the raw string, so it has
                        // to be of type string.
                        if (prop.PropertyType == typeof(DateTime))
                        {
                            prop.SetValue(entity, Convert.ToDateTime(fields[i]), null);
                        }
                        else
                        {
                            prop.SetValue(entity, fields[i], null);
                        }
                    }
                }
                list.Add(entity);
            }
            return list;
        }
        /// <summary>
        /// Same mapping as SteamToList, but lines are split only on "\r\n", fields on commas, and
        /// int properties are converted as well as DateTime.
        /// </summary>
        public static List<T> SteamToListProva<T>(string stream)
        {
            var list = new List<T>();
            var entity = default(T);

            foreach (string rec in stream.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                entity = Activator.CreateInstance<T>();
                string[] fields = rec.Split(new[] { "," }, StringSplitOptions.None);
                for (var i = 0; i < entity.GetType().GetProperties().Length; i++)
                {
                    if (!string.IsNullOrEmpty(fields[i]))
                    {
                        var prop = entity.GetType().GetProperties()[i];

                        if (prop.PropertyType == typeof(DateTime))
                        {
                            prop.SetValue(entity, Convert.ToDateTime(fields[i]), null);
                        }
                        else if (prop.PropertyType == typeof(int))
                        {
                            prop.SetValue(entity, Convert.ToInt32(fields[i]), null);
                        }
                        else
                        {
                            prop.SetValue(entity, fields[i], null);
                        }
                    }
                }
                list.Add(entity);
            }
            return list;
        }

        /// <summary>
        /// Digits and '.' count as numeric. XSplit uses this to decide whether the text after "',"
        /// begins the next field.
        /// </summary>
        private static bool IsNumeric(char c)
        {
            if (char.IsDigit(c) || c == '.')
                return true;
            return false;
            
        }

        /// <summary>
        /// Treats '(' and a single quote as possible starts of a field, such as (NULL) or a quoted
        /// text.
        /// </summary>
        private static bool IsSpecialChar(char c)
        {
            if (c == '(' || c == '\'')
                return true;
            return false;
        }

        /// <summary>
        /// Splits one comma-separated record in which text fields are single-quoted, quotes inside
        /// them are doubled, and (NULL) stands for empty. Example: "'ab',12,'it''s'" gives ab, 12
        /// and it's.
        /// </summary>
        private static List<string> XSplit(string line)
        {
            List<string> lstCm = new List<string>();
            var counter = 0;
            int indx;
            while (true)
            {
                // Quoted field: its end is taken from the next "'," occurrence, adjusted by the
                // loop below.
                if (line[0] == '\'')
                {
                    indx = line.IndexOf("',");
                    // No "'," is left, so this is the final quoted field. The first and last
                    // characters are stripped and the loop ends.
                    if (indx == -1 && (line.Substring(line.Length - 1) == "'" || line.Substring(line.Length - 2) == "'\n"))
                    {
                        var lastelement = line.Substring(1, line.Length - 2);
                        if (lastelement == "(NULL)")
                            lastelement = string.Empty;
                        lastelement = lastelement.Replace("''", "'");
                        lstCm.Add(lastelement);
                        break;
                    }
                    // A "'," preceded by another quote may be a doubled quote followed by a comma
                    // inside the text. If the next character does not look like the start of a
                    // field, the search moves on. Example: "'a'',b',1" first finds index 3, sees b
                    // after it, moves on to index 6, and yields a',b.
                    while (line[indx - 1] == '\'' && indx > 1 && line[indx + 2] != '\'' && !IsNumeric(line[indx + 2]) && !IsSpecialChar(line[indx + 2]))
                    {
                        indx = line.IndexOf("',", indx + 2);
                    }
                    // Takes the text between the opening quote and the closing quote, then drops
                    // the closing quote and the comma from line.
                    var element = line.Substring(1, indx - 1);
                    if (element == "(NULL)")
                        element = string.Empty;
                    element = element.Replace("''", "'");
                    lstCm.Add(element);
                    line = line.Substring(indx + 2);
                }
                else
                {
                    // Unquoted field. counter stays 0, so the field is everything up to the next
                    // comma, or the rest of the line when there is none.
                    indx = line.IndexOf(",");
                    var field = indx == -1 ? line : line.Substring(0, indx - counter);
                    if (field == "(NULL)")                        
                        field = string.Empty;
                    field = field.Replace("''", "'");
                    lstCm.Add(field);
                    // When no comma is found, indx + 1 is 0, so line is left as it is and the
                    // check below ends the loop after the last field.
                    line = line.Substring(indx + 1);
                    if (indx == -1)
                        break;
                }
            }
            return lstCm;
        }

        /// <summary>
        /// Returns a fresh list each call. ProcessLines maps any of these names to
        /// mn_prodotti_fast.
        /// </summary>
        private static List<string> GetRegioni()
        {
            return new List<string>() { 
                    "abruzzo", "basilicata", "bolzano", "calabria", "campania", 
                    "emiliaromagna", "friuliveneziagiulia", "lazio", "liguria", 
                    "lombardia", "marche", "molise", "piemonte", "puglia", 
                    "sardegna", "sicilia", "toscana", "trento", "umbria", 
                    "valdaosta", "veneto"};
        }

        /// <summary>
        /// Returns a fresh list each call. ProcessLines maps any of these names to tab_vac.
        /// </summary>
        private static List<string> GetRegioniVacc()
        {
            return new List<string>() { 
                        "vac_abruzzo", "vac_basilicata", "vac_bolzano", "vac_calabria", "vac_campania", 
                        "vac_emiliaromagna", "vac_friuliveneziagiulia", "vac_lazio", "vac_liguria", 
                        "vac_lombardia", "vac_marche", "vac_molise", "vac_piemonte", "vac_puglia", 
                        "vac_sardegna", "vac_sicilia", "vac_toscana", "vac_trento", "vac_umbria", 
                        "vac_valdaosta", "vac_veneto"};
        }
        
        /// <summary>
        /// Picks the entity type for a table name and parses the lines with it. The result is the
        /// resulting List&lt;T&gt; as object, or null for a name with no branch. Region names and
        /// names starting with tab_inc are first folded into their shared table name.
        /// </summary>
        public static object ProcessLines(string table_name, List<string> lines)
        {
            object result = null;

            if (GetRegioni().Contains(table_name))
            {
                table_name = "mn_prodotti_fast";
            }
            else if (GetRegioniVacc().Contains(table_name))
            {
                table_name = "tab_vac";
            }
            else if (table_name.StartsWith("tab_inc"))
            {
                table_name = "tab_inc";
            }

            // The first two ifs stand apart from the chain that follows. Each name matches at most
            // one branch, so only one assignment happens.
            if (table_name == "mn_prodotti_fast")
            {
                result = LinesMapToList<mn_prodotti_fast>(lines);
            }
            if (table_name == "tab_vac")
            {
                result = LinesMapToList<tab_vac>(lines);
            }

            if (table_name == "tab_inc")
            {
                result = LinesMapToList<tab_inc>(lines);
            }
            else if (table_name == "mn_v_interazioni")
            {
                // mn_v_interazioni alone is parsed through the TypeDescriptor-based mapper.
                result = HyperLinesMapToList<mn_v_interazioni>(lines);
            }
            else if (table_name == "mn_v_mono_testi")
            {
                result = LinesMapToList<mn_v_mono_testi>(lines);
            }
            else if (table_name == "mn_v_prodotti")
            {
                result = LinesMapToList<mn_v_prodotti>(lines);
            }
            else if (table_name == "mn_v_tbl_descrizione_interazioni")
            {
                result = LinesMapToList<mn_v_tbl_descrizione_interazioni>(lines);
            }
            else if (table_name == "mn_v_tbl_generica")
            {
                result = LinesMapToList<mn_v_tbl_generica>(lines);
            }
            else if (table_name == "mn_v_tbl_note_prescrizione")
            {
                result = LinesMapToList<mn_v_tbl_note_prescrizione>(lines);
            } 
            else if (table_name == "mn_v_tbl_prescrivibilita")
            {
                result = LinesMapToList<mn_v_tbl_prescrivibilita>(lines);
            }
            else if (table_name == "mn_v_tbl_regime_ssn")
            {
                result = LinesMapToList<mn_v_tbl_regime_ssn>(lines);
            }
            else if (table_name == "mn_v_unipos_cap_gram")
            {
                result = LinesMapToList<mn_v_unipos_cap_gram>(lines);
            }

            else if (table_name == "cprobl")
            {
                result = LinesMapToList<cprobl>(lines);
            }
            else if (table_name == "mille_testi")
            {
                result = LinesMapToList<mille_testi>(lines);
            }
            else if (table_name == "mille_formule_testi")
            {
                result = LinesMapToList<mille_formule_testi>(lines);
            }
            else if (table_name == "mot_ese")
            {
                result = LinesMapToList<mot_ese>(lines);
            }
            else if (table_name == "comu_diz")
            {
                result = LinesMapToList<comu_diz>(lines);
            }

            else if (table_name == "cart_accert")
            {
                result = LinesMapToList<cart_accert>(lines);
            }

            return result;
        }


        /// <summary>
        /// Same positional mapping as LinesMapToList, but it walks properties through
        /// TypeDescriptor.GetProperties on each new entity. Any conversion failure, or a field
        /// index past the end, is swallowed, and the property keeps its default.
        /// </summary>
        private static List<T> HyperLinesMapToList<T>(List<string> lines)
        {

            var list = new List<T>();
            var entity = default(T);
            
            Stopwatch timer = new Stopwatch();
            timer.Start();
         
            foreach (string rec in lines)
            {
                entity = Activator.CreateInstance<T>();
                List<string> fields = XSplit(rec);
                var j = 0;
                // Property j takes field j, so the property order must match the column order in
                // the source lines.
                foreach (PropertyDescriptor prop in TypeDescriptor.GetProperties(entity))
                {
                    try
                    {
                        Type sourceType = Nullable.GetUnderlyingType(prop.PropertyType) != null ?
                                                Nullable.GetUnderlyingType(prop.PropertyType)
                                                : prop.PropertyType;
                          
                        if (!string.IsNullOrEmpty(fields[j]))
                        {
                            if (sourceType == typeof(DateTime))
                            {
                                
                                prop.SetValue(entity, Convert.ToDateTime(fields[j]));
                            }
                            else if (sourceType == typeof(decimal))
                            {
                                prop.SetValue(entity, Convert.ToDecimal(fields[j], NumberFormatInfo.InvariantInfo));
                            }
                            else if (sourceType == typeof(int))
                            {
                                prop.SetValue(entity, Convert.ToInt32(fields[j]));
                            }
                            else
                            {
                                prop.SetValue(entity, fields[j]);
                            }
                        }

                    }
                    catch {/*ANOMALIA PER CUI I RECORD (REGIONALI) VENGONO LETTI IN MANIERA ERRATA:*/ }
                    // j advances even when the assignment fails, which keeps the later properties
                    // aligned with their fields.
                    j++;
                }
                list.Add(entity);
            }
            timer.Stop();
            return list;
        }
        
        /// <summary>
        /// Parses each line with XSplit and assigns field j to property j of the type's properties.
        /// DateTime and int use the current culture, decimal uses the invariant culture, and
        /// anything else is assigned as a string. An empty field, or a failure on one property,
        /// leaves that property at its default.
        /// </summary>
        public static List<T> LinesMapToList<T>(List<string> lines, Type type = null)
        {
            
            var list = new List<T>();
            var entity = default(T);

            Stopwatch timer = new Stopwatch();
            timer.Start();

            foreach (string rec in lines)
            {
                entity = Activator.CreateInstance<T>();
                // type is captured from the first entity when not supplied, and is then reused for
                // every later line.
                if (type == null)
                {
                    type = entity.GetType();
                }

                // XSplit sits outside the try, so a malformed record throws out of the whole call
                // and no list is returned.
                List<string> fields = XSplit(rec);
                var j = 0;
                foreach (PropertyInfo prop in type.GetProperties())
                {
                    try
                    {
                        Type sourceType = Nullable.GetUnderlyingType(prop.PropertyType) != null ?
                                                Nullable.GetUnderlyingType(prop.PropertyType)
                                                : prop.PropertyType;

                        if (!string.IsNullOrEmpty(fields[j]))
                        {
                            if (sourceType == typeof(DateTime))
                            {
                                prop.SetValue(entity, Convert.ToDateTime(fields[j]), null);
                            }
                            else if (sourceType == typeof(decimal))
                            {
                                // The invariant culture means "." is the decimal separator
                                // whatever the machine locale. Example: "12.50" becomes 12.50m.
                                prop.SetValue(entity, Convert.ToDecimal(fields[j], NumberFormatInfo.InvariantInfo), null);
                            }
                            else if (sourceType == typeof(int))
                            {
                                // A value such as "12.5" fails Convert.ToInt32. The catch below
                                // swallows the failure and the property stays 0.
                                prop.SetValue(entity, Convert.ToInt32(fields[j]), null);
                            }
                            else
                            {
                                prop.SetValue(entity, fields[j], null);
                            }
                        }
                    }
                    catch {/*ANOMALIA PER CUI I RECORD (REGIONALI) VENGONO LETTI IN MANIERA ERRATA:*/}
                    j++;
                }

                list.Add(entity);
            }
            timer.Stop();
            return list;
        }

        /// <summary>
        /// Same per-field mapping as LinesMapToList, but each entity is written straight to the
        /// stream as one UTF-8 JSON line ending in "\r\n" instead of being collected. The stream is
        /// neither flushed nor closed here; the caller owns it.
        /// </summary>
        public static void LinesMapToStream<T>(List<string> lines, Type type, System.IO.Stream deflateStream)
        {
            var entity = default(T);

            Stopwatch timer = new Stopwatch();
            timer.Start();

            foreach (string rec in lines)
            {
                entity = Activator.CreateInstance<T>();
                if (type == null)
                {
                    type = entity.GetType();
                }

                List<string> fields = XSplit(rec);
                var j = 0;
                foreach (PropertyInfo prop in type.GetProperties())
                {
                    try
                    {
                        Type sourceType = Nullable.GetUnderlyingType(prop.PropertyType) != null ?
                                                Nullable.GetUnderlyingType(prop.PropertyType)
                                                : prop.PropertyType;

                        if (!string.IsNullOrEmpty(fields[j]))
                        {
                            if (sourceType == typeof(DateTime))
                            {
                                prop.SetValue(entity, Convert.ToDateTime(fields[j]), null);
                            }
                            else if (sourceType == typeof(decimal))
                            {
                                prop.SetValue(entity, Convert.ToDecimal(fields[j], NumberFormatInfo.InvariantInfo), null);
                            }
                            else if (sourceType == typeof(int))
                            {
                                prop.SetValue(entity, Convert.ToInt32(fields[j]), null);
                            }
                            else
                            {
                                prop.SetValue(entity, fields[j], null);
                            }
                        }
                    }
                    catch {/*ANOMALIA PER CUI I RECORD (REGIONALI) VENGONO LETTI IN MANIERA ERRATA:*/ }
                    j++;
                }
                // Serializes the whole entity, including properties that stayed at their default
                // because their field was empty or failed to convert.
                string json = JsonConvert.SerializeObject(entity);
                var byteData = System.Text.Encoding.UTF8.GetBytes(json + "\r\n");
                deflateStream.Write(byteData, 0, byteData.Length);
            }
            timer.Stop();
        }
        /// <summary>
        /// Maps only the lines from index start onward and stops once the countAdded limit compared
        /// against len is passed. A record that XSplit cannot parse is dropped instead of failing
        /// the call.
        /// </summary>
        public static List<T> LinesMapToListWithSkipInvalid<T>(List<string> lines, int start, int len)
        {

            var list = new List<T>();
            var entity = default(T);

            var count = 0;
            var countAdded = 0;
            
            foreach (string rec in lines)
            {
                if (count < start)
                {
                    count++;
                    continue;
                }

                // countAdded is incremented before parsing, so a record that XSplit rejects still
                // uses up part of the window.
                if (countAdded > len)
                {
                    break;
                }

                countAdded++;

                
                entity = Activator.CreateInstance<T>();
                List<string> fields = new List<string>();
                try
                {
                    // Any exception from XSplit drops this record and moves on to the next line.
                    fields = XSplit(rec);
                }
                catch
                {
                    continue;
                }

                var j = 0;
                foreach (PropertyInfo prop in entity.GetType().GetProperties())
                {
                    try
                    {
                        Type sourceType = Nullable.GetUnderlyingType(prop.PropertyType) != null ?
                                                Nullable.GetUnderlyingType(prop.PropertyType)
                                                : prop.PropertyType;

                        if (!string.IsNullOrEmpty(fields[j]))
                        {
                            if (sourceType == typeof(DateTime))
                            {
                                prop.SetValue(entity, Convert.ToDateTime(fields[j]), null);
                            }
                            else if (sourceType == typeof(decimal))
                            {
                                prop.SetValue(entity, Convert.ToDecimal(fields[j], NumberFormatInfo.InvariantInfo), null);
                            }
                            else if (sourceType == typeof(int))
                            {
                                prop.SetValue(entity, Convert.ToInt32(fields[j]), null);
                            }
                            else
                            {
                                prop.SetValue(entity, fields[j], null);
                            }
                        }
                    }
                    catch
                    {
                        /*ANOMALIA PER CUI I RECORD (REGIONALI) VENGONO LETTI IN MANIERA ERRATA:*/
                    }
                    j++;
                }

                list.Add(entity);
            }
            return list;
        }

        /// <summary>
        /// Casts each element to T in index order. An element of another type throws
        /// InvalidCastException.
        /// </summary>
        public static List<T> ConvertToGenericList<T>(IList listOfObjects)
        {
            List<T> retVal = new List<T>();
            for (int i = 0; i < listOfObjects.Count; i++)
            {
                retVal.Add((T)listOfObjects[i]);
            }
            return retVal;
        }

        /// <summary>
        /// Creates one T per reader row and copies each column whose name matches a property and
        /// whose value is not DBNull. A missing column, which makes GetOrdinal throw, or an
        /// incompatible type is skipped silently.
        /// </summary>
        public static List<T> DataReaderMapToList<T>(IDataReader dr)
        {
            var list = new List<T>();

            var entity = default(T);
            while (dr.Read())
            {
                entity = Activator.CreateInstance<T>();
                foreach (PropertyInfo prop in entity.GetType().GetProperties())
                {
                    try
                    {
                        var columnOrder = dr.GetOrdinal(prop.Name);

                        if (columnOrder >= 0 && !object.Equals(dr[columnOrder], System.DBNull.Value))
                        {
                            prop.SetValue(entity, dr[columnOrder], null);
                        }
                    }
                    catch
                    {
                        //ANOMALIA PER CUI I RECORD (REGIONALI) VENGONO LETTI IN MANIERA ERRATA:
                    }
                }
                list.Add(entity);
            }
            // The reader is closed here, so it cannot be read again after this call.
            dr.Close();
            return list;
        }

        /// <summary>
        /// Turns each reader row into a dictionary, leaving out DBNull values. With no request
        /// list, every column is included under its reader name; otherwise only the requested
        /// columns are, under the names as given.
        /// </summary>
        public static List<Dictionary<string,object>> DataReaderMapToDictionary(IDataReader dr, List<string> request)
        {
            var list = new List<Dictionary<string, object>>();
            while (dr.Read())
            {
                var entity = new Dictionary<string, object>();

                if (request == null || request.Count==0)
                {
                    for (int i = 0; i < dr.FieldCount; i++)
                    {
                        if (!object.Equals(dr[i], System.DBNull.Value))
                        {
                            // A reader returning two columns with the same name makes Add throw on
                            // the second one.
                            entity.Add(dr.GetName(i), dr[i]);
                        }
                    }
                }
                else
                {
                    foreach (string s in request)
                    {
                        // A requested name with no matching column makes GetOrdinal throw, and
                        // nothing here catches it. A name repeated in request makes Add throw.
                        var columnOrder = dr.GetOrdinal(s);
                        if (columnOrder >= 0 && !object.Equals(dr[columnOrder], System.DBNull.Value))
                        {
                            entity.Add(s, dr[columnOrder]);
                        }
                    }
                }
                list.Add(entity);
            }
            dr.Close();
            return list;
        }

        /// <summary>
        /// True for every table except the four in IncrementalSystemTables, since none of those is
        /// in TabelleFarmaceutico. Example: mn_v_prodotti gives false and tab_vac gives true.
        /// </summary>
        public static bool MustBeFull(string TableName)
        {
            return (!IncrementalSystemTables.Contains(TableName) || TabelleFarmaceutico.Contains(TableName));
        }

        /// <summary>
        /// Looks up the property named after T's type name. Its value must be a JSON string token
        /// holding a serialized array, which is then deserialized into List&lt;T&gt;.
        /// </summary>
        public static void DeserializeDataToSync<T>(List<object> beansToStore, JObject obj)
        {
            JValue data = null;
            if ((data = (JValue)obj[typeof(T).Name]) != null)
            {
                // The whole List<T> is added as one element of beansToStore, not flattened into
                // it. An array or object token instead of a string fails the JValue cast.
                beansToStore.Add(JsonConvert.DeserializeObject<List<T>>(data.ToString()));
            }
        }
        /// <summary>
        /// Builds back-end connection settings starting from a default user and port 5432.
        /// Depending on the lookup flag in the JSON, host, database and port are taken from the
        /// JSON directly, or every field comes from a lookup object built from the parsed
        /// connection string.
        /// </summary>
        public static DBConnectionParams GetBackEndParameters(string jsonConnParam, string cnnStr = "")
        {
            DBConnectionParams param = new DBConnectionParams();
            param.UserName = "dba";
            param.UserPassword = "BACKEND_PASSWORD_PLACEHOLDER";
            param.PortNumber = 5432;


            JObject PBcnnParam = JObject.Parse(jsonConnParam);
            // The flag must be present and boolean, because the explicit cast of a missing or
            // non-boolean token throws.
            bool FindOnMillenet = (bool)PBcnnParam["FindOnMillenet"];
            if (!FindOnMillenet)
            {
                param.HostName = (String)PBcnnParam["HostName"];
                param.DataBaseName = (String)PBcnnParam["DataBaseName"];
                param.PortNumber = (int)PBcnnParam["PortNumber"];
                try
                {
                    // Region is optional. The try swallows a value that cannot be cast, which
                    // leaves Region unset.
                    if (PBcnnParam["Region"] != null)
                        param.Region = (String)PBcnnParam["Region"];
                }
                catch (Exception) {; }
            }
            else
            {
                // Lookup branch: the connection string is parsed first, falling back to built-in
                // defaults, and then the user is looked up through it.
                var millenetParams = ParseMillenetDbConnectionParams(cnnStr);
                DBConnectionParams MillnetParams = millenetParams;
                String UserName = (String)PBcnnParam["UserName"];
                String CF = (String)PBcnnParam["CodiceFiscale"];
                using (MilleNet millenetData = new MilleNet(MillnetParams))
                {
                    // The second argument is true only when UserName equals the CodiceFiscale
                    // value from the JSON.
                    millenetData.Retrieve(UserName, UserName == CF);
                    // The lookup result replaces the defaults only when both the address and the
                    // database name are non-empty. Otherwise HostName and DataBaseName stay unset,
                    // and the default user and port remain.
                    if (!string.IsNullOrEmpty(millenetData.BackendIpAddress) && !string.IsNullOrEmpty(millenetData.BackendDbName))
                    {
                        param.HostName = millenetData.BackendIpAddress;
                        param.DataBaseName = millenetData.BackendDbName;
                        param.UserName = millenetData.BackendUserName;
                        param.UserPassword = millenetData.BackendUserPassword;
                        param.PortNumber = millenetData.BackendPortNumber;
                        param.Region = millenetData.Region;
                    }
                }
            }
            return param;
        }


        /// <summary>
        /// Parses a "key=value;..." connection string with case-insensitive keys. Server, Port,
        /// Database, Password and either "User Id" or "UserId" are required; if any is missing, or
        /// an exception occurs, the built-in defaults are returned instead.
        /// </summary>
        public static DBConnectionParams ParseMillenetDbConnectionParams(string cnnStr)
        {
            var defaultParams = new DBConnectionParams
            {
                HostName = "10.11.61.194",
                DataBaseName = "milledb",
                PortNumber = 5432,
                UserName = "postgres",
                UserPassword = "MILLENET_PASSWORD_PLACEHOLDER"
            };

            // A null, empty or whitespace-only string goes straight to the defaults.
            if (string.IsNullOrWhiteSpace(cnnStr))
                return defaultParams;

            try
            {
                var dict = new System.Collections.Generic.Dictionary<string, string>(
                    StringComparer.OrdinalIgnoreCase);

                // Each part is split at its first '=' only, so values may contain '='. A part with
                // no '=' is ignored, and a key that appears twice keeps its last value.
                foreach (var part in cnnStr.Split(';'))
                {
                    var kv = part.Split(new[] { '=' }, 2);
                    if (kv.Length == 2)
                        dict[kv[0].Trim()] = kv[1].Trim();
                }

                if (!dict.ContainsKey("Server") || !dict.ContainsKey("Port") ||
                    !dict.ContainsKey("Database") || (!dict.ContainsKey("User Id") && !dict.ContainsKey("UserId")) ||
                    !dict.ContainsKey("Password"))
                {
                    return defaultParams;
                }

                // A non-numeric Port falls back to 5432, and "User Id" wins over "UserId" when
                // both are present. Example: "Server=h;Port=x;Database=d;UserId=u;Password=p=q"
                // gives port 5432 and password p=q.
                return new DBConnectionParams
                {
                    HostName = dict["Server"],
                    DataBaseName = dict["Database"],
                    PortNumber = int.TryParse(dict["Port"], out var port) ? port : 5432,
                    UserName = dict.ContainsKey("User Id") ? dict["User Id"] : dict["UserId"],
                    UserPassword = dict["Password"]
                };
            }
            catch
            {
                return defaultParams;
            }
        }

        /// <summary>
        /// Looks up the back end for a user name or fiscal code through a lookup object built from
        /// the parsed connection string. Host, database, user, password and port are copied only
        /// when both the address and the database name come back non-empty; otherwise the default
        /// user and port 5432 remain.
        /// </summary>
        public static DBConnectionParams GetBackEndParametersFromCf(string username, bool isCodiceFiscale = true, string cnnStr = "")
        {
            DBConnectionParams param = new DBConnectionParams();
            param.UserName = "dba";
            param.UserPassword = "BACKEND_PASSWORD_PLACEHOLDER";
            param.PortNumber = 5432;
            var ParamMilleNet = ParseMillenetDbConnectionParams(cnnStr);
            using (MilleNet millenetData = new MilleNet(ParamMilleNet))
            {
                millenetData.Retrieve(username, isCodiceFiscale);
                if (!string.IsNullOrEmpty(millenetData.BackendIpAddress) && !string.IsNullOrEmpty(millenetData.BackendDbName))
                {
                    param.HostName = millenetData.BackendIpAddress;
                    param.DataBaseName = millenetData.BackendDbName;
                    param.UserName = millenetData.BackendUserName;
                    param.UserPassword = millenetData.BackendUserPassword;
                    param.PortNumber = millenetData.BackendPortNumber;
                }
            }
            return param;
        }

        /// <summary>
        /// Returns null for a null or empty id, an IdMwUser when the length equals
        /// IdMwUser.IdLength, and an IdMwGeneric for any other length.
        /// </summary>
        public static IIdMw GetIdUser(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            if (id.Length == IdMwUser.IdLength)
            {
                return new IdMwUser(id);
            }

            return new IdMwGeneric(id);
        }

        /// <summary>
        /// Returns null for a null or empty code, an IdMwPatient when the length equals
        /// IdMwPatient.IdLength, and an IdMwGeneric for any other length.
        /// </summary>
        public static IIdMw GetIdPatient(string codice)
        {
            if (string.IsNullOrEmpty(codice))
            {
                return null;
            }

            if (codice.Length == IdMwPatient.IdLength)
            {
                return new IdMwPatient(codice);
            }

            return new IdMwGeneric(codice);
        }

    }
}
