/*
 * Builds the read queries for a synchronization step. They cover table schema metadata, and rows
 * of patients, families, agenda, phone, users, options and the delstory log that changed after a
 * release timestamp. They also search for patients shared across user networks. Most methods fill
 * a name-to-value parameter dictionary and pass the SQL to the reader(connection, query,
 * parameters) overload of this class. A few pass an ICriterion to Provider.GetReader, and the two
 * AFT searches build their own DbCommand. Returned readers run on the caller's connection, which
 * must stay open while they are read; only GetPatientsCodeToSync opens and disposes its own
 * connection.
 */
using Beans;
using Elvetia.SqlFilter.Criterion;
using MilleBridge.DBModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using static MilleBridge.MilleBridgeUtility;

namespace MilleBridge
{
    public partial class MilleDbStorage : BaseDao, IDisposable
    {
        /// <summary> legge i metadati sullo schema di una tabella </summary>
        /// <param name="connection"></param>
        /// <param name="tabel_name"></param>
        /// <returns></returns>
        public List<SchemaField> GetTablesSchema(DbConnection connection, string tabel_name)
        {
            // Turns each row of the GetSchemaTable reader into a SchemaField, reading the columns
            // column_name, is_nullable, data_type and character_maximum_length by name. The reader
            // is disposed when the loop ends, and a reader with no rows yields an empty list.
            List<SchemaField> schemaes = new List<SchemaField>();
            using (DbDataReader reader = GetSchemaTable(connection, tabel_name))
            {
                while (reader.Read())
                {
                    SchemaField field = new SchemaField();

                    field.Name = reader["column_name"].ToString();
                    // Nullable is resolved in this order: NULL or DBNull means nullable; an empty
                    // string is logged as a warning and treated as nullable; otherwise the value
                    // is trimmed and upper-cased, and only YES counts as nullable. For example "
                    // yes " becomes "YES" and gives true, while "NO" gives false. Any exception in
                    // this block is logged at debug level, Nullable is not assigned by this code,
                    // and the field is still added.
                    try
                    {
                        object nullable = reader["is_nullable"];
                        if (nullable != null && nullable != DBNull.Value)
                        {
                            string nullable_s = nullable.ToString();
                            if (string.IsNullOrEmpty(nullable_s))
                            {
                                if (logger.IsWarnEnabled) logger.Warn(field.Name + "nullable unknown");
                                field.Nullable = true;
                            }
                            else if ("YES".Equals(nullable_s.ToUpperInvariant().Trim()))
                                field.Nullable = true;
                            else
                                field.Nullable = false;
                        }
                        else
                        {
                            field.Nullable = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Debug(this, ex);
                    }


                    // Unlike is_nullable, data_type and character_maximum_length are read outside
                    // the try block, so a missing column or a failed conversion here ends the
                    // whole call with an exception.
                    field.DataType = reader["data_type"].ToString();

                    object character_maximum_length = reader["character_maximum_length"];
                    // length is assigned only when the column reports a maximum character length;
                    // otherwise it keeps whatever default SchemaField gives it.
                    if (character_maximum_length != null && character_maximum_length != DBNull.Value)
                    {
                        field.length = Convert.ToInt32(character_maximum_length);
                    }
                    schemaes.Add(field);
                }
            }

            return schemaes;
        }

        DbDataReader readerFamiglie(DbConnection connection, string codice, DateTime time_rilascio)
        {
            // Selects the famiglie row linked to patient codice through nos_002.cod_fam, and only
            // if its time_last is strictly after time_rilascio. A patient with no matching family,
            // or an unchanged family, gives an empty reader.
            string query = "select f.* from famiglie as f join nos_002 n on f.cod_fam = n.cod_fam " +
            $" where n.codice = @codice and f.time_last > @time_last";
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("@codice", codice);
            parameters.Add("@time_last", time_rilascio);
            return this.reader(connection, query, parameters);
        }


        DbDataReader readerPazienti(DbConnection connection, string codice, DateTime time_rilascio)
        {
            // Returns two kinds of pazienti rows. The first is the patient codice itself, only
            // when its time_last is after time_rilascio. The second is the head of its family
            // (famiglie.code_capo), always returned with no time check. The left outer join keeps
            // a patient without a family; then f.code_capo is NULL and only the patient's own row
            // can match. If the patient is its own family head, the row matches through p.codice =
            // n.codice and the time check applies.
            string query = "select p.* from nos_002 n left outer join famiglie f on n.cod_fam = f.cod_fam " +
            "join pazienti p on n.codice = p.codice or p.codice = f.code_capo" +
            $" where n.codice = @codice and (n.codice = p.codice and p.time_last > @time_last or n.codice <> p.codice)";
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("@codice", codice);
            parameters.Add("@time_last", time_rilascio);
            return this.reader(connection, query, parameters);
        }


        List<pazienti> GetPatientsDetailToSync(DbConnection connection, string userid)
        {
            // Maps every row of readerMyLocalPatients onto pazienti objects through
            // DataReaderMapToList. The empty list created first is replaced by the mapped one, and
            // the reader is disposed before returning.
            List<pazienti> list = new List<pazienti>();
            using (DbDataReader reader = readerMyLocalPatients(connection, userid))
            {
                list = MilleBridgeUtility.DataReaderMapToList<pazienti>(reader);
            }
            return list;
        }
        public List<string> GetPatientsCodeToSync(string userid)
        {
            // Returns the patient codes assigned to userid on a connection this method opens
            // itself. Because of the nested using order, the reader is disposed before the
            // connection.
            List<string> list = new List<string>();
            using (DbConnection connection = CreateConnection())
            using (DbDataReader reader = readerPatientKey(connection, userid))
            {
                while (reader.Read())
                {
                    try
                    {
                        // Only column 0 (pazienti.codice) is read. A row that throws here is
                        // skipped silently, and the loop goes on with the next one.
                        list.Add(Convert.ToString(reader[0]));
                    }
                    catch { }
                }
            }
            return list;
        }
        List<PatientKey> GetPatientKeyToSync(DbConnection connection, string userid)
        {
            // Runs the same query as GetPatientsCodeToSync, but on the caller's connection, and
            // wraps each code in a PatientKey.
            List<PatientKey> list = new List<PatientKey>();
            using (DbDataReader reader = readerPatientKey(connection, userid))
            {
                while (reader.Read())
                {
                    try
                    {
                        PatientKey patientKey = new PatientKey();
                        patientKey.codice = Convert.ToString(reader[0]);
                        patientKey.userid = string.Empty;
                        list.Add(patientKey);
                    }
                    catch { }
                }
            }
            return list;
        }

        DbDataReader readerMyLocalPatients(DbConnection connection, string userid)
        {
            // Uses an implicit inner join: a patient appears once for each nos_002 row with the
            // same codice whose pa_medi equals userid. Patients without such a row are left out.
            const string query_template = "select pazienti.* from pazienti, nos_002 where pazienti.codice = nos_002.codice and nos_002.pa_medi = @userid";

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("@userid", userid);

            return reader(connection, query_template, parameters);
        }
        DbDataReader readerPatientKey(DbConnection connection, string userid)
        {
            // Applies the same filter as readerMyLocalPatients but returns only codice and
            // pa_medi. GetPatientsCodeToSync and GetPatientKeyToSync read column 0 by position, so
            // codice must stay the first selected column.
            const string query_template = "select pazienti.codice, nos_002.pa_medi from pazienti, nos_002 where pazienti.codice = nos_002.codice and nos_002.pa_medi = @userid";

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("@userid", userid);

            return reader(connection, query_template, parameters);
        }


        DbDataReader reader(DbConnection connection, string table_name, string codice)
        {
            // The reader overloads below share one pattern. table_name is written into the SQL
            // text, so it must be a plain table identifier, while codice and the other values are
            // bound as parameters.
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("@codice", codice);

            // Returns every row of the table for the patient, with no time filter.
            string query = $"select * from {table_name} where codice = @codice";
            return reader(connection, query, parameters);
        }
        DbDataReader reader(DbConnection connection, string table_name, string codice, string rowid)
        {
            // Narrows the result to a single record by rowid as well as codice; rowid is bound as
            // a string.
            string query = $"select * from {table_name} where codice = @codice and rowid = @rowid";
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("@codice", codice);
            parameters.Add("@rowid", rowid);

            return reader(connection, query, parameters);
        }
        DbDataReader reader(DbConnection connection, string table_name, string codice, DateTime time_rilascio)
        {
            // Incremental variant: only rows whose time_last is strictly later than time_rilascio
            // are returned, so a row stamped exactly at time_rilascio is not read again.
            string query = $"select * from {table_name} where codice = @codice and time_last > @time_last";
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("@codice", codice);
            parameters.Add("@time_last", time_rilascio);
            return reader(connection, query, parameters);
        }
        DbDataReader reader(DbConnection connection, string table_name, string codice, DateTime time_rilascio, string condizione)
        {
            // condizione is appended as raw text right after the time filter, separated only by a
            // space. It must therefore begin with its own connective or clause, for example " and
            // tipo = 'x'" or " order by time_last".
            string query = $"select * from {table_name} where codice = @codice and time_last > @time_last " + condizione;
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("@codice", codice);
            parameters.Add("@time_last", time_rilascio);
            return reader(connection, query, parameters);
        }

        DbDataReader readerPhone(DbConnection connection, string userId, DateTime myReleaseTime, DateTime oppositeReleaseTime)
        {
            // The window is time_last > myReleaseTime and time_last <> oppositeReleaseTime. With
            // myReleaseTime 10:00 and oppositeReleaseTime 10:05, rows stamped 10:03 and 10:07 are
            // returned. A row stamped exactly 10:05 is excluded, and one stamped 10:00 fails the
            // strict comparison. The same pair of bounds recurs in the agenda, user and option
            // readers.
            string query = "select * from phone where utente = @userId and time_last > @time_last and time_last <> @release_time";
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("@userId", userId);
            parameters.Add("@time_last", myReleaseTime);
            parameters.Add("@release_time", oppositeReleaseTime);

            return reader(connection, query, parameters);
        }
        DbDataReader readerCrossAge(DbConnection connection, string userId, DateTime myReleaseTime, DateTime oppositeReleaseTime)
        {
            // The subquery finds the agenda ids linked to userId through crossage whose agenda row
            // falls in the release window. The outer query then returns every crossage row for
            // those agendas, including rows belonging to other users.
            string query = "select * from crossage" +
            " where crossage.agenda_id in" +
            " (select distinct agenda.agenda_id from agenda join crossage on agenda.agenda_id = crossage.agenda_id" +
            " where crossage.userid = @userId and agenda.time_last > @time_last and agenda.time_last <> @release_time)";
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("@userId", userId);
            parameters.Add("@time_last", myReleaseTime);
            parameters.Add("@release_time", oppositeReleaseTime);

            return reader(connection, query, parameters);
        }
        DbDataReader readerAgendae(DbConnection connection, string userId, DateTime myReleaseTime, DateTime oppositeReleaseTime)
        {
            // Reuses the agenda-id subquery of readerCrossAge but matches it against
            // agendae.rowid, so agendae rows are tied to agendas through their rowid column.
            string query = "select * from agendae where agendae.rowid in" +
            " (select distinct agenda.agenda_id from agenda join crossage on agenda.agenda_id =" +
            " crossage.agenda_id where crossage.userid = @userId and agenda.time_last > @time_last and agenda.time_last <> @release_time)";
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("@userId", userId);
            parameters.Add("@time_last", myReleaseTime);
            parameters.Add("@release_time", oppositeReleaseTime);

            return reader(connection, query, parameters);
        }


        DbDataReader readerAgenda(DbConnection connection, string userId, DateTime myReleaseTime, DateTime oppositeReleaseTime)
        {
            // The join returns the agenda columns followed by the crossage columns, so agenda_id
            // appears twice in the result. Since crossage is restricted to userId, each agenda
            // appears once per crossage row of that user.
            string query = "select * from agenda join crossage on agenda.agenda_id = crossage.agenda_id where crossage.userid = @userId and agenda.time_last > @time_last and agenda.time_last <> @release_time";
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("@userId", userId);
            parameters.Add("@time_last", myReleaseTime);
            parameters.Add("@release_time", oppositeReleaseTime);
            return reader(connection, query, parameters);
        }

        DbDataReader readerUtStory(DbConnection connection, DateTime myReleaseTime, DateTime oppositeReleaseTime, string userid)
        {


            // unnest(ARRAY[...]) is PostgreSQL syntax that turns the three userid columns of each
            // joined row into three separate rows. The IN list therefore holds the nos_002,
            // pazienti and cart_visite user ids of every patient assigned to userid. The left join
            // keeps patients without visits, and their NULL v.userid matches nothing. The coalesce
            // check drops rows with a NULL or empty u.userid, and the usual release window
            // applies.
            string query = "SELECT * FROM ut_story u WHERE u.userid IN ( ";
            query += "SELECT(unnest(ARRAY[n.userid, p.userid, v.userid])) ";
            query += "FROM nos_002  n ";
            query += "JOIN pazienti p on p.codice = n.codice ";
            query += "LEFT JOIN cart_visite v on n.codice = v.codice ";
            query += "WHERE pa_medi = @userid ) ";
            query += "AND coalesce(u.userid, '') <> ''  AND u.time_last > @time_last AND u.time_last<> @release_time";

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("@userid", userid);
            parameters.Add("@time_last", myReleaseTime);
            parameters.Add("@release_time", oppositeReleaseTime);
            return reader(connection, query, parameters);
        }
        DbDataReader readerUtStoryByPatient(DbConnection connection, string codice, DateTime time_rilascio)
        {
            // Collects user ids the same way, but for the single patient codice. Here
            // time_rilascio only limits which visits contribute (v.data_upd > time_rilascio).
            // n.userid and p.userid always contribute, and the selected ut_story rows are not
            // filtered by their own time_last.
            string query = "SELECT * FROM ut_story u WHERE u.userid IN( ";
            query += "SELECT(unnest(ARRAY[n.userid, p.userid, v.userid])) ";
            query += "FROM nos_002  n ";
            query += "JOIN pazienti p on p.codice = n.codice ";
            query += "LEFT JOIN cart_visite v on p.codice = v.codice AND v.data_upd > @time_last ";
            query += "LEFT JOIN ut_story uu on uu.userid = v.userid  AND uu.time_last > @time_last ";
            query += "WHERE n.codice = @patient)  ";
            query += "AND coalesce(u.userid, '') <> '' ";

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("@patient", codice);
            parameters.Add("@time_last", time_rilascio);
            return reader(connection, query, parameters);
        }

        DbDataReader readerUserForSync(DbConnection connection, string userid, DateTime myReleaseTime, DateTime oppositeReleaseTime)
        {
            #region
            // Builds the select list from the public properties of users_for_sync, so every
            // property name must be an existing column of users. For properties a and b the loop
            // yields "a,b,", and Substring drops the final comma to give "a,b". A type with no
            // public properties would make Substring(0, -1) throw ArgumentOutOfRangeException.
            string columns = string.Empty;
            users_for_sync obj = new users_for_sync();
            foreach (PropertyInfo propertyInfo in obj.GetType().GetProperties())
            {
                columns += propertyInfo.Name;
                columns += ",";
            }
            columns = columns.Substring(0, columns.Length - 1);
            #endregion

            // Selects only that userid's row, and still applies the release window, so an
            // unchanged user yields an empty reader.
            var query = $"select {columns} from users where userid = @userId and time_last > @time_last and time_last <> @release_time";
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("@userId", userid);
            parameters.Add("@time_last", myReleaseTime);
            parameters.Add("@release_time", oppositeReleaseTime);

            return reader(connection, query, parameters);
        }

        DbDataReader readerGenericUserOpzioni(DbConnection connection, string whereCondition)
        {
            // "where 1=1" lets the optional condition always be joined with " AND ".
            // whereCondition is raw SQL text, and null or empty returns every user_opzioni row. No
            // parameters are bound, so the condition cannot reference any.
            string query = "select * from user_opzioni where 1=1";

            if (!string.IsNullOrEmpty(whereCondition))
            {
                query = query + " AND " + whereCondition;
            }

            return reader(connection, query, new Dictionary<string, object>());
        }
        DbDataReader readerGenericUserOpzioni(DbConnection connection, string userid, string whereCondition)
        {
            // Works like the overload above but is scoped to one userid, bound as @userId; the
            // extra condition is still appended as raw SQL.
            string query = "select * from user_opzioni where userid = @userId";
            if (!string.IsNullOrEmpty(whereCondition))
            {
                query = query + " AND " + whereCondition;
            }

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("@userId", userid);

            return reader(connection, query, parameters);
        }

        DbDataReader readerUserOpzioni(DbConnection connection, string userid, DateTime myReleaseTime, DateTime oppositeReleaseTime)
        {
            // In LIKE, _ matches any single character and % any sequence. So 'PRF_%' excludes
            // options made of PRF plus at least one more character, such as PRF_A and also PRFX,
            // but not PRF alone. 'PROT%' excludes every option starting with PROT, including PROT
            // itself.
            string query = "select * from user_opzioni where userid = @userId " +
                " AND NOT opzione like 'PRF_%' AND NOT opzione like 'PROT%' and time_last > @time_last and time_last <> @release_time";
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("@userId", userid);
            parameters.Add("@time_last", myReleaseTime);
            parameters.Add("@release_time", oppositeReleaseTime);

            return reader(connection, query, parameters);
        }

        DbDataReader readerAgendaDeletedDelStory(DbConnection connection, string userid, DateTime time_rilascio)
        {
            // The table name 'agenda' is bound as the @agenda parameter rather than written
            // inline. Rows must also pass the data_upd bound computed from now(), and have
            // time_last after time_rilascio.
            string query = "select * from delstory where tabella = @agenda and userid = @userId and data_upd > now() - 90 and time_last > @time_last";
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("@agenda", "agenda");
            parameters.Add("@userId", userid);
            parameters.Add("@time_last", time_rilascio);
            return reader(connection, query, parameters);
        }

        DbDataReader readerPhoneDeletedDelStory(DbConnection connection, string userid, DateTime time_rilascio)
        {
            // Performs the same deletion-log lookup as readerAgendaDeletedDelStory, with tabella
            // bound to 'phone'.
            string query = "select * from delstory where tabella = @phone and userid = @userId and data_upd > now() - 90 and time_last > @time_last";

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("@phone", "phone");
            parameters.Add("@userId", userid);
            parameters.Add("@time_last", time_rilascio);
            return reader(connection, query, parameters);
        }

        DbDataReader readerPatientDeletedDelStory(DbConnection connection, string userid, DateTime time_rilascio)
        {
            // DISTINCT ON (codice) is PostgreSQL syntax. It keeps one row per patient code across
            // both 'pazienti' and 'accorpa_pazienti' entries, so a code with entries in both is
            // reported once. PostgreSQL requires the ORDER BY to start with the DISTINCT ON
            // expression, which is why the rows are sorted by codice.
            string query = "SELECT DISTINCT ON (codice) ds_id, riga_id, tabella, codice, data_upd, time_last, userid, accorpato_su ";
            query += "FROM delstory  WHERE tabella in ('pazienti', 'accorpa_pazienti') AND userid = @userId AND time_last > @time_last ORDER BY codice";

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("@userId", userid);
            parameters.Add("@time_last", time_rilascio);
            return reader(connection, query, parameters);
        }
        #region ReaderDelStory

        DbDataReader readerDelStory(DbConnection connection, string codice, DateTime time_rilascio)
        {
            // The WHERE is built from ICriterion objects instead of SQL text. It reads (codice =
            // codice OR accorpato_su = codice) AND userid <> the literal "WANIMPL" AND time_last >
            // time_rilascio. Provider.GetReader receives the base select, this criterion and the
            // "order by tabella" suffix, so the rows come grouped by table name.
            string query = $"select * from delstory";

            //own deletion or data of accorpated patient
            ICriterion codiceCriterion = Restrictions.Eq("codice", DbType.String, codice);
            ICriterion accorpatoCriterion = Restrictions.Eq("accorpato_su", DbType.String, codice);
            ICriterion mergeCriterion = Restrictions.Or(codiceCriterion, accorpatoCriterion);

            ICriterion userCriterion = Restrictions.NotEq("userid", DbType.String, "WANIMPL");
            ICriterion timeCriterion = Restrictions.Gt("time_last", DbType.DateTime, time_rilascio);

            ICriterion criterion = Restrictions.And(mergeCriterion, userCriterion, timeCriterion);

            return Provider.GetReader(connection, query, criterion, "order by tabella");
        }
        DbDataReader readerDelStoryAgenda(DbConnection connection, string userid, DateTime time_rilascio)
        {
            // Compares riga_id with userid, restricted to tabella 'agenda' and to time_last after
            // time_rilascio; both values are bound as parameters.
            Dictionary<string, object> parameters = new Dictionary<string, object>();

            parameters.Add("@userid", userid);
            parameters.Add("@time_last", time_rilascio);

            string query = $"select * from delstory where riga_id = @userid and tabella = 'agenda' and time_last > @time_last";

            return reader(connection, query, parameters);
        }

        DbDataReader readerDelStoryAgenda(DbConnection connection, List<string> codici)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();



            // The codes go into the IN list through Quote instead of parameters, so the dictionary
            // stays empty. For ["A","B"] the loop yields "in (" + Quote("A") + "," + Quote("B") +
            // ",", and Remove cuts at the last comma before ") " closes the list. An empty codici
            // leaves no comma, so LastIndexOf returns -1 and Remove throws
            // ArgumentOutOfRangeException; at least one code is needed. There is no time filter.
            string query = "select * from delstory where tabella = 'agenda' and codice in (";
            foreach (string codice in codici)
            {
                query = query + Quote(codice) + ",";
            }
            query = query.Remove(query.LastIndexOf(","));
            query += ") ";

            return reader(connection, query, parameters);
        }

        private DbDataReader readerDelStoryTable(DbConnection connection, string userid, List<string> tables, DateTime time_rilascio)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();

            // Each table name gets its own placeholder. For ["agenda","phone"] the loop builds
            // "@tab0,@tab1", binding @tab0 to agenda and @tab1 to phone, which gives "tabella in(
            // @tab0,@tab1 )". An empty list leaves nothing inside in( ), so at least one table is
            // needed.
            string table_cond = "";
            parameters.Add("@userid", userid);
            parameters.Add("@time_last", time_rilascio);
            for (int i = 0; i < tables.Count; i++)
            {
                if (i != 0) table_cond += ",";
                string key_param_name = $"@tab{i}";
                table_cond += key_param_name;
                parameters.Add(key_param_name, tables[i]);
            }

            string query = $"select * from delstory where userid = @userid and tabella in( { table_cond } ) and time_last > @time_last";

            return reader(connection, query, parameters);
        }

        #endregion DelStory

        DbDataReader readerGettoni(DbConnection connection, string table_name, string codice, string origine)
        {
            // codice is matched against info_id, and the results are sorted by time_rilascio
            // descending, so the first row read is the most recent entry. table_name is written
            // into the SQL text.
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("@info_id", codice);
            parameters.Add("@origine", origine);

            string query = $"select * from { table_name} where info_id = @info_id and origine = @origine order by time_rilascio desc";
            return reader(connection, query, parameters);
        }
        DbDataReader readerGettoni(DbConnection connection, string table_name, string codice, string origine, string tipo)
        {
            // Works like the overload above, with an extra tipo filter bound as a parameter.
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("@info_id", codice);
            parameters.Add("@origine", origine);
            parameters.Add("@tipo", tipo);

            string query = $"select * from {table_name} where info_id = @info_id and origine = @origine and tipo = @tipo order by time_rilascio desc";
            return reader(connection, query, parameters);
        }

        DbDataReader readerPharmaBookFull(DbConnection connection, Dictionary<string, string> mapFilter)
        {
            // Each non-empty filter value becomes a prefix match "key like Quote(value%)", with
            // the key written in as a column name. For {col: "AB"} the condition is "WHERE col
            // like " + Quote("AB%"). Entries with null or empty values add no comparison, and no
            // parameters are bound.
            string condition = "";
            if (mapFilter != null && mapFilter.Count > 0)
            {
                condition += "WHERE ";
                bool first = true;
                foreach (var property in mapFilter)
                {
                    if (!first) condition += "AND ";

                    if (!string.IsNullOrEmpty(property.Value))
                    {
                        condition = condition + property.Key + " like " + Quote(property.Value + '%') + " ";
                        first = false;
                    }
                }
            }

            string query = $"select * from pharmabook_full_upd {condition}";
            return reader(connection, query, new Dictionary<string, object>());
        }

        DbDataReader readerLastCatalogo(DbConnection connection, Dictionary<string, string> mapFilter)
        {
            // Uses the same prefix-filter construction as readerPharmaBookFull, applied to
            // cataloghi.
            string condition = "";
            if (mapFilter != null && mapFilter.Count > 0)
            {
                condition += "WHERE ";
                bool first = true;
                foreach (var property in mapFilter)
                {
                    if (!first) condition += "AND ";

                    if (!string.IsNullOrEmpty(property.Value))
                    {
                        condition = condition + property.Key + " like " + Quote(property.Value + '%') + " ";
                        first = false;
                    }
                }
            }

            string query = $"select * from cataloghi {condition}";
            return reader(connection, query, new Dictionary<string, object>());
        }


        IDataReader FindPatients(DbConnection connection, ICriterion filter, int maxresult)
        {
            // A negative maxresult means no limit, and null is passed to GetReader. A value of 50
            // gives "LIMIT 50", while 0 gives "LIMIT 0" and no rows. JOIN ... USING(codice) merges
            // the shared key into a single codice column, and filter supplies the WHERE.
            string limit = null;
            if (maxresult >= 0) limit = "LIMIT " + maxresult.ToString();
            string query = "SELECT pazienti.*, nos_002.* from pazienti JOIN nos_002 USING(codice)";

            return this.Provider.GetReader(connection, query, filter, limit);
        }

        DbDataReader FindVirtual(DbConnection connection, ICriterion filter)
        {
            // Reads cart_virtual filtered only by the given criterion, with no ordering or limit.
            string query = "SELECT * from cart_virtual";
            return this.Provider.GetReader(connection, query, filter, null);
        }

        IDataReader FindNetworkPatientsForAFT(DbConnection connection, Dictionary<string, string> mapFilter, bool onlyMine,
            string userId, bool mostraDeceduti, bool mostraRevocati, bool mostraSoloSSN, int maxresult, List<string> equalsField)
        {
            // Searches patients whose doctor shares a users_accessi_pubblici group with the
            // requesting userId; onlyMine switches the search to the requester's own patients. The
            // command is disposed when the using block ends, and the returned reader is the
            // caller's to dispose.
            DbDataReader dataReader = null;
            string condition = "";

            using (DbCommand command = connection.CreateCommand())
            {
                // The condition always starts from the requester's @ID, so every later fragment
                // can begin with AND.
                condition += "WHERE u.userid = @ID ";
                if (mapFilter != null && mapFilter.Count > 0)
                {
                    foreach (var property in mapFilter)
                    {
                        // Each non-empty filter value adds one clause and one parameter named
                        // after its key, so keys must be valid column and parameter names. Keys
                        // listed in equalsField use =; the others use PostgreSQL ilike as a
                        // case-insensitive prefix match. For example, {cognome: "ros"} gives "AND
                        // cognome ilike @cognome" with the value "ros%", which matches both Rossi
                        // and ROSSO.
                        if (!string.IsNullOrEmpty(property.Value))
                        {
                            condition += "AND ";

                            DbParameter param = CreateParameter(command, "@" + property.Key, DbType.String);

                            condition += property.Key;
                            if (equalsField != null && equalsField.Contains(property.Key))
                            {
                                condition = condition + " = @" + property.Key + " ";
                                param.Value = property.Value;
                            }
                            else
                            {
                                condition = condition + " ilike @" + property.Key + " ";
                                param.Value = property.Value + '%';
                            }
                            command.Parameters.Add(param);
                        }
                    }
                }

                // When mostraDeceduti or mostraRevocati is false, patients with a death date or a
                // revocation date are removed. When mostraSoloSSN is true, only pa_convenzione 'S'
                // is kept.
                if(!mostraDeceduti)
                {
                    condition += " AND pazienti.decesso is null ";
                }
                if(!mostraRevocati)
                {
                    condition += " AND nos_002.pa_drevoca is null ";
                }
                if(mostraSoloSSN)
                {
                    condition += " AND pazienti.pa_convenzione = 'S' ";
                }

                //LIMIT FILTER
                if (maxresult >= 0)
                {
                    // LIMIT is appended to condition, and condition closes the query text, so
                    // LIMIT stays the last clause. A negative maxresult means no limit, while 0
                    // returns no rows.
                    condition += "LIMIT @maxresult";

                    DbParameter param = CreateParameter(command, "@maxresult", DbType.Int32);
                    param.Value = maxresult;
                    command.Parameters.Add(param);
                }

                // privacy is decided in order. A consenso_aft row with attivata '0' gives 1. A
                // network with tipo_rete '2' and no consenso_aft value gives -1. attivata '1'
                // gives 4. Otherwise it is the highest active authorization level: titolare 1,
                // collaboratori 2, esterni 3, or 0 if none. For example, active collaboratori and
                // esterni authorizations without consenso_aft, in a network of another type, give
                // MAX(2,3) = 3. onlyMine switches the apAltri join between = and <> on u.userid.
                string query = $@"SELECT distinct pazienti.codice, pazienti.cognome, pazienti.nome, pazienti.codice_fiscale, pazienti.nascita, 
    				altroUser.userid, altroUser.nomeuser, altroUser.cognomeuser, altroUser.ut_cf as cfMedico, 
CASE
    WHEN au_aft.attivata = '0' THEN 1
    WHEN ap.tipo_rete = '2'
           AND COALESCE(au_aft.attivata,'') = '' THEN -1
    WHEN au_aft.attivata = '1' THEN 4
    ELSE COALESCE(au_livello, 0)
END as privacy,
    				{Quote(userId)} as IdMedicoRichiedente,
			pazienti.pa_convenzione as TipoConvenzione, 
			nos_002.pa_drevoca as DataRevoca,
			pazienti.decesso as DataDecesso
				FROM users u 
				JOIN users_accessi_pubblici apMiei ON u.userid = apMiei.userid 
				JOIN users_accessi_pubblici apAltri ON apMiei.accesso_pubblico = apAltri.accesso_pubblico AND apAltri.userid { (onlyMine ? " = " : " <> ") } u.userid 
				JOIN users altroUser ON apAltri.userid = altroUser.userid 
				JOIN (nos_002 JOIN pazienti ON nos_002.codice = pazienti.codice) ON nos_002.pa_medi = altroUser.userid
				JOIN accessi_pubblici ap ON apMiei.accesso_pubblico = ap.accesso_pubblico
				LEFT OUTER JOIN autorizzazioni au_aft ON nos_002.codice = au_aft.codice AND au_aft.tipo = 'consenso_aft'
				LEFT OUTER JOIN (SELECT codice, MAX(CASE WHEN au.tipo IS NULL THEN 0 WHEN au.tipo = 'titolare' THEN 1 WHEN au.tipo = 'collaboratori' THEN 2 WHEN au.tipo = 'esterni' THEN 3 END) au_livello
                FROM autorizzazioni au WHERE au.attivata = '1' AND au.tipo IN ('collaboratori', 'esterni', 'titolare')
					GROUP BY codice) au_accessi
                      ON nos_002.codice = au_accessi.codice
			{condition}";

                command.CommandText = query;

                //userId
                DbParameter id = CreateParameter(command, "@ID", DbType.String);
                // @ID is added after CommandText is assigned; ADO.NET binds parameters when
                // ExecuteReader runs, so this order makes no difference.
                id.Value = userId;
                command.Parameters.Add(id);



                // ExecuteReader runs inside the using block, and the reader it returns is handed
                // to the caller.
                dataReader = command.ExecuteReader();
            }
            return dataReader;
        }

        IDataReader FindNetworkPatientsForAFT_New(DbConnection connection, Dictionary<string, string> mapFilter, bool onlyMine,
            string userId, bool mostraDeceduti, bool mostraRevocati, bool mostraSoloSSN, int maxresult, List<string> equalsField)
        {
            // Runs the same search as FindNetworkPatientsForAFT, but starts from the doctors
            // (altroUser) and restricts nos_002.pa_medi afterwards. The network type and
            // authorization level are computed with correlated subqueries per patient instead of
            // joins.
            DbDataReader dataReader = null;
            string condition = "";

            using (DbCommand command = connection.CreateCommand())
            {
                if (mapFilter != null && mapFilter.Count > 0)
                {
                    foreach (var property in mapFilter)
                    {
                        if (!string.IsNullOrEmpty(property.Value))
                        {
                            // The first non-empty filter gets no AND prefix, so condition begins
                            // directly with a column name after WHERE; every later filter is
                            // prefixed with AND. Whether a filter uses = or an ilike prefix match
                            // depends on equalsField.
                            condition += string.IsNullOrWhiteSpace(condition)? "": "AND ";

                            DbParameter param = CreateParameter(command, "@" + property.Key, DbType.String);

                            condition += property.Key;
                            if (equalsField != null && equalsField.Contains(property.Key))
                            {
                                condition = condition + " = @" + property.Key + " ";
                                param.Value = property.Value;
                            }
                            else
                            {
                                condition = condition + " ilike @" + property.Key + " ";
                                param.Value = property.Value + '%';
                            }
                            command.Parameters.Add(param);
                        }
                    }
                }

                if(!mostraDeceduti)
                {
                    condition += " AND pazienti.decesso is null ";
                }
                if(!mostraRevocati)
                {
                    condition += " AND nos_002.pa_drevoca is null ";
                }
                if(mostraSoloSSN)
                {
                    // Unlike FindNetworkPatientsForAFT, the SSN filter accepts pa_convenzione 'S'
                    // or 'E'.
                    condition += " AND pazienti.pa_convenzione in ('S', 'E') ";
                }

                
                // IdMedicoRichiedente comes from the bound @ID rather than a quoted literal. The
                // tipo_rete subquery looks for a public-access group shared by the requester and
                // the patient's doctor, keeping one row with LIMIT 1. When it returns '2' and
                // consenso_aft has no attivata value, privacy is -1. The level subquery is
                // correlated on pazienti.codice and uses the same mapping: titolare 1,
                // collaboratori 2, esterni 3, else 0. FROM no longer joins the group tables, and
                // no DISTINCT is applied.
                string query = $@"SELECT pazienti.codice, pazienti.cognome, pazienti.nome, pazienti.codice_fiscale, pazienti.nascita, 
    				altroUser.userid, altroUser.nomeuser, altroUser.cognomeuser, altroUser.ut_cf as cfMedico, @ID as IdMedicoRichiedente,
                    pazienti.pa_convenzione as TipoConvenzione, 
			        nos_002.pa_drevoca as DataRevoca,
			        pazienti.decesso as DataDecesso,
                    CASE
                        WHEN au_aft.attivata = '0' THEN 1 
                        WHEN ( SELECT ap.tipo_rete 
                            FROM users_accessi_pubblici AS apMiei, users_accessi_pubblici AS apAltri, accessi_pubblici AS ap 
                            WHERE apMiei.userid=@ID 
                              AND apMiei.accesso_pubblico = apAltri.accesso_pubblico 
                              AND apMiei.accesso_pubblico = ap.accesso_pubblico 
							  AND apAltri.userid = nos_002.pa_medi
                              LIMIT 1
                              ) = '2'
                           AND COALESCE(au_aft.attivata,'') = '' THEN -1
                        WHEN au_aft.attivata = '1' THEN 4 
                        ELSE COALESCE(					
				(SELECT MAX(CASE WHEN au.tipo IS NULL THEN 0 WHEN au.tipo = 'titolare' THEN 1 WHEN au.tipo = 'collaboratori' THEN 2 WHEN au.tipo = 'esterni' THEN 3 END) au_livello
                FROM autorizzazioni au WHERE au.attivata = '1' AND au.tipo IN ('collaboratori', 'esterni', 'titolare')
					AND pazienti.codice = au.codice)
        ,0)END as privacy
				FROM users AS altroUser 
				JOIN (nos_002 JOIN pazienti ON nos_002.codice = pazienti.codice) ON nos_002.pa_medi = altroUser.userid
				LEFT OUTER JOIN autorizzazioni au_aft ON nos_002.codice = au_aft.codice AND au_aft.tipo = 'consenso_aft'
                    
            WHERE {condition}";

                // The ownership clause is appended after the WHERE text and begins with "and".
                // With onlyMine, pa_medi must be the requester. Otherwise pa_medi must be another
                // user who shares at least one public-access group with the requester.
                if (onlyMine)
                {
                    query = query + @"and nos_002.pa_medi = @ID ";
                }
                else
                {
                    query = query + @"and nos_002.pa_medi = ANY( SELECT apAltri.userid FROM users_accessi_pubblici AS apMiei, 
                        users_accessi_pubblici AS apAltri 
                        WHERE apMiei.userid=@ID AND apMiei.accesso_pubblico = apAltri.accesso_pubblico 
                          and apAltri.userid <> @ID) ";
                }

                //LIMIT FILTER
                if (maxresult >= 0)
                {
                    // LIMIT is always appended after the ownership clause, so it remains the final
                    // clause.
                    query += "LIMIT @maxresult";

                    DbParameter param = CreateParameter(command, "@maxresult", DbType.Int32);
                    param.Value = maxresult;
                    command.Parameters.Add(param);
                } 
                else
                {
                    //se non gli viene passato un valore si limita a 2000
                    query += "LIMIT @maxresult";

                    DbParameter param = CreateParameter(command, "@maxresult", DbType.Int32);
                    param.Value = 2000;
                    command.Parameters.Add(param);
                }

                // @ID is referenced in the select list, in both subqueries and in the ownership
                // clause, but is bound only once. A null userId is sent as DBNull.Value, and then
                // the = and ANY comparisons on pa_medi match no rows.
                DbParameter id = CreateParameter(command, "@ID", DbType.String);
                id.Value = (object)userId ?? DBNull.Value;
                command.Parameters.Add(id);

                // The command text is assigned only after every fragment, including LIMIT, has
                // been appended.
                command.CommandText = query;
                dataReader = command.ExecuteReader();
            }
            return dataReader;
        }
    }
}
