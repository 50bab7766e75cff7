// STAND-IN for the mail server (SMTP) that MailManager/Utility.SMTPEmail send to, which these
// machines cannot reach. A small SMTP receiver on 127.0.0.1: it takes EHLO/HELO, STARTTLS (with a
// self-signed certificate it makes), MAIL FROM, RCPT TO, DATA, RSET, NOOP and QUIT, and stores each
// message it gets (in memory and, if a folder is given, as a .eml file). No relay, no AUTH.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace BackEnd.Stubs
{
    /// <summary>A received message: envelope sender and recipients, raw text (RFC 5322) and whether it came over TLS.</summary>
    public class SmtpReceivedMessage
    {
        public string From { get; set; }
        public List<string> To { get; } = new List<string>();
        public string Data { get; set; }
        public bool Secure { get; set; }
    }

    public class SmtpReceiver : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly string _folder;
        private readonly List<SmtpReceivedMessage> _messages = new List<SmtpReceivedMessage>();
        private volatile bool _stopped;

        public int Port { get; }
        /// <summary>The certificate presented on STARTTLS (the sender must trust it).</summary>
        public X509Certificate2 Certificate { get; }

        /// <summary>Listens on 127.0.0.1:port (0 = a free port); folder (optional) gets one .eml per message.</summary>
        public SmtpReceiver(int port = 0, string folder = null)
        {
            _folder = folder;
            Certificate = SelfSignedCertificate.Create("127.0.0.1");
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public IList<SmtpReceivedMessage> Messages { get { lock (_messages) return _messages.ToArray(); } }

        private void AcceptLoop()
        {
            while (!_stopped)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                new Thread(() => { try { Session(client); } catch (Exception) { } finally { client.Close(); } }) { IsBackground = true }.Start();
            }
        }

        private void Session(TcpClient client)
        {
            client.ReceiveTimeout = 30000;
            Stream stream = client.GetStream();
            bool secure = false;
            SmtpReceivedMessage current = null;
            Reply(stream, "220 127.0.0.1 SMTP stand-in ready");
            while (true)
            {
                string line = ReadLine(stream);
                if (line == null) return;
                string verb = line.Split(' ')[0].ToUpperInvariant();
                string arg = line.Length > verb.Length ? line.Substring(verb.Length).Trim() : string.Empty;
                switch (verb)
                {
                    case "EHLO":
                        // EHLO here leaves an open MAIL transaction in place, whereas RFC 5321 has
                        // EHLO clear it as RSET does.
                        Reply(stream, "250-127.0.0.1 hello " + arg + "\r\n250-8BITMIME\r\n" + (secure ? "" : "250-STARTTLS\r\n") + "250 SIZE 10485760");
                        break;
                    case "HELO":
                        Reply(stream, "250 127.0.0.1 hello " + arg);
                        break;
                    case "STARTTLS":
                        if (secure) { Reply(stream, "503 TLS already active"); break; }
                        Reply(stream, "220 Ready to start TLS");
                        SslStream ssl = new SslStream(stream, false);
                        ssl.AuthenticateAsServer(Certificate, false, System.Security.Authentication.SslProtocols.Tls | System.Security.Authentication.SslProtocols.Tls11 | System.Security.Authentication.SslProtocols.Tls12, false);
                        stream = ssl;
                        secure = true;
                        current = null;
                        break;
                    case "MAIL":
                        current = new SmtpReceivedMessage { From = Address(arg), Secure = secure };
                        Reply(stream, "250 OK");
                        break;
                    case "RCPT":
                        if (current == null) { Reply(stream, "503 MAIL first"); break; }
                        current.To.Add(Address(arg));
                        Reply(stream, "250 OK");
                        break;
                    case "DATA":
                        // The data is accepted at any length: the SIZE limit that EHLO advertises
                        // is never checked, while a server following RFC 1870 refuses a message
                        // over its declared size with 552.
                        if (current == null || current.To.Count == 0) { Reply(stream, "503 RCPT first"); break; }
                        Reply(stream, "354 End data with <CR><LF>.<CR><LF>");
                        StringBuilder data = new StringBuilder();
                        for (string l = ReadLine(stream); l != "."; l = ReadLine(stream))
                        {
                            if (l == null) return;
                            data.Append(l.StartsWith(".") ? l.Substring(1) : l).Append("\r\n");
                        }
                        current.Data = data.ToString();
                        Store(current);
                        current = null;
                        Reply(stream, "250 OK message stored");
                        break;
                    case "RSET":
                        current = null;
                        Reply(stream, "250 OK");
                        break;
                    case "NOOP":
                        Reply(stream, "250 OK");
                        break;
                    case "QUIT":
                        Reply(stream, "221 Bye");
                        return;
                    default:
                        Reply(stream, "502 Command not implemented");
                        break;
                }
            }
        }

        private void Store(SmtpReceivedMessage message)
        {
            int n;
            lock (_messages) { _messages.Add(message); n = _messages.Count; }
            if (!string.IsNullOrEmpty(_folder))
            {
                Directory.CreateDirectory(_folder);
                File.WriteAllText(Path.Combine(_folder, $"{DateTime.Now:yyyyMMddHHmmssfff}-{n}.eml"), message.Data);
            }
        }

        /// <summary>The address between &lt;&gt; in "FROM:&lt;a@b&gt; ..." / "TO:&lt;a@b&gt;".</summary>
        private static string Address(string arg)
        {
            int s = arg.IndexOf('<'), e = arg.IndexOf('>');
            return s >= 0 && e > s ? arg.Substring(s + 1, e - s - 1) : arg.Substring(arg.IndexOf(':') + 1).Trim();
        }

        private static void Reply(Stream stream, string text)
        {
            byte[] b = Encoding.ASCII.GetBytes(text + "\r\n");
            stream.Write(b, 0, b.Length);
            stream.Flush();
        }

        /// <summary>Reads a line up to CRLF byte by byte (nothing is left in a buffer before STARTTLS).</summary>
        private static string ReadLine(Stream stream)
        {
            MemoryStream line = new MemoryStream();
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                if (b == '\n')
                {
                    byte[] bytes = line.ToArray();
                    int len = bytes.Length > 0 && bytes[bytes.Length - 1] == '\r' ? bytes.Length - 1 : bytes.Length;
                    return Encoding.UTF8.GetString(bytes, 0, len);
                }
                line.WriteByte((byte)b);
            }
            return null;
        }

        public void Dispose()
        {
            _stopped = true;
            _listener.Stop();
        }
    }
}
