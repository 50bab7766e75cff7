// STAND-IN for the local DrariDor service that 007 DrariDor.HttpClientHelper calls (through
// HttpRestHelper/BReq.WebApiCall: POST http://<host>:<port>/<path>.do?, cookie __tiny_sessid), which
// is not on these machines. Written from those callers: it answers the endpoints they call from its
// own data folder and stores what is put:
//   /updates/components/get.do    -> components.json (the installed components, as stored)
//   /catalogo/installato/get.do   -> catalogo_installato.json
//   /catalogo/version_setup/get.do-> version_setup.txt
//   /transcode/content/put.do     -> stores the body in transcode.txt; its version becomes the MD5 of it
//   /transcode/content/get.do     -> transcode.txt
//   /transcode/version/get.do     -> the version of the stored transcode (empty before any put)
//   /host/configuration/get.do    -> the service's settings, read from the registry key the callers
//                                    name (SOFTWARE\Elvetia-Dedalus\DrariDor), as DrariDor.Configuration
// HttpListener on 127.0.0.1 only; it stops by itself after the lifetime given.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace BackEnd.Stubs
{
    /// <summary>
    /// Local DrariDor service: answers from the files of its data folder and stores there what it receives.
    /// </summary>
    public class DrariDorService : LocalHttpServer
    {
        private const string REG_KEY = "SOFTWARE\\Elvetia-Dedalus\\DrariDor";
        private readonly string _data;
        private readonly Timer _lifetime;
        private readonly object _sync = new object();

        public DrariDorService(string dataFolder, int port, TimeSpan lifetime) : base(port)
        {
            _data = Path.GetFullPath(dataFolder);
            Directory.CreateDirectory(_data);
            _lifetime = new Timer(_ => Dispose(), null, lifetime, Timeout.InfiniteTimeSpan);
        }

        protected override void Handle(HttpListenerContext ctx)
        {
            string body = Encoding.UTF8.GetString(ReadBody(ctx.Request));
            string reply = Answer(ctx.Request.Url.AbsolutePath, body, out int status);
            Answer(ctx, status, "application/json", reply);
        }

        private string Answer(string path, string body, out int status)
        {
            status = 200;
            lock (_sync)
            {
                switch (path)
                {
                    case "/updates/components/get.do": return Read("components.json");
                    case "/catalogo/installato/get.do": return Read("catalogo_installato.json");
                    case "/catalogo/version_setup/get.do": return Read("version_setup.txt");
                    case "/transcode/content/get.do": return Read("transcode.txt");
                    case "/transcode/version/get.do": return Read("transcode_version.txt");
                    case "/transcode/content/put.do":
                        File.WriteAllText(Path.Combine(_data, "transcode.txt"), body);
                        string version = Utility.GenericUtils.GetMD5HashFromString(body);
                        File.WriteAllText(Path.Combine(_data, "transcode_version.txt"), version);
                        return version;
                    case "/host/configuration/get.do": return JsonConvert.SerializeObject(Configuration());
                    default:
                        status = 404;
                        return "percorso sconosciuto: " + path;
                }
            }
        }

        private string Read(string file)
        {
            string f = Path.Combine(_data, file);
            return File.Exists(f) ? File.ReadAllText(f) : string.Empty;
        }

        /// <summary>The service's settings from the registry; non-numeric timeouts count as 0.</summary>
        private static Dictionary<string, object> Configuration()
        {
            var conf = new Dictionary<string, object>();
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(REG_KEY))
            {
                int n;
                conf["url_pharma_book"] = key?.GetValue("url_pharma_book", "")?.ToString() ?? "";
                conf["http_timeout_pharma_book"] = int.TryParse(key?.GetValue("http_timeout_pharma_book", "")?.ToString(), out n) ? n : 0;
                conf["db_timeout_pharma_book"] = int.TryParse(key?.GetValue("db_timeout_pharma_book", "")?.ToString(), out n) ? n : 0;
            }
            return conf;
        }

    }
}
