// STAND-IN for the update server of the web updater (008 SyncMLLibCommon.updater), which these
// machines cannot reach. Written from its callers (AbstractWebManager.callRest and the three
// InstallWeb* classes): it answers the posts SyncML/{Resource}/List.do, VerifyVersion.do and Get.do
// for the resources "Catalogo", "System" and "PharmaBook" from the update files it holds, and serves
// the PharmaBook payload address it hands out (files/...). On the shared LocalHttpServer
// (127.0.0.1 only); it stops by itself after the lifetime given.
//
// Update files: <root>/<Resource>/<table>@<version>.sql (an SQL script, sent as "sql: " + base64)
// or <root>/<Resource>/<table>@<version>.jsonl (one JSON row per line, sent as base64 of raw
// deflate). The catalogue is per region: <root>/Catalogo/<region code>/... (its List.do, which
// carries no region, lists the tables of every region). A file named "silent"
// in the resource (or region) folder marks its updates as installable without looking at them.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using SyncMLContract;

namespace BackEnd.Stubs
{
    /// <summary>
    /// Local update server: answers from the update files it keeps in a folder.
    /// </summary>
    public class UpdateServer : LocalHttpServer
    {
        private const string SQL_PREFIX = "sql: ";
        private readonly string _root;
        private readonly string _baseUrl;
        private readonly Timer _lifetime;

        /// <summary>
        /// Serves the root folder at baseUrl (http://127.0.0.1:port/...) for at most
        /// lifetime, then stops by itself.
        /// </summary>
        public UpdateServer(string root, string baseUrl, TimeSpan lifetime) : base(PortOf(baseUrl))
        {
            _root = Path.GetFullPath(root);
            _baseUrl = baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/";
            _lifetime = new Timer(_ => Dispose(), null, lifetime, Timeout.InfiniteTimeSpan);
        }

        /// <summary>The port of baseUrl, which must be on 127.0.0.1.</summary>
        private static int PortOf(string baseUrl)
        {
            Uri uri = new Uri(baseUrl);
            if (uri.Host != "127.0.0.1")
                throw new ArgumentException("il server di aggiornamento ascolta solo su 127.0.0.1: " + baseUrl);
            return uri.Port;
        }

        /// <summary>A free TCP port on 127.0.0.1.</summary>
        public static int FreePort()
        {
            var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        protected override void Handle(HttpListenerContext ctx)
        {
            int status = 200;
            string reply;
            try
            {
                string prefix = new Uri(_baseUrl).AbsolutePath;
                string path = ctx.Request.Url.AbsolutePath;
                string body = Encoding.UTF8.GetString(ReadBody(ctx.Request));
                if (!path.StartsWith(prefix))
                {
                    status = 404;
                    reply = "percorso sconosciuto: " + path;
                }
                else
                    reply = Answer(path.Substring(prefix.Length), body, out status);
            }
            catch (Exception e)
            {
                status = 500;
                reply = e.Message;
            }
            Answer(ctx, status, "application/json", reply);
        }

        private string Answer(string path, string body, out int status)
        {
            status = 200;
            // files/<Resource>/<file>: the content of a PharmaBook file, already encoded
            if (path.StartsWith("files/"))
            {
                string file = Path.GetFullPath(Path.Combine(_root, path.Substring(6)));
                if (!file.StartsWith(_root + Path.DirectorySeparatorChar) || !File.Exists(file))
                {
                    status = 404;
                    return "file non trovato";
                }
                return Encode(file);
            }
            // SyncML/<Resource>/<Action>.do
            string[] parts = path.Split('/');
            if (parts.Length != 3 || parts[0] != "SyncML" || !parts[2].EndsWith(".do"))
            {
                status = 404;
                return "percorso sconosciuto: " + path;
            }
            string resource = parts[1];
            string action = parts[2].Substring(0, parts[2].Length - 3);
            UpdaterRequest req = JsonConvert.DeserializeObject<UpdaterRequest>(body) ?? new UpdaterRequest();
            string folder = resource == "Catalogo" ? Path.Combine(_root, resource, req.CodiceRegione ?? "") : Path.Combine(_root, resource);
            if (resource != "Catalogo" && resource != "System" && resource != "PharmaBook")
            {
                status = 404;
                return "risorsa sconosciuta: " + resource;
            }
            List<UpdateFile> files = UpdateFile.In(folder);
            // The catalogue's List.do comes without a region: the tables of every region
            if (resource == "Catalogo" && string.IsNullOrEmpty(req.CodiceRegione) && Directory.Exists(folder))
                foreach (string region in Directory.GetDirectories(folder))
                    files.AddRange(UpdateFile.In(region));
            bool silent = File.Exists(Path.Combine(folder, "silent"));

            switch (action)
            {
                case "List":
                    // table -> (empty) condition with which the caller looks up its latest date
                    return JsonConvert.SerializeObject(files.Select(f => f.Table).Distinct().ToDictionary(t => t, t => string.Empty));
                case "VerifyVersion":
                    {
                        string table = Strip(req.TableName);
                        UpdateFile newest = UpdateFile.Newest(files.Where(f => table == null || f.Table == table));
                        bool up = newest != null && UpdateFile.Compare(newest.Version, req.Version) > 0;
                        return Response(resource, up, up ? newest.Version : req.Version, table, null, silent);
                    }
                case "Get":
                    {
                        string table = Strip(req.TableName);
                        UpdateFile newest = UpdateFile.Newest(files.Where(f => f.Table == table));
                        if (newest == null || UpdateFile.Compare(newest.Version, req.Version) <= 0)
                            return Response(resource, false, req.Version, table, null, silent);
                        string payload = resource == "PharmaBook"
                            ? _baseUrl + "files/" + resource + "/" + Path.GetFileName(newest.Path)
                            : Encode(newest.Path);
                        return Response(resource, true, newest.Version, table, payload, silent);
                    }
                default:
                    status = 404;
                    return "azione sconosciuta: " + action;
            }
        }

        /// <summary>The table name without the prefixes "sql: " (System) and "url_" (PharmaBook).</summary>
        private static string Strip(string tableName)
        {
            if (tableName == null) return null;
            if (tableName.StartsWith(SQL_PREFIX)) return tableName.Substring(SQL_PREFIX.Length);
            if (tableName.StartsWith("url_")) return tableName.Substring(4);
            return tableName;
        }

        private static string Response(string resource, bool up, string version, string table, string data, bool silent)
        {
            UpdaterResponse r;
            if (resource == "Catalogo") r = new CatalogoResponse { IsSilent = silent };
            else if (resource == "PharmaBook") r = new PharmaBookResponse { IsSilent = silent };
            else r = new UpdaterResponse();
            r.IsUpgradeable = up;
            r.Version = version;
            r.TableName = table;
            r.Base64Data = data;
            return JsonConvert.SerializeObject(r);
        }

        /// <summary>A .sql file becomes "sql: " + base64 of the text; a .jsonl, base64 of its deflate.</summary>
        private static string Encode(string file)
        {
            byte[] content = File.ReadAllBytes(file);
            if (file.EndsWith(".sql"))
                return SQL_PREFIX + Convert.ToBase64String(content);
            using (var ms = new MemoryStream())
            {
                using (var z = new DeflateStream(ms, CompressionMode.Compress, true))
                    z.Write(content, 0, content.Length);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>An update file: table@version.(sql|jsonl).</summary>
        private class UpdateFile
        {
            public string Path, Table, Version;

            public static List<UpdateFile> In(string folder)
            {
                if (!Directory.Exists(folder)) return new List<UpdateFile>();
                return Directory.GetFiles(folder)
                    .Where(f => (f.EndsWith(".sql") || f.EndsWith(".jsonl")) && System.IO.Path.GetFileName(f).Contains("@"))
                    .Select(f =>
                    {
                        string name = System.IO.Path.GetFileNameWithoutExtension(f);
                        int at = name.LastIndexOf('@');
                        return new UpdateFile { Path = f, Table = name.Substring(0, at), Version = name.Substring(at + 1) };
                    }).ToList();
            }

            public static UpdateFile Newest(IEnumerable<UpdateFile> files)
            {
                UpdateFile best = null;
                foreach (var f in files)
                    if (best == null || Compare(f.Version, best.Version) > 0) best = f;
                return best;
            }

            /// <summary>Compares two dotted-number versions ("1.2.10" > "1.2.9"); empty = none.</summary>
            public static int Compare(string a, string b)
            {
                if (string.IsNullOrEmpty(a)) return string.IsNullOrEmpty(b) ? 0 : -1;
                if (string.IsNullOrEmpty(b)) return 1;
                Version va, vb;
                if (System.Version.TryParse(a, out va) && System.Version.TryParse(b, out vb)) return va.CompareTo(vb);
                return string.CompareOrdinal(a, b);
            }
        }
    }
}
