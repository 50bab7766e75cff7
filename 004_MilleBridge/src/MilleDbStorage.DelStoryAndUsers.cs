/*
 * Reads and writes the bridge database for synchronisation: it saves lists of DataRows as inserts
 * or updates, applies deletion records (delstory) to their target tables, returns delstory rows as
 * JSON, and updates or deletes users, permissions, patients, families and tokens (gettoni). Most
 * methods open their own connection through CreateConnection and dispose it before returning.
 * DeletePatient and DeleteFamiglia can also run on a connection the caller passes in, and they
 * share it with the private helpers they call. Only InsertDataRows and ProcessDelStoryBeans group
 * their statements in a transaction. Many methods log a failure and return -1, false or 0 rather
 * than throwing.
 */
using Beans;
using Eu.Teltaza.MilleCommons.Beans;
using log4net;
using MilleBridge.DBModel;
using MilleBridge.Exceptions;
using Elvetia.SqlFilter;
using Elvetia.SqlFilter.Criterion;
using Elvetia.SqlFilter.Driver;
using Npgsql;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SyncMLContract;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Remoting.Contexts;
using Utility;

namespace MilleBridge {
    public partial class MilleDbStorage : BaseDao, IDisposable {

        #region Public Method

        #region DatabaseClient

        /// <summary>
        /// Esegue l'update o l'insert di una lista di DataRow
        /// Mantiene un elenco dei comandi che è riusato se i campi delle tabelle sono le stesse
        /// </summary>
        /// <param name="rows"></param>
        /// <returns></returns>
        private int InsertDataRows( List<DataRow> rows, DateTime time_start_sync, bool update_time_last = false ) {
            // Counts the rows reported by each insert or update; it is reset to 0 whenever the
            // transaction is rolled back, so a caller sees either the full count or 0.
            int modifiedRows = 0;
            // All rows are written in one transaction, so a failure on any row undoes the rows
            // already written in this call.
            using ( DbConnection connection = CreateConnection() ) {
                using ( DbTransaction tran = connection.BeginTransaction() ) {
                    DbCommand ifExistCommand = null;
                    DbCommand insertCommand = null;
                    DbCommand updateCommand = null;
                    string tableName = null;
                    // Holds the row being processed so the catch block can read its table and its
                    // "codice" value when building the missing-patient error.
                    DataRow parName = null;
                    try {
                        foreach ( DataRow row in rows ) {
                            parName = row;
                            // The three commands are rebuilt only when the table name changes, so
                            // rows grouped by table reuse the same commands. Alternating tables,
                            // for example A, B, A, rebuilds them three times.
                            if ( tableName == null || !tableName.Equals( row.Table.TableName ) ) {
                                tableName = row.Table.TableName;

                                // The old command is disposed before its replacement is built, so
                                // only one set of commands per table is alive at a time.
                                if ( ifExistCommand != null ) {
                                    ifExistCommand.Dispose();
                                    ifExistCommand = null;
                                }
                                // The existence query is built from the row's table, and its
                                // parameters are filled from each row, so a non-null scalar means
                                // a row with the same values already exists.
                                ifExistCommand = MilleBridgeUtility.BuildIfExistCommand( connection, tran, row.Table, "1" );

                                if ( updateCommand != null ) {
                                    updateCommand.Dispose();
                                    updateCommand = null;
                                }
                                updateCommand = MilleBridgeUtility.BuildUpdateCommand( connection, tran, row.Table, Provider, "", null );
                                if ( insertCommand != null ) {
                                    insertCommand.Dispose();
                                    insertCommand = null;
                                }
                                insertCommand = MilleBridgeUtility.BuildInsertCommand( connection, tran, row.Table, Provider, "" );
                            }
                            MilleBridgeUtility.setParameterOncommand( ifExistCommand, row, null );
                            object exist = ifExistCommand.ExecuteScalar();
                            DbCommand command = null;
                            // A non-null scalar selects the UPDATE command; a null result means no
                            // matching row, so the INSERT command is used.
                            if ( exist != null ) {
                                command = updateCommand;
                            }
                            else {
                                command = insertCommand;
                            }
                            // The sync start time is written into the row before the parameters
                            // are bound, so the update or insert stores it in time_last. The
                            // existence check has already run on the earlier values.
                            if ( update_time_last ) {
                                row[ "time_last" ] = time_start_sync;
                            }
                            MilleBridgeUtility.setParameterOncommand( command, row, null );
                            modifiedRows += command.ExecuteNonQuery();
                        }
                        // The commit is reached only if every row succeeded. Any exception skips
                        // it and lands in one of the rollback branches.
                        tran.Commit();
                    }
                    catch ( DbException de ) {
                        modifiedRows = 0;
                        tran.Rollback();
                        _last_error = de.Message;
                        // Only Postgres errors are rethrown. Any other DbException ends here with
                        // a rollback, a result of 0 and the message kept in _last_error.
                        if ( de is PostgresException ) {
                            var pg_exception = (PostgresException)de;
                            //Foreign key violation
                            if ( pg_exception.SqlState.Equals( "23503" ) && parName.Table.Columns.Contains( "codice" ) ) {
                                throw new MissingPatientException( "missing patient", new IdMwPatient( parName[ "codice" ].ToString() ) );
                            }

                            // The transaction is already rolled back when this is rethrown. An
                            // exception thrown inside a catch clause is not caught by the
                            // following catch of the same try.
                            throw de;
                        }
                    }
                    catch ( Exception e ) {
                        // Non-database errors, for example a missing "time_last" column when
                        // update_time_last is true, are swallowed. The method then returns 0 and
                        // keeps the message in _last_error.
                        modifiedRows = 0;
                        tran.Rollback();
                        _last_error = e.Message;
                    }
                    finally {
                        // The commands are disposed here whatever the outcome, because they were
                        // built on the transaction that the using block is about to dispose.
                        if ( ifExistCommand != null ) {
                            ifExistCommand.Dispose();
                            ifExistCommand = null;
                        }
                        if ( insertCommand != null ) {
                            insertCommand.Dispose();
                            insertCommand = null;
                        }
                        if ( updateCommand != null ) {
                            updateCommand.Dispose();
                            updateCommand = null;
                        }
                    }
                }
            }
            return modifiedRows;
        }

        public void UpdateAppQueueData( List<Guid> idList, bool? printed, int? status ) {
            using ( DbConnection conn = CreateConnection() ) {
                using ( DbCommand comm = conn.CreateCommand() ) {
                    // Builds a comma-separated placeholder list with one parameter per id. For
                    // three ids it becomes "@id0,@id1,@id2", and each placeholder is bound to the
                    // matching Guid.
                    string idListParameter = string.Empty;
                    for ( int i = 0; i < idList.Count; i++ ) {
                        string parameterName = "@id" + i;
                        string idParameter = parameterName;
                        idListParameter += idParameter;
                        if ( i != idList.Count - 1 ) {
                            idListParameter += ",";
                        }
                        MilleBridgeUtility.AddParametertOnCommand( comm, parameterName, idList[ i ] );
                    }

                    // The SET clause contains only the values that were supplied. With both values
                    // it reads "printed = @printed, status = @status"; with only status it reads
                    // "status = @status". Callers pass at least one of the two and a non-empty id
                    // list.
                    string commText = "UPDATE app_queue SET ";
                    if ( printed != null ) {
                        MilleBridgeUtility.AddParametertOnCommand( comm, "@printed", printed );
                        commText += "printed = @printed";
                        if ( status != null ) {
                            commText += ", ";
                        }
                    }
                    if ( status != null ) {
                        MilleBridgeUtility.AddParametertOnCommand( comm, "@status", status );
                        commText += "status = @status";

                    }
                    commText += " WHERE id IN ( " + idListParameter + " )";
                    comm.CommandType = CommandType.Text;
                    comm.CommandText = commText;
                    // There is no transaction here, so the update applies at once to every listed
                    // id that exists. The row count is not returned.
                    comm.ExecuteNonQuery();
                }
            }
        }

        public int ProcessDelStoryBeans( List<delstory> beansToProcess ) {
            // Returned to the caller. It stays 0 if anything fails before ProcessDataRow runs, and
            // it takes ProcessDataRow's result otherwise.
            int forwarded = 0;
            delstory currentDelStory = null;// for logging error
            string sql = string.Empty; // for logging error
            // Holds the name of the table currently being batched. For "accorpa_pazienti" entries
            // it holds the mapped name "pazienti", and it is also printed in the error log.
            string previousTable = null;
            try {
                using ( DbConnection conn = CreateConnection() ) {

                    using ( DbTransaction tr = conn.BeginTransaction() ) {
                        List<object> beansProcessed = new List<object>();
                        // The DELETE statement for the current table, which is combined with the
                        // collected criteria when a batch is flushed.
                        string baseQuery = "";
                        List<ICriterion> actualDeleteCriterionList = new List<ICriterion>();
                        foreach ( delstory ds in beansToProcess ) {
                            currentDelStory = ds;
                            // Entries whose userid is "WANIMPL" are skipped completely. They cause
                            // no delete and are not forwarded to ProcessDataRow.
                            if ( !ds.userid.Equals( "WANIMPL" ) ) {
                                // Consecutive entries for the same table are batched. When the
                                // table changes, the pending criteria for the previous table run
                                // as one DELETE. Because previousTable holds the mapped name, each
                                // "accorpa_pazienti" entry differs from it and flushes the batch.
                                if ( !ds.tabella.Equals( previousTable ) ) {
                                    if ( previousTable != null && actualDeleteCriterionList.Count > 0 ) {


                                        ICriterion actualCriterion = null;
                                        // With several criteria they are joined by OR, so one
                                        // statement removes every pending row. A single criterion
                                        // is used as it is.
                                        if ( actualDeleteCriterionList.Count > 1 ) {
                                            actualCriterion = Restrictions.Or( actualDeleteCriterionList.ToArray() );
                                        }
                                        else {
                                            actualCriterion = actualDeleteCriterionList[ 0 ];
                                        }
                                        using ( DbCommand cmd = GenericCommandComposer.GenerateDbCommand( Provider.GetDialect(),
                                            conn,
                                            tr, baseQuery, actualCriterion, "" ) ) {

                                            // The SQL text is kept only while the command runs, so
                                            // the error log shows the statement that failed.
                                            sql = cmd.CommandText;
                                            cmd.ExecuteNonQuery();
                                            sql = string.Empty;
                                        }
                                    }

                                    // Merge records ("accorpa_pazienti") delete from the pazienti
                                    // table, so the DELETE targets "pazienti".
                                    previousTable = ds.tabella.Equals( "accorpa_pazienti" ) ? "pazienti" : ds.tabella;
                                    baseQuery = "DELETE FROM " + previousTable;

                                    actualDeleteCriterionList = new List<ICriterion>();
                                }

                                // Chooses how to match the row to delete. Patient, family and
                                // nos_002 entries match on codice. Phone entries match on rowid
                                // equal to riga_id. Agenda entries match on rowid equal to codice.
                                // Any other table needs both codice and rowid.
                                if ( ds.tabella.Equals( "accorpa_pazienti" ) || ds.tabella.Equals( "pazienti" ) || ds.tabella.Equals( "famiglie" ) || ds.tabella.Equals( "nos_002" ) ) {
                                    actualDeleteCriterionList.Add( Restrictions.Eq( "codice", DbType.String, ds.codice ) );
                                }
                                else if ( ds.tabella.Equals( "phone" ) ) {
                                    actualDeleteCriterionList.Add( Restrictions.Eq( "rowid", DbType.String, ds.riga_id ) );
                                }
                                else if ( ds.tabella.Equals( "accorpa_pb" ) ) {
                                    // "accorpa_pb" entries add no criterion and skip the later
                                    // Add, so they are neither deleted nor forwarded. They can
                                    // still flush the previous table's batch, because the table
                                    // check runs first.
                                    continue;
                                }
                                else if ( ds.tabella.Equals( "agenda" ) ) {
                                    actualDeleteCriterionList.Add( Restrictions.Eq( "rowid", DbType.String, ds.codice ) );
                                }
                                else {
                                    actualDeleteCriterionList.Add( Restrictions.And( new ICriterion[] { Restrictions.Eq( "codice", DbType.String, ds.codice ), Restrictions.Eq( "rowid", DbType.String, ds.riga_id ) } ) );
                                }
                                // A deleted patient that was merged into another (accorpato_su
                                // set) is relabelled as a merge record after its delete criterion
                                // is built. Only the bean passed to PrepareBeans sees the new
                                // table name.
                                if ( ds.tabella.Equals( "pazienti" ) && !string.IsNullOrEmpty( ds.accorpato_su ) ) {
                                    ds.tabella = "accorpa_pazienti";
                                }
                                beansProcessed.Add( ds );
                            }
                        }

                        // Flushes the last table's batch in chunks of 100 OR-joined criteria. For
                        // 250 criteria, offsets 0, 100 and 200 give three deletes of 100, 100 and
                        // 50 conditions.
                        if ( actualDeleteCriterionList.Count > 0 ) {
                            ICriterion deleteQuery = null;
                            int CHUNK_SIZE = 100;
                            for ( int offset = 0; offset < actualDeleteCriterionList.Count; offset += CHUNK_SIZE ) {
                                deleteQuery = Restrictions.Or( actualDeleteCriterionList.Skip( offset ).Take( CHUNK_SIZE ).ToArray() );

                                using ( DbCommand cmd = GenericCommandComposer.GenerateDbCommand( Provider.GetDialect(),
                                    conn,
                                    tr, baseQuery, deleteQuery, "" ) ) {

                                    sql = cmd.CommandText;
                                    // Each chunk gets a 120-second timeout, because a large OR
                                    // filter can be slow.
                                    cmd.CommandTimeout = 120;
                                    cmd.ExecuteNonQuery();
                                    sql = string.Empty;
                                }
                            }
                        }
                        // The processed entries are turned into DataRows and passed to
                        // ProcessDataRow on the same connection and transaction, so the deletes
                        // and that processing commit or roll back together.
                        if ( beansProcessed.Count > 0 ) {
                            // previousTable and currentDelStory are cleared so that an error in
                            // ProcessDataRow logs only the "ProcessDataRow" marker and not a stale
                            // table or row.
                            previousTable = string.Empty;
                            currentDelStory = null;
                            List<DataRow> listRows = new List<DataRow>();
                            listRows = PrepareBeans( beansProcessed );
                            sql = "ProcessDataRow";
                            forwarded = ProcessDataRow( listRows, conn, tr, DateTime.Now, DateTime.Now, false, false, false );
                        }
                        // A result of -1 from ProcessDataRow leaves the transaction uncommitted,
                        // so disposing it rolls back the deletes as well. When no beans were
                        // processed, forwarded is 0 and the deletes are committed.
                        if ( forwarded != -1 ) {
                            tr.Commit();
                        }
                    }
                }
            }
            catch ( Exception ex ) {
                // Logs the failing SQL or marker, the table being batched and the delstory entry
                // being read as JSON, then returns forwarded without rethrowing.
                logger.Error( "Failed to write into delstory " + ex.Message + Environment.NewLine
                    + "Command: " + sql + " "
                    + ( !string.IsNullOrEmpty( previousTable ) ? Environment.NewLine + "table_name " + previousTable : string.Empty )
                    + ( ( currentDelStory != null ) ? Environment.NewLine + "delstory row:" + JsonConvert.SerializeObject( currentDelStory ) : string.Empty ) );
                logger.Error( ex );
            }

            return forwarded;
        }


        public string PatientDeletedDelStoryLoad( string userid_, DateTime time_rilascio ) {
            JObject respons = new JObject();
            string userid = userid_;
            using ( DbConnection conn = CreateConnection() ) {
                // The list is serialized to a JSON string and stored as a string value under
                // "delstory", so the key holds text and not a nested array.
                respons.Add( "delstory", JsonConvert.SerializeObject( MilleBridgeUtility.DataReaderMapToList<DBModel.delstory>( readerPatientDeletedDelStory( conn, userid, time_rilascio ) ) ) );
            }
            return respons.ToString();
        }

        public string PatientDelStoryLoad( string codice_, DateTime time_rilascio ) {
            JObject respons = new JObject();
            string codice = codice_;
            using ( DbConnection conn = CreateConnection() ) {
                // AddDataToSync fills the response and reports whether it added anything. When it
                // returns false, the caller gets an empty string instead of a JSON object.
                if ( AddDataToSync<DBModel.delstory>( respons, readerDelStory( conn, codice, time_rilascio ) ) ) {
                    return respons.ToString();
                }
                else {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Carica le righe di delstory per le tabelle indicate; le righe dell'agenda sono lette a parte
        /// </summary>
        /// <param name="userid"></param>
        /// <param name="tables"></param>
        /// <param name="time_rilascio"></param>
        /// <returns></returns>
        public string TableDelStoryLoad( string userid, List<string> tables, DateTime time_rilascio ) {
            JObject respons = new JObject();
            using ( DbConnection conn = CreateConnection() ) {
                List<DBModel.delstory> result = new List<DBModel.delstory>();

                // Agenda deletions are read by their own query. "agenda" is removed from the
                // caller's list, which mutates it, so the generic table query does not read it a
                // second time. List.Remove drops only the first "agenda" entry.
                if ( tables.Contains( "agenda" ) ) {
                    tables.Remove( "agenda" );
                    result.AddRange( MilleBridgeUtility.DataReaderMapToList<DBModel.delstory>( readerDelStoryAgenda( conn, userid, time_rilascio ) ) );
                }
                // The generic table query runs even when no tables are left after agenda was
                // removed.
                result.AddRange( MilleBridgeUtility.DataReaderMapToList<DBModel.delstory>( readerDelStoryTable( conn, userid, tables, time_rilascio ) ) );

                // As in PatientDeletedDelStoryLoad, the combined list is stored as a JSON string
                // under "delstory".
                respons.Add( "delstory", JsonConvert.SerializeObject( result ) );
            }
            return respons.ToString();
        }

        /// <summary>
        /// Cerca tutti i record da cancellare dalla tabella delstory associati ad appuntamenti cancellati
        /// </summary>
        /// <param name="codici"></param>
        /// <returns></returns>
        public List<delstory> TableDelStoryAgendaLoad( List<string> codici ) {
            using ( DbConnection conn = CreateConnection() ) {
                List<DBModel.delstory> result = new List<DBModel.delstory>();
                // The reader query takes the whole list of codes and maps every row it returns
                // into a delstory object. The result is returned directly, not serialized.
                result.AddRange( MilleBridgeUtility.DataReaderMapToList<DBModel.delstory>( readerDelStoryAgenda( conn, codici ) ) );
                return result;
            }
        }

        public List<Conflict> FindPatientBeansConflicts( List<Object> beansToStore, DateTime time_rilascio ) {
            List<Conflict> conflicts = new List<Conflict>();
            List<DataRow> listRows = new List<DataRow>();
            List<object> beansProcessed = new List<object>();
            foreach ( object o in beansToStore ) {
                List<object> objToProcess = new List<object>();
                // Only enumerable items contribute beans, and their elements are flattened one
                // level. A non-enumerable item adds nothing, but PrepareBeans is still called with
                // an empty list.
                if ( o is IEnumerable ) {
                    IEnumerator e = ( (IEnumerable)o ).GetEnumerator();
                    while ( e.MoveNext() ) {
                        objToProcess.Add( e.Current );
                    }
                }
                foreach ( object ots in objToProcess ) {
                    beansProcessed.Add( ots );
                }
                // The current row list is passed in and replaced by what PrepareBeans returns.
                // beansProcessed is then cleared, so each item's beans are handed over only once.
                listRows = PrepareBeans( listRows, beansProcessed );
                beansProcessed.Clear();
            }
            // Conflict detection runs once, over all rows prepared from every item.
            conflicts = FindPatientDataRowsConflicts( listRows, time_rilascio );
            return conflicts;
        }


        //Utente
        /// <summary>
        /// Aggiorna un utente
        /// </summary>
        /// <param name="newUser"></param>
        /// <param name="forceEmpty"></param>
        /// <returns></returns>
        public int UpdateUser( users newUser, bool forceEmpty, string field ) {
            // Stays -1 when the update is not attempted or when ExecParameterizedCmd catches a
            // failure; otherwise it holds the number of rows updated.
            int rowsAffected = -1;
            string userid = newUser.userid;
            // Without a field name there is nothing to update, so the method returns -1 before
            // opening a connection.
            if ( string.IsNullOrEmpty( field ) ) {
                return -1;
            }
            using ( DbConnection connection = CreateConnection() ) {
                using ( DbCommand command = connection.CreateCommand() ) {
                    string update = "";
                    bool first = true;
                    foreach ( System.Reflection.PropertyInfo pi in typeof( users ).GetProperties() ) {
                        // Only the property whose name equals field exactly (case-sensitive) is
                        // written, and the userid key is excluded in any casing. So at most one
                        // column is set per call.
                        if ( pi.Name == field && pi.Name.ToLowerInvariant() != "userid" ) { //La chiave primaria non può mai essere cambiata
                            if ( !first )
                                update += " , ";
                            // A non-null string is bound as a parameter. A null string becomes an
                            // empty literal only when forceEmpty is true, and is otherwise left
                            // out.
                            if ( pi.PropertyType == typeof( string ) ) {
                                object value = pi.GetValue( newUser, null );
                                if ( value != null ) {
                                    update = update + pi.Name + " = @p_" + pi.Name;
                                    AddParameter( command, "@p_" + pi.Name, DbType.String, value.ToString() );
                                }
                                else if ( forceEmpty ) {
                                    update = update + pi.Name + " = ''";
                                }
                                first = false;
                            }
                            else if ( pi.PropertyType == typeof( DateTime ) ) {
                                // The boxed DateTime is read through a nullable cast and bound as
                                // a DbType.DateTime parameter.
                                DateTime? date = (DateTime?)pi.GetValue( newUser, null );
                                if ( date != null && date.HasValue ) {
                                    update = update + pi.Name + " = @p_" + pi.Name;
                                    AddParameter( command, "@p_" + pi.Name, DbType.DateTime, date.Value );
                                }
                                else if ( forceEmpty ) {
                                    update = update + pi.Name + " = ''";
                                }
                                first = false;
                            }
                            else {
                                // Other property types are bound with an untyped parameter, so the
                                // provider infers the database type from the value. A null value
                                // is left out.
                                object value = pi.GetValue( newUser, null );
                                if ( value != null ) {
                                    update = update + pi.Name + " = @p_" + pi.Name;
                                    DbParameter parameter = command.CreateParameter();
                                    parameter.ParameterName = "@p_" + pi.Name;
                                    parameter.Value = value;
                                    command.Parameters.Add( parameter );
                                }
                                first = false;
                            }
                        }
                    }
                    // The row is matched on the original userid, which is read from newUser before
                    // the loop.
                    command.CommandText = "update USERS set " + update + " where userid = @key_userid";
                    AddParameter( command, "@key_userid", DbType.String, userid );
                    rowsAffected = ExecParameterizedCmd( command );
                }
            }

            return rowsAffected;
        }


        /// <summary>
        /// Aggiorna un permesso utente
        /// </summary>
        /// <param name="permessoAggiornato"></param>
        /// <param name="forceEmpty"></param>
        /// <returns></returns>
        public int UpdateUserPermessi( user_permessi permessoAggiornato, string contesto, string userid, bool forceEmpty ) {
            // Stays -1 for invalid input or a failed command; otherwise it is the number of rows
            // updated.
            int rowsAffected = -1;
            // The three parts of the key are required. If contesto, userid or the permission
            // object is missing, the method returns -1 without touching the database.
            if ( string.IsNullOrEmpty( contesto ) || string.IsNullOrEmpty( userid ) || permessoAggiornato == null ) {
                return -1;
            }
            using ( DbConnection connection = CreateConnection() ) {
                using ( DbCommand command = connection.CreateCommand() ) {
                    string update = "";
                    bool first = true;
                    foreach ( System.Reflection.PropertyInfo pi in typeof( user_permessi ).GetProperties() ) {
                        // Every property except the three key columns (contesto, userid, permesso)
                        // is written, with the same string, DateTime and other-type rules as
                        // UpdateUser.
                        if ( pi.Name != "contesto" && pi.Name.ToLowerInvariant() != "userid" && pi.Name.ToLowerInvariant() != "permesso" ) {//La chiave primaria non può mai essere cambiata
                            if ( !first )
                                update += " , ";
                            if ( pi.PropertyType == typeof( string ) ) {
                                object value = pi.GetValue( permessoAggiornato, null );
                                if ( value != null ) {
                                    update = update + pi.Name + " = @p_" + pi.Name;
                                    AddParameter( command, "@p_" + pi.Name, DbType.String, value.ToString() );
                                }
                                else if ( forceEmpty ) {
                                    update = update + pi.Name + " = ''";
                                }
                                first = false;
                            }
                            else if ( pi.PropertyType == typeof( DateTime ) ) {
                                DateTime? date = (DateTime?)pi.GetValue( permessoAggiornato, null );
                                if ( date != null && date.HasValue ) {
                                    update = update + pi.Name + " = @p_" + pi.Name;
                                    AddParameter( command, "@p_" + pi.Name, DbType.DateTime, date.Value );
                                }
                                else if ( forceEmpty ) {
                                    update = update + pi.Name + " = ''";
                                }
                                first = false;
                            }
                            else {
                                object value = pi.GetValue( permessoAggiornato, null );
                                if ( value != null ) {
                                    update = update + pi.Name + " = @p_" + pi.Name;
                                    DbParameter parameter = command.CreateParameter();
                                    parameter.ParameterName = "@p_" + pi.Name;
                                    parameter.Value = value;
                                    command.Parameters.Add( parameter );
                                }
                                first = false;
                            }
                        }
                    }
                    command.CommandText = "update user_permessi set " + update + " where userid = @key_userid and contesto = @key_contesto and permesso = @key_permesso";
                    AddParameter( command, "@key_userid", DbType.String, userid );
                    AddParameter( command, "@key_contesto", DbType.String, contesto );
                    // The permission key is lowercased before matching, so the stored permesso
                    // values are expected in lower case.
                    AddParameter( command, "@key_permesso", DbType.String, permessoAggiornato.permesso.ToLowerInvariant() );
                    rowsAffected = ExecParameterizedCmd( command );
                }
            }

            return rowsAffected;
        }

        /// <summary>
        /// Cancella un utente
        /// </summary>
        /// <param name="userid"></param>
        /// <returns></returns>
        [Obsolete( "Usare il delete contenuto nello UserAdapter" )]
        public bool DeleteUser( string userid ) {
            // Becomes true only when the user row was removed and both follow-up deletes returned
            // 0 or more.
            bool cancellato = false;

            if ( string.IsNullOrEmpty( userid ) ) {
                return false;
            }

            using ( DbConnection conn = CreateConnection() ) {
                // The follow-up deletes run only if at least one USERS row was removed. They run
                // without a transaction, so a removed user row stays removed even if a later step
                // returns -1.
                if ( ExecUserIdCmd( conn, "DELETE FROM USERS where userid = @userid", userid ) > 0 ) {
                    // A result of 0 is accepted here, because a user may have no tokens or
                    // options. Only -1, which signals a caught error, stops the chain.
                    if ( DeleteGettoni( userid, conn ) >= 0 ) {
                        if ( ExecUserIdCmd( conn, "DELETE FROM USER_OPZIONI where userid = @userid", userid ) >= 0 ) {
                            cancellato = true;
                        }
                    }
                }
            }
            return cancellato;
        }

        private int ExecUserIdCmd( DbConnection connection, string sql, string userid ) {
            using ( DbCommand command = connection.CreateCommand() ) {
                command.CommandText = sql;
                AddParameter( command, "@userid", DbType.String, userid );
                return ExecParameterizedCmd( command );
            }
        }

        /// <summary>
        /// Turns any execution failure into -1 after logging it, so callers can tell errors apart
        /// from a count of zero rows.
        /// </summary>
        private int ExecParameterizedCmd( DbCommand command ) {
            try {
                return command.ExecuteNonQuery();
            }
            catch ( Exception ex ) {
                logger.Error( this, ex );
                return -1;
            }
        }


        /// <summary>
        /// Cancella un paziente
        /// </summary>
        /// <param name="pazId"></param>
        /// <returns></returns>
        [Obsolete( "Usare il delete contenuto nel PazienteAdapter" )]
        public bool DeletePatient( string pazId, string famiglia, DbConnection connection = null ) {
            // The debug log of the call is guarded so the message is only written when debug
            // logging is enabled.
            if ( logger.IsDebugEnabled ) {
                logger.Debug( "MilleBridge.MilleDbStorage.DeletePatient" );
            }
            bool cancellato = false;
            // Set only when this method opens its own connection, so the finally block disposes
            // that connection and never one passed in by the caller.
            DbConnection ownedConnection = null;
            try {
                if ( string.IsNullOrEmpty( pazId ) ) {
                    return false;
                }
                int rowUpdated = -1;
                string sql = "DELETE FROM pazienti WHERE codice = @codice";
                connection = connection ?? ( ownedConnection = CreateConnection() );
                using ( DbCommand command = connection.CreateCommand() ) {
                    command.CommandText = sql;
                    AddParameter( command, "@codice", DbType.String, pazId );
                    rowUpdated = command.ExecuteNonQuery();
                    // Success means the DELETE ran without error, even if it removed no rows.
                    // Failures in the cleanup steps below are logged by those helpers and do not
                    // change this result.
                    cancellato = true;
                }

                // Tokens are deleted only when a patient row was actually removed, while the
                // delstory rows and the family are cleaned up whenever the delete ran.
                if ( rowUpdated > 0 ) {
                    DeleteGettoni( pazId, connection );
                }
                if ( rowUpdated >= 0 ) {
                    DeleteDelStory( pazId, connection );
                }
                if ( rowUpdated >= 0 && !string.IsNullOrEmpty( famiglia ) ) {
                    // checkCapoNull is true, so the family is deleted only when it has no head of
                    // family (code_capo). The orphaned-head cleanup runs first.
                    DeleteFamiglia( famiglia, true, connection );
                }
            }
            catch ( Exception ex ) {
                logger.Error( this, ex );
            }
            finally {
                if ( ownedConnection != null ) {
                    ownedConnection.Dispose();
                }
            }

            return cancellato;
        }

        private void DeleteCapoFamigliaOrfano( DbConnection connection, string codiceFamiglia ) {
            try {
                bool hasFamiglia = false;
                using ( DbCommand command = connection.CreateCommand() ) {
                    // Looks for nos_002 rows that belong to this family.
                    command.CommandText = "SELECT distinct famiglie.cod_fam FROM famiglie join nos_002 on famiglie.cod_fam = nos_002.cod_fam where famiglie.cod_fam = @fam";
                    DbParameter parameter = command.CreateParameter();
                    parameter.ParameterName = "@fam";
                    parameter.Value = codiceFamiglia;
                    parameter.DbType = DbType.String;
                    command.Parameters.Add( parameter );
                    using ( DbDataReader dataReader = command.ExecuteReader() ) {
                        // The flag is set when the join returns no rows, meaning no nos_002 record
                        // is linked to the family.
                        hasFamiglia = !dataReader.HasRows;
                    }
                }
                // In that case the patient registered as head of the family is deleted through a
                // subquery on code_capo. If the family does not exist, the subquery yields no code
                // and nothing is deleted.
                if ( hasFamiglia ) {
                    using ( DbCommand command = connection.CreateCommand() ) {
                        command.CommandText = "DELETE FROM pazienti where codice = ( SELECT code_capo FROM famiglie WHERE cod_fam = @fam )";
                        DbParameter parameter = command.CreateParameter();
                        parameter.ParameterName = "@fam";
                        parameter.Value = codiceFamiglia;
                        parameter.DbType = DbType.String;
                        command.Parameters.Add( parameter );
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch ( Exception ex ) {
                // Errors are logged and swallowed, so DeleteFamiglia continues with its own
                // checks.
                logger.Error( this, ex );
            }
        }

        public int DeleteFamiglia( string codiceFamiglia, bool checkCapoNull, DbConnection connection = null ) {
            // Returned when the family delete is skipped or fails. A successful delete returns its
            // row count directly from inside the try.
            int numeroDeletedRow = -1;
            bool delete = true;
            DbConnection ownedConnection = null;
            try {
                connection = connection ?? ( ownedConnection = CreateConnection() );
                // With checkCapoNull set, the orphaned head of family is removed first, and then
                // the family row is deleted only if its code_capo is null.
                if ( checkCapoNull ) {
                    DeleteCapoFamigliaOrfano( connection, codiceFamiglia );
                    using ( DbCommand command = connection.CreateCommand() ) {
                        command.CommandText = "SELECT cod_fam FROM famiglie where code_capo is null AND cod_fam = @fam";
                        DbParameter parameter = command.CreateParameter();
                        parameter.ParameterName = "@fam";
                        parameter.Value = codiceFamiglia;
                        parameter.DbType = DbType.String;
                        command.Parameters.Add( parameter );
                        using ( DbDataReader dataReader = command.ExecuteReader() ) {
                            // When no family row with a null code_capo is found, delete becomes
                            // false and the method returns -1 without deleting anything.
                            delete = dataReader.HasRows;
                        }
                    }
                }
                if ( delete ) {
                    using ( DbCommand command = connection.CreateCommand() ) {
                        command.CommandText = "delete from famiglie WHERE cod_fam = @fam";
                        DbParameter parameter = command.CreateParameter();
                        parameter.ParameterName = "@fam";
                        parameter.Value = codiceFamiglia;
                        parameter.DbType = DbType.String;
                        command.Parameters.Add( parameter );
                        return command.ExecuteNonQuery();
                    }
                }
            }
            catch ( Exception ex ) {
                logger.Error( "Delete family " + ex.Message );
                numeroDeletedRow = -1;
            }
            finally {
                if ( ownedConnection != null ) {
                    ownedConnection.Dispose();
                }
            }
            return numeroDeletedRow;
        }


        /// <summary>
        /// Opens its own connection and delegates to the private overload. That overload catches
        /// its own errors, so the result is the deleted row count or -1.
        /// </summary>
        public int DeleteGettoni( string info_id ) {
            using ( DbConnection conn = CreateConnection() ) {
                return DeleteGettoni( info_id, conn );
            }
        }

        /// <summary>
        /// Removes every token whose info_id matches, whether that id is a user id or a patient
        /// code, on the caller's connection.
        /// </summary>
        [Obsolete( "Cancellare quando DeleteUser e DeletePatient saranno eliminati dal DAO" )]
        private int DeleteGettoni( string info_id, DbConnection connection ) {
            int rowsAffected = -1;
            try {
                using ( DbCommand command = connection.CreateCommand() ) {
                    command.CommandText = "DELETE FROM gettoni where info_id = @info_id";
                    DbParameter param = command.CreateParameter();
                    param.ParameterName = "@info_id";
                    param.Value = info_id;
                    // The parameter size is set to the length of the id. A null id throws here,
                    // and the catch turns that into -1.
                    param.Size = info_id.Length;
                    command.Parameters.Add( param );
                    rowsAffected = command.ExecuteNonQuery();
                }
            }
            catch ( Exception ex ) {
                rowsAffected = -1;
                logger.Error( this, ex );
            }

            return rowsAffected;
        }

        /// <summary>
        /// Removes every delstory row for the patient code. An empty or null code returns -1
        /// without running a query.
        /// </summary>
        [Obsolete( "Cancellare quando  DeletePatient sarà eliminati dal DAO" )]
        private int DeleteDelStory( string codicePaziente, DbConnection connection ) {
            int rowsAffected = -1;
            try {
                if ( !string.IsNullOrEmpty( codicePaziente ) ) {
                    using ( DbCommand command = connection.CreateCommand() ) {
                        command.CommandText = "DELETE FROM delstory where codice = @codice";
                        DbParameter param = command.CreateParameter();
                        param.ParameterName = "@codice";
                        param.Value = codicePaziente;
                        param.Size = codicePaziente.Length;
                        command.Parameters.Add( param );
                        rowsAffected = command.ExecuteNonQuery();
                    }
                }
            }
            catch ( Exception ex ) {
                rowsAffected = -1;
                logger.Error( this, ex );
            }

            return rowsAffected;
        }

        public int DeleteGettoni( gettoni token, string codice, string origine, TipoGettone tipoGettone ) {
            int rowsAffected = -1;
            try {
                using ( DbConnection conn = CreateConnection() ) {
                    using ( DbCommand command = conn.CreateCommand() ) {
                        // Deletes the tokens for one code, type and origin. When a token is given,
                        // its gettone_id is excluded, so that token is kept while any others are
                        // removed.
                        command.CommandText = "DELETE FROM gettoni WHERE info_id = @info_id AND tipo = @tipo AND origine = @origine " + ( token != null ? "AND gettone_id != @gettone_id" : string.Empty );
                        AddParameter( command, "@info_id", DbType.String, codice );
                        // The enum is stored as the text of its numeric value. A value of 2, for
                        // example, is bound as "2".
                        AddParameter( command, "@tipo", DbType.String, Convert.ToInt16( tipoGettone ).ToString() );
                        AddParameter( command, "@origine", DbType.String, origine );
                        if ( token != null ) {
                            AddParameter( command, "@gettone_id", DbType.String, token.gettone_id );
                        }
                        rowsAffected = command.ExecuteNonQuery();
                    }
                }
            }
            catch ( Exception ex ) {
                rowsAffected = -1;
                logger.Error( this, ex );
            }
            return rowsAffected;
        }

        public int SetUserOspite( string userid ) {

            int retVal = -1;
            using ( DbConnection conn = CreateConnection() ) {
                // Marks the user as a guest, clears parola and replaces nomepass with a newly
                // generated GUID string, in one statement.
                string sqlUpdate = "update USERS set sono_ospite = 'S', parola = '', nomepass = @pass where userid = @userid";
                string pass = System.Guid.NewGuid().ToString();
                using ( DbCommand command = conn.CreateCommand() ) {
                    command.CommandText = sqlUpdate;
                    DbParameter p = command.CreateParameter();
                    p.ParameterName = "@pass";
                    p.Value = pass;
                    command.Parameters.Add( p );
                    p = command.CreateParameter();
                    p.ParameterName = "@userid";
                    p.Value = userid;
                    command.Parameters.Add( p );
                    // Returns the number of rows updated. It is 0 when the userid does not exist,
                    // and exceptions are not caught here.
                    retVal = command.ExecuteNonQuery();
                }
            }
            return retVal;
        }

        public int SetUtIni( string userid, string extraInfo ) {
            int retVal = -1;
            using ( DbConnection conn = CreateConnection() ) {
                // Overwrites ut_ini for the user with the given text. The result is the number of
                // matching rows updated.
                string sqlUpdate = "UPDATE users SET ut_ini = @ut_ini WHERE userid = @id";
                string pass = System.Guid.NewGuid().ToString();
                using ( DbCommand command = conn.CreateCommand() ) {
                    command.CommandText = sqlUpdate;
                    DbParameter p = command.CreateParameter();

                    p.ParameterName = "@ut_ini";
                    p.Value = extraInfo;
                    command.Parameters.Add( p );
                    p = command.CreateParameter();

                    p.ParameterName = "@id";
                    p.Value = userid;
                    command.Parameters.Add( p );
                    retVal = command.ExecuteNonQuery();
                }
            }
            return retVal;
        }

        public string GetUtIni( string userid ) {
            string retVal;

            string sqlUpdate = "select ut_ini from users WHERE userid = @id;";
            using ( DbConnection conn = CreateConnection() ) {
                using ( DbCommand command = conn.CreateCommand() ) {
                    DbParameter p = command.CreateParameter();

                    p.ParameterName = "@id";
                    p.Value = userid;
                    command.Parameters.Add( p );
                    command.CommandText = sqlUpdate;
                    // The "as string" cast gives null both when the user does not exist and when
                    // ut_ini is not a string value.
                    retVal = command.ExecuteScalar() as string;
                }
            }
            return retVal;
        }

        public int SetFigura( figure figura ) {

            using ( DbConnection conn = CreateConnection() ) {
                using ( DbCommand command = conn.CreateCommand() ) {

                    // Always inserts a new figure row. There is no existence check, so duplicate
                    // handling depends on the table's constraints.
                    string sql = "INSERT INTO figure (ut_code, fi_medi, fi_funz, data_upd, time_last) VALUES (@ut_code, @fi_medi, @fi_funz, @data_upd, @time_last)";

                    AddParameter( command, "@ut_code", DbType.String, figura.ut_code );
                    AddParameter( command, "@fi_medi", DbType.String, figura.fi_medi );
                    AddParameter( command, "@fi_funz", DbType.String, figura.fi_funz );
                    AddParameter( command, "@data_upd", DbType.DateTime, figura.data_upd );
                    AddParameter( command, "@time_last", DbType.DateTime, figura.time_last );
                    command.CommandText = sql;
                    command.CommandType = CommandType.Text;
                    // The command is prepared after all five parameters are bound, so their types
                    // are fixed before execution.
                    command.Prepare();
                    return command.ExecuteNonQuery();
                }
            }
        }

        public DateTime? GetMaxTimeRilascioGettone( string userid, string pazId ) {
            DateTime? result = null;
            using ( DbConnection conn = CreateConnection() ) {
                using ( DbCommand com = conn.CreateCommand() ) {
                    // Finds the latest token release time for one patient, and only when that
                    // patient's nos_002 record is assigned to the given doctor (pa_medi).
                    com.CommandText = @"SELECT max(gettoni.time_rilascio) as time_rilascio " +
                        @" FROM nos_002 " +
                        @"     INNER JOIN gettoni ON " +
                        @"  gettoni.info_id = nos_002.codice " +
                        @" WHERE " +
                        @"     nos_002.codice = @pazId " +
                        " AND nos_002.pa_medi = @userid ";
                    DbParameter p = com.CreateParameter();
                    p.DbType = DbType.String;
                    p.ParameterName = "userid";
                    p.Value = userid;
                    com.Parameters.Add( p );
                    p = com.CreateParameter();
                    p.DbType = DbType.String;
                    p.ParameterName = "pazId";
                    p.Value = pazId;
                    com.Parameters.Add( p );
                    using ( DbDataReader reader = com.ExecuteReader() ) {
                        // MAX without GROUP BY always returns one row. When nothing matches, that
                        // row holds NULL, and the DBNull check keeps the result null.
                        if ( reader.HasRows ) {
                            reader.Read();
                            result = ( ( ( reader[ "time_rilascio" ] == DBNull.Value ) ? result : new DateTime?( Convert.ToDateTime( reader[ "time_rilascio" ] ) ) ) );
                        }
                    }
                }
            }
            return result;
        }

        public DateTime? GetMaxGettonePazientiPerMedico( string userid, string origine ) {
            DateTime? result = null;
            using ( DbConnection conn = CreateConnection() ) {
                using ( DbCommand com = conn.CreateCommand() ) {
                    // Finds the latest token release time, for the given origin, across all
                    // patients whose nos_002 record is assigned to the doctor.
                    com.CommandText = @"SELECT max(gettoni.time_rilascio) as time_rilascio " +
                        @" FROM nos_002 " +
                        @"     INNER JOIN gettoni ON " +
                        @"  gettoni.info_id = nos_002.codice and gettoni.origine = @origine " +
                        @" WHERE " +
                        @"     nos_002.pa_medi = @userid ";
                    DbParameter p = com.CreateParameter();
                    p.DbType = DbType.String;
                    p.ParameterName = "userid";
                    p.Value = userid;
                    com.Parameters.Add( p );
                    p = com.CreateParameter();
                    p.DbType = DbType.String;
                    p.ParameterName = "origine";
                    p.Value = origine;
                    com.Parameters.Add( p );
                    using ( DbDataReader reader = com.ExecuteReader() ) {
                        if ( reader.HasRows ) {
                            reader.Read();
                            // As above, a NULL maximum (no matching patients or tokens) leaves the
                            // result null instead of failing in Convert.ToDateTime.
                            result = ( ( ( reader[ "time_rilascio" ] == DBNull.Value ) ? result : new DateTime?( Convert.ToDateTime( reader[ "time_rilascio" ] ) ) ) );
                        }
                    }
                }
            }
            return result;
        }

        #endregion DatabaseClient

        /// <summary> Reads the database schema upd.</summary>
        /// <param name="major">The major.</param>
        /// <param name="minor">The minor.</param>
        /// <param name="isVerify"></param>
        /// <param name="sql_orderby">Order by part of the statement</param>
        /// <returns></returns>
        public List<database_schema_upd> readDataBaseSchema( int major, int minor, bool isVerify, string sql_orderby = "" ) {
            // The caller's major, minor, verify flag and ORDER BY text are passed straight to the
            // reader query. The reader is disposed inside the connection's using block, before the
            // connection is closed.
            using ( DbConnection connection = CreateConnection() ) {
                List<MilleBridge.DBModel.database_schema_upd> resultSetData = null;
                using ( DbDataReader dataReader = readerDatabaseSchemaUpd( connection, major, minor, isVerify, sql_orderby ) ) {
                    // Every row of the reader is mapped to a database_schema_upd object before the
                    // reader is disposed, so the returned list does not depend on the connection.
                    resultSetData = MilleBridgeUtility.DataReaderMapToList<MilleBridge.DBModel.database_schema_upd>( dataReader );
                }
                return resultSetData;
            }
        }


        #endregion End Public Method
    }
}
