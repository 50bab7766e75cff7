using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using log4net;

namespace MilleBridge
{
    /// <summary>
    /// Private members shared by the other parts of MilleDbStorage: logger, constants and default
    /// tables used by the conditional insert and by patient merging.
    /// </summary>
    public partial class MilleDbStorage : BaseDao, IDisposable
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(MilleDbStorage));

        /// <summary>
        /// "Empty" date (01/01/0001, DateTime.MinValue): a date field with this value is
        /// written to the DB as NULL.
        /// </summary>
        private static readonly DateTime Jan1st0001 = new DateTime(1, 1, 1);

        /// <summary>
        /// Placeholders of the provider's conditional insert template (ConditionalSqlInsert)
        /// and suffixes of the key parameters in the matching WHERE: the key appears twice
        /// (inner existence check and final read of data_upd), each time with its own
        /// parameters (e.g. @codice_inner, @codice_outer). setParameterOncommand strips the suffix
        /// to find the row's column, so no suffix may end the name of a
        /// column.
        /// </summary>
        private readonly Dictionary<string, string> suffixMap = new Dictionary<string, string>()
        {
            { "#INNER_PK#", "_inner" },
            { "#OUTER_PK#", "_outer" }
        };

        /// <summary>
        /// Patient tables merged by AccorpaPazienti when the caller passes no
        /// list: personal data, nosological data and problems first, then the clinical record data.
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
        /// True if the PostgreSQL catalogue has a table (or view) with this name, in a
        /// schema visible to the session (search_path). The name is compared in lower case,
        /// as PostgreSQL stores unquoted names.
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
