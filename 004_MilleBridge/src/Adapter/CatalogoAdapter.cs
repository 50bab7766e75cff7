/*
 * Replaces the base64-encoded stream kept for one catalogue table and region in
 * pharmabook_full_upd. PopulateCatalogo opens a connection through MilleDbStorage on the stored
 * connection parameters. In one transaction it deletes any existing row for the (nome_tabella,
 * codice_regione) pair and inserts the new stream with its update date and setup version. Each
 * pair therefore ends up with one stored stream written by this method.
 */
using log4net;
using System;
using System.Data;
using System.Data.Common;
using Utility;

namespace MilleBridge.Adapter
{
    public class CatalogoAdapter
    {
        private DBConnectionParams _backEnd;

        string tablePharmabook = "pharmabook_full_upd";

        private static readonly ILog logger = LogManager.GetLogger(typeof(CatalogoAdapter));

        public CatalogoAdapter(DBConnectionParams _cnnDestParameters)
        {
            _backEnd = _cnnDestParameters;
        }

        /// <summary>
        /// table is the value stored in nome_tabella, not the SQL table written to. An empty or
        /// null base64Value returns before any connection is opened, so the existing stream is left
        /// as it is. Exceptions are logged and rethrown.
        /// </summary>
        public void PopulateCatalogo(string table, string base64Value, string codiceRegione, string versioneSetup, DateTime? maxDate = null)
        {
            try
            {
                if (String.IsNullOrEmpty(base64Value))
                {
                    return;
                }


                using (MilleDbStorage dbStorage = new MilleDbStorage(_backEnd))
                {
                    using (DbConnection conn = dbStorage.CreateConnection())
                    {
                        // Delete and insert share this transaction and it is committed only after
                        // both succeed. If either command throws, the transaction is disposed
                        // without a commit, so the old row is rolled back rather than lost.
                        using (DbTransaction transazione = conn.BeginTransaction())
                        {
                            #region 1, Delete
                            logger.Debug("delete old stream if exist for table " + table);
                            using (DbCommand cmd = conn.CreateCommand())
                            {
                                cmd.Transaction = transazione;
                                // Removing the previous row first keeps the insert from adding a
                                // second stream for the same table and region.
                                cmd.CommandText = "delete from pharmabook_full_upd where nome_tabella = @TableName and codice_regione = @CodiceRegione";
                                MilleBridgeUtility.AddParametertOnCommand(cmd, "@TableName", table);
                                MilleBridgeUtility.AddParametertOnCommand(cmd, "@CodiceRegione", codiceRegione);
                                cmd.ExecuteNonQuery();
                            }
                            #endregion
                            #region 2, Insert
                            logger.Debug("Insert new stream for table " + table);
                            using (DbCommand cmd = conn.CreateCommand())
                            {
                                cmd.Transaction = transazione;
                                string sql = "insert into pharmabook_full_upd" +
                                             " (nome_tabella, stream_base_64, data_upd, codice_regione, versione_setup) VALUES " +
                                             " (@TableName, @Base64Data, @DataUpd, @CodiceRegione, @CatalogueVersion)";



                                cmd.CommandType = CommandType.Text;
                                cmd.CommandText = sql;
                                MilleBridgeUtility.AddParametertOnCommand(cmd, "@TableName", table);
                                MilleBridgeUtility.AddParametertOnCommand(cmd, "@Base64Data", base64Value);
                                // maxDate is optional and is handed to the parameter helper as is,
                                // including when it is null.
                                MilleBridgeUtility.AddParametertOnCommand(cmd, "@DataUpd",maxDate);
                                MilleBridgeUtility.AddParametertOnCommand(cmd, "@CodiceRegione", codiceRegione);
                                MilleBridgeUtility.AddParametertOnCommand(cmd, "@CatalogueVersion", versioneSetup);

                                cmd.ExecuteNonQuery();
                            }
                            #endregion

                            transazione.Commit();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }
    }
}
