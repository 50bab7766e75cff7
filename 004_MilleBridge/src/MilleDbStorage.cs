/*
 * Holds an in-memory copy of many database tables as typed lists, and reads table and column
 * metadata from the database's information schema. Every list starts empty. The constructor that
 * takes a DSN name loads the users table and, on request, the prescription notes view, using the
 * inherited connection and reader helpers and the shared row-to-object mapper. Callers reach the
 * lists through getter-only properties that hand out the stored list instances themselves, so any
 * change a caller makes is seen by every other holder of this object. Metadata helpers either
 * return open readers the caller must dispose, or log failures and return null.
 */
using MilleBridge.DBModel;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Newtonsoft.Json;

namespace MilleBridge
{
    public partial class MilleDbStorage : BaseDao, System.IDisposable
    {
#region tables

        /// <summary>
        /// Each property in this region returns its backing list itself, not a copy, so adding or
        /// removing items through it changes the stored data. With no setter, callers cannot swap
        /// the list reference; only code inside the class can replace the backing field.
        /// </summary>
        public List<app_queue> app_queue
        {
            get
            {
                return _app_queue;
            }
        }
        public List<app_queue_light> app_queue_light
        {
            get
            {
                return _app_queue_light;
            }
        }
        public List<agenda> agenda
        {
            get
            {
                return _agenda;
            }
        }
        public List<agendae> agendae
        {
            get
            {
                return _agendae;
            }
        }
        public List<attiv> attiv
        {
            get
            {
                return _attiv;
            }
        }
        public List<autorizzazioni> autorizzazioni
        {
            get
            {
                return _autorizzazioni;
            }
        }
        public List<cart_accert> cart_accert
        {
            get
            {
                return _cart_accert;
            }
        }
        public List<cart_certif> cart_certif
        {
            get
            {
                return _cart_certif;
            }
        }
        public List<cart_concessioni_pip> cart_concessioni_pip
        {
            get
            {
                return _cart_concessioni_pip;
            }
        }
        public List<cart_consig> cart_consig
        {
            get
            {
                return _cart_consig;
            }
        }
        public List<cart_descriz> cart_descriz
        {
            get
            {
                return _cart_descriz;
            }
        }
        public List<cart_gero_camp> cart_gero_camp
        {
            get
            {
                return _cart_gero_camp;
            }
        }
        public List<cart_immagini> cart_immagini
        {
            get
            {
                return _cart_immagini;
            }
        }
        public List<cart_impegnative> cart_impegnative
        {
            get
            {
                return _cart_impegnative;
            }
        }
        public List<cart_incent> cart_incent
        {
            get
            {
                return _cart_incent;
            }
        }
        public List<cart_intoll> cart_intoll
        {
            get
            {
                return _cart_intoll;
            }
        }
        public List<cart_mlocal> cart_mlocal
        {
            get
            {
                return _cart_mlocal;
            }
        }
        public List<cart_origine_accert> cart_origine_accert
        {
            get
            {
                return _cart_origine_accert;
            }
        }
        public List<cart_paz_ese> cart_paz_ese
        {
            get
            {
                return _cart_paz_ese;
            }
        }
        public List<cart_pazpbl> cart_pazpbl
        {
            get
            {
                return _cart_pazpbl;
            }
        }
        public List<cart_press> cart_press
        {
            get
            {
                return _cart_press;
            }
        }
        public List<cart_problemi> cart_problemi
        {
            get
            {
                return _cart_problemi;
            }
        }
        public List<cart_profilo> cart_profilo
        {
            get
            {
                return _cart_profilo;
            }
        }
        public List<cart_registri> cart_registri
        {
            get
            {
                return _cart_registri;
            }
        }
        public List<cart_riabil> cart_riabil
        {
            get
            {
                return _cart_riabil;
            }
        }
        public List<cart_righe_impegnative> cart_righe_impegnative
        {
            get
            {
                return _cart_righe_impegnative;
            }
        }
        public List<cart_scadenze> cart_scadenze
        {
            get
            {
                return _cart_scadenze;
            }
        }
        public List<cart_terap> cart_terap
        {
            get
            {
                return _cart_terap;
            }
        }
        public List<cart_vaccini> cart_vaccini
        {
            get
            {
                return _cart_vaccini;
            }
        }
        public List<cart_virtual> cart_virtual
        {
            get
            {
                return _cart_virtual;
            }
        }
        public List<cart_visite> cart_visite
        {
            get
            {
                return _cart_visite;
            }
        }
        public List<contatori> contatori
        {
            get
            {
                return _contatori;
            }
        }
        public List<crossage> crossage
        {
            get
            {
                return _crossage;
            }
        }
        public List<delstory> delstory
        {
            get
            {
                return _delstory;
            }
        }
        public List<elenco_tabelle> elenco_tabelle
        {
            get
            {
                return _elenco_tabelle;
            }
        }
        public List<farma> farma
        {
            get
            {
                return _farma;
            }
        }
        public List<figure> figure
        {
            get
            {
                return _figure;
            }
        }
        public List<galenici> galenici
        {
            get
            {
                return _galenici;
            }
        }
        public List<gettoni> gettoni
        {
            get
            {
                return _gettoni;
            }
        }

        /// <summary>
        /// Like the others, this property returns an empty list until code in the class assigns or
        /// fills _gru_acc.
        /// </summary>
        public List<gru_acc> gru_acc
        {
            get
            {
                return _gru_acc;
            }
        }
        public List<import_anagrafica> import_anagrafica
        {
            get
            {
                return _import_anagrafica;
            }
        }
        public List<lnk_acc> lnk_acc
        {
            get
            {
                return _lnk_acc;
            }
        }
        public List<regole_posologia> regole_posologia
        {
            get
            {
                return _regole_posologia;
            }
        }
        public List<lnk_regole_posologia> lnk_regole_posologia
        {
            get
            {
                return _lnk_regole_posologia;
            }
        }
        public List<mille_formule_testi> mille_formule_testi
        {
            get
            {
                return _mille_formule_testi;
            }
        }
        public List<mille_testi> mille_testi
        {
            get
            {
                return _mille_testi;
            }
        }
        public List<mot_ese> mot_ese
        {
            get
            {
                return _mot_ese;
            }
        }


        public List<nos_002> nos_002
        {
            get
            {
                return _nos_002;
            }
        }
        public List<notessn> notessn
        {
            get
            {
                return _notessn;
            }
        }
        public List<comu_diz> comu_diz
        {
            get
            {
                return _comu_diz;
            }
        }
        public List<cprobl> cprobl
        {
            get
            {
                return _cprobl;
            }
        }


        /// <summary>
        /// Returns _note_prescrizioni, which is the list the DSN constructor fills when extra_info
        /// is true. It is not the separate _mn_v_tbl_note_prescrizione field, although both have
        /// the same element type.
        /// </summary>
        public List<mn_v_tbl_note_prescrizione> note_prescrizioni
        {
            get
            {
                return _note_prescrizioni;
            }
        }
        public List<parole> parole
        {
            get
            {
                return _parole;
            }
        }
        public List<pazienti> pazienti
        {
            get
            {
                return _pazienti;
            }
        }
        /// <summary>
        /// The property name differs from both its element type and the table names above. It
        /// returns _lista_pazienti, whose items are pazienti_nos02 objects.
        /// </summary>
        public List<pazienti_nos02> lista_pazienti
        {
            get
            {
                return _lista_pazienti;
            }
        }
        public List<pazienti_nos021> nos021
        {
            get
            {
                return _nos021;
            }
        }
        public List<phone> phone
        {
            get
            {
                return _phone;
            }
        }
        public List<piano_vaccinazioni> piano_vaccinazioni
        {
            get
            {
                return _piano_vaccinazioni;
            }
        }
        public List<posol> posol
        {
            get
            {
                return _posol;
            }
        }
        public List<protocolli> protocolli
        {
            get
            {
                return _protocolli;
            }
        }
        public List<rrs_gruppi> rrs_gruppi
        {
            get
            {
                return _rrs_gruppi;
            }
        }
        public List<rrs_gruppi_utenti> rrs_gruppi_utenti
        {
            get
            {
                return _rrs_gruppi_utenti;
            }
        }
        public List<rrs_log> rrs_log
        {
            get
            {
                return _rrs_log;
            }
        }
        public List<save_temp_pazienti> save_temp_pazienti
        {
            get
            {
                return _save_temp_pazienti;
            }
        }
        public List<storia_indicatori> storia_indicatori
        {
            get
            {
                return _storia_indicatori;
            }
        }
        public List<tab_acc> tab_acc
        {
            get
            {
                return _tab_acc;
            }
        }
        public List<tab_acc_backup> tab_acc_backup
        {
            get
            {
                return _tab_acc_backup;
            }
        }
        public List<tab_atc> tab_atc
        {
            get
            {
                return _tab_atc;
            }
        }
        public List<tab_inc> tab_inc
        {
            get
            {
                return _tab_inc;
            }
        }
        public List<tab_sede> tab_sede
        {
            get
            {
                return _tab_sede;
            }
        }
        public List<tab_vac> tab_vac
        {
            get
            {
                return _tab_vac;
            }
        }
        public List<tables> tables
        {
            get
            {
                return _tables;
            }
        }
        public List<user_opzioni> user_opzioni
        {
            get
            {
                return _user_opzioni;
            }
        }
        /// <summary>
        /// Filled with every row of the users table by the DSN constructor. It stays empty after
        /// construction with connection parameters.
        /// </summary>
        public List<users> users
        {
            get
            {
                return _users;
            }
        }
        public List<ut_story> ut_story
        {
            get
            {
                return _ut_story;
            }
        }
        public List<versione> versione
        {
            get
            {
                return _versione;
            }
        }
        public List<transcod> transcode
        {
            get
            {
                return _transcode;
            }
        }
        #endregion
        /// <summary>
        /// This is a plain flag with no side effects: setting it does not load, clear or check any
        /// list. It reads false until something assigns it.
        /// </summary>
        public bool DbModelLoaded
        {
            get { return _DbModel_loaded; }
            set { _DbModel_loaded = value; }
        }
        private bool _DbModel_loaded;

        /// <summary>
        /// Raised by HandleEvent, which lets this object pass record notifications from other
        /// senders on to its own subscribers.
        /// </summary>
        public event NotifyRecordAffectedEventHandler NotifyRecordAffected;

#region members
        /// <summary>
        /// Each backing list is created empty when the object is built, so the properties return an
        /// empty list rather than null before any data is loaded.
        /// </summary>
        private List<app_queue> _app_queue = new List<app_queue>();
        private List<app_queue_light> _app_queue_light = new List<app_queue_light>();
        private List<agenda> _agenda = new List<agenda>();
        private List<agendae> _agendae = new List<agendae>();
        private List<attiv> _attiv = new List<attiv>();
        private List<autorizzazioni> _autorizzazioni = new List<autorizzazioni>();
        private List<cart_accert> _cart_accert = new List<cart_accert>();
        private List<cart_certif> _cart_certif = new List<cart_certif>();
        private List<cart_concessioni_pip> _cart_concessioni_pip = new List<cart_concessioni_pip>();
        private List<cart_consig> _cart_consig = new List<cart_consig>();
        private List<cart_descriz> _cart_descriz = new List<cart_descriz>();
        private List<cart_gero_camp> _cart_gero_camp = new List<cart_gero_camp>();
        private List<cart_immagini> _cart_immagini = new List<cart_immagini>();
        private List<cart_impegnative> _cart_impegnative = new List<cart_impegnative>();
        private List<cart_incent> _cart_incent = new List<cart_incent>();
        private List<cart_intoll> _cart_intoll = new List<cart_intoll>();
        private List<cart_mlocal> _cart_mlocal = new List<cart_mlocal>();
        private List<cart_origine_accert> _cart_origine_accert = new List<cart_origine_accert>();
        private List<cart_paz_ese> _cart_paz_ese = new List<cart_paz_ese>();
        private List<cart_pazpbl> _cart_pazpbl = new List<cart_pazpbl>();
        private List<cart_press> _cart_press = new List<cart_press>();
        private List<cart_problemi> _cart_problemi = new List<cart_problemi>();
        private List<cart_profilo> _cart_profilo = new List<cart_profilo>();
        private List<cart_registri> _cart_registri = new List<cart_registri>();
        private List<cart_riabil> _cart_riabil = new List<cart_riabil>();
        private List<cart_righe_impegnative> _cart_righe_impegnative = new List<cart_righe_impegnative>();
        private List<cart_scadenze> _cart_scadenze = new List<cart_scadenze>();
        private List<cart_terap> _cart_terap = new List<cart_terap>();
        private List<cart_vaccini> _cart_vaccini = new List<cart_vaccini>();
        private List<cart_virtual> _cart_virtual = new List<cart_virtual>();
        private List<cart_visite> _cart_visite = new List<cart_visite>();
        private List<contatori> _contatori = new List<contatori>();
        private List<crossage> _crossage = new List<crossage>();
        private List<delstory> _delstory = new List<delstory>();
        private List<elenco_tabelle> _elenco_tabelle = new List<elenco_tabelle>();
        private List<farma> _farma = new List<farma>();
        private List<figure> _figure = new List<figure>();
        private List<galenici> _galenici = new List<galenici>();
        private List<gettoni> _gettoni = new List<gettoni>();
        private List<gru_acc> _gru_acc = new List<gru_acc>();
        private List<import_anagrafica> _import_anagrafica = new List<import_anagrafica>();
        private List<lnk_acc> _lnk_acc = new List<lnk_acc>();
        private List<lnk_regole_posologia> _lnk_regole_posologia = new List<lnk_regole_posologia>();
        private List<mille_formule_testi> _mille_formule_testi = new List<mille_formule_testi>();
        private List<mille_testi> _mille_testi = new List<mille_testi>();
        private List<mot_ese> _mot_ese = new List<mot_ese>();
        private List<cprobl> _cprobl = new List<cprobl>();
        private List<comu_diz> _comu_diz = new List<comu_diz>();
        private List<nos_002> _nos_002 = new List<nos_002>();
        private List<notessn> _notessn = new List<notessn>();


        /// <summary>
        /// These mn_ lists have no property in this region, so code outside the class cannot reach
        /// them through this part of it.
        /// </summary>
        private List<mn_prodotti_fast> _mn_prodotti_fast = new List<mn_prodotti_fast>();
        private List<mn_v_mono_testi> _mn_v_mono_testi = new List<mn_v_mono_testi>();
        private List<mn_v_interazioni> _mn_v_interazioni = new List<mn_v_interazioni>();
        private List<mn_v_prodotti> _mn_v_prodotti = new List<mn_v_prodotti>();
        private List<mn_v_tbl_descrizione_interazioni> _mn_v_tbl_descrizione_interazioni = new List<mn_v_tbl_descrizione_interazioni>();
        private List<mn_v_tbl_generica> _mn_v_tbl_generica = new List<mn_v_tbl_generica>();
        private List<mn_v_tbl_prescrivibilita> _mn_v_tbl_prescrivibilita = new List<mn_v_tbl_prescrivibilita>();
        private List<mn_v_tbl_regime_ssn> _mn_v_tbl_regime_ssn = new List<mn_v_tbl_regime_ssn>();
        private List<mn_v_unipos_cap_gram> _mn_v_unipos_cap_gram = new List<mn_v_unipos_cap_gram>();
        private List<mn_v_tbl_note_prescrizione> _mn_v_tbl_note_prescrizione = new List<mn_v_tbl_note_prescrizione>();


        /// <summary>
        /// This field is separate from _mn_v_tbl_note_prescrizione, although both hold
        /// mn_v_tbl_note_prescrizione items. The constructor writes to this one, and the
        /// note_prescrizioni property exposes it.
        /// </summary>
        private List<mn_v_tbl_note_prescrizione> _note_prescrizioni = new List<mn_v_tbl_note_prescrizione>();
        private List<parole> _parole = new List<parole>();
        private List<pazienti> _pazienti = new List<pazienti>();
        private List<pazienti_nos02> _lista_pazienti = new List<pazienti_nos02>();
        private List<pazienti_nos021> _nos021 = new List<pazienti_nos021>();
        private List<phone> _phone = new List<phone>();
        private List<piano_vaccinazioni> _piano_vaccinazioni = new List<piano_vaccinazioni>();
        private List<posol> _posol = new List<posol>();
        private List<protocolli> _protocolli = new List<protocolli>();
        private List<regole_posologia> _regole_posologia = new List<regole_posologia>();
        private List<rrs_gruppi> _rrs_gruppi = new List<rrs_gruppi>();
        private List<rrs_gruppi_utenti> _rrs_gruppi_utenti = new List<rrs_gruppi_utenti>();
        private List<rrs_log> _rrs_log = new List<rrs_log>();
        private List<save_temp_pazienti> _save_temp_pazienti = new List<save_temp_pazienti>();
        private List<storia_indicatori> _storia_indicatori = new List<storia_indicatori>();
        private List<tab_acc> _tab_acc = new List<tab_acc>();
        private List<tab_acc_backup> _tab_acc_backup = new List<tab_acc_backup>();
        private List<tab_atc> _tab_atc = new List<tab_atc>();
        private List<tab_inc> _tab_inc = new List<tab_inc>();
        private List<tab_sede> _tab_sede = new List<tab_sede>();
        private List<tab_vac> _tab_vac = new List<tab_vac>();
        private List<tables> _tables = new List<tables>();
        private List<user_opzioni> _user_opzioni = new List<user_opzioni>();
        private List<users> _users = new List<users>();
        private List<ut_story> _ut_story = new List<ut_story>();
        private List<versione> _versione = new List<versione>();
        private List<transcod> _transcode = new List<transcod>();

        /// <summary>
        /// Starts as an empty string rather than null, so string operations on it need no null
        /// check before it is first assigned.
        /// </summary>
        private string _curent_patient = string.Empty;


#endregion
        /// <summary>
        /// Starts empty and LastErrorCode starts at 0, so a fresh instance reports no error until a
        /// caller writes one.
        /// </summary>
        private string _last_error = string.Empty;
        private int _last_error_code;


        /// <summary>
        /// Stores and returns the message as given, with no trimming or validation. Nothing here
        /// clears it after a successful operation, so an old message stays until it is overwritten.
        /// </summary>
        public string LastError
        {
            get
            {
                return _last_error;
            }
            set
            {
                _last_error = value;
            }
        }

        /// <summary>
        /// A plain integer slot paired with LastError. Its values carry no meaning defined in this
        /// class, and it keeps its last value until assigned again.
        /// </summary>
        public int LastErrorCode
        {
            get
            {
                return _last_error_code;
            }
            set
            {
                _last_error_code = value;
            }
        }

        /// <summary>
        /// Passes the connection parameters straight to the base class and loads nothing. Every
        /// table list, including users, stays empty after this constructor.
        /// </summary>
        public MilleDbStorage(Utility.DBConnectionParams cnn_parameters) : base(cnn_parameters)
        {
        }
        /// <summary>
        /// Lets the base class resolve the connection from a DSN name and config file, then loads
        /// data eagerly. No exception is caught here, so a failed connection or query makes
        /// construction itself throw and no instance is returned.
        /// </summary>
        public MilleDbStorage(string dns_name, string cfg_file, bool extra_info) : base(dns_name, cfg_file)
        {

            // The using block disposes the connection when loading ends, so the object does not
            // keep this connection open after construction.
            using (DbConnection connection = CreateConnection())
            {
                String strSQLComm = "select * from users";
                // The query has no placeholders, so an empty parameter dictionary is passed to the
                // inherited reader helper.
                using (var reader = this.reader(connection, strSQLComm, new Dictionary<string, object>()))
                {
                    // Replaces the initial empty list with the mapped rows, one users object per
                    // row read. An empty table gives an empty list.
                    _users = MilleBridgeUtility.DataReaderMapToList<users>(reader);

                    // When extra_info is false, _note_prescrizioni keeps its empty initial list,
                    // so note_prescrizioni returns no items.
                    if (extra_info)
                    {
                        strSQLComm = "select * from mn_v_tbl_note_prescrizione";
                        // Reuses the connection opened above instead of creating a second one.
                        using (var noteReader = this.reader(connection, strSQLComm, new Dictionary<string, object>()))
                        {
                            _note_prescrizioni = MilleBridgeUtility.DataReaderMapToList<mn_v_tbl_note_prescrizione>(noteReader);
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Runs only if Dispose was not called and finalization was not suppressed. Under the
        /// standard dispose pattern, passing false tells the cleanup it was called from the
        /// finalizer, where other managed objects may already be finalized and must not be touched.
        /// </summary>
        ~MilleDbStorage()
        {
            Dispose(false);
        }

        /// <summary>
        /// Relays a record notification to this object's own subscribers, passing the original
        /// sender and args unchanged. With no subscribers, the null check makes the call do
        /// nothing, so the notification is dropped without error.
        /// </summary>
        public void HandleEvent(Object sender, RecordArgs args)
        {
            if (NotifyRecordAffected != null)
                NotifyRecordAffected(sender, args);
        }
        /// <summary>
        /// Returns an open reader with one row per column of the named table, giving name,
        /// nullability, data type and maximum character length. The caller owns the reader and must
        /// dispose it before reusing the connection for another command. The connection is not
        /// opened or closed here.
        /// </summary>
        private DbDataReader GetSchemaTable(DbConnection connection, string table_name)
        {
            Dictionary<string, object> dizionario = new Dictionary<string, object>();
            // The key must match the @table_name placeholder in the query text. Passing the name
            // as a parameter keeps the text of table_name out of the SQL string.
            dizionario.Add("@table_name", table_name);
            // The query filters on table name only, not on schema. If tables with the same name
            // exist in several schemas, their columns all come back mixed in one result.
            string SQLComm = "SELECT column_name, is_nullable, data_type, character_maximum_length FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @table_name";
            return reader(connection, SQLComm, dizionario);

        }

        /// <summary>
        /// Returns an open reader listing the base tables of one schema. The caller must dispose
        /// it, and the caller owns the connection. GetDbSchemaTablesList is the wrapper that reads
        /// it into a list.
        /// </summary>
        internal DbDataReader GetSchema(DbConnection connection, string schema_name)
        {
            Dictionary<string, object> dizionario = new Dictionary<string, object>();
            dizionario.Add("@schema_name", schema_name);
            // Restricting table_type to BASE TABLE leaves views and other relation types out of
            // the result. The value is passed as a parameter, like the schema name.
            dizionario.Add("@table_type", "BASE TABLE");
            string SQLComm = "SELECT table_name  FROM   information_schema.tables where table_schema = @schema_name and table_type = @table_type";
            return reader(connection, SQLComm, dizionario);
        }

        /// <summary>
        /// Drains the GetSchema reader into a list of table names, one string per row. It returns
        /// an empty list when the schema does not exist or has no base tables. The reader is
        /// disposed on return, but the connection stays open and remains the caller's to close.
        /// </summary>
        public List<string> GetDbSchemaTablesList(DbConnection connection, string schema_name)
        {
            List<string> Res = new List<string>();
            using (var reader = GetSchema(connection, schema_name))
            {
                while (reader.Read())
                {
                    // The query has no ORDER BY, so the names come in whatever order the database
                    // returns them. Sort the list if a stable order matters.
                    Res.Add(Convert.ToString(reader["table_name"]));
                }
            }
            return Res;
        }
        /// <summary>
        /// Opens its own connection, hands it to the overload that takes a connection, and disposes
        /// the connection when it returns. Any exception is logged and turned into a null result,
        /// so callers must handle null separately from an empty column list.
        /// </summary>
        public List<Beans.SchemaField> GetTablesSchema(string table_name)
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    return GetTablesSchema(connection, table_name);
                }
            }
            catch (Exception ex)
            {
                // Logs the error with this instance as context. LastError and LastErrorCode are
                // not set here, so callers learn of the failure only through the null return
                // value.
                logger.Error(this, ex);
            }
            // Reached only when an exception was caught. A successful call returns from inside the
            // using block.
            return null;
        }
    }
}
