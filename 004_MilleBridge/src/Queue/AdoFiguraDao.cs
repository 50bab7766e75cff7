/*
 * Reads rows of the figure table into Figura objects using the connection and parameter helpers
 * inherited from BaseDao. Each public query opens its own connection, binds the ids as string
 * parameters, prepares the command and passes the reader to GetList or GetSingle, which build one
 * Figura per row through NewFigura. NewFigura accepts roles and dates stored either as typed
 * values or as text. Failures are logged with the queried ids and rethrown, and the static logger
 * is the only state shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Beans;
using Beans.Interface;
using Eu.Teltaza.MilleCommons.Beans;
using log4net;
using Utility;

namespace MilleBridge.Queue
{
    public class AdoFiguraDao : BaseDao, IFiguraDao, IDisposable
    {
        public AdoFiguraDao(DBConnectionParams cnn_parameters) : base(cnn_parameters)
        {
        }

        private static ILog logger = LogManager.GetLogger(typeof(AdoFiguraDao));


        private Figura NewFigura(DbDataReader reader)
        {
            try
            {
                if (reader["fi_medi"] == null || reader["ut_code"] == null)
                {
                    throw new DataException("I campi fi_medi e ut_code non possono essere nulli");
                }

                var output = new Figura();
                output.CodiceMedico = IdMwUser.GetIdMw((string)reader["fi_medi"]);
                output.CodiceUtente = IdMwUser.GetIdMw((string)reader["ut_code"]);

                // An integer role is cast straight to the enum; otherwise a letter code is mapped,
                // e.g. "S" gives Specialista and both "C" and "I" give Infermiere, while an
                // unknown letter leaves TipoUtente at the Figura default.
                if (reader["fi_funz"] is int)
                {
                    output.TipoUtente = (TipoUtente)reader["fi_funz"];
                }
                else
                {
                    switch (reader["fi_funz"].ToString())
                    {
                        case "T":
                            output.TipoUtente = TipoUtente.Medico;
                            break;
                        case "S":
                            output.TipoUtente = TipoUtente.Specialista;
                            break;
                        case "C":
                        case "I":
                            output.TipoUtente = TipoUtente.Infermiere;
                            break;
                        case "A":
                            output.TipoUtente = TipoUtente.Utente;
                            break;
                        default:
                            break;
                    }
                }
                // NULL becomes a null date, text is parsed with Convert.ToDateTime under the
                // current culture, and any other value must already be a DateTime or the cast
                // throws.
                if (reader["data_upd"] is DBNull)
                {
                    output.DataUpd = null;
                }
                else if (reader["data_upd"].GetType().Name.ToLower() == "string")
                {
                    output.DataUpd = Convert.ToDateTime(reader["data_upd"]);
                }
                else
                {
                    output.DataUpd = (DateTime)reader["data_upd"];
                }

                if (reader["time_last"] is DBNull)
                {
                    output.TimeLast = null;
                }
                else if (reader["time_last"].GetType().Name.ToLower() == "string")
                {
                    output.TimeLast = Convert.ToDateTime(reader["time_last"]);
                }
                else
                {
                    output.TimeLast = (DateTime)reader["time_last"];
                }
                //aggiunto per configurbilità stampa ricette
                try
                {
                    // This inner try swallows any failure, such as a result set without these
                    // columns or a non-string value, so the row still maps; print fields assigned
                    // before the failure keep their values and the rest stay unset.
                    output.PrnRed = reader["prn_red"] is DBNull ? null : (string)reader["prn_red"];
                    output.PrnWhite = reader["prn_white"] is DBNull ? null : (string)reader["prn_white"];
                    output.PrnProm = reader["prn_prom"] is DBNull ? null : (string)reader["prn_prom"];
                }
                catch (Exception) { }

                return output;

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// Returns null when the reader has no rows, and the first row's Figura when there is
        /// exactly one.
        /// </summary>
        private Figura GetSingle(DbDataReader reader)
        {
            try
            {
                Figura output = null;
                if (reader.Read())
                {
                    output =NewFigura(reader);
                }
                //Se fa una seconda lettura significa che la figura è duplicata e quindi in DB abbiamo un errore -> eccezione
                if (reader.Read())
                { 
                    throw new DataException("Errore nel DB: ottenute più figure dove prevista una"); 
                }
                return output;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        private List<Figura> GetList(DbDataReader reader)
        {
            try
            {
                // Reads every remaining row, so an empty result gives an empty list, never null.
                List<Figura> list = new List<Figura>();
                while (reader.Read())
                {
                    Figura figura = NewFigura(reader);
                    list.Add(figura);
                }
                return list;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public IList<Figura> getFigureFromMedico(IdMwUser codiceMedico)
        {
            try
            {
                using (DbConnection connection = this.CreateConnection())
                {

                    using (DbCommand cmd = connection.CreateCommand())
                    {
                        // Rows whose fi_funz is NULL also drop out, since a != comparison with
                        // NULL is not true in SQL.
                        string strSQL = @"SELECT * FROM figure WHERE fi_funz != @fi_funz AND fi_medi = @fi_medi";

                        // The excluded value is the stored letter of TipoUtente.Utente ("A").
                        AddParameter(cmd, "@fi_funz", DbType.String, Utils.TipoUtenteToString(TipoUtente.Utente));
                        AddParameter(cmd, "@fi_medi", DbType.String, codiceMedico.IdStr);

                        cmd.CommandType = CommandType.Text;
                        cmd.CommandText = strSQL;
                        cmd.Prepare();

                        // GetList drains the reader before the using blocks close it and the
                        // connection, so the returned list stays valid afterwards.
                        using (var reader = cmd.ExecuteReader())
                        {
                            return GetList(reader);
                        }

                    }
                }
            }
            catch (Exception e)
            {
                logger.Error($"Errore nel caricamento della lista di figure con codice medico {codiceMedico}", e);
                throw e;
            }
        }

        /// <summary>
        /// Arguments come user first, doctor second, the reverse of the column order in the query;
        /// the pair is treated as a unique key.
        /// </summary>
        public Figura FindById(IdMwUser codiceUtente, IdMwUser codiceMedico)
        {
            // Both ids are checked before any connection is opened, because IdStr is read from
            // each when binding.
            if (codiceMedico == null || codiceUtente == null)
            {
                throw new ArgumentNullException();
            }

            try
            {
                using (DbConnection connection = this.CreateConnection())
                {

                    using (DbCommand cmd = connection.CreateCommand())
                    {
                        string strSQL = @"SELECT * FROM figure WHERE fi_medi = @fi_medi AND ut_code = @ut_code";

                        AddParameter(cmd, "@fi_medi", DbType.String, codiceMedico.IdStr);
                        AddParameter(cmd, "@ut_code", DbType.String, codiceUtente.IdStr);

                        cmd.CommandType = CommandType.Text;
                        cmd.CommandText = strSQL;
                        cmd.Prepare();

                        using (var reader = cmd.ExecuteReader())
                        {
                            return GetSingle(reader);
                        }

                    }
                }
            }
            catch (Exception e)
            {
                logger.Error($"Errore nel caricamento della figura con id {codiceMedico}-{codiceUtente}", e);
                throw e;
            }
        }

        /// <summary>
        /// Nothing to release here: each query creates and disposes its own connection.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
