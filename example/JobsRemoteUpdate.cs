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
    /// Aggiornamento web (008) contro il server di aggiornamento locale (stubs/UpdateServer) e
    /// client DrariDor (007) contro il servizio locale (stubs/DrariDorService).
    /// </summary>
    static class JobsRemoteUpdate
    {
        const string RegKey = "SOFTWARE\\Elvetia-Dedalus\\DrariDor";

        /// <summary>
        /// Il programma ospite tiene il DSN milleps in freenetsrv.ini accanto alla libreria: qui lo
        /// scrive dai parametri di connessione dell'esempio.
        /// </summary>
        internal static void Dsn()
        {
            var p = Program.Connection();
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(typeof(InstallWebMultiton).Assembly.Location), "freenetsrv.ini"),
                $"[milleps]\r\nHostName={p.HostName}\r\nDataBaseName={p.DataBaseName}\r\nUserName={p.UserName}\r\nUserPassword={p.UserPassword}\r\nPortNumber={p.PortNumber}\r\n");
        }

        /// <summary>update-server CARTELLA URL [SECONDI]: imposta url_pharma_book e serve lì i file di aggiornamento.</summary>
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

        /// <summary>web-update-verify Catalogo|Mille|PharmaBook: c'è un aggiornamento?</summary>
        [Job("web-update-verify")]
        static int WebUpdateVerify(string[] args)
        {
            Dsn();
            VerifyResponse v = InstallWebMultiton.GetInstace((DataType)Enum.Parse(typeof(DataType), args[0]), null).VerifyUpdate();
            Console.WriteLine("ExistUpdate = {0}, SilentMode = {1}, Message = {2}", v.ExistUpdate, v.SilentMode, v.Message);
            return 0;
        }

        /// <summary>web-update-install Catalogo|Mille|PharmaBook: verifica, sblocca e installa nel database.</summary>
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

        /// <summary>web-update-status Catalogo|Mille|PharmaBook: un aggiornamento è in corso?</summary>
        [Job("web-update-status")]
        static int WebUpdateStatus(string[] args)
        {
            Dsn();
            Console.WriteLine(InstallWebMultiton.GetInstace((DataType)Enum.Parse(typeof(DataType), args[0]), null).IsUpdateInProgress());
            return 0;
        }

        /// <summary>draridor-service CARTELLA PORTA [SECONDI]: il servizio DrariDor locale sui dati della cartella.</summary>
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
        /// oppure draridor PORTA transcode-put FILE: una chiamata al servizio su 127.0.0.1.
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
