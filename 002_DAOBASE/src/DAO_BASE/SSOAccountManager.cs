/*
 * Obtains Azure AD B2C access tokens through MSAL for one user and project, and calls a REST
 * account service to verify emails, check control codes, and create, look up and change accounts.
 * The constructors store the user id and project id in static fields and load the tenant, policy,
 * client id and scope settings from the properties manager into static strings. Each token method
 * then sets _cachingMode and builds a fresh MSAL client through App. That client's cache callbacks
 * read and write either a per-user, per-mode file under the user profile or the in-memory
 * _cacheRefreshToken buffer, depending on _cachingMode at the moment of access. The REST methods
 * share GetUrl and GetCredential; GetCredential runs stored credentials through the DES-based
 * Decrypt helpers. Because the settings, user id and project id are static, constructing another
 * instance overwrites them for every instance in the process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Desktop;
using System.IdentityModel.Tokens.Jwt;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Reflection;
using System.IO;
using Eu.Teltaza.MilleCommons.Beans.Beans;
using DAO.Millewin;
using System.Net;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Permissions;
using RestSharp.Authenticators;
using RestSharp;
using Eu.Teltaza.MilleCommons.Utility;

namespace DAO_BASE
{
    /// <summary>
    /// Instance state is limited to the caching mode and the in-memory cache buffer. Everything
    /// read from configuration is static and is replaced by the most recent InitSSO call.
    /// </summary>
    public class SSOAccountManager : IDisposable
    {
        /// <summary>
        /// Reassigned by every constructor. Every use goes through the null-conditional operator,
        /// so a null logger only silences logging.
        /// </summary>
        public static DelegateLogHelper LogHelper = null;

        /// <summary>
        /// Static, so the most recent InitSSO decides which user's cache file every instance reads
        /// and writes.
        /// </summary>
        private static string _userid; //utente loggato
        /// <summary>
        /// Used as the cache file name prefix and to choose the extra query parameters for account
        /// login. Only InitSSO assigns it, so an instance built with the parameterless constructor
        /// sees whatever a previous instance stored.
        /// </summary>
        private static string _projectId = null;

        private static string TenantName = String.Empty;
        
        private static string Tenant = String.Empty;
        private static string AzureAdB2CHostname = String.Empty;
        public static string AuthorityBase = String.Empty;
        public static string ROPCPolicy = String.Empty;        
        public static string PolicySignIn = String.Empty;
        public static string PolicyEditProfile = String.Empty;
        public static string PolicyResetPassword = String.Empty;
        public static string ROPCAuth_ClientId = String.Empty;
        /// <summary>
        /// Only the MW setup assigns this. Under EVRALIA it keeps a value left by an earlier MW
        /// setup, or stays empty, which is why the silent path checks it for emptiness before using
        /// it.
        /// </summary>
        public static string ROPCAuthoritySignIn = String.Empty;

        public static string ROPCScopeUrl = String.Empty;
        public static string RedirectUri = string.Empty;     
        public static string ClientId = string.Empty;
        public static string ScopeUrl = String.Empty;
        public static string AuthoritySignIn = string.Empty;

        /// <summary>
        /// This field and AuthorityResetPassword are assigned only by the EVRALIA setup.
        /// </summary>
        public static string AuthorityEditProfile = string.Empty;
        public static string AuthorityResetPassword = string.Empty;

        /// <summary>
        /// Each mode value becomes part of the cache file name, so the two file modes keep separate
        /// caches for the same user. byMemoryVariable writes no file and keeps the serialized cache
        /// in _cacheRefreshToken, which is handed to the caller as a string.
        /// </summary>
        public enum CachingMode { 
            byFile_Interactive,
            byFile_WithUserAndPwd,
            byMemoryVariable
        } 
        /// <summary>
        /// Read by TokenBeforeAccess and TokenAfterAccess at each cache access, not when the client
        /// is built. Every token method therefore sets it before calling App, and
        /// GetAccessTokenSilent may switch it while probing for cache files.
        /// </summary>
        CachingMode _cachingMode = CachingMode.byFile_Interactive;
        /// <summary>
        /// Holds the MSAL v3 serialized token cache bytes. TokenAfterAccess fills it in memory
        /// mode, TokenBeforeAccess loads it, and the caller's string is written into it.
        /// </summary>
        byte[] _cacheRefreshToken = null;

        /// <summary>
        /// Defaults the project id to "MW".
        /// </summary>
        public SSOAccountManager(string useridStr) : this()
        {
            InitSSO(useridStr, "MW");
        }
        public SSOAccountManager(string useridStr, string projectId) : this()
        {
            InitSSO(useridStr, projectId);
        }

        /// <summary>
        /// Stores the user and project in the statics, then loads the matching tenant settings.
        /// Matching is case-insensitive through ToUpper, so "evralia" selects the EVRALIA branch.
        /// Any other id throws NotSupportedException with the id as its message, and a null id
        /// fails on ToUpper.
        /// </summary>
        private void InitSSO(string useridStr, string projectId)
        {
            _userid = useridStr;
            _projectId = projectId;
            switch (projectId.ToUpper())
            {
                case "MW":
                    setTenantValueMillewin();
                    break;
                case "EVRALIA":
                    setTenantValueEvralia();
                    break;
                default:
                    throw new NotSupportedException(projectId);
            }
        }

        /// <summary>
        /// Also runs first for both other constructors, so the logger is set before InitSSO. Used
        /// on its own, it loads no tenant settings, and the statics keep earlier values or their
        /// empty defaults.
        /// </summary>
        public SSOAccountManager()
        {
            LogHelper = DaoTools.GetLogHelper("MilleSSO", null);
        }

        /// <summary>
        /// Reads each setting from the "mb_tenant" resources and falls back to a built-in default
        /// when the value is null or empty. AuthorityBase has to be built before
        /// ROPCAuthoritySignIn and AuthoritySignIn, because both append a policy to it. The
        /// edit-profile and reset-password authorities are left untouched.
        /// </summary>
        private void setTenantValueMillewin()
        {
            TenantName = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mb_tenant", "TenantName");
            if (String.IsNullOrEmpty(TenantName))
                TenantName = "your-tenant";
            Tenant = TenantName + ".onmicrosoft.com";
            AzureAdB2CHostname = TenantName + ".b2clogin.com";
            AuthorityBase = "https://" + AzureAdB2CHostname + "/tfp/" + Tenant + "/";

            ROPCPolicy = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mb_tenant", "ROPCPolicy");
            if (String.IsNullOrEmpty(ROPCPolicy))
                ROPCPolicy = "B2C_1_MillewinROPC";

            PolicySignIn = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mb_tenant", "PolicySignIn");
            if (String.IsNullOrEmpty(PolicySignIn))
                PolicySignIn = "B2C_1_MillewinSignInEmail";


            ROPCAuth_ClientId = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mb_tenant", "ROPCAuth_ClientId");
            if (String.IsNullOrEmpty(ROPCAuth_ClientId))
                ROPCAuth_ClientId = "YOUR_ROPC_CLIENT_ID";

            ROPCAuthoritySignIn = AuthorityBase + ROPCPolicy;
            // The native-client redirect on the tenant's b2clogin host, passed only to the
            // interactive flows.
            RedirectUri = "https://" + TenantName + ".b2clogin.com/oauth2/nativeclient";

            ClientId = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mb_tenant", "ClientId");
            if (String.IsNullOrEmpty(ClientId))
                ClientId = "YOUR_CLIENT_ID";

            AuthoritySignIn = AuthorityBase + PolicySignIn;
            // The ROPC scope and the interactive scope are different strings here. The memory-mode
            // silent path relies on that difference to tell which client produced a cached blob.
            ROPCScopeUrl = "https://" + TenantName + ".onmicrosoft.com/ROPC_Auth_app/Resources.Access";
            ScopeUrl = "https://" + TenantName + ".onmicrosoft.com/MillewinClient/Resources.Access";
        }

        /// <summary>
        /// Same pattern as the MW setup, but reads the "bz_tenant" resources. It reuses the
        /// interactive client and scope for the ROPC fields and never assigns ROPCPolicy or
        /// ROPCAuthoritySignIn.
        /// </summary>
        private void setTenantValueEvralia()
        {
            TenantName = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("bz_tenant", "TenantName");
            if (String.IsNullOrEmpty(TenantName))
                TenantName = "your-regional-tenant";
            Tenant = TenantName + ".onmicrosoft.com";
            AzureAdB2CHostname = TenantName + ".b2clogin.com";

            ClientId = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("bz_tenant", "ClientId");
            if (String.IsNullOrEmpty(ClientId))
                ClientId = "YOUR_REGIONAL_CLIENT_ID";

            // With the ROPC client id equal to ClientId, both branches of the memory-mode silent
            // path choose the same client.
            ROPCAuth_ClientId = ClientId;
            RedirectUri = "https://" + TenantName + ".b2clogin.com/oauth2/nativeclient";

            PolicySignIn = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("bz_tenant", "PolicySignIn");
            if (String.IsNullOrEmpty(PolicySignIn))
                PolicySignIn = "B2C_1A_SIGNUP_SIGNIN_SPID";

            PolicyEditProfile = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("bz_tenant", "PolicyEditProfile");
            if (String.IsNullOrEmpty(PolicyEditProfile))
                PolicyEditProfile = "B2C_1A_SIGNUP_SIGNIN_SPID";

            PolicyResetPassword = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("bz_tenant", "PolicyResetPassword");
            if (String.IsNullOrEmpty(PolicyResetPassword))
                PolicyResetPassword = "B2C_1A_SIGNUP_SIGNIN_SPID";


            // Scope (proprietà)
            ScopeUrl = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("bz_tenant", "ScopeUrl");
            // The default scope is built from ClientId, so ClientId must be resolved before this
            // line.
            if (String.IsNullOrEmpty(ScopeUrl))
                ScopeUrl = "https://" + TenantName + ".onmicrosoft.com/" + ClientId + "/mmgpls-dema";
            // Because both scopes are equal, any cached blob naming the scope takes the ROPC
            // branch in silent mode. Its authority then falls back to AuthoritySignIn when
            // ROPCAuthoritySignIn is empty.
            ROPCScopeUrl = ScopeUrl;


            // Built only after every policy is known, and all three authorities append a policy to
            // it.
            AuthorityBase = "https://" + AzureAdB2CHostname + "/tfp/" + Tenant + "/";
            AuthoritySignIn = AuthorityBase + PolicySignIn;
            AuthorityEditProfile = AuthorityBase + PolicyEditProfile;
            AuthorityResetPassword = AuthorityBase + PolicyResetPassword;
        }

        /// <summary>
        /// Builds a new MSAL public client on each call. It applies the B2C authority, an optional
        /// redirect URI, optional Windows embedded-browser support and optional extra query
        /// parameters. MSAL logging at Info level is routed to Log with PII logging off.
        /// </summary>
        private IPublicClientApplication App(string clientId, string authority, string redirectUri, 
            bool cacheToken = true, bool WithEmbeddedBrowserSupport = false, Dictionary<string, string> extraCmd = null) {
            PublicClientApplicationBuilder aab = PublicClientApplicationBuilder.Create(clientId).WithB2CAuthority(authority);
            if (!string.IsNullOrEmpty(redirectUri))
                aab = aab.WithRedirectUri(redirectUri);
            if (WithEmbeddedBrowserSupport)
                aab = aab.WithWindowsEmbeddedBrowserSupport();
            if (extraCmd != null)
                aab = aab.WithExtraQueryParameters(extraCmd);
            IPublicClientApplication app = aab.WithLogging(Log, LogLevel.Info, false).Build();
            // These instance callbacks make every cache read and write go through this object's
            // current _cachingMode. Changing the mode after the client is built therefore changes
            // which store is used.
            app.UserTokenCache.SetBeforeAccess(TokenBeforeAccess);
            app.UserTokenCache.SetAfterAccess(TokenAfterAccess);
            // Overwrites the process-wide ServicePointManager protocol mask with a fixed flag
            // combination. This affects every HTTP connection in the process, and the REST methods
            // later set it again to their own mask.
            ServicePointManager.SecurityProtocol = (SecurityProtocolType)(0xc00 | 0x3000); 
            return app;
        }

        // --------- Autenticazione con inserimento di username e password

        /// <summary>
        /// Recupera il token con le credenziali dell'utente (solo per utenti locali non federati)
        /// </summary>
        public string GetAccessTokenByUserAndPwd(string username, string password, CachingMode cachingMode, out string cacheRefreshToken)
        {
            // The mode is stored before the client exists, so TokenAfterAccess saves the new
            // tokens to the right store. Authentication uses the ROPC client id, authority and
            // scope.
            _cachingMode = cachingMode;

            string[] scopes = new[] { "openid", "offline_access", ROPCScopeUrl };
            IPublicClientApplication app = App(ROPCAuth_ClientId, ROPCAuthoritySignIn, null);

            // Enumerating accounts triggers TokenBeforeAccess, which loads the existing cache for
            // this mode.
            var accounts = app.GetAccountsAsync().Result;
          
            AuthenticationResult result = null;
            try
            {
                // NetworkCredential converts the plain password into the SecureString that this
                // AcquireTokenByUsernamePassword overload takes.
                var userPwdString = new NetworkCredential(username, password).SecurePassword;
                // Blocking on .Result wraps MSAL failures in AggregateException, which the next
                // catch handles.
                result = app.AcquireTokenByUsernamePassword(scopes, username, userPwdString).ExecuteAsync().Result;
            }
            catch (AggregateException aggrEx)
            {
                // Logs the whole aggregate as indented JSON, then each inner message with its
                // exception, and rethrows. Credential failures therefore reach the caller.
                string strAggregateExceptionJSon = JsonConvert.SerializeObject(aggrEx, Formatting.Indented);
                LogHelper?.LogError(strAggregateExceptionJSon, null);
                foreach (Exception ex in aggrEx.InnerExceptions)
                {
                    LogHelper?.LogError(ex.Message, ex);
                }
                throw aggrEx;
            }
            catch (Exception ex)
            {
                throw ex;
            }

            // In memory mode the serialized cache is returned as a UTF-8 string. This relies on
            // TokenAfterAccess having filled _cacheRefreshToken during the token call. In the file
            // modes the caller gets an empty string, because the cache lives on disk.
            if (cachingMode == CachingMode.byMemoryVariable)
                cacheRefreshToken = Encoding.UTF8.GetString(_cacheRefreshToken, 0, _cacheRefreshToken.Length);
            else
                cacheRefreshToken = string.Empty;
            return result?.AccessToken;
        }

        /// <summary>
        ///  Prova a recuperare il token in memoria o con quanto già salvato su disco dall'utente in una precedente autenticazione
        /// </summary>
        public string GetAccessTokenSilent()
        {
            // Uses a file mode, so the lookup probes the interactive cache file and then the ROPC
            // one. The refresh-token string is not passed back.
            string cacheRefreshToken = null;
            return GetAccessTokenSilent(CachingMode.byFile_Interactive, ref cacheRefreshToken);
        }

        /// <summary>
        /// Converts the caller's bytes to a UTF-8 string for the string overload, and writes bytes
        /// back only when that string is non-empty afterwards.
        /// </summary>
        public string GetAccessTokenSilent(CachingMode cachingMode, ref byte[] cacheRefreshToken)
        {
            string refToken = Encoding.UTF8.GetString(cacheRefreshToken, 0, cacheRefreshToken.Length);
            string accessToken = GetAccessTokenSilent(cachingMode, ref refToken);
            if (!string.IsNullOrEmpty(refToken))
                cacheRefreshToken = Encoding.UTF8.GetBytes(refToken);
            return accessToken;
        }
        /// <summary>
        /// Prova a recuperare il token in memoria o con quanto già salvato su disco dall'utente in una precedente autenticazione
        /// </summary>
        public string GetAccessTokenSilent(CachingMode cachingMode, ref string cacheRefreshToken)
        {
            // Chooses the client and scope that match whichever cache is available, then tries a
            // silent acquisition. It returns null when no cache exists or the silent call fails.
            AuthenticationResult result = null;
            string[] scopes = null;
            IPublicClientApplication app = null;

            _cachingMode = cachingMode;
            // Computed before the mode may be switched below. In memory mode this file is never
            // used.
            string cacheFilename = getCacheFileForUser(_userid, _cachingMode);
            if (cachingMode == CachingMode.byMemoryVariable) 
            {
                // The caller's string becomes the cache that TokenBeforeAccess loads. A null
                // string leaves the previous buffer in place.
                if (cacheRefreshToken != null)
                    _cacheRefreshToken = Encoding.UTF8.GetBytes(cacheRefreshToken);
                // The serialized cache records scope strings, so a blob containing ROPCScopeUrl is
                // treated as coming from GetAccessTokenByUserAndPwd. That blob gets the ROPC
                // client and scope; any other blob gets the interactive ones.
                scopes = new[] { "openid", "offline_access", cacheRefreshToken?.Contains(ROPCScopeUrl) ?? false ? ROPCScopeUrl : ScopeUrl };
                // Even on the ROPC branch, an empty ROPCAuthoritySignIn falls back to
                // AuthoritySignIn. This happens under EVRALIA, whose setup never assigns it.
                app = App(cacheRefreshToken?.Contains(ROPCScopeUrl) ?? false ? ROPCAuth_ClientId : ClientId,
                    (cacheRefreshToken?.Contains(ROPCScopeUrl) ?? false) && !string.IsNullOrEmpty(ROPCAuthoritySignIn) ? ROPCAuthoritySignIn : AuthoritySignIn, null);
            }
            else
            {
                // In the file modes the caller's mode is ignored. The interactive cache file is
                // tried first, then the ROPC file, and the one found also sets the _cachingMode
                // the callbacks will use.
                _cachingMode = CachingMode.byFile_Interactive;
                if (System.IO.File.Exists(cacheFilename))
                {
                    scopes = new[] { "openid", "offline_access", ScopeUrl };
                    app = App(ClientId, AuthoritySignIn, null);
                }
                else
                {
                    // cacheFilename follows the switch, so the deletion at the end targets the
                    // ROPC file.
                    _cachingMode = CachingMode.byFile_WithUserAndPwd;
                    cacheFilename = getCacheFileForUser(_userid, _cachingMode);
                    if (System.IO.File.Exists(cacheFilename))
                    {
                        scopes = new[] { "openid", "offline_access", ROPCScopeUrl };
                        app = App(ROPCAuth_ClientId, ROPCAuthoritySignIn, null);
                    }
                }
            }

            // When neither cache file exists, app stays null, result stays null and the method
            // returns null.
            if (app != null)
            {
                var accounts = app.GetAccountsAsync().Result;

                try
                {
                    // With an empty cache, FirstOrDefault passes a null account, which MSAL
                    // answers with MsalUiRequiredException.
                    result = app.AcquireTokenSilent(scopes, accounts.FirstOrDefault()).ExecuteAsync().GetAwaiter().GetResult();
                }
                catch (MsalUiRequiredException msalEx)
                {
                    LogHelper?.LogError(msalEx.Message, msalEx);
                    // Only an expired password is turned into an exception, "PWD_EXPIRED", thrown
                    // before the cache cleanup below. Other UI-required cases are logged and end
                    // in a null token.
                    if (msalEx.Classification == UiRequiredExceptionClassification.UserPasswordExpired)
                    {
                        throw new Exception("PWD_EXPIRED");
                    }
                }
                catch (AggregateException aggrEx)
                {
                    string strAggregateExceptionJSon = JsonConvert.SerializeObject(aggrEx, Formatting.Indented);
                    LogHelper?.LogError(strAggregateExceptionJSon, null);
                    foreach (Exception ex in aggrEx.InnerExceptions)
                    {
                        LogHelper?.LogError(ex.Message, ex);
                    }
                }
                catch (Exception ex)
                {
                    LogHelper?.LogError(ex.Message, ex);
                }
            }
            // In the file modes a failed silent call deletes the cache file, so the next attempt
            // does not retry stale tokens. File.Delete does nothing when the file is absent. In
            // memory mode the caller's blob is left alone.
            if (string.IsNullOrEmpty(result?.AccessToken))
            {
                if (cachingMode != CachingMode.byMemoryVariable)
                    System.IO.File.Delete(cacheFilename);
            }
            return result?.AccessToken;
        }

       
        /// <summary>
        /// Recupera il token da interazione con l'utente tramite web browser o browser embedded di Windows
        /// </summary>
        public string GetAccessTokenInteractiveByUsername(ref string username, string codiceFiscale, IntPtr hWnd, CachingMode cachingMode, out string cacheRefreshToken)
        {
            // Runs a browser login with the username as a hint. It then requires the token's
            // extension_CodiceFiscale claim to equal codiceFiscale. If the username was empty, it
            // is filled in from the token.
            _cachingMode = cachingMode;

            string[] scopes = new[] { "openid", "offline_access", ScopeUrl };
            string userName = "";
            // The redirect URI is needed here because this flow opens a browser, unlike the ROPC
            // and silent paths.
            IPublicClientApplication app = App(ClientId, AuthoritySignIn, RedirectUri);

            var accounts = app.GetAccountsAsync().Result;
            AuthenticationResult result = null;
            try
            {
                result = app.AcquireTokenInteractive(scopes)
                    .WithParentActivityOrWindow(hWnd)
                    .WithLoginHint(username)
                    .ExecuteAsync().Result;
            }
            catch (MsalUiRequiredException msalEx)
            {
                LogHelper?.LogError(msalEx.Message, msalEx);
            }
            catch (AggregateException aggrEx)
            {
                string strAggregateExceptionJSon = JsonConvert.SerializeObject(aggrEx, Formatting.Indented);
                LogHelper?.LogError(strAggregateExceptionJSon, null);
                foreach (Exception ex in aggrEx.InnerExceptions)
                {
                    LogHelper?.LogError(ex.Message, ex);
                }
            }
            catch (Exception ex)
            {
                LogHelper?.LogError(ex.Message, ex);
            }
           
            if (!string.IsNullOrEmpty(result?.AccessToken))
            {
                try // Verifica se il codice fiscale inserito nelle credenziali è uguale a quello del medico loggato 
                {
                    JwtSecurityToken accesTokenTmp = new JwtSecurityToken(result?.AccessToken);
                    // A missing claim makes .Value throw NullReferenceException. The catch below
                    // handles that exactly like a mismatch.
                    string cf = accesTokenTmp.Claims.FirstOrDefault(c => c.Type.Equals("extension_CodiceFiscale")).Value;
                    // Ordinal, case-sensitive comparison, so "abc" and "ABC" count as different
                    // codes.
                    if (!cf.Equals(codiceFiscale))
                    {
                        throw new Exception("invalid_user_cf");
                    }
                }
                catch (Exception ex)
                {
                    LogHelper?.LogError("Errore nella verifica di corrispondenza fra il codice fiscale dell utente loggato e quello del token recuperato con l inserimento delle credenziali: " + ex.Message);
                    // Deletes the cache file for the current mode, so the rejected account's
                    // tokens are not picked up by a later silent call, and then rethrows.
                    string cacheFilename = getCacheFileForUser(_userid, _cachingMode);
                    System.IO.File.Delete(cacheFilename);
                    throw ex;
                }
                if (string.IsNullOrEmpty(username))
                {
                    try// Se non era stato memorizzato lo username lo recupera adesso dal token
                    {
                        JwtSecurityToken accesTokenTmp = new JwtSecurityToken(result?.AccessToken);
                        // Takes the first "emails" claim. If it is missing, the resulting
                        // exception is only logged and username stays empty.
                        username = accesTokenTmp.Claims.FirstOrDefault(c => c.Type.Equals("emails")).Value;
                    }
                    catch (Exception ex)
                    {
                        LogHelper?.LogError("Errore nel recupero della username del medico durante l'inserimento delle credenziai: " + ex.Message);
                    }
                }
            }

            // Unlike the ROPC method, this checks the buffer for null, because a swallowed failure
            // may leave nothing cached.
            if (cachingMode == CachingMode.byMemoryVariable && _cacheRefreshToken != null)
                cacheRefreshToken = Encoding.UTF8.GetString(_cacheRefreshToken, 0, _cacheRefreshToken.Length);
            else
                cacheRefreshToken = string.Empty;

            return result?.AccessToken; // Il metodo chiamante si occuperà di tutto fra cui eventualmente generare una eccezione se il token è stringa vuota
        }

        /// <summary>
        /// The same interactive flow and code checks as GetAccessTokenInteractiveByUsername, but
        /// against a password-reset policy. It always uses the interactive file cache and returns
        /// no cache string.
        /// </summary>
        public string ResetPassword(ref string username, string codiceFiscale, IntPtr hWnd)
        {
            _cachingMode = CachingMode.byFile_Interactive;

            string[] scopes = new[] { "openid", "offline_access", ScopeUrl };
            string userName = "";
            string redirectUri = RedirectUri;

            // Always read from the "mb_tenant" resources, whatever the project, with a built-in
            // default when the value is empty.
            string resetPolicy = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mb_tenant", "PolicyResetFlow");
            if (String.IsNullOrEmpty(resetPolicy))
                resetPolicy = "B2C_1_PasswordReset";
            // Depends on AuthorityBase having been set by InitSSO. Otherwise this is a bare policy
            // name.
            string authority = AuthorityBase + resetPolicy;

            IPublicClientApplication app = App(ClientId, authority, redirectUri);

            var accounts = app.GetAccountsAsync().Result;
            AuthenticationResult result = null;
            try
            {
                result = app.AcquireTokenInteractive(scopes)
                    .WithParentActivityOrWindow(hWnd)
                    .WithLoginHint(username)
                    .ExecuteAsync().Result;
            }
            catch (MsalUiRequiredException msalEx)
            {
                LogHelper?.LogError(msalEx.Message, msalEx);
            }
            catch (AggregateException aggrEx)
            {
                string strAggregateExceptionJSon = JsonConvert.SerializeObject(aggrEx, Formatting.Indented);
                LogHelper?.LogError(strAggregateExceptionJSon, null);
                foreach (Exception ex in aggrEx.InnerExceptions)
                {
                    LogHelper?.LogError(ex.Message, ex);
                }
            }
            catch (Exception ex)
            {
                LogHelper?.LogError(ex.Message, ex);
            }

            // Same claim checks as the username flow: a wrong or missing code deletes the
            // interactive cache file and rethrows, and an empty username is filled from "emails".
            if (!string.IsNullOrEmpty(result?.AccessToken))
            {
                try // Verifica se il codice fiscale inserito nelle credenziali è uguale a quello del medico loggato 
                {
                    JwtSecurityToken accesTokenTmp = new JwtSecurityToken(result?.AccessToken);
                    string cf = accesTokenTmp.Claims.FirstOrDefault(c => c.Type.Equals("extension_CodiceFiscale")).Value;
                    if (!cf.Equals(codiceFiscale))
                    {
                        throw new Exception("invalid_user_cf");
                    }
                }
                catch (Exception ex)
                {
                    LogHelper?.LogError("Errore nella verifica di corrispondenza fra il codice fiscale dell utente loggato e quello del token recuperato con l inserimento delle credenziali: " + ex.Message);
                    string cacheFilename = getCacheFileForUser(_userid, _cachingMode);
                    System.IO.File.Delete(cacheFilename);
                    throw ex;
                }
                if (string.IsNullOrEmpty(username))
                {
                    try// Se non era stato memorizzato lo username lo recupera adesso dal token
                    {
                        JwtSecurityToken accesTokenTmp = new JwtSecurityToken(result?.AccessToken);
                        username = accesTokenTmp.Claims.FirstOrDefault(c => c.Type.Equals("emails")).Value;
                    }
                    catch (Exception ex)
                    {
                        LogHelper?.LogError("Errore nel recupero della username del medico durante l'inserimento delle credenziai: " + ex.Message);
                    }
                }
            }

            return result?.AccessToken;
        }

        /// <summary>
        /// Recupera il token da interazione con l'utente tramite web browser o browser embedded di Windows
        /// </summary>
        public string GetAccessTokenInteractiveByAccount(IntPtr hWnd, CachingMode cachingMode, out string cacheRefreshToken)
        {
            // Runs an account-selection login in the embedded browser against AuthoritySignIn.
            // Unlike the other interactive methods, failures are rethrown. Only ScopeUrl is
            // requested, and MSAL adds its default OpenID scopes itself.
            _cachingMode = cachingMode;

            AuthenticationResult result;

            string[] scopes = new[] { ScopeUrl };

            Dictionary<string, string> dictExtraCmd = null;
            // Requires _projectId to have been set by InitSSO. The extra query parameters are sent
            // only for the "evralia" project.
            if (_projectId.ToLower().Equals("evralia"))
            {
                // Parametri extra per la 'personalizzazione della finestra di SPID
                dictExtraCmd = new Dictionary<string, string>() { { "spidl", "2" }, { "authLogin", "spidpf,cns,cie,aad" } };
            }
            IPublicClientApplication app = App(ClientId, AuthoritySignIn, RedirectUri, true, true, dictExtraCmd);

            try
            {
                var userName = string.Empty;
                var accounts = app.GetAccountsAsync().Result;
                // GetAwaiter().GetResult() rethrows MSAL errors unwrapped, so they reach the
                // MsalException catch and not the AggregateException catch.
                result = app.AcquireTokenInteractive(scopes)
                    .WithParentActivityOrWindow(hWnd)
                    .WithPrompt(Prompt.SelectAccount)
                    .WithB2CAuthority(AuthoritySignIn)
                    .ExecuteAsync().GetAwaiter().GetResult();            
            }
            catch (MsalException e)
            {
                LogHelper?.LogError(e.Message, e);
                // ERRORE Smartcard:  AADB2C90118: The user has forgotten their password.
                // Si prova a fare reset password
                try
                {
                    // Only B2C error AADB2C90118 triggers a second interactive request, against
                    // AuthorityResetPassword, which only the EVRALIA setup assigns. Any other
                    // MsalException is rethrown.
                    if (e.Message.Contains("AADB2C90118"))
                    {                      
                        result = app.AcquireTokenInteractive(scopes)
                            .WithParentActivityOrWindow(hWnd)
                            .WithPrompt(Prompt.SelectAccount)
                            .WithB2CAuthority(AuthorityResetPassword)
                            .ExecuteAsync().Result;                  
                    }
                    else
                        throw e;
                }
                catch (AggregateException aggrEx)
                {
                    string strAggregateExceptionJSon = JsonConvert.SerializeObject(aggrEx, Formatting.Indented);
                    LogHelper?.LogError(strAggregateExceptionJSon, null);
                    foreach (Exception ex in aggrEx.InnerExceptions)
                    {
                        LogHelper?.LogError(ex.Message, ex);
                    }
                    // Exceptions thrown inside a catch block are not caught by its sibling
                    // catches, so this and the rethrows below go straight to the caller.
                    throw aggrEx;
                }
                catch (Exception ex)
                {
                    // Also catches the "throw e" from the else branch, logs the original MSAL
                    // error a second time and rethrows it. Failures of the reset retry are
                    // rethrown here as well.
                    LogHelper?.LogError(e.Message, e);
                    throw ex;
                }
            }
            catch (AggregateException aggrEx)
            {
                string strAggregateExceptionJSon = JsonConvert.SerializeObject(aggrEx, Formatting.Indented);
                LogHelper?.LogError(strAggregateExceptionJSon, null);
                foreach (Exception ex in aggrEx.InnerExceptions)
                {
                    LogHelper?.LogError(ex.Message, ex);
                }
                throw aggrEx;
            }
            catch (Exception ex)
            {
                LogHelper?.LogError(ex.Message, ex);
                throw ex;
            }
            // As in the username flow, the cache string is returned only in memory mode and only
            // when the buffer was filled.
            if (cachingMode == CachingMode.byMemoryVariable && _cacheRefreshToken != null)
                cacheRefreshToken = Encoding.UTF8.GetString(_cacheRefreshToken, 0, _cacheRefreshToken.Length);
            else
                cacheRefreshToken = string.Empty;
            return result?.AccessToken;
        }


        /// <summary>
        /// The byte array is initialised first because an out parameter must be assigned. It is
        /// replaced only when a non-empty cache string comes back.
        /// </summary>
        public string GetAccessTokenInteractiveByAccount(IntPtr hWnd, CachingMode cachingMode, out byte[] cacheRefreshToken)
        {
            cacheRefreshToken = new byte[]{}; 

            string refToken;       
            string accessToken = GetAccessTokenInteractiveByAccount(hWnd, cachingMode, out refToken);
            if (!string.IsNullOrEmpty(refToken))
                cacheRefreshToken = Encoding.UTF8.GetBytes(refToken);
            return accessToken;
        }


        /// <summary>
        /// Builds "{project}.msalcache_{StringToHex(username)}_{mode}.bin" in a fixed subfolder of
        /// the user profile, creating the folder if needed. For example, project "MW" and mode
        /// byFile_Interactive give "MW.msalcache_&lt;hex&gt;_byFile_Interactive.bin". With no
        /// project id, the executing assembly's name is the prefix.
        /// </summary>
        private static string getCacheFileForUser(string username, CachingMode cachingMode)
        {
            string millewinPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "millewin");
            if (!Directory.Exists(millewinPath))
                Directory.CreateDirectory(millewinPath);
            return System.IO.Path.Combine(millewinPath,
                  (string.IsNullOrEmpty(_projectId) ? Assembly.GetExecutingAssembly().GetName().Name : _projectId)
                + string.Format(".msalcache_{0}_" + cachingMode + ".bin", username.StringToHex()));
        }

        /// <summary>
        /// Static, so cache file reads and writes are serialized across all instances in this
        /// process. It does not coordinate separate processes.
        /// </summary>
        private static readonly Object FileLock = new Object();

        /// <summary>
        /// Loads the cache into MSAL before each access. Passing false keeps entries already in
        /// MSAL's in-memory cache, and a missing file passes null, which loads nothing.
        /// </summary>
        void TokenBeforeAccess(TokenCacheNotificationArgs args)
        {
            if (_cachingMode == CachingMode.byMemoryVariable)
            {
                args.TokenCache.DeserializeMsalV3(_cacheRefreshToken, false);
            }
            else
            {
                lock (FileLock)
                {
                    string cacheFilename = getCacheFileForUser(_userid, _cachingMode);
                    args.TokenCache.DeserializeMsalV3(System.IO.File.Exists(cacheFilename) ? System.IO.File.ReadAllBytes(cacheFilename) : null, false);
                }
            }
        }

        /// <summary>
        /// Persists only when MSAL reports a change. Memory mode replaces the buffer, and the file
        /// modes rewrite the whole file under FileLock.
        /// </summary>
        void TokenAfterAccess(TokenCacheNotificationArgs args)
        {
            if (args.HasStateChanged)
            {
                if (_cachingMode == CachingMode.byMemoryVariable)
                {
                    _cacheRefreshToken = args.TokenCache.SerializeMsalV3();
                }
                else
                {
                    lock (FileLock)
                    {
                        string cacheFilename = getCacheFileForUser(_userid, _cachingMode);
                        System.IO.File.WriteAllBytes(cacheFilename, args.TokenCache.SerializeMsalV3());
                    }
                }
            }
        }

        /// <summary>
        /// Appends each MSAL log line to a text file beside the executing assembly. Write failures
        /// are sent to LogHelper, so logging never throws back into MSAL.
        /// </summary>
        private static void Log(LogLevel level, string message, bool containsPII)
        {
            try
            {
                var logMessage = string.Format("{0} {1}{2}", level, message, Environment.NewLine);
                File.AppendAllText( Assembly.GetExecutingAssembly().Location + ".msalLogs.txt", logMessage);
            }
            catch (Exception ex)
            {
                LogHelper?.LogError(ex.Message, ex);
            }
        }

        /// <summary>
        /// Sends a GET to "user/emailvalidate" with the URL-encoded email, basic auth and a
        /// 10-second timeout. A non-200 status throws with the body, or the status description when
        /// the body is empty. Every failure is rethrown wrapped, with the original message
        /// appended.
        /// </summary>
        public void SendVerifyMail(String emailToVerify, WebProxy proxy)
        {
            string url = GetUrl();
            GetCredential(out string username, out string password);

            try
            {
                // Replaces the process-wide validation callback with one that accepts a
                // certificate only when there are no SSL policy errors. Every REST method here
                // sets it again.
                ServicePointManager.ServerCertificateValidationCallback = delegate (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                {
                    return sslPolicyErrors == SslPolicyErrors.None;
                };

                // Resets the process-wide protocol mask, replacing the value App sets.
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                int timeout = 10000;// Per il verify è a 10 secondi

                RestClient client = GetRestClient(url, new HttpBasicAuthenticator(username, password), proxy, timeout);

                RestRequest request = new RestRequest();
                request.Method = Method.Get;
                request.Resource = "user/emailvalidate?email=" + System.Web.HttpUtility.UrlEncode(emailToVerify);
                request.RequestFormat = DataFormat.Json;

                // Logs the timeout value followed by the resource, not the base URL.
                LogHelper?.LogDebug("SendVerifyMail - Url : " + timeout.ToString() + " - " + request.Resource);

                RestResponse response = client.Execute(request);

                LogHelper?.LogDebug("SendVerifyMail - Response received: " + response.Content);

                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new Exception(string.IsNullOrEmpty(response.Content) ?
                        response.StatusDescription : response.Content);
                }
            }
            catch (Exception ex)
            {
                LogHelper?.LogError(ex.Message, ex);
                throw new Exception("Errore durante l'invio del codice di controllo: " + ex.Message);
            }
        }
        /// <summary>
        /// Centralises client creation for the GET calls. The POST and PUT methods build their
        /// clients inline with a 60-second timeout.
        /// </summary>
        private static RestClient GetRestClient(string url, IAuthenticator authenticator, WebProxy proxy, int timeout)
        {
            RestClient client = new RestClient(new RestClientOptions(url)
            {
                Authenticator = authenticator,
                Proxy = proxy,
                Timeout = TimeSpan.FromMilliseconds(timeout),
            });
            return client;
        }

        /// <summary>
        /// Sends a GET to "user/checkauthcode" with the same auth, timeout and error wrapping as
        /// SendVerifyMail. The email is URL-encoded and the code is appended unchanged, so the code
        /// is expected to hold only URL-safe characters.
        /// </summary>
        public void CheckControlCode(string emailToVerify, string code, WebProxy proxy)
        {
            string url = GetUrl();
            GetCredential(out string username, out string password);

            try
            {
                ServicePointManager.ServerCertificateValidationCallback = delegate (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                {
                    return sslPolicyErrors == SslPolicyErrors.None;
                };

                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                RestClient client = GetRestClient(url, new HttpBasicAuthenticator(username, password), proxy, 10000);

                RestRequest request = new RestRequest();
                request.Method = Method.Get;
                request.Resource = "user/checkauthcode?email=" + System.Web.HttpUtility.UrlEncode(emailToVerify) + "&code=" + code;
                request.RequestFormat = DataFormat.Json;

                LogHelper?.LogDebug("CheckControlCode - Url : " + client.Options.BaseUrl + request.Resource);

                RestResponse response = client.Execute(request);

                LogHelper?.LogDebug("CheckControlCode - Response received: " + response.Content);

                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new Exception(string.IsNullOrEmpty(response.Content) ?
                        response.StatusDescription : response.Content);
                }
            }
            catch (Exception ex)
            {
                LogHelper?.LogError(ex.Message, ex);
                throw new Exception("Errore durante la verifica del codice di controllo: " + ex.Message);
            }
        }

        /// <summary>
        /// Posts the full account to "user" with a 60-second timeout.
        /// </summary>
        public void CreateUserAccount(string firstName, string fiscalCode, string lastName, string password, string username, WebProxy proxy)
        {
            string url = GetUrl();
            GetCredential(out string user, out string pwd);

            try
            {
                UserAccount account = new UserAccount(firstName, fiscalCode, lastName, password, username);
                // A copy with the password replaced by "***" is serialized for the debug log, so
                // the real password is not logged.
                string json = JsonConvert.SerializeObject(new UserAccount(firstName, fiscalCode, lastName, "***", username));

                ServicePointManager.ServerCertificateValidationCallback = delegate (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                {
                    return sslPolicyErrors == SslPolicyErrors.None;
                };

                ServicePointManager.SecurityProtocol = 
                    SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                RestClient client = new RestClient(new RestClientOptions(url)
                {
                    Authenticator = new HttpBasicAuthenticator(user, pwd),
                    Proxy = proxy,
                    Timeout = TimeSpan.FromMilliseconds(60000),
                });

                RestRequest request = new RestRequest();
                request.Method = Method.Post;
                request.Resource = "user";
                request.RequestFormat = DataFormat.Json;
                request.AddBody(account);

                LogHelper?.LogDebug("CreateUser - Url : " + client.Options.BaseUrl + request.Resource);
                LogHelper?.LogDebug("CreateUser - Request : " + json);

                RestResponse response = client.Execute(request);

                LogHelper?.LogDebug("CreateUser - Response received: " + response.Content);

                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new Exception(string.IsNullOrEmpty(response.Content) ? 
                        response.StatusDescription : response.Content);
                }
            }
            catch (Exception ex)
            {
                LogHelper?.LogError(ex.Message, ex);
                // Rethrown without wrapping, unlike the verify calls, so the caller sees the
                // server's message directly.
                throw ex;
            }
        }

        /// <summary>
        /// Looks up an account by fiscal code. A 200 response is deserialized into UserAccount; any
        /// other status returns null instead of throwing, and only transport or parse failures
        /// throw.
        /// </summary>
        public UserAccount GetUserAccount(string fiscalCode, WebProxy proxy)
        {
            String url = GetUrl();
            GetCredential(out string username, out string password);

            try
            {
                ServicePointManager.ServerCertificateValidationCallback = delegate (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                {
                    return sslPolicyErrors == SslPolicyErrors.None;
                };

                ServicePointManager.SecurityProtocol = 
                    SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                RestClient client = GetRestClient(url, new HttpBasicAuthenticator(username, password), proxy, 10000);

                RestRequest request = new RestRequest();
                request.Method = Method.Get;
                request.Resource = "user/getaccountbyfc?fc=" + fiscalCode;
                request.RequestFormat = DataFormat.Json;

                LogHelper?.LogDebug("GetAccountByFc - Url : " + client.Options.BaseUrl + request.Resource);

                RestResponse response = client.Execute(request);

                LogHelper?.LogDebug("GetAccountByFc - Response received: " + response.Content);

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    return JsonConvert.DeserializeObject<UserAccount>(response.Content);
                }
                else
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                LogHelper?.LogError(ex.Message, ex);
                throw new Exception("Errore in ExistAccountForCF: " + ex.Message);
            }
        }

        /// <summary>
        /// Changes the password with a PUT to "user" carrying the password, control code and
        /// username. On success it deletes the interactive cache file so the next silent login
        /// cannot reuse tokens from before the change.
        /// </summary>
        public void ChangePwd(string username, string password, string controlCode, WebProxy proxy)
        {
            String url = GetUrl();
            GetCredential(out string user, out string pwd);

            try
            {
                var requestBody = new { password, controlCode, username };
                // The logged copy masks both the password and the control code.
                string json = JsonConvert.SerializeObject(new { password = "***", controlCode = "***", username });

                ServicePointManager.ServerCertificateValidationCallback = delegate (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                {
                    return sslPolicyErrors == SslPolicyErrors.None;
                };

                ServicePointManager.SecurityProtocol = 
                    SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                RestClient client = new RestClient(new RestClientOptions(url)
                {
                    Authenticator = new HttpBasicAuthenticator(user, pwd),
                    Proxy = proxy,
                    Timeout = TimeSpan.FromMilliseconds(60000),
                });

                RestRequest request = new RestRequest();
                request.Method = Method.Put;
                request.Resource = "user";
                request.RequestFormat = DataFormat.Json;
                request.AddBody(requestBody);

                LogHelper?.LogDebug("CreateUser - Url : " + client.Options.BaseUrl + request.Resource);
                LogHelper?.LogDebug("CreateUser - Request : " + json);

                RestResponse response = client.Execute(request);

                LogHelper?.LogDebug("CreateUser - Response received: " + response.Content);

                if (response?.StatusCode != HttpStatusCode.OK)
                {
                    // Prefers RestSharp's transport ErrorMessage, then the body, then the status
                    // description.
                    throw new Exception(response?.ErrorMessage ?? (response?.Content ?? response?.StatusDescription)); 
                }

                // Also leaves this instance's caching mode set to interactive, which later cache
                // callbacks will use.
                _cachingMode = CachingMode.byFile_Interactive;
                string cacheFilename = getCacheFileForUser(_userid, _cachingMode);
                if (System.IO.File.Exists(cacheFilename))
                    System.IO.File.Delete(cacheFilename);
            }
            catch (Exception ex)
            {
                LogHelper?.LogError(ex.Message, ex);
                throw ex;
            }
        }

        /// <summary>
        /// A 200 response means no account exists and returns false. A non-200 response whose body
        /// contains "esiste" (case-insensitive) returns true. Anything else throws.
        /// </summary>
        public bool ExistAccountForCF(string fiscalCode, WebProxy proxy)
        {
            String url = GetUrl();
            GetCredential(out string username, out string password);

            try
            {       
                ServicePointManager.ServerCertificateValidationCallback = delegate (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                {
                    return sslPolicyErrors == SslPolicyErrors.None;
                };

                ServicePointManager.SecurityProtocol = 
                    SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                RestClient client = GetRestClient(url, new HttpBasicAuthenticator(username, password), proxy, 10000);

                RestRequest request = new RestRequest();
                request.Method = Method.Get;
                request.Resource = "user/checkfc?fc=" + fiscalCode;
                request.RequestFormat = DataFormat.Json;

                LogHelper?.LogDebug("CheckCF - Url : " + client.Options.BaseUrl + request.Resource);

                RestResponse response = client.Execute(request);

                LogHelper?.LogDebug("CheckCF - Response received: " + response.Content);

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    return false;
                }
                else
                {
                    if (!string.IsNullOrEmpty(response.Content) && response.Content.ToLower().Contains("esiste"))
                    {
                        return true;
                    }
                    else
                    {
                        // An empty but non-null body is used as the message as it stands. The
                        // status description is used only when the body is null.
                        throw new Exception(response.Content ?? response.StatusDescription);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper?.LogError(ex.Message, ex);
                throw new Exception("Errore in ExistAccountForCF: " + ex.Message);
            }
        }

        /// <summary>
        /// Base URL for every REST call, read from the "mw_gate" resources with a built-in default.
        /// </summary>
        private static string GetUrl()
        {
            string url = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mw_gate"
            , "MailVerifyServices");
            if (String.IsNullOrEmpty(url))
                url = "https://auth.example";
            return url;      
        }

        /// <summary>
        /// Reads both values with an empty nation key and falls back to defaults when they are
        /// empty. Stored values are decrypted with addFinalNewLine set, so Decrypt returns "plain
        /// \n" for a single token and the Replace trims it to "plain".
        /// </summary>
        private static void GetCredential(out string username, out string password)
        {
            username = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation(String.Empty
            , "MessagesDispatcher_USER");
            if (String.IsNullOrEmpty(username))
            {
                username = "YOUR_SERVICE_USERNAME";
            }
            else
            {
                username = Decrypt(username, "YOUR_KEY", true).Replace(" \n", String.Empty);
            }

            password = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation(String.Empty
                , "MessagesDispatcher_PWD");
            if (String.IsNullOrEmpty(password))
            {
                password = "YOUR_SERVICE_PASSWORD";
            }
            else
            {
               password = Decrypt(password, "YOUR_KEY", true).Replace(" \n", String.Empty);
            }
        }

        private void DisplayUserInfo(AuthenticationResult authResult)
        {
            if (authResult != null) {
                JObject user = ParseIdToken(authResult.IdToken);
            }
        }

        /// <summary>
        /// Takes the payload, the second dot-separated segment of the JWT, decodes it and parses it
        /// as JSON. A token without a dot fails on the index.
        /// </summary>
        private JObject ParseIdToken(string idToken)
        {
            // Get the piece with actual user info
            idToken = idToken.Split('.')[1];
            idToken = Base64UrlDecode(idToken);
            return JObject.Parse(idToken);
        }

        /// <summary>
        /// Converts base64url to standard base64 and pads it to a multiple of four. A 10-character
        /// input gets (4 - 2) % 4 = 2 '=' characters, and a 12-character input gets (4 - 0) % 4 =
        /// 0.
        /// </summary>
        private string Base64UrlDecode(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');

            var byteArray = Convert.FromBase64String(s);
            return System.Text.Encoding.UTF8.GetString(byteArray, 0, byteArray.Count());
        }
        #region Encryption

        /// <summary>
        /// Splits the text into lines, then into space- or tab-separated tokens, and decrypts each
        /// token with DecryptBlock. A token that decrypts to empty is kept unchanged. Each token is
        /// followed by a space and each line by "\n". Without addFinalNewLine, the last two
        /// characters are removed: if "A B" decrypts to "x" and fails, the result "x B \n" becomes
        /// "x B". Exceptions are swallowed and the partial result is returned.
        /// </summary>
        private static string Decrypt(String strText, String sDecrKey, bool addFinalNewLine = false)
        {
            String strSource = String.Empty;
            String strFinal = String.Empty;
            try
            {
                var lines = strText.Split(new[] { "\n" }, StringSplitOptions.None);
                foreach (var line in lines)
                {
                    var tokens = line.Split(new[] { " ", "\t" }, StringSplitOptions.None);
                    foreach (var token in tokens)
                    {
                        strSource = DecryptBlock(token, sDecrKey);
                        strFinal = strFinal + (!string.IsNullOrEmpty(strSource) ? strSource : token) + " ";
                    }
                    strFinal += "\n";
                }

                if (!addFinalNewLine)
                    strFinal = strFinal.Remove(strFinal.Length - 2);
            }
            catch (Exception ex)
            {
                // eat it...
            }
            return strFinal;
        }

        /// <summary>
        /// Decrypts one base64 token with DES in CBC mode using the first 8 characters of the key
        /// as UTF-8 bytes. A key shorter than 8 characters, invalid base64 or bad padding all end
        /// in an empty result, which Decrypt treats as "leave the token unchanged".
        /// </summary>
        private static string DecryptBlock(String strText, String sDecrKey)
        {
            String strFinal = String.Empty;
            var byKey = new byte[8];
            // DES uses 8-byte blocks, so the IV is a fixed 8 bytes.
            var iv = new byte[8] { 0x12, 0x34, 0x56, 0x78, 0x90, 0xAB, 0xCD, 0xEF };
            var inputByteArray = new byte[strText.Length];

            try
            {
                byKey = Encoding.UTF8.GetBytes(sDecrKey.Substring(0, 8));
                var des = new DESCryptoServiceProvider();
                inputByteArray = Convert.FromBase64String(strText);
                var ms = new MemoryStream();
                var cs = new CryptoStream(ms, des.CreateDecryptor(byKey, iv), CryptoStreamMode.Write);
                cs.Write(inputByteArray, 0, inputByteArray.Length);
                cs.FlushFinalBlock();
                // Maps each plaintext byte to the char with the same code (0 to 255) rather than
                // decoding UTF-8, so multi-byte UTF-8 text would not round-trip.
                strFinal = new string(ms.ToArray().Select(Convert.ToChar).ToArray());
            }
            catch (Exception ex)
            {
                // eat it...
            }

            return strFinal;
        }
        
        #endregion
        /// <summary>
        /// Holds nothing to release: each call creates its own MSAL and REST clients, and the token
        /// caches live in files or in the byte buffer.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
