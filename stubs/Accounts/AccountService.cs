// STAND-IN for the remote account and cloud services, which these machines cannot reach: one small
// replacement on 127.0.0.1 keeping its accounts in memory. It answers the REST calls of
// SSOAccountManager (user/emailvalidate, user/checkauthcode, POST and PUT user, user/getaccountbyfc,
// user/checkfc; HTTP Basic service credentials required), the cloud look-ups of Utility.Tools
// (anagrafica.json, anagrafica2.json, listalicenze.json) and the JWT exchange of SyncTokenJWT
// (POST token: a JWT signed HS256 with a key it makes, for a known tax code). Control codes it
// "mails" are kept in Outbox. Sign-in itself is not rebuilt: any non-empty SSO token is taken.
// The customer registry and the licence list are licence checks: here they always refuse (the
// registry answers an error with no tax code for every tax code, the licence list is empty).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using DAO_BASE;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BackEnd.Stubs
{
    public class AccountService : LocalHttpServer
    {
        private readonly string _basic;
        private readonly byte[] _jwtKey = Guid.NewGuid().ToByteArray();
        private readonly Dictionary<string, UserAccount> _accounts = new Dictionary<string, UserAccount>(StringComparer.OrdinalIgnoreCase); // by tax code
        private readonly Random _random = new Random();

        /// <summary>Control codes "sent", by e-mail address (the last one counts).</summary>
        public Dictionary<string, string> Outbox { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Called for each code "sent" (address, code).</summary>
        public Action<string, string> OnMail { get; set; }

        /// <summary>serviceUser/servicePassword: the (Basic) service credentials that the user/* calls must carry.</summary>
        public AccountService(string serviceUser, string servicePassword, int port = 0) : base(port)
        {
            _basic = "Basic " + Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(serviceUser + ":" + servicePassword));
        }

        protected override void Handle(HttpListenerContext context)
        {
            HttpListenerRequest req = context.Request;
            string path = req.Url.AbsolutePath.Trim('/').ToLowerInvariant();
            var q = req.QueryString;
            string body = Encoding.UTF8.GetString(ReadBody(req));
            lock (_accounts)
            {
                if (path.StartsWith("user"))
                {
                    if (req.Headers["Authorization"] != _basic) { Answer(context, 401, "text/plain; charset=utf-8", "credenziali di servizio non valide"); return; }
                    Reply(context, User(req.HttpMethod, path, q, body));
                }
                else if (path.EndsWith("anagrafica.json") || path.EndsWith("anagrafica2.json"))
                    Reply(context, (200, new JObject { ["errore"] = "codice fiscale non presente nell'anagrafica clienti" }.ToString(Formatting.None)));
                else if (path.EndsWith("listalicenze.json"))
                    Reply(context, (200, "[]"));
                else if (path.EndsWith("token") && req.HttpMethod == "POST")
                    Reply(context, (200, Token(req.Headers["Authorization"], body).ToString(Formatting.None)));
                else
                    Reply(context, (404, "risorsa sconosciuta: " + path));
            }
        }

        private (int, string) User(string method, string path, System.Collections.Specialized.NameValueCollection q, string body)
        {
            switch (method + " " + path)
            {
                case "GET user/emailvalidate":
                    if (string.IsNullOrWhiteSpace(q["email"]) || !q["email"].Contains("@")) return (400, "indirizzo e-mail non valido");
                    Outbox[q["email"]] = _random.Next(100000, 1000000).ToString();
                    OnMail?.Invoke(q["email"], Outbox[q["email"]]);
                    return (200, "codice di controllo inviato a " + q["email"]);
                case "GET user/checkauthcode":
                    return Outbox.TryGetValue(q["email"] ?? "", out string code) && code == q["code"] ? (200, "codice valido") : (400, "codice di controllo non valido");
                case "POST user":
                    UserAccount nuovo = JsonConvert.DeserializeObject<UserAccount>(body);
                    if (string.IsNullOrWhiteSpace(nuovo?.FiscalCode) || string.IsNullOrWhiteSpace(nuovo.Username) || string.IsNullOrEmpty(nuovo.Password))
                        return (400, "dati dell'account incompleti");
                    if (_accounts.ContainsKey(nuovo.FiscalCode)) return (409, "Esiste già un account per il codice fiscale " + nuovo.FiscalCode);
                    _accounts[nuovo.FiscalCode] = nuovo;
                    return (200, "account creato");
                case "GET user/getaccountbyfc":
                    return _accounts.TryGetValue(q["fc"] ?? "", out UserAccount a)
                        ? (200, JsonConvert.SerializeObject(new UserAccount(a.FirstName, a.FiscalCode, a.LastName, null, a.Username)))
                        : (404, "nessun account per il codice fiscale");
                case "GET user/checkfc":
                    return _accounts.ContainsKey(q["fc"] ?? "") ? (409, "Esiste già un account per il codice fiscale " + q["fc"]) : (200, "nessun account");
                case "PUT user":
                    JObject p = JObject.Parse(body);
                    string username = (string)p["username"];
                    UserAccount acc = _accounts.Values.FirstOrDefault(x => string.Equals(x.Username, username, StringComparison.OrdinalIgnoreCase));
                    if (acc == null) return (404, "account sconosciuto: " + username);
                    if (!Outbox.TryGetValue(username, out string c) || c != (string)p["controlCode"]) return (400, "codice di controllo non valido");
                    if (string.IsNullOrEmpty((string)p["password"])) return (400, "password vuota");
                    _accounts[acc.FiscalCode] = new UserAccount(acc.FirstName, acc.FiscalCode, acc.LastName, (string)p["password"], acc.Username);
                    Outbox.Remove(username);
                    return (200, "password cambiata");
                default:
                    return (404, "risorsa sconosciuta: " + method + " " + path);
            }
        }

        /// <summary>SSO token -> JWT exchange: the Bearer must match the Header's credential; the tax code must have an account.</summary>
        private JObject Token(string authorization, string body)
        {
            JObject request = JObject.Parse(body);
            string sso = (string)request.SelectToken("Header.Credential.Data");
            if (string.IsNullOrEmpty(sso) || authorization != "Bearer " + sso)
                return new JObject { ["ErrorCode"] = "3", ["ErrorMessage"] = "token SSO assente o diverso dalla credenziale" };
            JObject conn = JObject.Parse((string)request["JsonConnectionParameters"] ?? "{}");
            string cf = (string)conn["CodiceFiscale"];
            if (!_accounts.TryGetValue(cf ?? "", out UserAccount a))
                return new JObject { ["ErrorCode"] = "1", ["ErrorMessage"] = "nessun utente per il codice fiscale " + cf };
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string header = B64(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
            string payload = B64(Encoding.UTF8.GetBytes(new JObject { ["iss"] = BaseUrl, ["sub"] = a.FiscalCode, ["name"] = (string)conn["UserName"] ?? a.Username, ["iat"] = now, ["exp"] = now + 3600 }.ToString(Formatting.None)));
            using (HMACSHA256 h = new HMACSHA256(_jwtKey))
                return new JObject { ["TokenJwt"] = header + "." + payload + "." + B64(h.ComputeHash(Encoding.ASCII.GetBytes(header + "." + payload))) };
        }

        private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        private static void Reply(HttpListenerContext context, (int status, string body) r) =>
            Answer(context, r.status, r.body.StartsWith("{") || r.body.StartsWith("[") ? "application/json; charset=utf-8" : "text/plain; charset=utf-8", r.body);
    }
}
