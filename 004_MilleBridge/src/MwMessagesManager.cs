/*
 * Keeps a table of XML notification messages, mw_messages, and picks the active ones by type and
 * region. CreateIfNotExists creates the table and its index the first time it finds none, then
 * calls InsertDefaultMessages to seed six rows: two for each MsgType, all with region "000" and
 * active flag "1". GetActiveMessage reads the active rows of one type for the requested region
 * plus "000". It drops the "000" rows whenever a region-specific one exists. Each method opens and
 * disposes its own connection through BaseDao.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Data;

using MilleBridge;
using Utility;
using System.Data.Common;

namespace MilleBridge
{
    public class MwMessagesManager : BaseDao, IDisposable
    {
        
        /// <summary>
        /// Member names are stored as text in the type column, both when seeding and when querying,
        /// so renaming a member stops existing rows from matching.
        /// </summary>
        public enum MsgType
        {
            MilleBookOldUser,
            MilleBookNoToken,
            MilleBookPwdScad
        }
        
        public MwMessagesManager(DBConnectionParams cnn_parameters) : 
                base(cnn_parameters)
        {
        }

        public void CreateIfNotExists()
        {
            // msg_code is the primary key, so each code can exist only once. data_upd and
            // time_last fall back to the database function now_ts() when an insert does not supply
            // them.
            string newTable = @"CREATE TABLE mw_messages (
	                                msg_code character varying(10) NOT NULL,
	                                message text,
	                                type character varying(20),
	                                region character varying(3),
	                                active character varying(1),
	                                data_upd timestamp without time zone DEFAULT now_ts(),
	                                time_last timestamp without time zone NOT NULL DEFAULT now_ts(),
	                                CONSTRAINT mw_messages_pkey PRIMARY KEY (msg_code)
                                )";

            // The index covers exactly the three columns GetActiveMessage filters on.
            string newIndex = @"CREATE INDEX mw_messages_type_region_active_idx ON mw_messages (type, region, active)";

            try
            {
                using (DbConnection con = CreateConnection())
                {
                    // Existence is checked by counting rows in systable whose table_name is
                    // mw_messages; any non-zero count skips both creation and seeding.
                    string queryExists = @"SELECT count(*) FROM systable WHERE table_name = 'mw_messages'";
                    using (DbCommand cmd = con.CreateCommand())
                    {
                        cmd.CommandText = queryExists;
                        bool tableExist = Convert.ToInt32(cmd.ExecuteScalar()) != 0;
                        if (!tableExist)
                        {
                            // The same command object runs the statements in order, table first
                            // and then index, because the index needs the table to exist.
                            cmd.CommandText = newTable;
                            cmd.ExecuteNonQuery();

                            cmd.CommandText = newIndex;
                            cmd.ExecuteNonQuery();

                            // Seeding runs only right after creation, on a connection of its own.
                            // If it throws, the table remains, so a later call finds it and does
                            // not seed again.
                            InsertDefaultMessages();
                        }

                    }
                }
            }
            catch (Exception e)
            {
                // Failures from the existence check, the DDL or the seeding all reach the caller.
                throw e;
            }


        }

        public void InsertDefaultMessages()
        {
            // Inserts six rows on one connection without a transaction. Because msg_code is the
            // primary key, calling this on a table that already holds these codes fails at the
            // first insert.
            using (DbConnection con = CreateConnection())
            {
                string insertMessage = @"INSERT INTO mw_messages (msg_code, message, type, region, active, data_upd, time_last) 
                                        VALUES (@msg_code, @message, @type, @region, @active, @data_upd, @time_last)";

                using (DbCommand cmd = con.CreateCommand())
                {
                    cmd.CommandText = insertMessage;

                    // Region, active flag and both timestamps are set once and shared by all six
                    // rows, so every row gets the same DateTime.Now values captured here.
                    AddParameter(cmd, "@region", DbType.String, "000");
                    AddParameter(cmd, "@active", DbType.String, "1");
                    AddParameter(cmd, "@time_last", DbType.DateTime, DateTime.Now);
                    AddParameter(cmd, "@data_upd", DbType.DateTime, DateTime.Now);

                    // The first row declares the three parameters that vary. Each later row only
                    // overwrites their values and executes the same command again.
                    AddParameter(cmd, "@msg_code", DbType.String, "MBOld001");
                    AddParameter(cmd, "@message", DbType.String, GetMsg_MBOldUser_1());
                    AddParameter(cmd, "@type", DbType.String, MsgType.MilleBookOldUser.ToString());
                    cmd.ExecuteNonQuery();

                    // Example: this second insert keeps region "000", active "1" and the
                    // timestamps from the first, and changes only the code, the XML text and the
                    // type.
                    cmd.Parameters["@msg_code"].Value = "MBOld002";
                    cmd.Parameters["@message"].Value = GetMsg_MBOldUser_2();
                    cmd.Parameters["@type"].Value = MsgType.MilleBookOldUser.ToString();
                    cmd.ExecuteNonQuery();

                    cmd.Parameters["@msg_code"].Value = "MBNoTok001";
                    cmd.Parameters["@message"].Value = GetMsg_MBNoToken_1();
                    cmd.Parameters["@type"].Value = MsgType.MilleBookNoToken.ToString();
                    cmd.ExecuteNonQuery();

                    cmd.Parameters["@msg_code"].Value = "MBNoTok002";
                    cmd.Parameters["@message"].Value = GetMsg_MBNoToken_2();
                    cmd.Parameters["@type"].Value = MsgType.MilleBookNoToken.ToString();
                    cmd.ExecuteNonQuery();

                    cmd.Parameters["@msg_code"].Value = "MBScad001";
                    cmd.Parameters["@message"].Value = GetMsg_MBPwdExpired_1();
                    cmd.Parameters["@type"].Value = MsgType.MilleBookPwdScad.ToString();
                    cmd.ExecuteNonQuery();

                    cmd.Parameters["@msg_code"].Value = "MBScad002";
                    cmd.Parameters["@message"].Value = GetMsg_MBPwdExpired_2();
                    cmd.Parameters["@type"].Value = MsgType.MilleBookPwdScad.ToString();
                    cmd.ExecuteNonQuery();
                }

            }
        }


        /// <summary>
        /// Returns a version 2.2 XML message. Each element, annotated by an inline XML comment,
        /// sets the id, recipient, when it shows, the buttons, what yes triggers, whether it can be
        /// disabled and whether the operation may continue. This one addresses the user themself,
        /// shows on Operations, cannot be disabled and does not allow continuing.
        /// </summary>
        private string GetMsg_MBOldUser_1()
        {
            return @"<?xml version=""1.0"" encoding=""UTF-8""?><message version=""2.2""><id>01001</id> <!-- id del messaggio, servirà per la memorizzazione del 'non mostrare più' --><recipient>self</recipient> <!-- se il messaggio è riferito all'utente oppure ad un titolare impersonato, valori: self / other --><show_on>Operations</show_on> <!-- quando mostrare il messaggio, valori: Start / Operations / AgendaCloudSelected, può essere un elenco separato da | --><type>yes_no</type> <!-- i pulsanti previsti, valori: yes_no / ok --><on_yes_operation>enrolment</on_yes_operation> <!-- operazione da effettuare in caso venga premuto il pulsante yes, valori: enrolment / configuration --><can_be_disabled>false</can_be_disabled> <!-- se deve comparire il checkbox per gestire il ""non mostrare più"", valori: true / false --><can_be_disabled_text> <!-- testo preferenziale da mostrare nel checkbox --></can_be_disabled_text><allow_continue>false</allow_continue> <!-- se l'operazione è consentita oppure no, ad esempio configurazione agenda, valori: true / false --><title>!!! ATTENZIONE !!!</title> <!-- titolo del messaggio --><content> <!-- corpo del messaggio, in formato xhtml strict --><p>Per poter accedere su MilleAgenda è necessario prima procedere ad una nuova registrazione su MilleBook. Vuoi farlo ora?</p></content><internal_link></internal_link><!-- link riferito all'interno del corpo con href=""internal_link"" --></message>";
        }

        /// <summary>
        /// Same layout as the first old-user message, but the recipient is other. Its text holds a
        /// $practitioner placeholder, which this class stores unchanged.
        /// </summary>
        private string GetMsg_MBOldUser_2()
        {
            return @"<?xml version=""1.0"" encoding=""UTF-8""?><message version=""2.2""><id>01002</id> <!-- id del messaggio, servirà per la memorizzazione del 'non mostrare più' --><recipient>other</recipient> <!-- se il messaggio è riferito all'utente oppure ad un titolare impersonato, valori: self / other --><show_on>Operations</show_on> <!-- quando mostrare il messaggio, valori: Start / Operations / AgendaCloudSelected, può essere un elenco separato da | --><type>yes_no</type> <!-- i pulsanti previsti, valori: yes_no / ok --><on_yes_operation>enrolment</on_yes_operation> <!-- operazione da effettuare in caso venga premuto il pulsante yes, valori: enrolment / configuration --><can_be_disabled>false</can_be_disabled> <!-- se deve comparire il checkbox per gestire il ""non mostrare più"", valori: true / false --><can_be_disabled_text> <!-- testo preferenziale da mostrare nel checkbox --></can_be_disabled_text><allow_continue>false</allow_continue> <!-- se l'operazione è consentita oppure no, ad esempio configurazione agenda, valori: true / false --><title>!!! ATTENZIONE !!!</title> <!-- titolo del messaggio --><content> <!-- corpo del messaggio, in formato xhtml strict --><p>Per poter operare su MilleAgenda è necessario che il Dott. $practitioner proceda ad una nuova registrazione su MilleBook. Vuoi farlo ora?</p></content><internal_link></internal_link><!-- link riferito all'interno del corpo con href=""internal_link"" --></message>";
        }

        /// <summary>
        /// Shows at AgendaStart, can be disabled with its own checkbox text, allows continuing, and
        /// its content asks the user to check their credentials.
        /// </summary>
        private string GetMsg_MBNoToken_1()
        {
            return @"<?xml version=""1.0"" encoding=""UTF-8""?><message version=""2.2""><id>01005</id> <!-- id del messaggio, servirà per la memorizzazione del 'non mostrare più' --><recipient>self</recipient> <!-- se il messaggio è riferito all'utente oppure ad un titolare impersonato, valori: self / other --><show_on>AgendaStart</show_on> <!-- quando mostrare il messaggio, valori: Start / Operations / AgendaCloudSelected, può essere un elenco separato da | --><type>yes_no</type> <!-- i pulsanti previsti, valori: yes_no / ok --><on_yes_operation>enrolment</on_yes_operation> <!-- operazione da effettuare in caso venga premuto il pulsante yes, valori: enrolment / configuration --><can_be_disabled>true</can_be_disabled> <!-- se deve comparire il checkbox per gestire il ""non mostrare più"", valori: true / false --><can_be_disabled_text> <!-- testo preferenziale da mostrare nel checkbox -->ATTENZIONE: apponendo questo flag si richiede di non mostrare mai più questo messaggio. Si ricorda che potrai sempre verificare le credenziali accedendo a MilleBook.</can_be_disabled_text><allow_continue>true</allow_continue> <!-- se l'operazione è consentita oppure no, ad esempio configurazione agenda, valori: true / false --><title>!!! ATTENZIONE !!!</title> <!-- titolo del messaggio --><content> <!-- corpo del messaggio, in formato xhtml strict --><p>ATTENZIONE: si è verificato un problema con le credenziali di MilleBook, non sarà possibile operare sulle agende cloud. Dopo averle verificate dovrai chiudere l'Agenda di Millewin e riaccedervi. Vuoi verificarle ora?</p></content><internal_link></internal_link><!-- link riferito all'interno del corpo con href=""internal_link"" --></message>";
        }

        /// <summary>
        /// Same type as the previous message, but it shows on Operations, cannot be disabled and
        /// still allows continuing.
        /// </summary>
        private string GetMsg_MBNoToken_2()
        {
            return @"<?xml version=""1.0"" encoding=""UTF-8""?><message version=""2.2""><id>01006</id> <!-- id del messaggio, servirà per la memorizzazione del 'non mostrare più' --><recipient>self</recipient> <!-- se il messaggio è riferito all'utente oppure ad un titolare impersonato, valori: self / other --><show_on>Operations</show_on> <!-- quando mostrare il messaggio, valori: Start / Operations / AgendaCloudSelected, può essere un elenco separato da | --><type>yes_no</type> <!-- i pulsanti previsti, valori: yes_no / ok --><on_yes_operation>enrolment</on_yes_operation> <!-- operazione da effettuare in caso venga premuto il pulsante yes, valori: enrolment / configuration --><can_be_disabled>false</can_be_disabled> <!-- se deve comparire il checkbox per gestire il ""non mostrare più"", valori: true / false --><can_be_disabled_text> <!-- testo preferenziale da mostrare nel checkbox --></can_be_disabled_text><allow_continue>true</allow_continue> <!-- se l'operazione è consentita oppure no, ad esempio configurazione agenda, valori: true / false --><title>!!! ATTENZIONE !!!</title> <!-- titolo del messaggio --><content> <!-- corpo del messaggio, in formato xhtml strict --><p>ATTENZIONE: si è verificato un problema con le credenziali di MilleBook, non sarà possibile accedere a MilleAgenda. Vuoi verificarle ora?</p></content><internal_link></internal_link><!-- link riferito all'interno del corpo con href=""internal_link"" --></message>";
        }

        /// <summary>
        /// Shows at AgendaStart, can be disabled with its own checkbox text, and allows continuing;
        /// its content asks the user to renew expired credentials.
        /// </summary>
        private string GetMsg_MBPwdExpired_1()
        {
            return @"<?xml version=""1.0"" encoding=""UTF-8""?><message version=""2.2""><id>01003</id> <!-- id del messaggio, servirà per la memorizzazione del 'non mostrare più' --><recipient>self</recipient> <!-- se il messaggio è riferito all'utente oppure ad un titolare impersonato, valori: self / other --><show_on>AgendaStart</show_on> <!-- quando mostrare il messaggio, valori: Start / Operations / AgendaCloudSelected, può essere un elenco separato da | --><type>yes_no</type> <!-- i pulsanti previsti, valori: yes_no / ok --><on_yes_operation>enrolment</on_yes_operation> <!-- operazione da effettuare in caso venga premuto il pulsante yes, valori: enrolment / configuration --><can_be_disabled>true</can_be_disabled> <!-- se deve comparire il checkbox per gestire il ""non mostrare più"", valori: true / false --><can_be_disabled_text> <!-- testo preferenziale da mostrare nel checkbox -->ATTENZIONE: apponendo questo flag si richiede di non mostrare mai più questo messaggio. Si ricorda che potrai sempre rinnovare le credenziali accedendo a MilleBook.</can_be_disabled_text><allow_continue>true</allow_continue> <!-- se l'operazione è consentita oppure no, ad esempio configurazione agenda, valori: true / false --><title>!!! ATTENZIONE !!!</title> <!-- titolo del messaggio --><content> <!-- corpo del messaggio, in formato xhtml strict --><p>ATTENZIONE: le credenziali di MilleBook sono scadute, non sarà possibile operare sulle agende cloud. Dopo averle rinnovate dovrai chiudere l'Agenda di Millewin e riaccedervi. Vuoi rinnovarle ora?</p></content><internal_link></internal_link><!-- link riferito all'interno del corpo con href=""internal_link"" --></message>";
        }

        /// <summary>
        /// Shows on Operations, cannot be disabled and allows continuing; its content is the
        /// shorter expired-credentials text.
        /// </summary>
        private string GetMsg_MBPwdExpired_2()
        {
            return @"<?xml version=""1.0"" encoding=""UTF-8""?><message version=""2.2""><id>01004</id> <!-- id del messaggio, servirà per la memorizzazione del 'non mostrare più' --><recipient>self</recipient> <!-- se il messaggio è riferito all'utente oppure ad un titolare impersonato, valori: self / other --><show_on>Operations</show_on> <!-- quando mostrare il messaggio, valori: Start / Operations / AgendaCloudSelected, può essere un elenco separato da | --><type>yes_no</type> <!-- i pulsanti previsti, valori: yes_no / ok --><on_yes_operation>enrolment</on_yes_operation> <!-- operazione da effettuare in caso venga premuto il pulsante yes, valori: enrolment / configuration --><can_be_disabled>false</can_be_disabled> <!-- se deve comparire il checkbox per gestire il ""non mostrare più"", valori: true / false --><can_be_disabled_text> <!-- testo preferenziale da mostrare nel checkbox --></can_be_disabled_text><allow_continue>true</allow_continue> <!-- se l'operazione è consentita oppure no, ad esempio configurazione agenda, valori: true / false --><title>!!! ATTENZIONE !!!</title> <!-- titolo del messaggio --><content> <!-- corpo del messaggio, in formato xhtml strict --><p>ATTENZIONE: le credenziali di MilleBook sono scadute, non sarà possibile accedere a MilleAgenda. Vuoi rinnovarle ora?</p></content><internal_link></internal_link><!-- link riferito all'interno del corpo con href=""internal_link"" --></message>";
        }

        public List<string> GetActiveMessage(MsgType type, string region)
        {
            // Every matching row is collected with its region before choosing, because the
            // fallback decision needs all the regions returned.
            List<messageForRegion> lm = new List<messageForRegion>();
            using (DbConnection con = CreateConnection())
            {
                // The type goes into the SQL text as the enum member name, while region is passed
                // as a parameter. The IN list always includes the generic "000" rows.
                string selectMessage = @"SELECT message, region FROM mw_messages 
                                        WHERE type = '" + type.ToString() + "' AND region in ('000', @region) " +
                                        " AND active = '1' ";
                using (DbCommand cmd = con.CreateCommand())
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = selectMessage;
                    // A null region is sent as an empty string so the query still runs, and the
                    // generic "000" rows still match.
                    AddParameter(cmd, "@region", DbType.String, region ?? string.Empty);
                    cmd.Prepare();
                    using (DbDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            messageForRegion mr = new messageForRegion();
                            // Both columns are cast straight to string, so the rows read here are
                            // expected to hold non-NULL region and message values.
                            mr.region = (string)reader["region"];
                            mr.message = (string)reader["message"];
                            lm.Add(mr);
                        }
                    }
                }
            }

            //prendo prima il messaggio per la regione che mi interessa
            //se non c'è (regione non gestita) prendo il messaggio generico
            if (lm.Exists(m => m.region.Equals(region)))
                lm.RemoveAll(m => m.region.Equals("000"));


            // Example: for region "05" with active rows in "000" and "05", the "000" rows were
            // removed above and only the "05" texts return. For a region with no rows of its own,
            // or a null region, the generic texts return. Order follows the reader, since the
            // query has no ORDER BY.
            return  lm.Select(m => m.message).ToList();

        }

        
        /// <summary>
        /// Nothing to release, because connections are scoped to each method.
        /// </summary>
        public void Dispose()
        {
            
        }
    }

    /// <summary>
    /// Pairs a message text with its region so GetActiveMessage can filter on region before
    /// returning only the texts.
    /// </summary>
    public class messageForRegion {
        public string region { get; set; }
        public string message { get; set; }
    }
}
