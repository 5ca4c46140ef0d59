using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace Brinoto.Platform
{
    /// <summary>
    /// Asks an SNTP server (RFC 4330) for the time: one request datagram, one reply.
    /// </summary>
    /// <remarks>
    /// The reply is believed only when it is a server reply to this request: the originate
    /// timestamp must echo the one sent, the server must be synchronised (stratum 1 to 15, leap
    /// indicator not 3) and its transmit timestamp must be set. The time returned is the server's,
    /// carried forward to the moment the reply arrived with the usual clock-offset formula, so the
    /// round trip does not count as skew.
    /// </remarks>
    public sealed class SntpTimeReference : ITimeReference
    {
        /// <summary>The server Windows Time itself uses by default.</summary>
        public const string DefaultHost = "time.windows.com";

        public const int DefaultPort = 123;

        private const int PacketLength = 48;

        private static readonly DateTime Epoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private readonly string _host;
        private readonly int _port;

        public SntpTimeReference()
            : this(DefaultHost, DefaultPort)
        {
        }

        public SntpTimeReference(string host, int port)
        {
            if (string.IsNullOrEmpty(host)) throw new ArgumentNullException("host");
            if (port < 1 || port > 65535) throw new ArgumentOutOfRangeException("port");

            _host = host;
            _port = port;
        }

        public string Source
        {
            get { return "sntp://" + _host + ":" + _port.ToString(CultureInfo.InvariantCulture); }
        }

        public bool TryQuery(TimeSpan timeout, out DateTime referenceUtc)
        {
            referenceUtc = default(DateTime);
            int milliseconds = (int)Math.Max(1, Math.Min(int.MaxValue, timeout.TotalMilliseconds));

            try
            {
                using (var client = new UdpClient())
                {
                    client.Client.ReceiveTimeout = milliseconds;
                    client.Client.SendTimeout = milliseconds;
                    client.Connect(_host, _port);

                    var request = new byte[PacketLength];
                    // LI 0, version 3, mode 3 (client).
                    request[0] = 0x1B;
                    DateTime sent = DateTime.UtcNow;
                    WriteTimestamp(request, 40, sent);
                    client.Send(request, request.Length);

                    IPEndPoint from = null;
                    byte[] reply = client.Receive(ref from);
                    DateTime received = DateTime.UtcNow;

                    if (!IsUsableReply(reply, request))
                    {
                        return false;
                    }

                    DateTime serverReceived = ReadTimestamp(reply, 32);
                    DateTime serverTransmitted = ReadTimestamp(reply, 40);
                    // offset = ((T2 - T1) + (T3 - T4)) / 2, with the originate time T1 taken from
                    // this machine's own clock, as echoed.
                    TimeSpan offset = TimeSpan.FromTicks(
                        ((serverReceived - sent).Ticks + (serverTransmitted - received).Ticks) / 2);
                    referenceUtc = received + offset;
                    return true;
                }
            }
            catch (SocketException)
            {
                // Unresolvable, unreachable, refused or silent past the timeout.
                return false;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        private static bool IsUsableReply(byte[] reply, byte[] request)
        {
            if (reply == null || reply.Length < PacketLength)
            {
                return false;
            }

            int leap = reply[0] >> 6;
            int mode = reply[0] & 0x07;
            int stratum = reply[1];
            // Mode 4 is a server reply; stratum 0 is a kiss-of-death, and leap indicator 3 an
            // unsynchronised clock.
            if (mode != 4 || leap == 3 || stratum < 1 || stratum > 15)
            {
                return false;
            }

            for (int i = 0; i < 8; i++)
            {
                if (reply[24 + i] != request[40 + i])
                {
                    return false;
                }
            }

            for (int i = 40; i < 48; i++)
            {
                if (reply[i] != 0)
                {
                    return true;
                }
            }
            return false;
        }

        private static void WriteTimestamp(byte[] buffer, int offset, DateTime utc)
        {
            double seconds = (utc - Epoch).TotalSeconds;
            ulong whole = (ulong)Math.Floor(seconds);
            ulong fraction = (ulong)((seconds - Math.Floor(seconds)) * 4294967296.0);
            ulong value = (whole << 32) | (fraction & 0xFFFFFFFFUL);
            for (int i = 7; i >= 0; i--)
            {
                buffer[offset + i] = (byte)value;
                value >>= 8;
            }
        }

        private static DateTime ReadTimestamp(byte[] buffer, int offset)
        {
            ulong value = 0;
            for (int i = 0; i < 8; i++)
            {
                value = (value << 8) | buffer[offset + i];
            }
            ulong whole = value >> 32;
            ulong fraction = value & 0xFFFFFFFFUL;
            return Epoch.AddTicks((long)whole * TimeSpan.TicksPerSecond
                + (long)(fraction * (ulong)TimeSpan.TicksPerSecond / 4294967296UL));
        }
    }
}
