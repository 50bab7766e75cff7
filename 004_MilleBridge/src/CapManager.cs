/*
 * Reads and writes postal-code rows in tab_cap, using connections and parameters supplied by
 * BaseDao. Each public method opens its own connection with CreateConnection inside a using block
 * and disposes it before returning. Nothing is shared between calls, so the methods can be called
 * in any order. The two Create overloads run the same parameterised INSERT for one row or for
 * many. GetCapList and CapIsValid look rows up by municipality name, uppercasing it first, and
 * RetrieveEntry turns each reader row into a Cap.
 */
using System;
using System.Collections.Generic;
using Beans;

using System.Data;
using System.Data.Common;

using Utility;


namespace MilleBridge
{
    public class CapManager : BaseDao, IDisposable
    {



        public CapManager(DBConnectionParams cnn_parameters) :
            base(cnn_parameters)
        {

        }

        public int Create(Cap Entry)
        {
            using (DbConnection con = CreateConnection())
            {
                // The third placeholder is named @qcomu_cap but fills comu_cap; the parameter
                // names added below must match these placeholders exactly or the command fails.
                string insert = @"INSERT INTO tab_cap (id_cap, capi_cap, comu_cap, prov_cap) VALUES (@id_cap, @capi_cap, @qcomu_cap, @prov_cap)";

                using (DbCommand cmd = con.CreateCommand())
                {
                    cmd.CommandText = insert;

                    cmd.Parameters.Add(CreateParameter(cmd, "@id_cap", DbType.Int32));
                    cmd.Parameters.Add(CreateParameter(cmd, "@capi_cap", DbType.String));
                    cmd.Parameters.Add(CreateParameter(cmd, "@qcomu_cap", DbType.String));
                    cmd.Parameters.Add(CreateParameter(cmd, "@prov_cap", DbType.String));

                    // IdCap goes to id_cap and Id goes to capi_cap.
                    cmd.Parameters["@id_cap"].Value = Entry.IdCap;
                    cmd.Parameters["@capi_cap"].Value = Entry.Id;
                    // A null Comune or Provincia is sent as DBNull.Value, which ADO.NET providers
                    // write as SQL NULL. The `as object` gives both sides of ?? a common type.
                    cmd.Parameters["@qcomu_cap"].Value = Entry.Comune ?? DBNull.Value as object;
                    cmd.Parameters["@prov_cap"].Value = Entry.Provincia ?? DBNull.Value as object;
                    
                    // Returns the provider's affected-row count for this single INSERT.
                    return cmd.ExecuteNonQuery();
                }
            }
        }

        public int Create(List<Cap> Entry)
        {
            // Sums the affected-row counts over all entries, so three Caps that each insert one
            // row give 3. An empty list runs no INSERT and returns 0, and a null list throws when
            // foreach starts.
            int result = 0;

            using (DbConnection con = CreateConnection())
            {
                string insert = @"INSERT INTO tab_cap (id_cap, capi_cap, comu_cap, prov_cap) VALUES (@id_cap, @capi_cap, @qcomu_cap, @prov_cap)";

                using (DbCommand cmd = con.CreateCommand())
                {
                    cmd.CommandText = insert;

                    // Parameters are declared once and only their values change per entry, so one
                    // command object serves the whole list.
                    cmd.Parameters.Add(CreateParameter(cmd, "@id_cap", DbType.Int32));
                    cmd.Parameters.Add(CreateParameter(cmd, "@capi_cap", DbType.String));
                    cmd.Parameters.Add(CreateParameter(cmd, "@qcomu_cap", DbType.String));
                    cmd.Parameters.Add(CreateParameter(cmd, "@prov_cap", DbType.String));

                    foreach (Cap c in Entry)
                    {
                        cmd.Parameters["@id_cap"].Value = c.IdCap;
                        cmd.Parameters["@capi_cap"].Value = c.Id;
                        cmd.Parameters["@qcomu_cap"].Value = c.Comune ?? DBNull.Value as object;
                        cmd.Parameters["@prov_cap"].Value = c.Provincia ?? DBNull.Value as object;
                        
                        // Each INSERT stands alone with no transaction here. If one throws, rows
                        // already inserted stay and the exception leaves the method.
                        result += cmd.ExecuteNonQuery();
                    }
                }
            }

            return result;
        }

        public bool CapListIsEmpty()
        {
            int result = 0;

            using (DbConnection con = CreateConnection())
            {
                string query = @"SELECT count(*) FROM tab_cap";
                using (DbCommand cmd = con.CreateCommand())
                {
                    cmd.CommandText = query;
                        // count(*) comes back as a provider-specific numeric type, so
                        // Convert.ToInt32 normalises it before the zero test.
                        result = Convert.ToInt32(cmd.ExecuteScalar());
                }
            }

            return result == 0;
        }

        public List<Cap> GetCapList(string comune)
        {
            List<Cap> result = new List<Cap>();
            using (DbConnection con = CreateConnection())
            {
                // Matches the name against both comu_cap and com2_cap, each as given and with
                // hyphens turned into spaces. DISTINCT collapses rows that repeat the same code,
                // name and province.
                string query = @"SELECT DISTINCT capi_cap, comu_cap, prov_cap FROM tab_cap " +
                                " WHERE comu_cap = @comu_cap OR comu_cap = @comu_cap_nodash" +
                                " OR com2_cap = @com2_cap OR com2_cap = @com2_cap_nodash";
                using (DbCommand cmd = con.CreateCommand())
                {
                    cmd.CommandText = query;
                    AddParameter(cmd, "@comu_cap", DbType.String, comune.ToUpper());
                    // Example: "Sant-Anna" is sent as "SANT-ANNA" for the plain parameters and as
                    // "SANT ANNA" for the nodash ones. A null comune throws on ToUpper before any
                    // query runs.
                    AddParameter(cmd, "@comu_cap_nodash", DbType.String, comune.ToUpper().Replace('-', ' '));
                    AddParameter(cmd, "@com2_cap", DbType.String, comune.ToUpper());
                    AddParameter(cmd, "@com2_cap_nodash", DbType.String, comune.ToUpper().Replace('-', ' '));
                    using (DbDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Cap c = RetrieveEntry(reader);
                            result.Add(c);
                        }
                    }
                }
            }

            // Results are ordered ascending by Id after reading, because the query has no ORDER
            // BY.
            result.Sort(
                delegate(Cap p1, Cap p2) { return p1.Id.CompareTo(p2.Id); }
            );
            return result;
        }

        private Cap RetrieveEntry(DbDataReader reader)
        {
            // Convert.ToString turns a DBNull column into an empty string instead of failing, so a
            // row with a NULL name or province still yields a Cap.
            Cap c = new Cap((string)Convert.ToString(reader["capi_cap"]), 
                                                    (string)Convert.ToString(reader["comu_cap"]), 
                                                    (string)Convert.ToString(reader["prov_cap"]));
            
            return c;
        }

        /// <summary>
        /// Verifica la validità di un CAP per un certo comune
        /// </summary>
        /// <param name="Comune">Comune</param>
        /// <param name="Ncap">CAP del comune in questione</param>
        public bool CapIsValid(string Comune, string Ncap)
        {
            // Counts rows where the uppercased municipality and the code both match exactly. Only
            // comu_cap is checked, not com2_cap or the hyphen-free form used by GetCapList. A null
            // Ncap is sent as an empty string, while a null Comune throws on ToUpper.
            using (DbConnection con = CreateConnection())
            {
                string sql = "SELECT COUNT(*) FROM tab_cap WHERE comu_cap = @comu_cap AND capi_cap = @capi_cap";
                using (DbCommand cmd = con.CreateCommand())
                {
                    cmd.CommandText = sql;
                    AddParameter(cmd, "@comu_cap", DbType.String, Comune.ToUpper());
                    AddParameter(cmd, "@capi_cap", DbType.String, Ncap ?? string.Empty);
                    return Convert.ToInt32(cmd.ExecuteScalar()) != 0;
                }
            }
        }

        /// <summary>
        /// Nothing to release, because each method disposes its own connection and command.
        /// </summary>
        public void Dispose()
        {
            
        }
    }
}
