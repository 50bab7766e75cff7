using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using log4net;

namespace MilleBridge
{
    /// <summary>
    /// Membri privati comuni alle altre parti di MilleDbStorage: logger, costanti e tabelle di
    /// default usate dall'inserimento condizionale e dall'accorpamento dei pazienti.
    /// </summary>
    public partial class MilleDbStorage : BaseDao, IDisposable
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(MilleDbStorage));

        /// <summary>
        /// Data "vuota" (01/01/0001, DateTime.MinValue): un campo data con questo valore viene
        /// scritto sul DB come NULL.
        /// </summary>
        private static readonly DateTime Jan1st0001 = new DateTime(1, 1, 1);

        /// <summary>
        /// Segnaposto del template di inserimento condizionale del provider (ConditionalSqlInsert)
        /// e suffisso dei parametri della chiave nella relativa WHERE: la chiave compare due volte
        /// (controllo di esistenza interno e lettura finale di data_upd), ognuna con parametri
        /// propri (es. @codice_inner, @codice_outer). setParameterOncommand toglie il suffisso per
        /// ritrovare la colonna della riga, quindi nessun suffisso deve chiudere il nome di una
        /// colonna.
        /// </summary>
        private readonly Dictionary<string, string> suffixMap = new Dictionary<string, string>()
        {
            { "#INNER_PK#", "_inner" },
            { "#OUTER_PK#", "_outer" }
        };

        /// <summary>
        /// Tabelle del paziente accorpate da AccorpaPazienti quando il chiamante non passa una
        /// lista: anagrafica, nosologica e problemi per primi, poi i dati della cartella.
        /// </summary>
        private readonly List<string> listaTabelleMergeDefault = new List<string>()
        {
            "pazienti",
            "nos_002",
            "cart_pazpbl",
            "cart_problemi",
            "cart_profilo",
            "cart_visite",
            "cart_impegnative",
            "cart_righe_impegnative",
            "cart_accert",
            "cart_origine_accert",
            "cart_terap",
            "cart_certif",
            "cart_concessioni_pip",
            "cart_consig",
            "cart_descriz",
            "cart_gero_camp",
            "cart_immagini",
            "cart_incent",
            "cart_intoll",
            "cart_mlocal",
            "cart_paz_ese",
            "cart_press",
            "cart_registri",
            "cart_riabil",
            "cart_scadenze",
            "cart_vaccini",
            "cart_virtual"
        };

        /// <summary>
        /// True se nel catalogo di PostgreSQL esiste una tabella (o vista) con questo nome, in uno
        /// schema visibile dalla sessione (search_path). Il nome viene confrontato in minuscolo,
        /// come PostgreSQL salva i nomi non quotati.
        /// </summary>
        public bool tableExists(string tableName)
        {
            using (DbConnection connection = CreateConnection())
            {
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT count(*) FROM pg_catalog.pg_class c " +
                                          "WHERE c.relname = @table_name AND c.relkind IN ('r', 'p', 'v', 'm', 'f') AND pg_catalog.pg_table_is_visible(c.oid)";
                    AddParameter(command, "@table_name", DbType.String, tableName == null ? null : tableName.ToLower());
                    command.CommandType = CommandType.Text;
                    var result = command.ExecuteScalar();
                    return result != null && Convert.ToInt32(result) > 0;
                }
            }
        }
    }
}
