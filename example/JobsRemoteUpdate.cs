using System;
using System.IO;
using System.Threading;
using Beans.Enums;
using DrariDor;
using Microsoft.Win32;
using SyncMLLibCommon.updater;

namespace BackEnd.Example
{
    /// <summary>
    /// Web update (008) against the local update server (stubs/UpdateServer) and
    /// DrariDor client (007) against the local service (stubs/DrariDorService).
    /// </summary>
    static class JobsRemoteUpdate
    {
        const string RegKey = "SOFTWARE\\Elvetia-Dedalus\\DrariDor";

        /// <summary>
        /// The host program keeps the milleps DSN in freenetsrv.ini next to the library: here it is
        /// written from the example's connection parameters (also for the form: JobsForm).
        /// </summary>
        internal static void Dsn()
        {
            var p = Program.Connection();
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(typeof(InstallWebMultiton).Assembly.Location), "freenetsrv.ini"),
                $"[milleps]\r\nHostName={p.HostName}\r\nDataBaseName={p.DataBaseName}\r\nUserName={p.UserName}\r\nUserPassword={p.UserPassword}\r\nPortNumber={p.PortNumber}\r\n");
        }

        /// <summary>update-server CARTELLA URL [SECONDI]: sets url_pharma_book and serves the update files there.</summary>
        [Job("update-server")]
        static int UpdateServer(string[] args)
        {
            using (var k = Registry.LocalMachine.CreateSubKey(RegKey)) k.SetValue("url_pharma_book", args[1]);
            var life = TimeSpan.FromSeconds(args.Length > 2 ? int.Parse(args[2]) : 600);
            using (new Stubs.UpdateServer(args[0], args[1], life))
            {
                Console.WriteLine("server di aggiornamento su " + args[1] + " per " + life);
                Thread.Sleep(life);
            }
            return 0;
        }

        /// <summary>web-update-verify Catalogo|Mille|PharmaBook: is there an update?</summary>
        [Job("web-update-verify")]
        static int WebUpdateVerify(string[] args)
        {
            Dsn();
            VerifyResponse v = InstallWebMultiton.GetInstace((DataType)Enum.Parse(typeof(DataType), args[0]), null).VerifyUpdate();
            Console.WriteLine("ExistUpdate = {0}, SilentMode = {1}, Message = {2}", v.ExistUpdate, v.SilentMode, v.Message);
            return 0;
        }

        /// <summary>web-update-install Catalogo|Mille|PharmaBook: checks, unlocks and installs in the database.</summary>
        [Job("web-update-install")]
        static int WebUpdateInstall(string[] args)
        {
            Dsn();
            AbstractWebManager web = InstallWebMultiton.GetInstace((DataType)Enum.Parse(typeof(DataType), args[0]), null);
            web.NotifyRecordAffected += (s, e) => Console.WriteLine(e.Message);
            Console.WriteLine(web.VerifyUpdate().Message);
            web.UnlockUpdate();
            web.Execute();
            Console.WriteLine("installato; in corso: " + web.IsUpdateInProgress());
            return 0;
        }

        /// <summary>web-update-status Catalogo|Mille|PharmaBook: is an update in progress?</summary>
        [Job("web-update-status")]
        static int WebUpdateStatus(string[] args)
        {
            Dsn();
            Console.WriteLine(InstallWebMultiton.GetInstace((DataType)Enum.Parse(typeof(DataType), args[0]), null).IsUpdateInProgress());
            return 0;
        }

        /// <summary>draridor-service CARTELLA PORTA [SECONDI]: the local DrariDor service on the folder's data.</summary>
        [Job("draridor-service")]
        static int DrariDorService(string[] args)
        {
            var life = TimeSpan.FromSeconds(args.Length > 2 ? int.Parse(args[2]) : 600);
            using (new Stubs.DrariDorService(args[0], int.Parse(args[1]), life))
            {
                Console.WriteLine("servizio DrariDor su 127.0.0.1:" + args[1] + " per " + life);
                Thread.Sleep(life);
            }
            return 0;
        }

        /// <summary>
        /// draridor PORTA components|catalogue|setup-version|transcode-version|transcode-get|configuration,
        /// or draridor PORTA transcode-put FILE: one call to the service on 127.0.0.1.
        /// </summary>
        [Job("draridor")]
        static int DrariDor(string[] args)
        {
            const string ip = "127.0.0.1";
            int port = int.Parse(args[0]);
            switch (args[1])
            {
                case "components": Console.WriteLine(HttpClientHelper.UpdatesComponents_get(ip, port)); break;
                case "catalogue": Console.WriteLine(HttpClientHelper.CatalogoInstallato_get(ip, port)); break;
                case "setup-version": Console.WriteLine(HttpClientHelper.CatalogoVersionSetup_get(ip, port)); break;
                case "transcode-version": Console.WriteLine(HttpClientHelper.TranscodVersione_get(ip, port)); break;
                case "transcode-get": Console.WriteLine(HttpClientHelper.TranscodContent_get(ip, port)); break;
                case "transcode-put": Console.WriteLine(HttpClientHelper.TranscodContent_put(ip, port, File.ReadAllText(args[2]))); break;
                case "configuration":
                    Configuration c = HttpClientHelper.RemoteHostConfiguration_get(ip, port);
                    Console.WriteLine(c == null ? "nessuna configurazione" : $"url_pharma_book = {c.UrlPharmaBook}, http_timeout_pharma_book = {c.HttpTimeoutPharmaBook}, db_timeout_pharma_book = {c.DbTimeoutPharmaBook}");
                    break;
                default: Console.Error.WriteLine("chiamata sconosciuta: " + args[1]); return 2;
            }
            return 0;
        }
    }
}
