/*
 * Obtains SAML security tokens and changes passwords against SOAP authentication services, driven
 * by per-project settings read through the properties manager under the "mw_gate\" + project id
 * key for a given region and ASL. GetSamlAssertion first loads those settings with
 * LoadConfigurationForGetSamlAssertion, then looks for a cached token in the shared TokenManager,
 * and only when none is usable loads the client certificate through GetX509Certificate, builds the
 * authentication data and calls SamlClient, retrying on a second security URL for some error
 * codes. UpdatePassword follows a similar path with its own URL lookup and certificate flag.
 * GetX509Certificate keeps the chosen certificate's serial number in a file under PDS\<project>,
 * so the GUI selection is needed only the first time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using DAO.Millewin;
using Eu.Teltaza.MilleCommons.Beans;
using Utility.SoapClient;

namespace DAO_BASE
{
    /// <summary>
    /// Every member is static and no state is kept here; each call re-reads configuration, and
    /// token reuse across calls relies only on the TokenManager cache.
    /// </summary>
    public class SoapConfigurationManager
    {
        
        #region variable

      
        //credenziali per log chiamate per queste funzionalita'
      public const string ID_SERVICE_FOR_LOG_INVIA_DEMAT = "DEMAT_INVIA";
      public const string ID_SERVICE_FOR_LOG_ANNULLA_DEMAT = "DEMAT_CANCELLA";
      public const string ID_SERVICE_FOR_LOG_VISUALIZZA_DEMAT = "DEMAT_VISALIZZA_PRESCRITTO";
      /// <summary>
      /// Passed as the last argument of the SamlClient calls below to tag the logged call.
      /// </summary>
      public const string ID_SERVICE_FOR_LOG_GET_ASSERTION = "SAML_ASSERTION";
      public const string ID_SERVICE_FOR_LOG_UPDATE_PASSWORD = "SAML_UPDATEPWD";


        #endregion variable

        #region function

      /// <summary>
      /// richiede asserzione Saml
      /// </summary>
      /// <param name="requestContext">i valori possibili sono $Organizzazione$ o $Mmg$.
      /// Se populato con un valore diverso viene utilizzato quello</param>
      /// <param name="urlToSpendToken">identificativo della richiesta per partizionare la cache dei token</param>
      /// <param name="cfUtenteCorrente">Codice Fiscale dell'utente loggato sul mw</param>
      /// <param name="patientId">Codice Fiscale del paziente su cui opera il mw</param>
      /// <param name="cfIntestatarioCredenzialiSAML">gestito sulla base del progetto, di solito e' il medico</param>
      public static SoapSecurityToken GetSamlAssertion(
         string idProjectForLoadConfiguration, string requestContext
         , string urlToSpendToken
         , string cfUtenteCorrente, string patientId, string cfIntestatarioCredenzialiSAML
         , ICredentials credentialsWithProxy
         , string codiceAslForLoadConfiguration, string codiceRegioneForLoadConfiguration
         , string serviceAudience = null
         , string codiceOTP = null
         , LogExFunction delegateLog = null
         , LogFileFunction delegateLogFile = null
            )
      {
            //# PARAM: codiceAslForLoadConfiguration, codiceRegioneForLoadConfiguration # leggo i parametri di rete dal delegato
            //# PARAM: idProjectForLoadConfiguration # nome del progetto corrente, per i casi speciali in cui si vuole leggere da un progetto specifico senza 
            //                                       dover utilizzare il delegato per leggere il nome del progetto.

            SoapSecurityToken ret = null;
            // Every exception raised inside, including configuration and certificate errors,
            // reaches the outer catch, which logs its message at ERROR when a delegate is given
            // and then rethrows it to the caller.
            try
            {
                // Both fiscal codes are logged at DEBUG, and only when a log delegate was
                // supplied.
                if (delegateLog != null)
                    delegateLog("CF utente mw loggato: " + cfUtenteCorrente, LogLevel.DEBUG, MethodBase.GetCurrentMethod().Name);

                if (delegateLog != null)
                    delegateLog("CF intestatario credenziali: " + cfIntestatarioCredenzialiSAML, LogLevel.DEBUG, MethodBase.GetCurrentMethod().Name);

                // Configuration is read on every call, before any cache lookup. The certificate
                // lookups inside it also run here, so a missing certificate file throws even when
                // SAML is disabled.
                RegValuesForGetSamlAssertion regValues = LoadConfigurationForGetSamlAssertion(
                   idProjectForLoadConfiguration,
                   codiceRegioneForLoadConfiguration,
                   codiceAslForLoadConfiguration,
                   delegateLog);

                // A request_context from configuration replaces the caller's value. Because
                // idCache and the isValid check use requestContext, this also changes the cache
                // key and the validity test.
                if (!String.IsNullOrEmpty(regValues.RequestContext))
                    requestContext = regValues.RequestContext;

                // When use_saml_auth is not "1", or no configuration exists for the project,
                // callers get null and no token is requested or cached.
                if (!regValues.UseSAMLAuth)
                {
                    return null;
                }

                // The NTP server comes from region-level configuration only; it is null when
                // ntp_url is not set.
                string syncServer = ReadSyncServer(
                    idProjectForLoadConfiguration,
                    codiceRegioneForLoadConfiguration);

                // The synced time is used both to judge a cached token and to request a new one.
                DateTime syncTime = SoapBaseClient.time_sync2(syncServer);

                //L'ID della cache è dato da sulla base di idProject, requestContext, patientId, cfIntestatarioCredenzialiSAML
                // idproject serve sia per rintracciare l'utente correttole credenziali associate a uno stesso certificato e 
                // sia per il possibil IAM per la mobilità che non necessariamente vien utilizzato per dati di demografia, ma anche per altri webservice
                // del project

                // Potrebbero esistere situazioni di multiutenze per lo stesso idProject   codiceRegioneForLoadConfiguration   codiceAslForLoadConfiguration
                // per questo serve cfIntestatarioCredenzialiSAML prel'utenza di riferimento del'assertion
                // Le credenziali del proxy sono le uniche informazioni sensibili non sono nella chiave della cache degli assertion
                // e possono essere aggiunti creando nuove entry della cache se la configurazione del proxy cambia
                string idCache = "secToken_" + idProjectForLoadConfiguration + "_" + requestContext
                    + (!String.IsNullOrWhiteSpace(patientId) ? "_" + patientId : String.Empty)
                    + (!String.IsNullOrWhiteSpace(codiceOTP) ? "_OTP-" + codiceOTP.Trim() : String.Empty);

                if (!String.IsNullOrEmpty(urlToSpendToken))
                {
                    string newIdCache = idCache + "_" + String.Join("_", urlToSpendToken.Split(Path.GetInvalidFileNameChars()));
                    ret = ManagerProxy.getInstance().TokenManager.GetToken<SoapSecurityToken>(newIdCache, cfIntestatarioCredenzialiSAML);
                }
                // The credential holder's fiscal code is not part of the key string but is passed
                // separately, so different holders sharing the same project, context and patient
                // get separate entries. For project "P1", context "$Mmg$", patient "ABC" and OTP "
                // 123 " the key is "secToken_P1_$Mmg$_ABC_OTP-123".
                if (ret == null)
                {
                    ret = ManagerProxy.getInstance().TokenManager.GetToken<SoapSecurityToken>(idCache, cfIntestatarioCredenzialiSAML);
                }

                // A cached token is reused only when it exists and isValid accepts it for the
                // current request context and synced time; otherwise a new assertion is requested.
                if (ret == null || !ret.isValid(requestContext, syncTime))
                {
                    // Load the certificate from store (suggested) or from file
                    X509Certificate2 cert = GetX509Certificate(
                        idProjectForLoadConfiguration, "", delegateLog,
                        regValues.Cert_store_location_for_local_debug);

                    // Prepare Authentication object
                    AuthenticationData authData = new AuthenticationData
                    {
                        Nonce = DateTime.Now.Ticks.ToString(),
                        RequestContext = requestContext,
                        SPProvidedID = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(cfIntestatarioCredenzialiSAML)),
                        Issuer = cfIntestatarioCredenzialiSAML,
                        Subject = cfUtenteCorrente,
                        PatientId = patientId,
                        ApplicationId = regValues.ApplicationId,
                        // A.1 = applicazioni web server-side
                        // A.2 = applicazioni browser-based
                        // A.3 = applicazioni web client-side
                        // MW e' client-side
                        AudienceRestriction = "http://X-ServiceProvider",
                        codOTP = codiceOTP
                    };

                    // The audience has three levels of precedence: a test audience (set only when
                    // use_test_values is "1") wins, then the caller's serviceAudience, and
                    // otherwise the fixed default set in the initializer stays.
                    if (!String.IsNullOrEmpty(regValues.TestAudienceRestriction))
                    {
                        authData.AudienceRestriction = regValues.TestAudienceRestriction;
                    }
                    else
                    {
                        // l'eventule serviceAudience impostata nel registro dalla struttura demografica
                        // ha la precedenza su quella specificata in configurazione dal mw
                        if (!String.IsNullOrEmpty(serviceAudience))
                        {
                            authData.AudienceRestriction = serviceAudience;
                        }
                    }

                    // Each of these defaults is replaced only by a non-empty configured value.
                    authData.SPNameQualifier = "Ambulatorio MMG";// Ambulatorio MMG = per i medici //Ambulatorio PLS = pediatri
                    if (!String.IsNullOrEmpty(regValues.SPNameQualifier))
                        authData.SPNameQualifier = regValues.SPNameQualifier;

                    authData.UserClientAuthentication = "A.1";
                    if (!String.IsNullOrEmpty(regValues.UserClientAuthentication))
                        authData.UserClientAuthentication = regValues.UserClientAuthentication;


                    // The default is 240 minutes, that is four hours; only a positive
                    // auth_valid_min replaces it, so 0 keeps 240.
                    authData.ValidMinutes = 240;
                    if (regValues.AuthenticationValidMinutes > 0)
                        authData.ValidMinutes = regValues.AuthenticationValidMinutes;

                    // SecurityUrl is set inside the try below, because the fallback path has to
                    // swap it before the second request.
                    WebServiceConfig config = new WebServiceConfig();
                    config.WSUrl = regValues.Url;
                    config.SecurityVersion = SoapVersion.SOAP11;
                    SamlClient client = new SamlClient(config, delegateLog, delegateLogFile);
                    // credentialsWithProxy is dereferenced here and for the username and password,
                    // so it must not be null; proxy settings are copied only when ProxyEnabled is
                    // true.
                    if (credentialsWithProxy.ProxyEnabled)
                    {
                        client.ProxyServer = credentialsWithProxy.ProxyServer;
                        client.ProxyUsername = credentialsWithProxy.ProxyUsername;
                        client.ProxyPassword = credentialsWithProxy.ProxyPassword;
                    }
                    // Request Token

                    X509Certificate2 certToUse;
                    // The first request uses the primary security URL and its certificate. The
                    // fallback pair, SecurityUrl_2 and CertificateToEncryptPassword_2, is loaded
                    // together in configuration, so a configured second URL always comes with a
                    // loaded certificate.
                    try
                    {
                        config.SecurityUrl = regValues.SecurityUrl;
                        certToUse = regValues.CertificateToEncryptPassword;
                        ret = client.GetSamlAssertion(
                            credentialsWithProxy.Username,
                            credentialsWithProxy.Password,
                            authData,
                            certToUse,
                            cert,
                            syncServer,
                            ID_SERVICE_FOR_LOG_GET_ASSERTION);
                    }
                    catch (SoapClientException scex)
                    {
                        // ERR_00052	Utenza non abilitata.
                        // ERR_00054	Password timeout scaduto, è necessario richiedere una nuova password
                        // ERR_00063	Utente Scaduto
                        // ERR_00103	Utenza non associata
                        // ERR_00105	Nessun servizio attribuito al profilo

                        if (new[] { "ERR_00052", "ERR_00054", "ERR_00063" }.Contains(scex.Code)
                            && !String.IsNullOrWhiteSpace(regValues.SecurityUrl_2))
                        {
                            // Only codes ERR_00052, ERR_00054 and ERR_00063 with a non-blank
                            // second URL lead here; the same client and authentication data are
                            // reused against the second URL, and any failure of that request goes
                            // to the outer catch.
                            if (delegateLog != null)
                                delegateLog(
                                    "Autenticazione su: \n\n   " + regValues.SecurityUrl
                                    + " \n\nfallita. Tento autenticazione su: \n\n   " + regValues.SecurityUrl_2
                                    , LogLevel.INFO, MethodBase.GetCurrentMethod().Name, scex);

                            config.SecurityUrl = regValues.SecurityUrl_2;
                            certToUse = regValues.CertificateToEncryptPassword_2;
                            ret = client.GetSamlAssertion(
                                credentialsWithProxy.Username,
                                credentialsWithProxy.Password,
                                authData,
                                certToUse,
                                cert,
                                syncServer,
                                ID_SERVICE_FOR_LOG_GET_ASSERTION);
                        }
                        else
                        {
                            // Any other SOAP error, or one of these codes without a second URL, is
                            // rethrown unchanged.
                            throw scex;
                        }
                    }

                    // A new token is stored under the base key, extended with serviceAudience
                    // (invalid file-name characters replaced by "_") when one is given; the
                    // urlToSpendToken suffix used in the lookups is not part of this key.
                    if (!String.IsNullOrEmpty(serviceAudience))
                    {
                        idCache = idCache + "_" + String.Join("_", serviceAudience.Split(Path.GetInvalidFileNameChars()));
                    }
                    // Save the token retrieved
                    ManagerProxy.getInstance().TokenManager.PutToken(ret, idCache, cfIntestatarioCredenzialiSAML, ret.Expires);
                }
            }
            catch (Exception ex)
            {
                if (delegateLog != null)
                    delegateLog(ex.Message, LogLevel.ERROR, MethodBase.GetCurrentMethod().Name, ex);

                throw ex;
            }
            return ret;
      }

      
      /// <summary>
      /// The three empty-input checks run before any configuration or certificate work, so a blank
      /// username or password fails without touching the store or the network. Errors after that
      /// point are logged at ERROR and rethrown.
      /// </summary>
      public static void UpdatePassword(string idProjectForLoadConfiguration,
         string url, string certificateToEncryptPwd_filename, string username, string oldPassword, string newPassword,
         string codiceRegioneIntestatarioCredenziali, string codiceAslIntestatarioCredenziali,
         string proxyServer, string proxyUsername, string proxyPassword,
         LogExFunction delegateLog = null, LogFileFunction delegateLogFile = null)
      {
         // Check credentials
         if (String.IsNullOrEmpty(username))
            throw new Exception("Utente Vuoto!");

         if (String.IsNullOrEmpty(oldPassword))
            throw new Exception("Vecchia Password Vuota!");

         if (String.IsNullOrEmpty(newPassword))
            throw new Exception("Nuova Password Vuota!");
         try
         {
            // Build Service URLs
            string url_updt = LoadConfigurationForUpdatePassword(
               idProjectForLoadConfiguration,
               codiceRegioneIntestatarioCredenziali, codiceAslIntestatarioCredenziali,
               null);

            // The certificate store flag is read from the "DOGE" project configuration, while the
            // serial-number file used by GetX509Certificate comes from
            // idProjectForLoadConfiguration.
            bool cert_store_location_for_local_debug = LoadConfigurationForGetCertificate(
                  "DOGE",
                  codiceRegioneIntestatarioCredenziali,
                  codiceAslIntestatarioCredenziali,
                  delegateLog);

            X509Certificate2 cert = GetX509Certificate(
               idProjectForLoadConfiguration, "", delegateLog,
               cert_store_location_for_local_debug);

            // Override URL
            if (!string.IsNullOrEmpty(url_updt))
                url = url_updt;

            // With no file name given, the same default encryption certificate as the SAML path is
            // used, resolved for the credential holder's region and ASL.
            if (String.IsNullOrEmpty(certificateToEncryptPwd_filename))
               certificateToEncryptPwd_filename = @"SOGEI\cert.cer";


            X509Certificate2 certSogei = ManagerProxy.getInstance().CertManager.getResourceForAsl(certificateToEncryptPwd_filename, codiceRegioneIntestatarioCredenziali, codiceAslIntestatarioCredenziali);

            // Password renewal uses one endpoint for both the service and the security URL.
            WebServiceConfig config = new WebServiceConfig()
                                          {
                                           WSUrl = url,
                                           SecurityUrl = url,
                                           SecurityVersion = SoapVersion.SOAP11
                                          };

            SamlClient client = new SamlClient(config, delegateLog, delegateLogFile);
            // Proxy settings are applied only when a proxy server name is given; username and
            // password are copied as they are, even when empty.
            if (!string.IsNullOrEmpty(proxyServer))
            {
                client.ProxyServer = proxyServer;
                client.ProxyUsername = proxyUsername;
                client.ProxyPassword = proxyPassword;
            }

            // Request Token
            string nonce = DateTime.Now.Ticks.ToString();
            // An empty string is passed as the sync server here, unlike GetSamlAssertion, which
            // passes the configured ntp_url.
            DateTime syncTime = SoapBaseClient.time_sync2( "");

            string certCA = string.Empty;
            string certICA = string.Empty;
            client.UpdatePassword(certSogei, cert, username, nonce, oldPassword, newPassword, syncTime, ID_SERVICE_FOR_LOG_UPDATE_PASSWORD);
         }
         catch (Exception ex)
         {
            // Log error
            if (delegateLog != null)
               delegateLog(ex.Message, LogLevel.ERROR, MethodBase.GetCurrentMethod().Name, ex);

            throw ex;
         }
      }

      /// <summary>
      /// Starts from fixed defaults with SAML disabled and fills or overrides them from the
      /// project's configuration. When no configuration dictionary exists, the defaults come back
      /// unchanged and no certificate is loaded.
      /// </summary>
      public static RegValuesForGetSamlAssertion LoadConfigurationForGetSamlAssertion(
         string projectId,
         string codiceRegioneForLoadConfiguration,
         string codiceAslForLoadConfiguration,
         LogExFunction delegateLog = null)
      {
            RegValuesForGetSamlAssertion ret = new RegValuesForGetSamlAssertion
            {
                Url = "https://access.bit4id.org:8006/ws",
                SecurityUrl = "https://access.bit4id.org:8006/ws",
                UseSAMLAuth = false,
                UseTestValues = false
            };

            string certSogeiFileName;

            // The settings key combines the "mw_gate\" prefix with the project id; region and ASL
            // select the variant to read.
            Dictionary<string, object> values
                = ManagerProxy.getInstance().PropertiesManager.getResource(
                    @"mw_gate\" + projectId,
                    codiceRegioneForLoadConfiguration,
                    codiceAslForLoadConfiguration);

            string currentValue = null;

            if (values != null)
            {
                // Each setting follows the same pattern: the key must exist and its value, cast to
                // string, must be non-empty; the assignment inside the condition captures the
                // value. A non-string value would make the cast throw.
                if (values.ContainsKey("url") && !String.IsNullOrEmpty(currentValue = (string)values["url"]))
                    ret.Url = currentValue;

                if (values.ContainsKey("security_url") && !String.IsNullOrEmpty(currentValue = (string)values["security_url"]))
                    ret.SecurityUrl = currentValue;

               // Without a cert_file setting the encryption certificate defaults to
               // SOGEI\cert.cer, resolved for the given region and ASL.
               certSogeiFileName = !values.ContainsKey("cert_file") || String.IsNullOrEmpty(currentValue = (string)values["cert_file"]) ? @"SOGEI\cert.cer" : currentValue;
               ret.CertificateToEncryptPassword = ManagerProxy.getInstance().CertManager.getResourceForAsl(certSogeiFileName, codiceRegioneForLoadConfiguration, codiceAslForLoadConfiguration);

               // A missing encryption certificate stops configuration loading with an exception
               // naming the file, so callers never get a configuration without the primary
               // certificate.
               if (ret.CertificateToEncryptPassword == null) throw new Exception("AUTENTICAZIONE FALLITA: certificato non trovato (\"" + certSogeiFileName + "\"), impossibile effettuare la richiesta del token SAML");

               if (delegateLog != null)
                    delegateLog("Cert Serial number " + ret.CertificateToEncryptPassword.SerialNumber, LogLevel.DEBUG, MethodBase.GetCurrentMethod().Name, null);






                // seconda chiamata se fallisce la prima per nuova url hub SOGEI con nuova chiave 
                if (values.ContainsKey("security_url_2") && !String.IsNullOrEmpty(currentValue = (string)values["security_url_2"]))
                    ret.SecurityUrl_2 = currentValue;

                // The second certificate is loaded only when a second security URL is set,
                // defaulting to SOGEI\cert_2.cer, and a missing file throws just like the first
                // one.
                if (!string.IsNullOrWhiteSpace(ret.SecurityUrl_2))
                {
                    certSogeiFileName = !values.ContainsKey("cert_file_2") || String.IsNullOrEmpty(currentValue = (string)values["cert_file_2"]) ? @"SOGEI\cert_2.cer" : currentValue;
               ret.CertificateToEncryptPassword_2 = ManagerProxy.getInstance().CertManager.getResourceForAsl(certSogeiFileName, codiceRegioneForLoadConfiguration, codiceAslForLoadConfiguration);

               if (ret.CertificateToEncryptPassword_2 == null) throw new Exception("AUTENTICAZIONE FALLITA: certificato per security_url_2 non trovato (\"" + certSogeiFileName + "\"), impossibile effettuare la richiesta del token SAML");

               if (delegateLog != null)
                        delegateLog("Cert_2 Serial number " + ret.CertificateToEncryptPassword_2.SerialNumber, LogLevel.DEBUG, MethodBase.GetCurrentMethod().Name, null);
                }







                if (values.ContainsKey("application_id") && !String.IsNullOrEmpty(currentValue = (string)values["application_id"]))
                    ret.ApplicationId = currentValue;

            if (values.ContainsKey("user_cli_auth") && !String.IsNullOrEmpty(currentValue = (string)values["user_cli_auth"]))
               ret.UserClientAuthentication = currentValue;

                // Only the exact string "1" enables SAML; any other non-empty value, such as
                // "true", disables it.
                if (values.ContainsKey("use_saml_auth") && !String.IsNullOrEmpty(currentValue = (string)values["use_saml_auth"]))
                    ret.UseSAMLAuth = "1".Equals(currentValue);

            if (values.ContainsKey("sp_name_qual") && !String.IsNullOrEmpty(currentValue = (string)values["sp_name_qual"]))
               ret.SPNameQualifier = currentValue;

            // A non-numeric value such as "abc" makes Convert.ToInt32 throw; the error is logged
            // and rethrown, so the whole load fails instead of falling back to the default.
            if (values.ContainsKey("auth_valid_min") && !String.IsNullOrEmpty(currentValue = (string)values["auth_valid_min"]))
               try
               {
                  ret.AuthenticationValidMinutes = Convert.ToInt32(currentValue);
               }
               catch (Exception ex)
               {
                  if (delegateLog != null)
                     delegateLog("parameter fail " + ex.Message + ret.CertificateToEncryptPassword.SerialNumber, LogLevel.ERROR, MethodBase.GetCurrentMethod().Name, ex);
                  throw;
               }


            // The store flag is explicitly false unless the setting is exactly "1".
            ret.Cert_store_location_for_local_debug = false;  
            if (values.ContainsKey("Cert_store_location_for_local_debug") && !String.IsNullOrEmpty(currentValue = (string)values["Cert_store_location_for_local_debug"]))
               ret.Cert_store_location_for_local_debug = "1".Equals(currentValue);

            // If test section active override values previously set
            if (values.ContainsKey("use_test_values") && !String.IsNullOrEmpty(currentValue = (string)values["use_test_values"]))
               ret.UseTestValues = "1".Equals(currentValue);

            // The test fields, including request_context, are read only when use_test_values is
            // "1"; otherwise they stay unset and GetSamlAssertion keeps the caller's context and
            // audience.
            if (ret.UseTestValues)
            {
               if (values.ContainsKey("test_issuer") && !String.IsNullOrEmpty(currentValue = (string)values["test_issuer"]))
                  ret.TestIssuer = currentValue;

               if (values.ContainsKey("test_patientid") && !String.IsNullOrEmpty(currentValue = (string)values["test_patientid"]))
                  ret.TestPatientId = currentValue;

               if (values.ContainsKey("test_subject") && !String.IsNullOrEmpty(currentValue = (string)values["test_subject"]))
                  ret.TestSubject = currentValue;

               if (values.ContainsKey("test_audiencerestriction") && !String.IsNullOrEmpty(currentValue = (string)values["test_audiencerestriction"]))
                  ret.TestAudienceRestriction = currentValue;

               if (values.ContainsKey("request_context") && !String.IsNullOrEmpty(currentValue = (string)values["request_context"]))
                  ret.RequestContext = currentValue;
            }
         }
         // Values set on ret before an exception are discarded, because the exception propagates
         // instead.
         return ret;
      }

      /// <summary>
      /// Returns the password_renew_url setting or an empty string when it is missing, empty or
      /// there is no configuration, so the caller can keep its own URL. This overload takes a
      /// LogFunction delegate rather than the LogExFunction used elsewhere.
      /// </summary>
      public static string LoadConfigurationForUpdatePassword(
         string projectIdForLoadConfiguration,
         string codiceRegioneForLoadConfiguration,
         string codiceAslForLoadConfiguration,
         LogFunction delegateLog = null)
      {
         string url_updt = string.Empty;
         
         Dictionary<string, object> values
             = ManagerProxy.getInstance().PropertiesManager.getResource(
                @"mw_gate\" + projectIdForLoadConfiguration,
                codiceRegioneForLoadConfiguration,
                codiceAslForLoadConfiguration);


         string currentValue = null;
         if (values != null)
         {
            const string regKeyName = "password_renew_url";
            if (values.ContainsKey(regKeyName) && !String.IsNullOrEmpty(currentValue = (string)values[regKeyName]))
            {
               url_updt = currentValue;

               if (delegateLog != null)
                  delegateLog(@"Url for update password from registry: " + @"mw_gate\" + projectIdForLoadConfiguration + @"\" + regKeyName + @" = " + url_updt, LogLevel.INFO, MethodBase.GetCurrentMethod().Name);
            }
         }
         return url_updt;
      }

      /// <summary>
      /// Reads the same Cert_store_location_for_local_debug setting as the SAML configuration
      /// loader, returning true only for the value "1" and false when it is missing or there is no
      /// configuration.
      /// </summary>
      public static bool LoadConfigurationForGetCertificate(
         string projectIdForLoadConfiguration,
         string codiceRegioneForLoadConfiguration,
         string codiceAslForLoadConfiguration,
         LogExFunction delegateLog = null)
      {
         bool cert_store_location_for_local_debug = false;

         Dictionary<string, object> values
             = ManagerProxy.getInstance().PropertiesManager.getResource(
                @"mw_gate\" + projectIdForLoadConfiguration,
                codiceRegioneForLoadConfiguration,
                codiceAslForLoadConfiguration);


         string currentValue = null;
         if (values != null)
         {
            const string regKeyName = "Cert_store_location_for_local_debug";
            if (values.ContainsKey(regKeyName) && !String.IsNullOrEmpty(currentValue = (string)values[regKeyName]))
            {
               cert_store_location_for_local_debug = "1".Equals(currentValue);
            }
         }
         return cert_store_location_for_local_debug;
      }

      /// <summary>
      /// Returns the client authentication certificate, preferring the serial number saved in a
      /// file over a GUI selection. The file name is "_aut.tmp" when serviceId is blank and
      /// "_X_aut.tmp" for serviceId "X", inside PDS\&lt;projectId&gt; under the application base
      /// directory.
      /// </summary>
      public static X509Certificate2 GetX509Certificate(string projectId, string serviceId,
         LogExFunction delegateLog = null, bool Cert_store_location_for_local_debug = false)
      {
         X509Certificate2 cert = null;
         string serialNumber = string.Empty;
         string NomeFileSerialNumber = (string.IsNullOrWhiteSpace(serviceId) ? "" : "_" + serviceId) + "_aut.tmp";
         try
         {
            // Leggo il SerialNumber x group, se clear leggo certificato e lo chiedo all'utente
            string nFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.Combine(@"PDS\" + projectId, NomeFileSerialNumber));
            FileInfo fi = new FileInfo(nFile);
            if (fi.Exists)
            {
               serialNumber = File.ReadAllText(nFile);
            }
         }
         catch (Exception ex)
         {
            if (delegateLog != null)
               delegateLog("Failed to read Serial Number: " + ex.Message, LogLevel.ERROR, MethodBase.GetCurrentMethod().Name, ex);
         }
         try
         {
            if (!string.IsNullOrEmpty(serialNumber))//l'utente ha gia' selezionato il certificato di autenticazione, lo leggo dallo store
            {
               // The store flag chosen by configuration is passed along to the certificate manager
               // for the lookup by serial number.
               cert = ManagerProxy.getInstance().CertManager.getResourceFromStore(serialNumber, Cert_store_location_for_local_debug);
            }
            else
            {
               // With no saved serial number the user picks a certificate in a GUI; if they pick
               // none, cert stays null and is returned as null.
               cert = CertificateManager.GetCertificateWithGui(enTipoCertificato.PerAutenticazioneSpesaSanitaria);
               // The serial number is saved only for a certificate that has one, so later calls
               // read from the store without showing the GUI again.
               if (cert != null && !string.IsNullOrEmpty(cert.SerialNumber))//salvo il SerialNumber
               {
                  Directory.CreateDirectory(@"PDS\" + projectId + @"\");
                  File.WriteAllText(@"PDS\" + projectId + @"\" + NomeFileSerialNumber, cert.SerialNumber);
               }
            }

            // The null-conditional operator keeps this log line working when no certificate was
            // obtained.
            if (delegateLog != null)
               delegateLog("Serial number is " + cert?.SerialNumber + " and certificate was " + (cert != null) .ToString() + " loaded", LogLevel.DEBUG, MethodBase.GetCurrentMethod().Name);
         }
         catch (Exception ex)
         {
            if (delegateLog != null)
               delegateLog("Failed to read certificate: " + ex.Message, LogLevel.ERROR, MethodBase.GetCurrentMethod().Name, ex);
            // Unlike the file read, failures while loading or saving the certificate are logged
            // and then rethrown to the caller.
            throw ex;
         }

         return cert;
      }

      /// <summary>
      /// Returns the ntp_url setting for the project and region, or null when it is missing or
      /// empty, so callers never receive an empty string.
      /// </summary>
      public static string ReadSyncServer(string projectId, string codiceRegione)
      {
         string syncState = null;
         string resource = (string)(object)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(
            @"mw_gate\" + projectId, "ntp_url", codiceRegione);
         if (!string.IsNullOrEmpty(resource)) syncState = resource;
         return syncState;
      }
        #endregion function



    }
}
