using System;
using System.Net;
using System.Net.Sockets;

namespace Utility.SoapClient
{
    /// <summary>
    /// SNTP client (RFC 4330): queries an NTP server over UDP and reads its transmit time.
    /// The server may include the port ("host:porta"); without a port 123 is used.
    /// </summary>
    public class NTPClient
    {
        private const int NTP_PORT = 123;
        private const int PACKET_SIZE = 48;
        private const int TIMEOUT_MS = 3000;
        private static readonly DateTime NtpEpoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private readonly string host;
        private readonly int port;

        /// <summary>
        /// (Local) time at which the server sent the reply.
        /// </summary>
        public DateTime TransmitTimestamp { get; private set; }

        public NTPClient(string host)
        {
            int colon = host.LastIndexOf(':');
            int p;
            if (colon > 0 && host.IndexOf(':') == colon && int.TryParse(host.Substring(colon + 1), out p))
            {
                this.host = host.Substring(0, colon);
                this.port = p;
            }
            else
            {
                this.host = host;
                this.port = NTP_PORT;
            }
        }

        /// <summary>
        /// Sends the request (version 3, client mode) and reads the reply. Throws if
        /// the server does not reply within 3 seconds or the reply is invalid. The system clock
        /// is not set from here: updateSystemTime true throws NotSupportedException.
        /// </summary>
        public void Connect(bool updateSystemTime)
        {
            if (updateSystemTime)
                throw new NotSupportedException("NTPClient non imposta l'orologio di sistema");

            byte[] request = new byte[PACKET_SIZE];
            request[0] = 0x1B; // LI = 0, VN = 3, Mode = 3 (client)

            IPAddress address;
            if (!IPAddress.TryParse(host, out address))
                address = Dns.GetHostAddresses(host)[0];

            byte[] response;
            using (UdpClient udp = new UdpClient(address.AddressFamily))
            {
                udp.Client.ReceiveTimeout = TIMEOUT_MS;
                udp.Client.SendTimeout = TIMEOUT_MS;
                IPEndPoint server = new IPEndPoint(address, port);
                udp.Connect(server);
                udp.Send(request, request.Length);
                IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                response = udp.Receive(ref remote);
            }

            if (response.Length < PACKET_SIZE)
                throw new Exception("Risposta NTP troppo corta (" + response.Length + " byte)");

            int mode = response[0] & 0x07;
            if (mode != 4 && mode != 5)
                throw new Exception("Risposta NTP non valida (modo " + mode + ")");

            TransmitTimestamp = ReadTimestamp(response, 40).ToLocalTime();
        }

        /// <summary>
        /// 64-bit NTP timestamp (seconds and fraction since 1900, big-endian) as UTC time.
        /// </summary>
        private static DateTime ReadTimestamp(byte[] data, int offset)
        {
            ulong seconds = ((ulong)data[offset] << 24) | ((ulong)data[offset + 1] << 16) | ((ulong)data[offset + 2] << 8) | data[offset + 3];
            ulong fraction = ((ulong)data[offset + 4] << 24) | ((ulong)data[offset + 5] << 16) | ((ulong)data[offset + 6] << 8) | data[offset + 7];
            double milliseconds = seconds * 1000.0 + fraction * 1000.0 / 0x100000000L;
            return NtpEpoch.AddMilliseconds(milliseconds);
        }
    }
}
