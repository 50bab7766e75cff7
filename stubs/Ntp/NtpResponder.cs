// STAND-IN for the NTP time servers that NTPClient / SoapBaseClient.time_sync2 ask, which these
// machines cannot reach. A small SNTP responder (RFC 4330) on UDP 127.0.0.1: to each client request
// it answers in server mode with this machine's clock (plus an optional offset), copying the
// client's transmit time into the originate field.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace BackEnd.Stubs
{
    public class NtpResponder : IDisposable
    {
        private static readonly DateTime NtpEpoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private readonly UdpClient _udp;
        private volatile bool _stopped;

        public int Port { get; }
        /// <summary>Offset added to this machine's time in the replies.</summary>
        public TimeSpan Offset { get; }
        public int Answered { get; private set; }

        public NtpResponder(int port = 0, TimeSpan offset = default(TimeSpan))
        {
            Offset = offset;
            _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            Port = ((IPEndPoint)_udp.Client.LocalEndPoint).Port;
            new Thread(Loop) { IsBackground = true }.Start();
        }

        private void Loop()
        {
            while (!_stopped)
            {
                IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                byte[] request;
                try { request = _udp.Receive(ref remote); }
                catch (Exception) { return; }
                int mode = request.Length >= 48 ? request[0] & 0x07 : -1;
                if (mode != 3) continue; // client requests only (mode 3), of 48 bytes or more

                DateTime now = DateTime.UtcNow + Offset;
                byte[] reply = new byte[48];
                reply[0] = (byte)((request[0] & 0x38) | 4); // LI = 0, same version, mode 4 (server)
                reply[1] = 1;                               // stratum 1
                reply[2] = request[2];                      // poll
                reply[3] = 0xEC;                            // precision ~ 2^-20 s
                reply[12] = (byte)'L'; reply[13] = (byte)'O'; reply[14] = (byte)'C'; reply[15] = (byte)'L';
                Write(reply, 16, now);                      // reference
                Array.Copy(request, 40, reply, 24, 8);      // originate = the client's transmit
                Write(reply, 32, now);                      // receive
                Write(reply, 40, DateTime.UtcNow + Offset); // transmit
                _udp.Send(reply, reply.Length, remote);
                Answered++;
            }
        }

        private static void Write(byte[] data, int offset, DateTime utc)
        {
            double ms = (utc - NtpEpoch).TotalMilliseconds;
            ulong seconds = (ulong)(ms / 1000);
            ulong fraction = (ulong)((ms % 1000) * 0x100000000L / 1000);
            for (int i = 0; i < 4; i++)
            {
                data[offset + i] = (byte)(seconds >> (24 - 8 * i));
                data[offset + 4 + i] = (byte)(fraction >> (24 - 8 * i));
            }
        }

        public void Dispose()
        {
            _stopped = true;
            _udp.Close();
        }
    }
}
