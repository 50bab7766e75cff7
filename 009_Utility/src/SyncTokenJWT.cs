/*
 * Builds a request that carries an SSO token, posts it as JSON to a backend URL and returns the
 * JWT taken from the reply. GetTokenJWTBySSOToken fills the nested header and request classes,
 * serializes them, and also sends the token as a Bearer authorization value. It then reads the
 * TokenJwt, ErrorCode and ErrorMessage fields from the response. A non-empty error field is turned
 * into a message by DecodeErrorResonse and thrown. IsCloudUsable separately decides whether cloud
 * access is possible, using either a session-stored token or a user and password pair.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;

namespace Utility
{
    public class SyncTokenJWT
    {
        public const string VER_PROTOCOL = "1.1";
        public const string VER_DTD_1302 = "13.02";

        /// <summary>
        /// Trust is 0, so Basic is 1 and X509 is 2, and these are the numbers a default serializer
        /// writes for Type.
        /// </summary>
        public enum SyncMLHCredType
        {
            Trust = 0,
            Basic,
            X509,
        }

        public class SyncMLHCred
        {
            public SyncMLHCredType Type { get; set; }
            public string Data { get; set; }
        }

        public class SyncMLHdr
        {
            public string VerDTD { get; set; }
            public string VerProt { get; set; }
            public string Target { get; set; }
            public string Source { get; set; }
            public SyncMLHCred Credential { get; set; }
            public string SessionID { get; set; }
        }

        public class SyncMLBaseRequest
        {
            public SyncMLHdr Header { get; set; }
            public string JsonConnectionParameters { get; set; }
        }

        /// <summary>
        /// Adds only a timestamp to the base request, and it is the type that GetTokenJWTBySSOToken
        /// actually sends.
        /// </summary>
        public class SyncMLPassword : SyncMLBaseRequest
        {
            public DateTime? CurrentTime { get; set; }
        }

        /// <summary>
        /// Only cfBackendOwner is checked up front, and the other strings are placed in the request
        /// as given. The result is null if the response has neither a TokenJwt field nor any error
        /// field.
        /// </summary>
        public static string GetTokenJWTBySSOToken(string cfBackendOwner, string usrBackendOwner, string ssoToken, string url, int timeout, WebProxy proxy)
        {
            string res = string.Empty;
            try
            {
                if (string.IsNullOrEmpty(cfBackendOwner))
                {
                    throw new Exception("Dati incompleti per il recupero del token di autenticazione: non è stato indicato l'utente per individuare il backend");
                }

                var header = new SyncMLHdr
                {
                    Source = "localhost",
                    Target = url,
                    VerProt = SyncTokenJWT.VER_PROTOCOL,
                    VerDTD = SyncTokenJWT.VER_DTD_1302,
                    Credential = new SyncMLHCred
                    {
                        Type = SyncMLHCredType.X509,
                        Data = ssoToken,
                    },
                };

                // JsonConnectionParameters holds a JSON string, so the body carries it as an
                // escaped string value. Host, database and password are sent empty, and the port
                // is sent as 0.
                var baseRequest = new SyncMLPassword()
                {
                    Header = header,
                    JsonConnectionParameters = new JObject()
                    {
                        {"FindOnMillenet", true},
                        {"UserName", usrBackendOwner},
                        {"CodiceFiscale", cfBackendOwner},
                        {"HostName", string.Empty},
                        {"DataBaseName", string.Empty},
                        {"UserPassword", string.Empty},
                        {"PortNumber", 0},
                    }.ToString()
                };

                // This is local time, not UTC.
                baseRequest.CurrentTime = DateTime.Now;
                var jwt = "Bearer " + ssoToken;

                // TypeNameHandling.All makes the serializer add $type entries that name the .NET
                // types next to the data.
                var jsonSerializerSettings = new JsonSerializerSettings() { TypeNameHandling = TypeNameHandling.All };
                string body = JsonConvert.SerializeObject(baseRequest, jsonSerializerSettings);

                string jsonResponse = string.Empty;
                try
                {
                    jsonResponse = new Eu.Teltaza.MilleCommons.Utility.BReq().HttpPost(url, body, "application/json", jwt, null, timeout, proxy);
                }
                catch (Exception ex)
                {
                    throw ex;
                }

                // JObject.Parse throws on an empty response or on one that is not a JSON object,
                // so the caller sees an exception.
                JObject ret = JObject.Parse(jsonResponse);
                string tokenJwt = (string)ret["TokenJwt"];
                string errorCode = (string)ret["ErrorCode"];
                string errorMessage = (string)ret["ErrorMessage"];

                // Either field being non-empty counts as a failure, even when a token was also
                // returned.
                if (!String.IsNullOrEmpty(errorCode) || !String.IsNullOrEmpty(errorMessage))
                {
                    string decodedError = DecodeErrorResonse(errorCode, errorMessage);
                    throw new Exception(decodedError);
                }
                res = tokenJwt;
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return res;
        }

        private static string DecodeErrorResonse(string ErrorCode, string ErrorMessage)
        {
            // Codes 2 and 3 append the server's message. Code -1 and any unlisted code, null
            // included, give the same generic text and drop ErrorMessage.
            switch (ErrorCode)
            {
                case "4":
                    return "Password scaduta o provvisoria. Provvedere a rinnovare la password.";
                case "-1":
                    return "Errore Generico";
                case "1":
                    return "Idati dell'utente non sono validi. Contattare Help Desk per segnalare il problema.";
                case "2":
                    return "Impossibile utilizzare i servizi cloud: " + ErrorMessage;
                case "3":
                    return "Impossibile utilizzare i servizi cloud: " + ErrorMessage;
                default:
                    return "Errore Generico";
            }
        }

        /// <summary>
        /// When SSO is active, only a session value keyed by user_cf matters, and the credentials
        /// are ignored. Otherwise both credentials must be non-empty, and user_cf is not used.
        /// </summary>
        public static bool IsCloudUsable(bool isSSOActive, string user_cf, string _rrs_user, string _rrs_pwd)
        {
            return isSSOActive ? 
                !string.IsNullOrEmpty(MW_SessionParams.Get("SyncML_JWTToken_" + user_cf)) : 
                (!String.IsNullOrEmpty(_rrs_user) && !String.IsNullOrEmpty(_rrs_pwd));
        }
    }
}
