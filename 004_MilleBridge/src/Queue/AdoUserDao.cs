/*
 * Maps rows of the users and figure tables to User objects and IdMwUser lists, and writes a user's
 * printer and substitute settings back as a JSON blob in the ut_ini column. Each public method
 * gets its own connection from CreateConnection inside a using block, runs one parameterized,
 * prepared command, and hands the reader to the private GetList, GetSingleUser or NewUser helpers.
 * NewUser is the one place that turns a row into a User; AddParameters is the matching write side
 * for the ut_ini JSON. No connection or reader outlives a call, so the instance holds no per-call
 * state beyond the base class settings.
 */
using Beans;
using Beans.Interface;
using Eu.Teltaza.MilleCommons.Beans;
using Eu.Teltaza.MilleCommons.Beans.Beans;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Utility;

namespace MilleBridge.Queue
{
    /// <summary>
    /// Data access for users built on BaseDao, which supplies CreateConnection and AddParameter;
    /// IDisposable is implemented with an empty Dispose.
    /// </summary>
    public class AdoUserDao : BaseDao, IUserDao, IDisposable
    {
        /// <summary>
        /// Shared by all instances; the public methods log here before rethrowing a failure.
        /// </summary>
        private static log4net.ILog logger = log4net.LogManager.GetLogger(typeof(AdoUserDao));

        private void AddParameters(DbCommand command, User user)
        {
            if (user == null || command == null)
            {
                throw new ArgumentNullException();
            }
            // Reads user.IdMw without its own null check; callers reach this only after Exists has
            // rejected a null IdMw.
            AddParameter(command, "@id", DbType.String, user.IdMw.IdStr);
            // The printer fields and the substitute are packed into one JSON object rather than
            // separate columns; NewUser reads the same property names back.
            var userInfo = new ConfigManager.UserExtraInfo
            {
                defaultprinter = user.DefaultPrinter,
                defaultprinter_nossn = user.DefaultPrinterNoSSN,
                defaultprinter_demat = user.DefaultPrinterDemat,
                defaultprinter_demat_coll = user.DefaultPrinterDematColl,
                stampadiretta = user.StampaDiretta == 1,
                substitute = user.SostitutoAttualeIdMw == null ? user.IdMw.IdStr : user.SostitutoAttualeIdMw.IdStr
            };
            var data = JsonConvert.SerializeObject(userInfo);
            AddParameter(command, "@ut_ini", DbType.String, data);
        }

        #region DAO_Implementation

        public AdoUserDao(DBConnectionParams cnn_parameters)
            : base(cnn_parameters)
        {

        }

        /// <summary>
        /// Reports whether any users row has this userid, using the caller's connection so the
        /// check and the later UPDATE share it; true as soon as one row is read.
        /// </summary>
        private bool Exists(User user, DbConnection connection)
        {
            if (user == null || user.IdMw == null || connection == null)
            {
                throw new ArgumentNullException();
            }

            using (DbCommand cmd = connection.CreateCommand())
            {
                string sql = "SELECT * FROM users WHERE userid = @id";
                AddParameter(cmd, "@id", DbType.String, user.IdMw.IdStr);
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = sql;
                cmd.Prepare();
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    return reader.Read();
                }
            }
        }

        /// <summary>
        /// Builds one User from the reader's current row; the caller must already have called Read
        /// and the row must carry the users columns used here.
        /// </summary>
        private User NewUser(DbDataReader reader)
        {
            if (reader["userid"] == null)
            {
                throw new System.Data.DataException("Errore nel db: id utente nullo");
            }

            try
            {
                User user = new User();
                // userid is cast straight to string, so a DBNull value there fails the cast and
                // the exception propagates to the caller.
                user.IdMw = IdMwUser.GetIdMw((string)reader["userid"]);
                user.Username = (reader["nomepass"] is System.DBNull) ? null : (string)reader["nomepass"];
                user.Password = (reader["parola"] is System.DBNull) ? null : (string)reader["parola"];

                // Maps the one-letter type code; both "C" and "I" become TipoUtente.User, and an
                // unknown or null code leaves Tipo at the value a new User starts with.
                switch (reader["tipo_utente"] as string)
                {
                    case "X":
                        user.Tipo = TipoUtente.Admin;
                        break;
                    case "C":
                        user.Tipo = TipoUtente.User;
                        break;
                    case "I":
                        user.Tipo = TipoUtente.User;
                        break;
                    case "T":
                        user.Tipo = TipoUtente.Technical;
                        // Only technical users read sono_ospite; a DBNull becomes an empty string
                        // before StringToLogic is applied.
                        string sono_guest = (!(reader["sono_ospite"] is System.DBNull)) ? (string)reader["sono_ospite"] : string.Empty;
                        user.SonoOspite = sono_guest.StringToLogic();
                        break;
                    case "S":
                        user.Tipo = TipoUtente.Secretary;
                        break;
                    default:
                        break;
                }

                // Trimmed so a blank-padded column counts as empty and skips deserialization
                // entirely.
                string ut_ini = (reader["ut_ini"] is System.DBNull) ? null : ((string)reader["ut_ini"]).Trim();
                var userInfo = new ConfigManager.UserExtraInfo();
                if (!string.IsNullOrEmpty(ut_ini))
                {
                    // Any error while parsing or applying the JSON is swallowed, so a malformed
                    // ut_ini never stops the user from loading; fields assigned before the failing
                    // statement keep their values and the rest stay unset.
                    try
                    {
                        userInfo = JsonConvert.DeserializeObject<ConfigManager.UserExtraInfo>(ut_ini);
                        user.DefaultPrinter = userInfo.defaultprinter;
                        user.DefaultPrinterNoSSN = userInfo.defaultprinter_nossn;
                        user.DefaultPrinterDemat = userInfo.defaultprinter_demat;
                        user.DefaultPrinterDematColl = userInfo.defaultprinter_demat_coll;
                        // The JSON stores a boolean, the User an int: true becomes 1, false
                        // becomes 0, matching the StampaDiretta == 1 test in AddParameters.
                        user.StampaDiretta = userInfo.stampadiretta ? 1 : 0;
                        user.SostitutoAttualeIdMw = new IdMwUser(userInfo.substitute);
                    }
                    catch
                    {
                    }
                }

                // Nome is surname then a space then first name, e.g. "B" and "A" give "B A"; a
                // DBNull surname with a first name "A" gives " A" with a leading space.
                user.Nome = (reader["cognomeuser"] is System.DBNull) ? string.Empty : (string)reader["cognomeuser"];
                user.Nome += (reader["nomeuser"] is System.DBNull) ? string.Empty : " " + (string)reader["nomeuser"];
                // Appends to whatever CodiceFiscale holds on a fresh User rather than assigning; a
                // DBNull column adds an empty string.
                user.CodiceFiscale += (reader["ut_cf"] is System.DBNull) ? string.Empty : (string)reader["ut_cf"];

                return user;
            }
            catch (Exception e)
            {
                throw e;
            }

        }

        /// <summary>
        /// Returns null when the reader has no rows; with processOnlyFirst false a second row
        /// raises a DataException, and with it true extra rows are ignored.
        /// </summary>
        private User GetSingleUser(DbDataReader reader, bool processOnlyFirst = false)
        {
            try
            {
                User user = null;

                if (reader.Read())
                {
                    user = NewUser(reader);
                }

                // This second Read is what detects duplicates; it runs even when the first Read
                // found nothing, in which case it simply returns false.
                if (!processOnlyFirst && reader.Read())
                {
                    throw new System.Data.DataException("Errore nel DB: ottenuti più utenti dove previsto uno");
                }

                return user;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Materializes every remaining row through NewUser; an empty result gives an empty list,
        /// and one bad row aborts the whole list.
        /// </summary>
        private List<User> GetList(DbDataReader reader)
        {
            try
            {
                List<User> users = new List<User>();
                while (reader.Read())
                {
                    User user = NewUser(reader);
                    users.Add(user);
                }
                return users;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Loads all users whose type code matches the role, using the reverse of the mapping in
        /// NewUser.
        /// </summary>
        public IList<User> GetList(TipoUtente role)
        {
            try
            {
                string roleString = String.Empty;
                switch (role)
                {
                    case TipoUtente.Admin:
                        roleString = "X";
                        break;
                    // Only "C" is queried for User, so rows typed "I", which NewUser also maps to
                    // User, are not returned by this method.
                    case TipoUtente.User:
                        roleString = "C";
                        break;
                    case TipoUtente.Technical:
                        roleString = "T";
                        break;
                    case TipoUtente.Secretary:
                        roleString = "S";
                        break;
                }
                using (DbConnection con = this.CreateConnection())
                {
                    using (DbCommand command = con.CreateCommand())
                    {
                        string sql = "SELECT * FROM users WHERE tipo_utente = @tipo_utente";
                        AddParameter(command, "@tipo_utente", DbType.String, roleString);
                        command.CommandType = CommandType.Text;
                        command.CommandText = sql;
                        command.Prepare();
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            return GetList(reader);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(String.Format("Errore nel caricamento della lista di utenti con ruolo {0}", Enum.GetName(typeof(TipoUtente), role)), e);
                throw e;
            }
        }

        /// <summary>
        /// Returns the fi_medi ids linked to the given ut_code in figure;
        /// GetUserIdMwListFromFigure_Fi_Medi walks the same link in the opposite direction.
        /// </summary>
        public List<IdMwUser> GetUserIdMwListFromFigure(IdMwUser userId)
        {
            List<IdMwUser> userIds = new List<IdMwUser>();

            try
            {
                using (DbConnection con = this.CreateConnection())
                {
                    using (DbCommand command = con.CreateCommand())
                    {
                        string sql = "select fi_medi from figure where ut_code = @user";
                        // userId is dereferenced without a check, so a null argument throws before
                        // any query runs.
                        AddParameter(command, "@user", DbType.String, userId.IdStr);
                        command.CommandType = CommandType.Text;
                        command.CommandText = sql;
                        command.Prepare();
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                try
                                {
                                    // DBNull rows are skipped, and the surrounding catch drops any
                                    // row whose value fails conversion, so the list may be shorter
                                    // than the row count.
                                    if (!object.Equals(reader["fi_medi"], System.DBNull.Value))
                                    {

                                        userIds.Add(IdMwUser.GetIdMw((string)reader["fi_medi"]));
                                    }
                                }
                                catch
                                {

                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }

            return userIds;
        }

        /// <summary>
        /// Reverse lookup of GetUserIdMwListFromFigure: given a fi_medi id, returns every ut_code
        /// that points to it.
        /// </summary>
        public List<IdMwUser> GetUserIdMwListFromFigure_Fi_Medi(IdMwUser userId)
        {
            List<IdMwUser> userIds = new List<IdMwUser>();

            try
            {
                using (DbConnection con = this.CreateConnection())
                {
                    using (DbCommand command = con.CreateCommand())
                    {
                        string sql = "select ut_code from figure where fi_medi = @user";
                        AddParameter(command, "@user", DbType.String, userId.IdStr);
                        command.CommandType = CommandType.Text;
                        command.CommandText = sql;
                        command.Prepare();
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                try
                                {
                                    // Same skipping rule as the forward lookup: DBNull values and
                                    // rows that fail conversion are left out without error.
                                    if (!object.Equals(reader["ut_code"], System.DBNull.Value))
                                    {

                                        userIds.Add(IdMwUser.GetIdMw((string)reader["ut_code"]));
                                    }
                                }
                                catch
                                {

                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }

            return userIds;
        }

        /// <summary>
        /// Joins figure to users on fi_medi = userid to return the ut_cf values of the users linked
        /// to the given ut_code.
        /// </summary>
        public List<string> GetUserCfListFromFigure(IdMwUser userId)
        {
            List<string> userIds = new List<string>();

            try
            {
                using (DbConnection con = this.CreateConnection())
                {
                    using (DbCommand command = con.CreateCommand())
                    {
                        // ut_code is unqualified in the WHERE clause and resolves to the figure
                        // column through the join.
                        string sql = "select u.ut_cf from figure f inner join users u on f.fi_medi = u.userid where ut_code = @user";
                        AddParameter(command, "@user", DbType.String, userId.IdStr);
                        command.CommandType = CommandType.Text;
                        command.CommandText = sql;
                        command.Prepare();
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                try
                                {
                                    // Users with a DBNull ut_cf are left out, so the list can have
                                    // fewer entries than linked figure rows.
                                    if (!object.Equals(reader["ut_cf"], System.DBNull.Value))
                                    {

                                        userIds.Add((string)reader["ut_cf"]);
                                    }
                                }
                                catch
                                {

                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }

            return userIds;
        }

        /// <summary>
        /// Writes only ut_ini for an existing user; it never inserts, so an unknown id ends in an
        /// exception instead of a new row.
        /// </summary>
        public User SaveOrUpdateFromMW(User user, bool syncOnlyMWData = false)
        {
            if (user == null)
            {
                throw new ArgumentNullException();
            }

            try
            {
                using (DbConnection con = CreateConnection())
                {
                    // The existence check runs on the same connection before the command is built,
                    // so a missing user is reported before any UPDATE is attempted.
                    if (Exists(user, con) == false)
                    {
                        throw new Exception("Utente non valido o esistente");
                    }
                    // If exists

                    using (DbCommand command = con.CreateCommand())
                    {
                        string sql = "UPDATE users SET ut_ini = @ut_ini WHERE userid = @id";
                        AddParameters(command, user);
                        command.CommandType = CommandType.Text;
                        command.CommandText = sql;
                        command.Prepare();
                        // Success means exactly one row changed; zero rows, or more than one if
                        // userid were duplicated, is treated as a failure.
                        if (command.ExecuteNonQuery() == 1)
                        {
                            return user;
                        }
                        else
                        {
                            throw new Exception("Errore nel salvataggio dell'utente");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Logs with user.IdMw.IdStr, which is why the null user check sits outside the try
                // block.
                logger.Error(String.Format("Errore nel salvataggio dell'utente con id {0}", user.IdMw.IdStr), e);
                throw e;
            }
        }

        /// <summary>
        /// Returns the single user with this id, or null when none exists.
        /// </summary>
        public User FindById(IdMwUser idMw)
        {
            if (idMw == null)
            {
                throw new ArgumentNullException();
            }

            try
            {
                using (DbConnection con = this.CreateConnection())
                {
                    using (DbCommand command = con.CreateCommand())
                    {
                        string sql = "SELECT * FROM users WHERE userid = @id";
                        AddParameter(command, "@id", DbType.String, idMw.IdStr);
                        command.CommandType = CommandType.Text;
                        command.CommandText = sql;
                        command.Prepare();
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            // processOnlyFirst is false, so a duplicated userid surfaces as a
                            // DataException that is logged below and rethrown.
                            return GetSingleUser(reader, false);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(String.Format("Errore nel caricamento dell' utente con id {0}", idMw.IdStr), e);
                throw e;
            }
        }

        /// <summary>
        /// Loads every users row; an empty table gives an empty list, not null.
        /// </summary>
        public List<User> FindAll()
        {
            try
            {
                using (DbConnection con = this.CreateConnection())
                {
                    using (DbCommand command = con.CreateCommand())
                    {
                        string sql = "SELECT * FROM users";
                        command.CommandType = CommandType.Text;
                        command.CommandText = sql;
                        command.Prepare();
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            return GetList(reader);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("Errore nel caricamento della lista degli utenti", e);
                throw e;
            }
        }

        #endregion DAO_Impelementation

        /// <summary>
        /// Nothing to release: connections, commands and readers are created and disposed inside
        /// each method call.
        /// </summary>
        public void Dispose()
        {
        }

    }

}
