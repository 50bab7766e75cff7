/*
 * Reads and writes settings, version markers, organization rows and tokens (gettoni) in a
 * PostgreSQL database, and offers generic load, delete and update helpers keyed on ICriterion
 * filters. Each public method opens its own connection through CreateConnection and disposes it
 * before returning, so no connection is held between calls. Two shared fields, _autorizzazioni and
 * _gettoni, are replaced wholesale by their _reload_ methods, and CheckGettone reloads _gettoni
 * before reading it. Most single-value getters swallow exceptions and return an empty string or
 * false. Writers either log and continue or let the exception propagate.
 */
using Beans;
using Eu.Teltaza.MilleCommons.Beans;
using Eu.Teltaza.MilleCommons.Utility;
using log4net;
using MilleBridge.DBModel;
using Elvetia.SqlFilter.Criterion;
using Elvetia.SqlFilter.Driver;
using Elvetia.SqlFilter.SqlCommand;
using Newtonsoft.Json;
using Npgsql;
using SyncMLContract;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace MilleBridge
{
	public partial class MilleDbStorage : BaseDao, IDisposable
	{

		/// <summary>
		/// Deletes the option row that matches both user and option name. Returns false without
		/// touching the database when either argument is null or empty. Otherwise it returns true
		/// once the DELETE has run, whether or not any row matched, and database errors propagate
		/// as exceptions.
		/// </summary>
		public bool DeleteUserOpzioni(string userid, string opzione)
		{
			bool retValue = false;
			if (string.IsNullOrEmpty(userid) || string.IsNullOrEmpty(opzione))
			{
				return false;
			}
			using (DbConnection connection = CreateConnection())
			{
				using (DbCommand command = connection.CreateCommand())
				{
					command.CommandText = "DELETE FROM USER_OPZIONI where userid = @userid and opzione = @opzione";
					command.CommandType = CommandType.Text;
					AddParameter(command, "@userid", DbType.String, userid);
					AddParameter(command, "@opzione", DbType.String, opzione);
					command.ExecuteNonQuery();
				}

				retValue = true;
			}
			return retValue;
		}

		/// <summary>
		/// Reads the 'syncenabled' option for the user id normalized through IdMwUser. Exactly one
		/// row with a non-empty value is parsed by Convert.ToBoolean, which throws on text other
		/// than true/false in any case. With zero rows, several rows or an empty value, the default
		/// is written back through SetUserOpzioni so later calls find it. Example: no row and
		/// defaultValue false stores "False" and returns false.
		/// </summary>
		public bool IsSyncEnabled(string idMedico, bool defaultValue = false)
		{
			// The second argument is a raw SQL predicate fragment, so the option name is embedded
			// as a literal rather than bound as a parameter.
			List<user_opzioni> user_opzioniList = GetGenericUserOpzioni(new Beans.IdMwUser(idMedico).IdStr, " opzione = 'syncenabled'");
			if (user_opzioniList.Count == 1 &&
				!string.IsNullOrEmpty(user_opzioniList[0].valore))
			{
				return Convert.ToBoolean(user_opzioniList[0].valore);
			}
			else
			{
				var milleBridgeOptions = new List<KeyValuePair<string, string>>();
				var vPair = new KeyValuePair<string, string>("syncenabled", Convert.ToString(defaultValue));
				milleBridgeOptions.Add(vPair);
				SetUserOpzioni(new Beans.IdMwUser(idMedico).IdStr, milleBridgeOptions);
				return defaultValue;
			}
		}

		/// <summary>
		/// Unlike IsSyncEnabled, this never seeds a default: a missing, duplicate or empty row
		/// simply yields false.
		/// </summary>
		public bool IsNewRRSEnabled(string idMedico)
		{
			List<user_opzioni> user_opzioniList = GetGenericUserOpzioni(new Beans.IdMwUser(idMedico).IdStr, " opzione = 'NewRRS_cloud_enabled'");
			return user_opzioniList.Count == 1 &&
				!string.IsNullOrEmpty(user_opzioniList[0].valore) &&
				Convert.ToBoolean(user_opzioniList[0].valore);
		}
		/// <summary>
		/// Runs the stored procedure lock_ottimizzazione_rrs after checking the catalog for it, and
		/// returns false when it is absent so databases lacking it are skipped. Returns true after
		/// the call. If ExecuteScalar returns null, the ToString call throws
		/// NullReferenceException.
		/// </summary>
		public bool ManageIdSincro(string userIdStr, string codicePazienteStr, bool value)
		{
			if (!ExistsProcedure("lock_ottimizzazione_rrs"))
				return false;

			using (DbConnection connection = CreateConnection())
			{

				using (DbCommand command = connection.CreateCommand())
				{
					command.CommandText = "lock_ottimizzazione_rrs";

					AddParameter(command, "@coduser", DbType.String, userIdStr);
					// The patient code is sent only when the user id is null or empty; with a user
					// id present, @codpaz is null. Example: ("", "P1") sends codpaz "P1", and
					// ("U1", "P1") sends codpaz null.
					AddParameter(command, "@codpaz", DbType.String, string.IsNullOrEmpty(userIdStr) ? codicePazienteStr : null);
					AddParameter(command, "@bset", DbType.Boolean, value);
					command.CommandType = CommandType.StoredProcedure;
					command.ExecuteScalar().ToString();
				}
			}
			return true;
		}
		/// <summary>
		/// Counts pg_proc rows with this name joined to their namespace, so a function in any
		/// schema and any overload counts. Only the name is compared, and any count above zero
		/// returns true. A null scalar leaves the result false.
		/// </summary>
		public bool ExistsProcedure(string procedureName)
		{
			bool toRet = false;
			using (DbConnection connection = CreateConnection())
			{
				using (DbCommand command = connection.CreateCommand())
				{
					command.CommandText = "SELECT count(*) FROM pg_catalog.pg_proc JOIN pg_namespace ON pg_catalog.pg_proc.pronamespace = pg_namespace.oid WHERE proname = @procedureName";
					AddParameter(command, "@procedureName", DbType.String, procedureName);
					command.CommandType = CommandType.Text;
					var result = command.ExecuteScalar();
					if (result != null && Convert.ToInt32(result) > 0)
					{
						toRet = true;
					}
				}
			}
			return toRet;
		}
		/// <summary>
		/// Follows the same read-or-seed pattern as IsSyncEnabled for 'cloudenabled', but seeds
		/// through the SetUserOpzioni overload that takes the value and the option name.
		/// </summary>
		public bool IsCloudEnabled(string idMedico, bool defaultValue = false)
		{
			List<user_opzioni> user_opzioniList = GetGenericUserOpzioni(new Beans.IdMwUser(idMedico).IdStr, " opzione = 'cloudenabled'");
			if (user_opzioniList.Count == 1 && !string.IsNullOrEmpty(user_opzioniList[0].valore))
			{
				return Convert.ToBoolean(user_opzioniList[0].valore);
			}
			SetUserOpzioni(new Beans.IdMwUser(idMedico).IdStr, Convert.ToString(defaultValue), "cloudenabled");
			return defaultValue;
		}

		/// <summary>
		/// Maps the elenco_tabelle rows selected by readerFromWhere. whereCondition is passed as
		/// raw SQL text, so the caller must quote any values inside it.
		/// </summary>
		public List<elenco_tabelle> GetGenericElencoTabelle(string whereCondition)
		{
			using (DbConnection connection = CreateConnection())
			{
				var condition = "1=1";
				if (!string.IsNullOrEmpty(whereCondition))
				{
					condition += " AND " + whereCondition;
				}

				var dr = readerFromWhere(connection, "elenco_tabelle", whereCondition, "");
				return MilleBridgeUtility.DataReaderMapToList<elenco_tabelle>(dr);
			}
		}

		/// <summary>
		/// Replaces the shared _autorizzazioni list with the rows reader returns for codice.
		/// DataReaderMapToList materializes the list before the connection is disposed at the end
		/// of the using block.
		/// </summary>
		public void _reload_autorizzazioni(string codice)
		{
			using (DbConnection connection = CreateConnection())
			{
				_autorizzazioni = MilleBridgeUtility.DataReaderMapToList<autorizzazioni>(reader(connection, "autorizzazioni", codice));
			}
		}

		/// <summary>
		/// Returns true when elenco_tabelle holds at least one 'catalogo_acquisito' marker row. Any
		/// exception, including a failed connection, is swallowed and reported as false, so callers
		/// cannot tell "not installed" from "unreachable".
		/// </summary>
		public bool isCatalogoInstallato()
		{
			bool toRet = false;
			try
			{
				using (DbConnection connection = CreateConnection())
				{
					using (DbCommand command = connection.CreateCommand())
					{
						string sql = "select count(*) from elenco_tabelle where tabella = 'catalogo_acquisito'";
						// execute the command
						command.CommandType = CommandType.Text;
						command.CommandText = sql;
						command.Prepare();
						var count = command.ExecuteScalar();
						if (count != null)
							toRet = Convert.ToInt32(count) > 0;
					}
				}
			}
			catch (Exception ex)
			{

			}
			return toRet;
		}

		/// <summary>
		/// Returns chiave1 of the 'catalogo_versione_setup' row. It returns an empty string when
		/// there is no row or on any error. With several matching rows, ExecuteScalar yields the
		/// first column of the first row returned. A DBNull value becomes an empty string through
		/// Convert.ToString.
		/// </summary>
		public string getVersionCatalogoSetup()
		{
			string toRet = string.Empty;
			try
			{
				using (DbConnection connection = CreateConnection())
				{
					using (DbCommand command = connection.CreateCommand())
					{
						string sql = "select chiave1 from elenco_tabelle where tabella = 'catalogo_versione_setup'";
						// execute the command
						command.CommandType = CommandType.Text;
						command.CommandText = sql;
						command.Prepare();
						var result = command.ExecuteScalar();
						if (result != null)
							toRet = Convert.ToString(result);
					}
				}
			}
			catch
			{

			}
			return toRet;
		}

		/// <summary>
		/// Returns the text of PostgreSQL's version() function, or an empty string if the query
		/// fails.
		/// </summary>
		public string getEngineVersion()
		{
			string toRet = string.Empty;
			try
			{
				using (DbConnection connection = CreateConnection())
				{
					using (DbCommand command = connection.CreateCommand())
					{
						string sql = "select version()";
						// execute the command
						command.CommandType = CommandType.Text;
						command.CommandText = sql;
						command.Prepare();
						var result = command.ExecuteScalar();
						if (result != null)
							toRet = Convert.ToString(result);
					}
				}
			}
			catch
			{

			}
			return toRet;
		}

		/// <summary>
		/// Behaves like getVersionCatalogoSetup but reads the 'catalogo_versione' row, the same key
		/// that getVersion("catalogo") would build.
		/// </summary>
		public string getVersionCatalogo()
		{
			string toRet = string.Empty;
			try
			{
				using (DbConnection connection = CreateConnection())
				{
					using (DbCommand command = connection.CreateCommand())
					{
						string sql = "select chiave1 from elenco_tabelle where tabella = 'catalogo_versione'";
						// execute the command
						command.CommandType = CommandType.Text;
						command.CommandText = sql;
						command.Prepare();
						var result = command.ExecuteScalar();
						if (result != null)
							toRet = Convert.ToString(result);
					}
				}
			}
			catch
			{

			}
			return toRet;
		}

		public string getVersionProntuario()
		{
			return getVersion("prontuario");
		}

		/// <summary>
		/// Stores through InsertOrUpdateVersion under 'prontuario_versione', the same key
		/// getVersionProntuario reads, so the two stay paired.
		/// </summary>
		public bool SetVersioneProntuario(string currentVersion)
		{
			return InsertOrUpdateVersion("prontuario", currentVersion);
		}

		/// <summary>
		/// Appends "_versione" to the type to form the elenco_tabelle key and binds it as a
		/// parameter. Example: "prontuario" looks up tabella = 'prontuario_versione'. Errors and
		/// missing rows both return an empty string.
		/// </summary>
		public string getVersion(string versionType)
		{
			string toRet = string.Empty;
			try
			{
				using (DbConnection connection = CreateConnection())
				{
					using (DbCommand command = connection.CreateCommand())
					{
						string sql = "select chiave1 from elenco_tabelle where tabella = @tabella";
						AddParameter(command, "@tabella", DbType.String, versionType + "_versione");
						// execute the command
						command.CommandType = CommandType.Text;
						command.CommandText = sql;
						command.Prepare();
						var result = command.ExecuteScalar();
						if (result != null)
							toRet = Convert.ToString(result);
					}
				}
			}
			catch
			{

			}
			return toRet;
		}

		/// <summary>
		/// Upserts a version row. It loads the rows for the key; one row is updated in memory with
		/// the new version and both timestamps, and no row produces a new row with a fresh getUid6
		/// tableid. More than one row is logged and thrown as an exception. The single-row list is
		/// converted to DataRows and written through InsertSystemTableDataRows, and the method
		/// returns true only when that call reports exactly 1.
		/// </summary>
		public bool InsertOrUpdateVersion(string versionType, string currentVersion)
		{
			versionType = versionType + "_versione";
			List<elenco_tabelle> elencoTabelleList;
			using (DbConnection connection = CreateConnection())
			{
				// The key is quoted with MilleBridgeUtility.Quote and concatenated into the
				// predicate, because readerFromWhere takes SQL text rather than parameters.
				var condition = "tabella = " + MilleBridgeUtility.Quote(versionType);
				DbDataReader dataReader = readerFromWhere(connection, "elenco_tabelle", condition, "");
				elencoTabelleList = MilleBridgeUtility.DataReaderMapToList<elenco_tabelle>(dataReader);
			}
			if (elencoTabelleList.Count > 0)
			{
				if (elencoTabelleList.Count == 1)
				{
					elencoTabelleList[0].chiave1 = currentVersion;
					elencoTabelleList[0].data_upd = DateTime.Now;
					elencoTabelleList[0].time_last = DateTime.Now;
				}
				else
				{
					logger.Error($"Exist more then one row for the key " + versionType);
					throw new Exception("Exist more then one row for the key " + versionType);
				}
			}
			else
			{
				elencoTabelleList.Add(new elenco_tabelle());
				elencoTabelleList[0].tabella = versionType;
				elencoTabelleList[0].chiave1 = currentVersion;
				elencoTabelleList[0].data_upd = DateTime.Now;
				elencoTabelleList[0].time_last = DateTime.Now;
				elencoTabelleList[0].tableid = MilleBridge.MilleBridgeUtility.getUid6();
			}

			List<DataRow> elencoTableDataRowList = this.CastBeanToStore(elencoTabelleList);
			int result = InsertSystemTableDataRows(elencoTableDataRowList, false, null);
			if (result == 1)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns testo_nota for the given id from mn_v_tbl_note_prescrizione, or an empty string
		/// when nothing matches or the query fails.
		/// </summary>
		public string getNotaAifaDescr(string id_nota_prescrizione)
		{
			string toRet = string.Empty;
			try
			{
				using (DbConnection connection = CreateConnection())
				{
					using (DbCommand command = connection.CreateCommand())
					{
						string sql = "select testo_nota from mn_v_tbl_note_prescrizione where id_nota_prescrizione = @id_nota_prescrizione";
						AddParameter(command, "@id_nota_prescrizione", DbType.String, id_nota_prescrizione);
						// execute the command
						command.CommandType = CommandType.Text;
						command.CommandText = sql;
						command.Prepare();
						var result = command.ExecuteScalar();
						if (result != null)
							toRet = Convert.ToString(result);
					}
				}
			}
			catch
			{

			}
			return toRet;
		}

		#region <filter condition on table>
		/// <summary>
		/// Provider.GetReader combines sql with the filter and the optional sortAndGroup text. The
		/// reader is mapped to T and disposed before the connection closes.
		/// </summary>
		internal List<T> LoadData<T>(string sql, ICriterion filter, string sortAndGroup = null)
		{
			using (var connection = CreateConnection())
			{
                using (var reader = this.Provider.GetReader(connection, sql, filter, sortAndGroup))
                {
                    return MilleBridgeUtility.DataReaderMapToList<T>(reader);
                }
			}
		}
        /// <summary>
        /// The table name is T's type name, so T must be named exactly like its table. Example:
        /// LoadData&lt;gettoni&gt;(filter) reads from "select * from gettoni" plus the filter.
        /// </summary>
        internal List<T> LoadData<T>(ICriterion filter, string sortAndGroup = null)
        {

			string sql = "select * from " + typeof(T).Name;

            return LoadData<T>( sql, filter, sortAndGroup);
        }
        /// <summary>
        /// Reads every row of T's table with no filter or ordering.
        /// </summary>
        internal List<T> LoadData<T>()
        {
            string sql = "select * from " + typeof(T).Name;

            using (var connection = CreateConnection())
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;

                    using (var reader = command.ExecuteReader())
                    {
                        return MilleBridgeUtility.DataReaderMapToList<T>(reader);
                    }
                }
            }
        }

		internal int DeleteData<T>(ICriterion filter)
		{
			return DeleteData<T>(filter, null);
		}

		/// <summary>
		/// Deletes the rows of T's table that match filter. In the same transaction it inserts the
		/// optional delstory record, so the deletion and its history row commit together. Returns
		/// the affected row count, or -1 after logging any exception. Disposing an uncommitted
		/// transaction rolls it back, so a failure leaves neither change.
		/// </summary>
		internal int DeleteData<T>(ICriterion filter, delstory delStory)
		{
			int retValue = -1;
			var sql = "DELETE FROM " + typeof(T).Name;
			try
			{
				using (var connection = CreateConnection())
				{
					using (var transaction = connection.BeginTransaction())
					{
						using (var command = GenericCommandComposer.GenerateDbCommand(Provider.GetDialect(), connection, transaction, sql, filter, ""))
						{
                            retValue = command.ExecuteNonQuery();
						}
						if (delStory != null)
						{
							var lst = new List<delstory>();
							lst.Add(delStory);
							foreach (DataRow row in CastBeanToStore(lst))
							{
								using (var command = MilleBridgeUtility.BuildInsertCommand(connection, transaction, row.Table, Provider))
								{
									MilleBridgeUtility.setParameterOncommand(command, row, null);
									command.ExecuteNonQuery();
								}

							}
						}
						// Commit comes only after both the delete and the delstory insert, which
						// makes them all-or-nothing.
						transaction.Commit();
					}
				}

			}
			catch (Exception ex)
			{
				logger.Error(ex);
				retValue = -1;
			}
			return retValue;
		}
		/// <summary>
		/// Builds "UPDATE &lt;T&gt; SET ..." from each set criterion's SQL, joined by ", ",
		/// collects their parameters, and lets GenerateDbCommand append the where criterion. The
		/// optional delstory row is inserted in the same transaction. Unlike DeleteData, exceptions
		/// propagate instead of returning -1. With an empty criterionSet the trim leaves "UPDATE
		/// &lt;T&gt; SET" with nothing to set, which the database rejects.
		/// </summary>
		internal int UpdateData<T>(List<ICriterion> criterionSet, ICriterion criterionWhere, delstory delStory = null)
		{
			int retValue = -1;

			var sql = "UPDATE " + typeof(T).Name + " SET  ";
			List<SqlParameter> sqlParameter = new List<SqlParameter>();
			var dialect = this.Provider.GetDialect();

			foreach (var criterion in criterionSet)
			{
				var s = criterion.ToSqlString(dialect);
				sql += s.Sql + ", ";
				sqlParameter.AddRange(s.SqlParameters);
			}
			// Removes the trailing ", " left by the loop. Example: "SET  a = @p0, b = @p1, "
			// becomes "SET  a = @p0, b = @p1".
			sql = sql.Substring(0, sql.Length - 2);

			using (var connection = CreateConnection())
			{
				using (var transaction = connection.BeginTransaction())
				{
					using (var command = GenericCommandComposer.GenerateDbCommand(dialect, connection, transaction, sql, criterionWhere, ""))
					{
						command.Transaction = transaction;
						// Copies each SET parameter's type, value and name onto the command, next
						// to the parameters GenerateDbCommand added for the where clause.
						foreach (var insertParameter in sqlParameter)
						{
							var dbParameter = command.CreateParameter();
							dbParameter.DbType = insertParameter.Type;
							dbParameter.Value = insertParameter.Value;
							dbParameter.ParameterName = insertParameter.Name;
							command.Parameters.Add(dbParameter);
						}

						retValue = command.ExecuteNonQuery();
					}

					if (delStory != null)
					{
						var lst = new List<delstory>();
						lst.Add(delStory);
						foreach (DataRow row in CastBeanToStore(lst))
						{
							using (var command = MilleBridgeUtility.BuildInsertCommand(connection, transaction, row.Table, Provider))
							{
								MilleBridgeUtility.setParameterOncommand(command, row, null);
								command.ExecuteNonQuery();
							}

						}
					}
					transaction.Commit();
				}
			}
			return retValue;
		}

		#endregion
		#region <ADD PARAMETER GENERIC>
		/// <summary>
		/// Binds all seven gettoni columns as named parameters. The INSERT and the UPDATE in Save
		/// both reference all seven, so the same binding serves both. A null token throws
		/// ArgumentNullException.
		/// </summary>
		private void AddParameters(DbCommand command, gettoni gettone)
		{
			if (gettone == null)
			{
				throw new ArgumentNullException();
			}
			AddParameter(command, "@auto", DbType.String, gettone.auto);
			AddParameter(command, "@gettone_id", DbType.String, gettone.gettone_id);
			AddParameter(command, "@info_id", DbType.String, gettone.info_id);
			AddParameter(command, "@origine", DbType.String, gettone.origine);
			AddParameter(command, "@ruolo", DbType.String, gettone.ruolo);
			AddParameter(command, "@time_rilascio", DbType.DateTime, gettone.time_rilascio);
			AddParameter(command, "@tipo", DbType.String, gettone.tipo);
		}
		/// <summary>
		/// Binds the eight delstory columns under parameter names that match the column names. A
		/// null row throws ArgumentNullException.
		/// </summary>
		private void AddParameters(DbCommand command, delstory delstoryRow)
		{
			if (delstoryRow == null)
			{
				throw new ArgumentNullException();
			}
			AddParameter(command, "@ds_id", DbType.String, delstoryRow.ds_id);
			AddParameter(command, "@riga_id", DbType.String, delstoryRow.riga_id);
			AddParameter(command, "@tabella", DbType.String, delstoryRow.tabella);
			AddParameter(command, "@codice", DbType.String, delstoryRow.codice);
			AddParameter(command, "@data_upd", DbType.DateTime, delstoryRow.data_upd);
			AddParameter(command, "@time_last", DbType.DateTime, delstoryRow.time_last);
			AddParameter(command, "@userid", DbType.String, delstoryRow.userid);
			AddParameter(command, "@accorpato_su", DbType.String, delstoryRow.accorpato_su);

		}
		#endregion
		#region TABELLA ORGANIZATION

		/// <summary>
		/// Reads chiave1 of the 'IdOrganization' row in tables, the id that setOrganization stores.
		/// Returns an empty string when the row is absent or the query fails, and failures are
		/// logged.
		/// </summary>
		public string getOrganization()
		{
			string organizationAlias = string.Empty;
			try
			{
				using (DbConnection connection = CreateConnection())

				{
					using (DbCommand command = connection.CreateCommand())
					{
						string sql = "Select chiave1 from tables WHERE tabella = 'IdOrganization'";

						command.CommandType = CommandType.Text;
						command.CommandText = sql;
						command.Prepare();
						var toRet = command.ExecuteScalar();
						if (toRet != null)
							organizationAlias = Convert.ToString(toRet);
					}
				}
			}
			catch (Exception ex)
			{
				logger.Error("Failed to getOrganization: ", ex);
			}
			return organizationAlias;
		}



		/// <summary>
		/// Inserts a new 'IdOrganization' row with a fresh getUid6 tableid and database-side
		/// current_timestamp for both time columns. It does not check for an existing row first;
		/// updateOrganization changes the alias of an existing id. Errors are logged, not thrown.
		/// </summary>
		public void setOrganization(string id, string alias)
		{
			string sql = string.Empty;
			try
			{
				using (DbConnection connection = CreateConnection())

				{
					sql = "";
					using (DbCommand command = connection.CreateCommand())
					{
						sql = "INSERT INTO tables(tabella, tableid, chiave1, chiave2, data_upd, time_last) VALUES (@tabella, @tableid, @chiave1, @chiave2, current_timestamp, current_timestamp) ";
						AddParameter(command, "@tabella", DbType.String, "IdOrganization");
						AddParameter(command, "@tableid", DbType.String, MilleBridgeUtility.getUid6());
						AddParameter(command, "@chiave1", DbType.String, id);
						AddParameter(command, "@chiave2", DbType.String, alias);

						command.CommandText = sql;
						command.CommandType = CommandType.Text;

						command.ExecuteNonQuery();
					}
				}
			}
			catch (Exception ex)
			{
				logger.Error("Failed to setOrganization: ", ex);
			}
		}

		/// <summary>
		/// Changes only the alias (chiave2) of the row whose chiave1 equals id. Zero matching rows
		/// is not reported. Errors are logged under the setOrganization message.
		/// </summary>
		public void updateOrganization(string id, string alias)
		{
			string sql = string.Empty;
			try
			{
				using (DbConnection connection = CreateConnection())

				{
					sql = "";
					using (DbCommand command = connection.CreateCommand())
					{
						sql = "UPDATE tables SET chiave2 = @chiave2 WHERE tabella = @tabella AND chiave1 = @chiave1 ";


						AddParameter(command, "@tabella", DbType.String, "IdOrganization");
						AddParameter(command, "@chiave1", DbType.String, id);
						AddParameter(command, "@chiave2", DbType.String, alias);

						command.CommandText = sql;
						command.CommandType = CommandType.Text;

						command.ExecuteNonQuery();
					}
				}
			}
			catch (Exception ex)
			{
				logger.Error("Failed to setOrganization: ", ex);
			}
		}




		/// <summary>
		/// Returns the alias stored in chiave2 of the 'IdOrganization' row, or an empty string when
		/// absent or on error.
		/// </summary>
		public string getOrganizationAlias()
		{
			string organizationAlias = string.Empty;
			try
			{
				using (DbConnection connection = CreateConnection())

				{
					using (DbCommand command = connection.CreateCommand())
					{
						string sql = "Select chiave2 from tables WHERE tabella = 'IdOrganization'";

						command.CommandType = CommandType.Text;
						command.CommandText = sql;
						command.Prepare();
						var toRet = command.ExecuteScalar();
						if (toRet != null)
							organizationAlias = Convert.ToString(toRet);
					}
				}
			}
			catch (Exception ex)
			{
				logger.Error("Failed to getOrganization: ", ex);
			}
			return organizationAlias;
		}

		#endregion
		#region TABELLA GETTONE 

		/// <summary>
		/// Reloads _gettoni for codice with origin "R", then passes the first token found to Save,
		/// which updates it. If none is found it passes null, and Save inserts a new token. The
		/// reload must come first because the choice between insert and update rests on _gettoni's
		/// current contents.
		/// </summary>
		public void CheckGettone(string codice)
		{
			gettoni localGettone = null;

			_reload_gettoni(codice);
			if (_gettoni.Count > 0)
			{
				// il gettone è presente in tabella
				localGettone = _gettoni[0];
			}

			this.Save(localGettone, codice);
		}

		/// <summary>
		/// Builds a token in memory only, with a new GUID, the current time and tipo stored as the
		/// numeric value of TipoGettone written as text. Nothing is saved.
		/// </summary>
		public static gettoni GetNewToken(string info_id, string origine, TipoGettone tipo)
		{
			gettoni newGettone = new gettoni
			{
				gettone_id = MilleBridgeUtility.getGUid(),
				auto = string.Empty,
				info_id = info_id,
				origine = origine,
				tipo = ((short)tipo).ToString(),
				time_rilascio = DateTime.Now,
				ruolo = string.Empty
			};
			return newGettone;
		}

		/// <summary>
		/// A null token means inserting a new origin "R", tipo "2" token for codice. A non-null
		/// token means an UPDATE keyed by gettone_id and origine, and codice is then ignored.
		/// Either statement must affect exactly one row or an exception is thrown, so updating a
		/// token that is no longer in the table fails.
		/// </summary>
		public void Save(gettoni gettone, string codice)
		{
			bool exists = true;
			if (gettone == null)
			{
				gettone = new gettoni();
				gettone.gettone_id = MilleBridgeUtility.getGUid();
				gettone.auto = string.Empty;
				gettone.info_id = codice; // in teoria il codice paziente + utente dovrebbe essere unico nella tabella
				gettone.origine = "R"; // R=origine reale
				gettone.tipo = "2";
				gettone.time_rilascio = DateTime.Now;
				gettone.ruolo = string.Empty;
				exists = false;
			}
			try
			{
				using (DbConnection connection = CreateConnection())

				{
					if (exists)
					{
						using (DbCommand command = connection.CreateCommand())
						{
							string sql = "UPDATE gettoni SET  tipo = @tipo, info_id = @info_id, auto = @auto, time_rilascio = @time_rilascio, ruolo = @ruolo " +
												" WHERE (gettone_id = @gettone_id) AND (origine = @origine)";

							AddParameters(command, gettone);

							command.CommandText = sql;
							command.CommandType = CommandType.Text;

							command.Prepare();
							if (command.ExecuteNonQuery() != 1)
							{
								throw new Exception("Errore nel salvataggio del gettone");
							}

						}
					}
					else
					{

						using (DbCommand command = connection.CreateCommand())
						{

							string sql = @"INSERT INTO gettoni (gettone_id, origine, tipo, info_id, auto, time_rilascio, ruolo) " +
												 @"VALUES (@gettone_id, @origine, @tipo, @info_id, @auto, @time_rilascio, @ruolo)";

							AddParameters(command, gettone);

							command.CommandText = sql;
							command.CommandType = CommandType.Text;

							command.Prepare();
							if (command.ExecuteNonQuery() != 1)
							{
								throw new Exception("Errore nel salvataggio del gettone");
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}

		}

		/// <summary>
		/// Chooses between insert and update by asking the database, on the same connection,
		/// whether gettone_id plus origine already exists, rather than by a null check. A null
		/// token throws ArgumentNullException from GettoneExists. Each statement must affect
		/// exactly one row.
		/// </summary>
		public void Save(gettoni gettone)
		{
			try
			{
				using (DbConnection connection = CreateConnection())
				{
					if (GettoneExists(gettone, connection))
					{
						using (DbCommand command = connection.CreateCommand())
						{
							string sql = "UPDATE gettoni SET  tipo = @tipo, info_id = @info_id, \"auto\" = @auto, time_rilascio = @time_rilascio, ruolo = @ruolo "
												 + " WHERE (gettone_id = @gettone_id) AND (origine = @origine)";

							AddParameters(command, gettone);

							command.CommandText = sql;
							command.CommandType = CommandType.Text;

							command.Prepare();
							if (command.ExecuteNonQuery() != 1)
							{
								throw new Exception("Errore nel salvataggio del gettone");
							}
						}
					}
					else
					{
						using (DbCommand command = connection.CreateCommand())
						{
							string sql = "INSERT INTO gettoni (gettone_id, origine, tipo, info_id, \"auto\", time_rilascio, ruolo) "
												 + "VALUES (@gettone_id, @origine, @tipo, @info_id, @auto, @time_rilascio, @ruolo)";

							AddParameters(command, gettone);

							command.CommandText = sql;
							command.CommandType = CommandType.Text;

							command.Prepare();
							if (command.ExecuteNonQuery() != 1)
							{
								throw new Exception("Errore nel salvataggio del gettone");
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Returns true as soon as the reader yields a first row. It only tests for presence and
		/// reads no values.
		/// </summary>
		private bool GettoneExists(gettoni gettone, DbConnection connection)
		{
			if (gettone == null)
			{
				throw new ArgumentNullException();
			}
			using (DbCommand command = connection.CreateCommand())
			{
				string sql = "SELECT * FROM gettoni WHERE gettone_id = @gettone_id AND origine = @origine";
				AddParameter(command, "@gettone_id", DbType.String, gettone.gettone_id);
				AddParameter(command, "@origine", DbType.String, gettone.origine);

				command.CommandType = CommandType.Text;
				command.CommandText = sql;

				command.Prepare();
				using (DbDataReader dbDataReader = command.ExecuteReader())
				{
					return dbDataReader.Read();
				}
			}
		}

		/// <summary>
		/// Returns the tokens for codice, origine and the numeric text of tipo, as selected by
		/// readerGettoni.
		/// </summary>
		public List<gettoni> GettoniGet(string codice, string origine, TipoGettone tipo)
		{
			List<gettoni> gettoniList = new List<gettoni>();
			using (DbConnection connection = CreateConnection())
			{
				gettoniList = MilleBridgeUtility.DataReaderMapToList<gettoni>(readerGettoni(connection, "gettoni", codice, origine, ((short)tipo).ToString()));
			}
			return gettoniList;
		}
		/// <summary>
		/// Loads the same set as GettoniGet and reports whether any token's gettone_id equals id.
		/// The string == comparison is ordinal and case-sensitive.
		/// </summary>
		public bool GettoneDetected(string id, string codice, string origine, TipoGettone tipo)
		{
			List<gettoni> gettoniList = new List<gettoni>();
			using (DbConnection connection = CreateConnection())
			{
				gettoniList = MilleBridgeUtility.DataReaderMapToList<gettoni>(readerGettoni(connection, "gettoni", codice, origine, ((short)tipo).ToString()));
			}
			return gettoniList.Find(o => o.gettone_id == id) != null;
		}

		/// <summary>
		/// Refreshes the shared _gettoni list with the origin "R" tokens for codice; CheckGettone
		/// reads this list.
		/// </summary>
		public void _reload_gettoni(string codice)
		{
			using (DbConnection connection = CreateConnection())
			{
				_gettoni = MilleBridgeUtility.DataReaderMapToList<gettoni>(readerGettoni(connection, "gettoni", codice, "R"));
			}
		}

		#endregion


		/// <summary>
		/// Adds an input parameter tied to sourceColumn with the Current row version. The DateTime
		/// check runs after Value is assigned, so it sees the type the parameter reports for that
		/// value. A DateTime equal to Jan1st0001 is sent as DBNull.Value, so an unset date is
		/// stored as NULL.
		/// </summary>
		public void InsertParameter(DbCommand command, string parameterName, string sourceColumn, object value)
		{
			DbParameter sqlParameter = command.CreateParameter();
			sqlParameter.Value = value;
			// nel caso di data vuota, invio null
			if (sqlParameter.DbType == DbType.DateTime)
			{
				value = (Convert.ToDateTime(value) == Jan1st0001) ? DBNull.Value : value;
				sqlParameter.Value = value;
			}
			sqlParameter.Direction = ParameterDirection.Input;
			sqlParameter.ParameterName = parameterName;
			sqlParameter.SourceColumn = sourceColumn;
			sqlParameter.SourceVersion = DataRowVersion.Current;
			command.Parameters.Add(sqlParameter);
		}
        [Obsolete]
		public DbCommand CreateIfExistsPharmaBookCommand(DbConnection connetion, DataRow row, string sql)
		{
			DbCommand command = connetion.CreateCommand();
			foreach (DataColumn column in row.Table.Columns)
			{
				string parameter = "@" + column.ColumnName;

				InsertParameter(command, parameter, column.ColumnName, row[column.ColumnName]);
			}

			// Assign the sql command; the row values are bound as parameters
			command.CommandType = CommandType.Text;
			command.CommandText = sql;
			return command;
		}

        [Obsolete]
		public DbCommand CreateIfExistsPharmaBookCommand2(DbConnection connetion, DataRow row, string sql)
		{

			DataTable dataTable = row.Table;
			string tableName = dataTable.TableName;
			List<string> keyFields = new List<string>();
			if (tableName == "mn_prodotti_fast")
			{
				keyFields.Add("codice_prodotto");
			}
			else if (tableName == "mn_v_interazioni")
			{
				keyFields.Add("id_principio_attivo_1");
				keyFields.Add("id_principio_attivo_2");
			}
			else if (tableName == "mn_v_mono_testi")
			{
				keyFields.Add("id_monografia");
				keyFields.Add("id_sezione");
			}
			else if (tableName == "mn_v_prodotti")
			{
				keyFields.Add("codice_prodotto");
			}
			else if (tableName == "mn_v_tbl_descrizione_interazioni")
			{
				keyFields.Add("id_descrizione_interazione");
			}
			else if (tableName == "mn_v_tbl_generica")
			{
				keyFields.Add("tipo");
				keyFields.Add("codice");
			}
			else if (tableName == "mn_v_tbl_note_prescrizione")
			{
				keyFields.Add("id_nota_prescrizione");
			}
			else if (tableName == "mn_v_tbl_prescrivibilita")
			{
				keyFields.Add("id_prescrivibilita");
			}
			else if (tableName == "mn_v_tbl_regime_ssn")
			{
				keyFields.Add("id_regime_ssn");
			}
			else if (tableName == "mn_v_unipos_cap_gram")
			{
				keyFields.Add("codice_prodotto");
				keyFields.Add("id_principio_attivo");
			}
			else if (tableName == "cprobl")
			{
				keyFields.Add("rowid");
			}
			else if (tableName == "mille_testi")
			{
				keyFields.Add("rowid");
			}
			else if (tableName == "mille_formule_testi")
			{
				keyFields.Add("rowid");
			}
			else if (tableName == "mot_ese")
			{
				keyFields.Add("rowid");
			}
			else if (tableName == "comu_diz")
			{
				keyFields.Add("code1");
			}
			else if (tableName == "tab_vac")
			{
				keyFields.Add("co_vaccino");
			}
			else if (tableName == "tab_inc")
			{
				keyFields.Add("rowid");
			}
			else if (tableName.StartsWith("cart_")) // carteggio
			{
				keyFields.Add("codice");
				keyFields.Add("rowid");
			}
			DbCommand command = connetion.CreateCommand();
			foreach (string keyField in keyFields)
			{
				string parameter = "@" + keyField;
				InsertParameter(command, parameter, dataTable.Columns[keyField].ColumnName, row[dataTable.Columns[keyField].ColumnName]);
			}

			command.CommandType = CommandType.Text;
			command.CommandText = sql;
			return command;
		}
        [Obsolete]
        public DbCommand CreateIfExistsPatientCommand(DbConnection connetion, DataRow row)
        {
            DataTable table = row.Table;
            string ifExistsPatientSQL = MilleBridgeUtility.BuildIfExistsPatientSQL(table);
            DbCommand command = connetion.CreateCommand();
            foreach (DataColumn column in table.Columns)
            {
                string parameter = "@" + column.ColumnName;
                InsertParameter(command, parameter, column.ColumnName, row[column.ColumnName]);
            }
            command.CommandType = CommandType.Text;
            command.CommandText = ifExistsPatientSQL;
            return command;
        }

    }
}
