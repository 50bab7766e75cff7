/*
 * Stores and reads per-user credentials (username, password, PIN) as user option rows whose names
 * are derived from a credentials id, optionally encrypting password and PIN with a key built from
 * the root organization OID. The public getters and setters only pick which of the three parts to
 * touch and forward to one internal reader and one internal writer. The reader fetches every
 * related option in one query and prefers the encrypted "_c" entry when encryption is on and that
 * entry is non-blank. On request it moves a plaintext entry to its encrypted key and blanks the
 * plaintext row. The writer compares new values with stored ones and saves only changed options,
 * adding a companion "_last_upd" date entry for each password or PIN change.
 */
namespace MilleBridge
{
    using DBModel;
    using Eu.Teltaza.MilleCommons.Beans;
    using Eu.Teltaza.MilleCommons.Beans.Beans;
    using Eu.Teltaza.MilleCommons.Utility;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Utility;

    public static class EncryptedCredentialsManager
    {
        /// <summary>
        /// Appended to an already mapped password or PIN key to name the option holding its
        /// last-change date; the reader and the writer must build these names the same way.
        /// </summary>
        private const string SUFFIX_FOR_LAST_UPD = "_last_upd";

        /// <summary>
        /// Doubles single quotes so each key stays inside its quoted literal in the IN lists built
        /// below; a null key yields null.
        /// </summary>
        private static string SqlLiteral(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Each ignore flag skips one part, leaving that field as an empty string, so the result is
        /// never null. When backEnd is null, connection parameters are parsed from
        /// MilleDbCnnString. With encryptIfNotEncrypted set, a read can also write to the database.
        /// </summary>
        private static Beans.Credenziali InternalGetCredentiali(string credentialsId, string codiceFiscaleIntestatarioCredenziali, Beans.IUser user, bool ignoreUsername, bool ignorePassword, bool ignorePincode, bool isEncryptionEnabled, bool encryptIfNotEncrypted, string usernameSuffix = "_uid", Utility.DBConnectionParams backEnd = null)
        {
            // Starting from empty strings means skipped parts and missing rows come back as ""
            // rather than null.
            Beans.Credenziali result = new Beans.Credenziali { Username = string.Empty, Password = string.Empty, Pincode = string.Empty };
            string serverKey = OID_Organization.ROOT.GetOid();
            // The setter derives the same key with the same expression, which lets Decrypt recover
            // what Encrypt stored. The Substring calls need an OID of at least 13 characters. With
            // encryption off the key is empty and unused.
            string preShareKey = isEncryptionEnabled ? serverKey.Substring(0, 3) + serverKey.Substring(3, 10).StringToHex() + serverKey.Substring(10) : string.Empty;

            // The owner's tax code is prefixed only when it is given and differs from the user's
            // own. For example, owner "X" and id "bank" give "X_bank_uid", while a blank owner
            // gives "bank_uid". user must be non-null here.
            string prefisso = (string.IsNullOrWhiteSpace(codiceFiscaleIntestatarioCredenziali) || codiceFiscaleIntestatarioCredenziali.Equals(user.CodiceFiscale)) ? string.Empty : codiceFiscaleIntestatarioCredenziali + "_";
            string usrKey = prefisso + credentialsId + usernameSuffix;
            string pwdKey = prefisso + credentialsId + "_pwd";
            string pinKey = prefisso + credentialsId + "_pin";

            usrKey = MilleDbStorage.GetKeyForUserOpzioni(usrKey);
            pwdKey = MilleDbStorage.GetKeyForUserOpzioni(pwdKey);
            pinKey = MilleDbStorage.GetKeyForUserOpzioni(pinKey);
            // The encrypted and date names are derived from keys that were already mapped, so
            // GetKeyForUserOpzioni is applied a second time. The setter derives them identically,
            // which is how both find the same rows.
            string pwdKeyC = MilleDbStorage.GetKeyForUserOpzioni(pwdKey + "_c");
            string pinKeyC = MilleDbStorage.GetKeyForUserOpzioni(pinKey + "_c");
            string pwdLastUpdKey = MilleDbStorage.GetKeyForUserOpzioni(pwdKey + SUFFIX_FOR_LAST_UPD);
            string pinLastUpdKey = MilleDbStorage.GetKeyForUserOpzioni(pinKey + SUFFIX_FOR_LAST_UPD);
            string pwdKeyCLastUpdKey = MilleDbStorage.GetKeyForUserOpzioni(pwdKeyC + SUFFIX_FOR_LAST_UPD);
            string pinKeyCLastUpdKey = MilleDbStorage.GetKeyForUserOpzioni(pinKeyC + SUFFIX_FOR_LAST_UPD);

            List<DBModel.user_opzioni> listaOpzioni = new List<DBModel.user_opzioni>();
            Utility.DBConnectionParams currentBackEnd = null;
            if (backEnd != null)
            {
                currentBackEnd = backEnd;
            }
            else
            {
                currentBackEnd = Utility.GenericUtils.GetParamsFromMillePs_dsn(Utility.GenericUtils.MilleDbCnnString());
            }

            using (MilleDbStorage db = new MilleDbStorage(currentBackEnd))
            {
                // A single query returns all nine option names, and each lookup below filters this
                // list in memory. SingleOrDefault throws if one option name comes back more than
                // once.
                string lst = " opzione in ('" + SqlLiteral(usrKey) + "', '" + SqlLiteral(pwdKey) + "', '" + SqlLiteral(pinKey) + "', '" + SqlLiteral(pwdKeyC) + "', '" + SqlLiteral(pinKeyC) + "', '" + SqlLiteral(pwdLastUpdKey) + "', '" + SqlLiteral(pinLastUpdKey) + "', '" + SqlLiteral(pwdKeyCLastUpdKey) + "', '" + SqlLiteral(pinKeyCLastUpdKey) + "') ";
                listaOpzioni = db.GetGenericUserOpzioni(user.IdMw.IdStr, lst);

                if (!ignoreUsername)
                {
                    // A missing username row yields "".
                    result.Username = listaOpzioni?.SingleOrDefault(o => usrKey.Equals(o.opzione))?.valore ?? string.Empty;
                }

                if (!ignorePassword)
                {
                    string pwdToDecrypt = listaOpzioni?.SingleOrDefault(o => pwdKeyC.Equals(o.opzione))?.valore;
                    string pwdToNotDecrypt = listaOpzioni?.SingleOrDefault(o => pwdKey.Equals(o.opzione))?.valore;
                    // The encrypted value is used only when encryption is on and the value is
                    // non-blank; otherwise the plaintext row is returned. For example, with
                    // encryption off and only an encrypted row stored, the result is "".
                    result.Password = (isEncryptionEnabled && !string.IsNullOrWhiteSpace(pwdToDecrypt) ? Crypto.Decrypt(pwdToDecrypt, preShareKey, false) : pwdToNotDecrypt) ?? string.Empty;
                    // The date follows the encrypted entry whenever that entry is non-blank,
                    // whether or not encryption is on.
                    result.DataUltimoRinnovoPassword = !string.IsNullOrWhiteSpace(pwdToDecrypt) ? GetUpdDateFromListOpzioni(listaOpzioni, db, pwdKeyC) : GetUpdDateFromListOpzioni(listaOpzioni, db, pwdKey);
                    // Migration runs only when encryption is on, the caller asks for it and a
                    // plaintext value exists. If there is no encrypted copy yet, one is written
                    // first, carrying over the stored plaintext date. The plaintext value and its
                    // date are blanked only after that write.
                    if (isEncryptionEnabled && encryptIfNotEncrypted && !string.IsNullOrWhiteSpace(pwdToNotDecrypt))
                    {
                        if (string.IsNullOrWhiteSpace(pwdToDecrypt))
                        {
                            string pwdDateToNotDecrypt = listaOpzioni?.SingleOrDefault(o => pwdLastUpdKey.Equals(o.opzione))?.valore;
                            // The setter opens its own connection with the same parameters while
                            // this one is still open.
                            InternalSetCredenziali(credentialsId, codiceFiscaleIntestatarioCredenziali, user, true, false, true, isEncryptionEnabled, new Beans.Credenziali { Password = pwdToNotDecrypt }, currentBackEnd, "_uid", pwdDateToNotDecrypt);
                        }     
                        db.SetUserOpzioni(user.IdMw.IdStr, string.Empty, pwdKey);
                        db.SetUserOpzioni(user.IdMw.IdStr, string.Empty, pwdLastUpdKey);
                    }
                }

                if (!ignorePincode)
                {
                    string pinToDecrypt = listaOpzioni?.SingleOrDefault(o => pinKeyC.Equals(o.opzione))?.valore;
                    string pinToNotDecrypt = listaOpzioni?.SingleOrDefault(o => pinKey.Equals(o.opzione))?.valore;
                   
                    // Same choice rule as for the password.
                    result.Pincode = (isEncryptionEnabled && !string.IsNullOrWhiteSpace(pinToDecrypt) ? Crypto.Decrypt(pinToDecrypt, preShareKey, false) : pinToNotDecrypt) ?? string.Empty;
                    result.DataUltimoRinnovoPincode = !string.IsNullOrWhiteSpace(pinToDecrypt) ? GetUpdDateFromListOpzioni(listaOpzioni, db, pinKeyC) : GetUpdDateFromListOpzioni(listaOpzioni, db, pinKey);
                    // Same migration as for the password; here the stored date goes to the
                    // setter's PIN date parameter.
                    if (isEncryptionEnabled && encryptIfNotEncrypted && !string.IsNullOrWhiteSpace(pinToNotDecrypt))
                    {
                        if (string.IsNullOrWhiteSpace(pinToDecrypt))
                        {
                            string pinDateToNotDecrypt = listaOpzioni?.SingleOrDefault(o => pinLastUpdKey.Equals(o.opzione))?.valore;
                            InternalSetCredenziali(credentialsId, codiceFiscaleIntestatarioCredenziali, user, true, true, false, isEncryptionEnabled, new Beans.Credenziali { Pincode = pinToNotDecrypt }, currentBackEnd, "_uid", null, pinDateToNotDecrypt);
                        }
                        db.SetUserOpzioni(user.IdMw.IdStr, string.Empty, pinKey);
                        db.SetUserOpzioni(user.IdMw.IdStr, string.Empty, pinLastUpdKey);
                    }
                }
            }

            return result;

            // Reads the key's "_last_upd" companion from the list already fetched. If that is
            // blank, it makes a second lookup in storage. The writer stores dates as yyyy-MM-dd,
            // and Convert.ToDateTime throws on text it cannot parse.
            DateTime GetUpdDateFromListOpzioni(List<DBModel.user_opzioni> opzioni, MilleDbStorage storage, string key)
            {
                string lastUpd = opzioni?.SingleOrDefault(o => MilleDbStorage.GetKeyForUserOpzioni(key + SUFFIX_FOR_LAST_UPD).Equals(o.opzione))?.valore;
                if (string.IsNullOrWhiteSpace(lastUpd))
                {
                    return storage.GetUpdDateTimeFromUserOpzioni(user.IdMw.IdStr, pwdKey);
                }
                return Convert.ToDateTime(lastUpd);
            }
        }

        /// <summary>
        /// Collects the changed option pairs and saves them with one SetUserOpzioni call. A forced
        /// date is stored instead of today's date, and a null backEnd means the default connection.
        /// </summary>
        private static void InternalSetCredenziali(string credentialsId, string codiceFiscaleIntestatarioCredenziali, Beans.IUser user, bool ignoreUsername, bool ignorePassword, bool ignorePincode, bool isEncryptionEnabled, Beans.Credenziali credenziali, Utility.DBConnectionParams backEnd, string usernameSuffix = "_uid", string forcedLastUpdPwd = null, string forcedLastUpdPin = null)
        {
            string serverKey = OID_Organization.ROOT.GetOid();
            string preShareKey = isEncryptionEnabled ? serverKey.Substring(0, 3) + serverKey.Substring(3, 10).StringToHex() + serverKey.Substring(10) : string.Empty;

            // Same prefix rule as the reader. Even though CodiceFiscale is read with ?., user is
            // dereferenced below, so it must be non-null.
            string prefisso = (string.IsNullOrWhiteSpace(codiceFiscaleIntestatarioCredenziali) || codiceFiscaleIntestatarioCredenziali.Equals(user?.CodiceFiscale)) ? string.Empty : codiceFiscaleIntestatarioCredenziali + "_";
            string usrKey = prefisso + credentialsId + usernameSuffix;
            string pwdKey = prefisso + credentialsId + "_pwd";
            string pinKey = prefisso + credentialsId + "_pin";

            usrKey = MilleDbStorage.GetKeyForUserOpzioni(usrKey);
            pwdKey = MilleDbStorage.GetKeyForUserOpzioni(pwdKey);
            pinKey = MilleDbStorage.GetKeyForUserOpzioni(pinKey);
            string pwdKeyC = MilleDbStorage.GetKeyForUserOpzioni(pwdKey + "_c");
            string pinKeyC = MilleDbStorage.GetKeyForUserOpzioni(pinKey + "_c");

            List<DBModel.user_opzioni> opzioniOld = new List<DBModel.user_opzioni>();
            List<KeyValuePair<string, string>> opzioniNew = new List<KeyValuePair<string, string>>();

            Utility.DBConnectionParams currentBackEnd = null;
            if (backEnd != null)
            {
                currentBackEnd = backEnd;
            }
            else
            {
                currentBackEnd = Utility.GenericUtils.GetParamsFromMillePs_dsn(Utility.GenericUtils.MilleDbCnnString());
            }

            using (MilleDbStorage db = new MilleDbStorage(currentBackEnd))
            {
                // Fetches only the five current values used for comparison; date options are not
                // read.
                string lst = " opzione in ('" + SqlLiteral(usrKey) + "', '" + SqlLiteral(pwdKeyC) + "', '" + SqlLiteral(pwdKey) + "', '" + SqlLiteral(pinKeyC) + "', '" + SqlLiteral(pinKey) + "') ";
                opzioniOld = db.GetGenericUserOpzioni(user.IdMw.IdStr, lst);

                if (!ignoreUsername)
                {
                    // The username is queued even when it has not changed.
                    opzioniNew.Add(new KeyValuePair<string, string>(usrKey, credenziali.Username));
                }

                if (!ignorePassword)
                {
                    // With encryption off, the plaintext is written and the encrypted copy is
                    // blanked with an empty date. That way a later read with encryption on falls
                    // back to the new plaintext instead of an older encrypted value.
                    if (!isEncryptionEnabled)
                    {
                        AddOptionIfChanged(key: pwdKey, value: credenziali.Password, forcedLastUpd: forcedLastUpdPwd);

                        // Nascondo la password criptata se criptazione non attiva
                        AddOptionIfChanged(pwdKeyC, string.Empty, string.Empty);
                    }
                    else
                    {                       
                        // An empty or null password is stored as an empty string instead of being
                        // passed to Encrypt.
                        AddOptionIfChanged(key: pwdKeyC, value: string.IsNullOrEmpty(credenziali.Password) ? string.Empty : Crypto.Encrypt(credenziali.Password, preShareKey), forcedLastUpd: forcedLastUpdPwd);

                        // The plaintext copy is cleared only when it holds something, so its date
                        // is blanked together with it.
                        string pwdValueOldKeyNonCriptata = opzioniOld?.SingleOrDefault(o => pwdKey.Equals(o.opzione))?.valore;
                        
                        // Se nel DB ho la vecchia password non criptata allora la cancello
                        if (!string.IsNullOrWhiteSpace(pwdValueOldKeyNonCriptata))
                        {
                            AddOptionIfChanged(pwdKey, string.Empty, string.Empty);
                        }
                    }
                }

                if (!ignorePincode)
                {
                    if (!isEncryptionEnabled)
                    {
                        AddOptionIfChanged(key: pinKey, value: credenziali.Pincode, forcedLastUpd: forcedLastUpdPin);

                        // Nascondo il pin criptata se criptazione non attiva
                        AddOptionIfChanged(pinKeyC, string.Empty, string.Empty);
                    }
                    else
                    {
                        // The encrypted PIN goes to the "_c" key, with the forced date if one is
                        // given.
                        AddOptionIfChanged(key: pinKeyC, value: Crypto.Encrypt(credenziali.Pincode, preShareKey), forcedLastUpd: forcedLastUpdPin);

                        string pinValueOldKeyNonCriptata = opzioniOld?.SingleOrDefault(o => pinKey.Equals(o.opzione))?.valore;

                        // Se nel DB ho il vecchio pincode non criptato allora lo cancello
                        if (!string.IsNullOrWhiteSpace(pinValueOldKeyNonCriptata))
                        {
                            AddOptionIfChanged(pinKey, string.Empty, string.Empty);
                        }
                    }
                }

                // Nothing is written before this call, so an exception earlier in the method
                // leaves storage as it was.
                db.SetUserOpzioni(user.IdMw.IdStr, opzioniNew);
            }

            // A blank stored value always counts as a change, so even writing an empty value over
            // a missing row adds a pair. For password and PIN keys a companion date is added:
            // forcedLastUpd when not null, otherwise today as yyyy-MM-dd. A forced "" keeps the
            // date of a cleared entry blank. For example, with encryption off, stored "p1" and new
            // "p1", nothing is added. With new "p2", the pairs are pwdKey="p2" plus its
            // "_last_upd" set to today.
            void AddOptionIfChanged(string key, string value, string forcedLastUpd = null)
            {
                string oldValue = opzioniOld?.SingleOrDefault(o => key.Equals(o.opzione))?.valore;
                if (string.IsNullOrWhiteSpace(oldValue) || !oldValue.Equals(value))
                {
                    opzioniNew.Add(new KeyValuePair<string, string>(key, value));
                    if (key.Equals(pwdKey) || key.Equals(pwdKeyC) || key.Equals(pinKey) || key.Equals(pinKeyC))
                    {
                        string lastUpdKey = MilleDbStorage.GetKeyForUserOpzioni(key + SUFFIX_FOR_LAST_UPD);
                        opzioniNew.Add(new KeyValuePair<string, string>(lastUpdKey, forcedLastUpd ?? DateTime.Now.ToString("yyyy-MM-dd")));
                    }
                }
            }
        }

        /// <summary>
        /// The PIN is read only when isPinRequired is true. Since encryptIfNotEncrypted defaults to
        /// false, a plain call does not write.
        /// </summary>
        public static Beans.Credenziali GetCredenziali(string credentialsId, bool isPinRequired, string codiceFiscaleIntestatarioCredenziali, Beans.IUser user, bool isEncryptionEnabled, Utility.DBConnectionParams backEnd, bool encryptIfNotEncrypted = false, string usernameSuffix = "_uid")
        {
            return InternalGetCredentiali(credentialsId, codiceFiscaleIntestatarioCredenziali, user, false, false, !isPinRequired, isEncryptionEnabled, encryptIfNotEncrypted, usernameSuffix, backEnd);    
        }

        /// <summary>
        /// Username and password are always written, and the PIN only when isPinRequired is true.
        /// </summary>
        public static void SetCredenziali(string credentialsId, bool isPinRequired, string codiceFiscaleIntestatarioCredenziali, Beans.IUser user, bool isEncryptionEnabled, Beans.Credenziali credenziali, Utility.DBConnectionParams backEnd, string usernameSuffix = "_uid")
        {
            InternalSetCredenziali(credentialsId, codiceFiscaleIntestatarioCredenziali, user, false, false, !isPinRequired, isEncryptionEnabled, credenziali, backEnd, usernameSuffix);
        }

        /// <summary>
        /// Encryption is off and only the username is read, on the default connection.
        /// </summary>
        public static string GetUsername(string credentialsId, string codiceFiscaleIntestatarioCredenziali, Beans.IUser user, string usernameSuffix = "_uid")
        {
            return InternalGetCredentiali(credentialsId, codiceFiscaleIntestatarioCredenziali, user, false, true, true, false, false, usernameSuffix)?.Username;
        }

        /// <summary>
        /// Writes only the username, on the default connection and without encryption.
        /// </summary>
        public static void SetUsername(string credentialsId, string codiceFiscaleIntestatarioCredenziali, Beans.IUser user, string username, string usernameSuffix = "_uid")
        {
            InternalSetCredenziali(credentialsId, codiceFiscaleIntestatarioCredenziali, user, false, true, true, false, new Beans.Credenziali { Username = username }, null, usernameSuffix);
        }

        /// <summary>
        /// Uses the default connection; the overload below takes explicit connection parameters.
        /// </summary>
        public static string GetPassword(string credentialsId, string codiceFiscaleIntestatarioCredenziali, Beans.IUser user, bool isEncryptionEnabled, bool encryptIfNotEncrypted = false)
        {
            return InternalGetCredentiali(credentialsId, codiceFiscaleIntestatarioCredenziali, user, true, false, true, isEncryptionEnabled, encryptIfNotEncrypted)?.Password;
        }

        public static string GetPassword(string credentialsId, string codiceFiscaleIntestatarioCredenziali, Beans.IUser user, bool isEncryptionEnabled, Utility.DBConnectionParams backEnd, bool encryptIfNotEncrypted = false)
        {
            return InternalGetCredentiali(credentialsId, codiceFiscaleIntestatarioCredenziali, user, true, false, true, isEncryptionEnabled, encryptIfNotEncrypted, "_uid", backEnd)?.Password;
        }

        /// <summary>
        /// A non-null forcedLastUpd is stored verbatim as the change date, and the reader later
        /// parses it with Convert.ToDateTime.
        /// </summary>
        public static void SetPassword(string credentialsId, string codiceFiscaleIntestatarioCredenziali, Beans.IUser user, bool isEncryptionEnabled, string password, string forcedLastUpd = null)
        {
            InternalSetCredenziali(credentialsId, codiceFiscaleIntestatarioCredenziali, user, true, false, true, isEncryptionEnabled, new Beans.Credenziali { Password = password }, null, "_uid", forcedLastUpd);
        }

        /// <summary>
        /// Unlike GetPassword, the only PIN getter requires explicit connection parameters.
        /// </summary>
        public static string GetPin(string credentialsId, string codiceFiscaleIntestatarioCredenziali, Beans.IUser user, bool isEncryptionEnabled, Utility.DBConnectionParams backEnd, bool encryptIfNotEncrypted = false)
        {
            return InternalGetCredentiali(credentialsId, codiceFiscaleIntestatarioCredenziali, user, true, true, false, isEncryptionEnabled, encryptIfNotEncrypted, "_uid", backEnd)?.Pincode;
        }

        /// <summary>
        /// The forced date goes to the PIN date parameter, and the password date stays null.
        /// </summary>
        public static void SetPin(string credentialsId, string codiceFiscaleIntestatarioCredenziali, Beans.IUser user, bool isEncryptionEnabled, string pin, string forcedLastUpd = null)
        {
            InternalSetCredenziali(credentialsId, codiceFiscaleIntestatarioCredenziali, user, true, true, false, isEncryptionEnabled, new Beans.Credenziali { Pincode = pin }, null, "_uid", null, forcedLastUpd);
        }
    }
}
