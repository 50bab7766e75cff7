/*
 * Reads and writes per-user credentials (username, password, PIN) through
 * EncryptedCredentialsManager. Before most calls it resolves region-scoped "mw_gate" properties
 * that turn encryption on for writing and for reading. The region is the user's CodiceRegione or,
 * when that is blank, a value cached from the Mille database. Read paths can switch to another
 * person's credentials when IsEnabledCredenzialiEstese allows it, which checks two per-user
 * options through GetUserOption and GetUserByCf. GetCredenziali also handles the "cns_mode"
 * password by checking the smart card and returning a certificate. The LockPassword overloads
 * overwrite the password with a marker and then try to write an audit row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

using Beans;
using MilleBridge;
using MilleBridge.DBModel;
using Elvetia.Security.SmartcardLibrary;
using Utility;
using Utility.SoapClient;

namespace DAO.Millewin
{
    public static class EncryptedCredentialsWrapper
    {
        /// <summary>
        /// Static cache shared by every caller of the class; it stays null or whitespace until a
        /// lookup returns a non-blank region.
        /// </summary>
        private static string _currentRegion = null;
        /// <summary>
        /// Region used when a user has no CodiceRegione of their own; the setter replaces the
        /// cached value directly, skipping the database.
        /// </summary>
        public static string CurrentRegion
        {
            get
            {
                // A null or whitespace cache triggers the query again on each access, so a
                // database without a region code is queried every time.
                if (string.IsNullOrWhiteSpace(_currentRegion))
                {
                    // Opens a fresh connection from the Mille DSN parameters, which the using
                    // block disposes once the region is read.
                    var backEnd = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());

                    using (var dbStorage = new MilleDbStorage(backEnd))
                    {
                        _currentRegion = dbStorage?.GetRecuperaCodiceRegione();
                    }
                }

                return _currentRegion;
            }
            set { _currentRegion = value; }
        }

        /// <summary>
        /// Reads credentials and, when the stored password is "cns_mode", also fills authCert from
        /// the smart card; otherwise authCert stays null.
        /// </summary>
        public static Credenziali GetCredenziali(string credentialsId, bool isPinRequired, string codiceFiscaleIntestatarioCredenziali, IUser user, out X509Certificate2 authCert, string usernameSuffix = "_uid", bool CheckCnsMode = true)
        {
            authCert = null;
            // The user's own region wins. For example, CodiceRegione "X" uses "X", while a blank
            // CodiceRegione uses CurrentRegion.
            string regione = !string.IsNullOrWhiteSpace(user.CodiceRegione) ? user.CodiceRegione : CurrentRegion;
            // Both flags come from keys of the form
            // "CREDENZIALI_<id>_attiva_criptazione[_in_lettura]" and are true only for exactly
            // "yes", case-sensitive; a missing resource gives false.
            bool isEnabledEncryptionOnWrite = "yes".Equals(ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "CREDENZIALI_" + credentialsId + "_attiva_criptazione", regione));
            bool isEnabledEncryptionOnRead = "yes".Equals(ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "CREDENZIALI_" + credentialsId + "_attiva_criptazione_in_lettura", regione));

            // The switch to another owner affects only which user the credentials are read for;
            // the CNS steps below still use the original user's region and fiscal code.
            bool estendiCredenziali = IsEnabledCredenzialiEstese(credentialsId, codiceFiscaleIntestatarioCredenziali, user);
            // sto richiedendo le credenziali di un altro utente
            IUser userCred = estendiCredenziali ? GetUserByCf(codiceFiscaleIntestatarioCredenziali) : user;


            var resp = EncryptedCredentialsManager.GetCredenziali(credentialsId,
                                                                  isPinRequired, 
                                                                  codiceFiscaleIntestatarioCredenziali, 
                                                                  userCred,
                                                                  isEnabledEncryptionOnWrite, 
                                                                  null,
                                                                  isEnabledEncryptionOnRead, 
                                                                  usernameSuffix);

            // The smart card branch runs only when CheckCnsMode is true and the password equals
            // "cns_mode" in any letter case; a null password skips it.
            if (CheckCnsMode)
            {
                if (resp.Password?.ToLower() == "cns_mode")
                {
                    SmartcardManager manager = SmartcardManager.GetManager();
                    // Checks run in order (reader present, then card inserted), and each failure
                    // throws a plain Exception with its own message, so no certificate is
                    // resolved.
                    if (manager.ListReaders().Count == 0)
                    {
                        throw new Exception("Lettore di Smart Card assente. Riconnetterlo e riavviare l'applicazione.");
                    }

                    if (!manager.isAnySmartCardInserted())
                    {
                        throw new Exception("CNS assente o non inserita correttamente.");
                    }

                    // Compares the user's own CodiceRegione, not the resolved regione, so the
                    // CurrentRegion fallback never enters this branch.
                    if (user.CodiceRegione == "200") // qui effettuiamo l'unlock della Card tramite PIN precedentemente ottenuto dall'applicazione, se la stringa ottenuta dal session manager non è vuota o null
                    {

                        string pin = MW_SessionParams.Get("SC_PIN");
                        string serialNumber = MW_SessionParams.Get("SC_SERIAL_NUMBER");
                        // Both session values must be non-empty; otherwise authCert stays null and
                        // the fallback below picks the certificate.
                        if (!string.IsNullOrEmpty(pin) && !string.IsNullOrEmpty(serialNumber))
                        {
                            authCert = ManagerProxy.getInstance().CertManager.getResourceFromStore(serialNumber);
                            authCert.SetPinForPrivateKey(pin);
                        }
                    }

                    // Reached when the branch above did not set a certificate. The disambiguation
                    // PIN is passed by reference, and its returned value is not used here.
                    if (authCert == null)
                    {
                        string disambiguationPin = string.Empty;

                        authCert = CNS.ImpostaCertificatoSogei(user.CodiceFiscale, ref disambiguationPin);
                    }
                }
            }

            return resp;
        }

        /// <summary>
        /// Writes always target the given user; no switch to another owner is checked, and only the
        /// write encryption flag is resolved.
        /// </summary>
        public static void SetCredenziali(string credentialsId, bool isPinRequired, string codiceFiscaleIntestatarioCredenziali, IUser user, Credenziali credenziali, DBConnectionParams backEnd = null, string usernameSuffix = "_uid")
        {
            string regione = !string.IsNullOrWhiteSpace(user.CodiceRegione) ? user.CodiceRegione : CurrentRegion;
            bool isEnabledEncryption = "yes".Equals(ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "CREDENZIALI_" + credentialsId + "_attiva_criptazione", regione));

            EncryptedCredentialsManager.SetCredenziali(credentialsId, isPinRequired, codiceFiscaleIntestatarioCredenziali, user, isEnabledEncryption, credenziali, backEnd, usernameSuffix);
        }

        /// <summary>
        /// Resolves no encryption flags, yet still applies the switch to another owner before
        /// reading.
        /// </summary>
        public static string GetUsername(string credentialsId, string codiceFiscaleIntestatarioCredenziali, IUser user, string usernameSuffix = "_uid")
        {
            bool estendiCredenziali = IsEnabledCredenzialiEstese(credentialsId, codiceFiscaleIntestatarioCredenziali, user);
            // sto richiedendo le credenziali di un altro utente
            IUser userCred = estendiCredenziali ? GetUserByCf(codiceFiscaleIntestatarioCredenziali) : user;

            var result = EncryptedCredentialsManager.GetUsername(credentialsId, codiceFiscaleIntestatarioCredenziali, userCred, usernameSuffix);

            return result;
        }

        /// <summary>
        /// Plain pass-through: no region lookup, no encryption flag, no switch to another owner.
        /// </summary>
        public static void SetUsername(string credentialsId, string codiceFiscaleIntestatarioCredenziali, IUser user, string username, string usernameSuffix = "_uid")
        {
            EncryptedCredentialsManager.SetUsername(credentialsId, codiceFiscaleIntestatarioCredenziali, user, username, usernameSuffix); 
        }

        /// <summary>
        /// Same flag resolution and owner switch as GetCredenziali, but with no smart card
        /// handling.
        /// </summary>
        public static string GetPassword(string credentialsId, string codiceFiscaleIntestatarioCredenziali, IUser user)
        {
            string regione = !string.IsNullOrWhiteSpace(user.CodiceRegione) ? user.CodiceRegione : CurrentRegion;
            bool isEnabledEncryptionOnWrite = "yes".Equals(ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "CREDENZIALI_" + credentialsId + "_attiva_criptazione", regione));
            bool isEnabledEncryptionOnRead = "yes".Equals(ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "CREDENZIALI_" + credentialsId + "_attiva_criptazione_in_lettura", regione));

            bool estendiCredenziali = IsEnabledCredenzialiEstese(credentialsId, codiceFiscaleIntestatarioCredenziali, user);
            // sto richiedendo le credenziali di un altro utente
            IUser userCred = estendiCredenziali ? GetUserByCf(codiceFiscaleIntestatarioCredenziali) : user;

            var result = EncryptedCredentialsManager.GetPassword(credentialsId, 
                                                                 codiceFiscaleIntestatarioCredenziali, 
                                                                 userCred, 
                                                                 isEnabledEncryptionOnWrite, 
                                                                 isEnabledEncryptionOnRead);


            return result;
        }

        /// <summary>
        /// Shared by DeletePassword and both LockPassword overloads, so their values are also
        /// encrypted when the write flag is on.
        /// </summary>
        public static void SetPassword(string credentialsId, string codiceFiscaleIntestatarioCredenziali, IUser user, string password)
        {
            string regione = !string.IsNullOrWhiteSpace(user.CodiceRegione) ? user.CodiceRegione : CurrentRegion;
            bool isEnabledEncryption = "yes".Equals(ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "CREDENZIALI_" + credentialsId + "_attiva_criptazione", regione));

            EncryptedCredentialsManager.SetPassword(credentialsId, codiceFiscaleIntestatarioCredenziali, user, isEnabledEncryption, password);
        }

        /// <summary>
        /// Mirrors GetPassword for the PIN, passing null in the same position GetCredenziali does.
        /// </summary>
        public static string GetPin(string credentialsId, string codiceFiscaleIntestatarioCredenziali, IUser user)
        {
            string regione = !string.IsNullOrWhiteSpace(user.CodiceRegione) ? user.CodiceRegione : CurrentRegion;
            bool isEnabledEncryptionOnWrite = "yes".Equals(ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "CREDENZIALI_" + credentialsId + "_attiva_criptazione", regione));
            bool isEnabledEncryptionOnRead = "yes".Equals(ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "CREDENZIALI_" + credentialsId + "_attiva_criptazione_in_lettura", regione));

            bool estendiCredenziali = IsEnabledCredenzialiEstese(credentialsId, codiceFiscaleIntestatarioCredenziali, user);
            // sto richiedendo le credenziali di un altro utente
            IUser userCred = estendiCredenziali ? GetUserByCf(codiceFiscaleIntestatarioCredenziali) : user;

            var result = EncryptedCredentialsManager.GetPin(credentialsId,
                                                            codiceFiscaleIntestatarioCredenziali, 
                                                            userCred, 
                                                            isEnabledEncryptionOnWrite, 
                                                            null,
                                                            isEnabledEncryptionOnRead);


            return result;
        }

        public static void SetPin(string credentialsId, string codiceFiscaleIntestatarioCredenziali, IUser user, string pin)
        {
            string regione = !string.IsNullOrWhiteSpace(user.CodiceRegione) ? user.CodiceRegione : CurrentRegion;
            bool isEnabledEncryption = "yes".Equals(ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "CREDENZIALI_" + credentialsId + "_attiva_criptazione", regione));

            EncryptedCredentialsManager.SetPin(credentialsId, codiceFiscaleIntestatarioCredenziali, user, isEnabledEncryption, pin);
        }

        /// <summary>
        /// Uses the caller's backEnd and fixed true arguments instead of region properties; no
        /// owner switch or smart card check is made.
        /// </summary>
        public static Credenziali ML_GetCredenziali(string credentialsId, string codiceFiscaleIntestatarioCredenziali, IUser user, DBConnectionParams backEnd)
        {
            var resp = EncryptedCredentialsManager.GetCredenziali(credentialsId, true, codiceFiscaleIntestatarioCredenziali, user, true, backEnd);

            return resp;
        }

        /// <summary>
        /// Asks first with the encryption flag true; if that yields null or whitespace, asks again
        /// with false and returns that result, which may itself be blank.
        /// </summary>
        public static string ML_GetPassword(string credentialsId, string codiceFiscaleIntestatarioCredenziali, IUser user, DBConnectionParams backEnd)
        {
            var encryptedPassword = EncryptedCredentialsManager.GetPassword(credentialsId, codiceFiscaleIntestatarioCredenziali, user, true, backEnd);
            var result = !string.IsNullOrWhiteSpace(encryptedPassword) ? encryptedPassword : EncryptedCredentialsManager.GetPassword(credentialsId, codiceFiscaleIntestatarioCredenziali, user, false, backEnd);

            return result;
        }

        /// <summary>
        /// Same two-step read as ML_GetPassword, applied to the PIN.
        /// </summary>
        public static string ML_GetPin(string credentialsId, string codiceFiscaleIntestatarioCredenziali, IUser user, DBConnectionParams backEnd)
        {
            var encryptedPin = EncryptedCredentialsManager.GetPin(credentialsId, codiceFiscaleIntestatarioCredenziali, user, true, backEnd);
            var result = !string.IsNullOrWhiteSpace(encryptedPin) ? encryptedPin : EncryptedCredentialsManager.GetPin(credentialsId, codiceFiscaleIntestatarioCredenziali, user, false, backEnd);

            return result;
        }

        /// <summary>
        /// Deletion stores an empty string rather than removing the entry.
        /// </summary>
        public static void DeletePassword(string credentialsId, string codiceFiscaleIntestatarioCredenziali, IUser user)
        {
            SetPassword(credentialsId, codiceFiscaleIntestatarioCredenziali, user, string.Empty);
        }

        public static void DeletePin(string credentialsId, string codiceFiscaleIntestatarioCredenziali, IUser user)
        {
            SetPin(credentialsId, codiceFiscaleIntestatarioCredenziali, user, string.Empty);
        }

        /// <summary>
        /// Blocks the password by storing the literal "_BLOCKED", then records the event.
        /// </summary>
        public static void LockPassword(string credentialsId, string codiceFiscaleIntestatarioCredenziali, IUser user)
        {
            SetPassword(credentialsId, codiceFiscaleIntestatarioCredenziali, user, "_BLOCKED");

            //auditing
            try
            {
                DBConnectionParams backEnd = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());

                // StackFrame(2) names the method two frames up, the caller of whoever called
                // LockPassword. The tag is cut to 10 characters: "Lock" plus "ABCDEFGHIJ" becomes
                // "LockABCDEF".
                DaoTools.DB_InsertIntoTableLogAccessi(user, new System.Diagnostics.StackFrame(2).GetMethod().Name, new string(("Lock" + credentialsId).Take(10).ToArray()), "0", Environment.StackTrace, "LOCK_PWD", backEnd);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Overload for callers with only a Millewin id: builds a User carrying only IdMw, so the
        /// region comes from CurrentRegion whenever that User's CodiceRegione is blank.
        /// </summary>
        public static void LockPassword(string credentialsId, string userIdMw)
        {
            SetPassword(credentialsId, string.Empty, new User() { IdMw = new IdMwUser(userIdMw) }, "_BLOCKED");

            //auditing
            try
            {
                DBConnectionParams backEnd = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());

                // A second User instance with the same IdMw is built for the audit row.
                DaoTools.DB_InsertIntoTableLogAccessi(new User() { IdMw = new IdMwUser(userIdMw) }, new System.Diagnostics.StackFrame(2).GetMethod().Name, new string(("Lock" + credentialsId).Take(10).ToArray()), "0", Environment.StackTrace, "LOCK_PWD", backEnd);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The empty fiscal code makes IsEnabledCredenzialiEstese return false at once, so
        /// credentials are read for the id-only User; CheckCnsMode keeps its default of true.
        /// </summary>
        public static Credenziali GetCredenziali(string credentialsId, bool isPinRequired, string userIdMw, out X509Certificate2 authCert, string usernameSuffix = "_uid")
        {
            return GetCredenziali(credentialsId, isPinRequired, string.Empty, new User() { IdMw = new IdMwUser(userIdMw) }, out authCert, usernameSuffix);
        }

        /// <summary>
        /// Reports whether the stored password is the "cns_mode" marker, in any letter case; it
        /// reads for the given user without the owner switch, and a null password gives false.
        /// </summary>
        public static bool UseSmartCard(string credentialsId, string codiceFiscaleIntestatarioCredenziali, IUser user)
        {
            string regione = !string.IsNullOrWhiteSpace(user.CodiceRegione) ? user.CodiceRegione : CurrentRegion;
            bool isEnabledEncryptionOnWrite = "yes".Equals(ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "CREDENZIALI_" + credentialsId + "_attiva_criptazione", regione));
            bool isEnabledEncryptionOnRead = "yes".Equals(ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "CREDENZIALI_" + credentialsId + "_attiva_criptazione_in_lettura", regione));

            var result = EncryptedCredentialsManager.GetPassword(credentialsId,
                                                            codiceFiscaleIntestatarioCredenziali,
                                                            user,
                                                            isEnabledEncryptionOnWrite,
                                                            isEnabledEncryptionOnRead);

            return result?.ToLower() == "cns_mode";
        }

        /// <summary>
        /// Returns true only when every check passes. For example, the owner's fiscal code is
        /// non-blank and differs from the user's, "&lt;id&gt;_attiva_estendi_credenziali" is "yes",
        /// the user lacks "&lt;cf&gt;_no_&lt;id&gt;" = "true", and the owner has
        /// "estendi_cred_&lt;id&gt;" = "true".
        /// </summary>
        public static bool IsEnabledCredenzialiEstese(string credentialsId, string codiceFiscaleIntestatarioCredenziali, IUser user)
        {
            bool estendiCredenziali = false;
            // The fiscal code comparison is ordinal and case-sensitive, so the same code in
            // different letter case counts as another person.
            if (!string.IsNullOrWhiteSpace(codiceFiscaleIntestatarioCredenziali) && !codiceFiscaleIntestatarioCredenziali.Equals(user.CodiceFiscale))
            {
                string regione = !string.IsNullOrWhiteSpace(user.CodiceRegione) ? user.CodiceRegione : CurrentRegion;
                // Unlike the encryption keys, this property key has no "CREDENZIALI_" prefix.
                bool attivaEstendi = "yes".Equals(ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", credentialsId + "_attiva_estendi_credenziali", regione));
                if (attivaEstendi)
                {
                    // An opt-out set on the requesting user, keyed by the owner's fiscal code,
                    // blocks the switch before the owner is looked up.
                    var optDisable = GetUserOption(user.IdMw, codiceFiscaleIntestatarioCredenziali + "_no_" + credentialsId);
                    if (!"true".Equals(optDisable))
                    {
                        IUser userCred = GetUserByCf(codiceFiscaleIntestatarioCredenziali);
                        // The opt-in must be stored on the owner, not on the requesting user.
                        var optionEstendi = GetUserOption(userCred.IdMw, "estendi_cred_" + credentialsId);
                        estendiCredenziali = "true".Equals(optionEstendi);
                    }
                }
            }
            return estendiCredenziali;
        }

        /// <summary>
        /// Opens its own connection on each call and returns whatever the adapter finds for the
        /// fiscal code.
        /// </summary>
        public static IUser GetUserByCf(string cf)
        {
            IUser resp = null;
            var backEnd = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());
            using (MilleBridge.Adapter.UserAdapter userAdapter = new MilleBridge.Adapter.UserAdapter(backEnd))
            {
                resp = userAdapter.GetUserFromCF(cf);
            }

            return resp;
        }

        /// <summary>
        /// Returns the option value only when exactly one row matches; zero or several rows give
        /// null.
        /// </summary>
        internal static string GetUserOption(IdMwUser userIdMw, string key)
        {
            string result;
            var backEnd = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());
            using (var dbStorage = new MilleDbStorage(backEnd))
            {
                // The key is embedded in the filter text with single quotes doubled, so "a'b"
                // becomes "opzione = 'a''b'"; a null key yields "opzione = ''".
                List<user_opzioni> opzioni = dbStorage.GetGenericUserOpzioni(userIdMw.IdStr, " opzione = '" + key?.Replace("'", "''") + "'");
                result = opzioni.Count == 1 ? opzioni[0].valore : null;
            }

            return result;
        }
    }
}
