using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Brinoto.Core.Diagnostics;
using Brinoto.Core.Environment;
using Brinoto.Platform;
using Xunit;

namespace Brinoto.Tests.Platform.Network;

public class TimeAndSnapshotTests
{
    /// <summary>
    /// NTP timestamps count seconds from this date, so the reply's seconds field is the time since
    /// it.
    /// </summary>
    private static readonly DateTime Epoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>Answers one SNTP request on 127.0.0.1 with a clock <paramref name="ahead"/> of this one.</summary>
    private static (int Port, Task Served) Responder(TimeSpan ahead, byte stratum = 2, bool echoOriginate = true)
    {
        // Port 0 lets the system pick a free port, so parallel tests never collide.
        var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        int port = ((IPEndPoint)socket.Client.LocalEndPoint).Port;
        Task served = Task.Run(() =>
        {
            using (socket)
            {
                IPEndPoint client = null;
                byte[] request = socket.Receive(ref client);
                // Pins the exact 48-byte request and header byte the client must send.
                Assert.Equal(48, request.Length);
                Assert.Equal(0x1B, request[0]);

                byte[] reply = new byte[48];
                reply[0] = 0x24;                                   // LI 0, version 4, mode 4 (server)
                reply[1] = stratum;
                // Copies the request's transmit timestamp into the reply's originate field, which
                // is how a reply shows it answers this request; leaving it zero makes the reply
                // foreign.
                if (echoOriginate) Buffer.BlockCopy(request, 40, reply, 24, 8);
                // Whole seconds only; the fraction stays zero, so the served time can be up to a
                // second early.
                ulong seconds = (ulong)(DateTime.UtcNow + ahead - Epoch).TotalSeconds;
                for (int i = 0; i < 4; i++)
                {
                    // Big-endian into both the receive and the transmit seconds; e.g. 0x01020304
                    // becomes 01 02 03 04.
                    reply[32 + i] = reply[40 + i] = (byte)(seconds >> (24 - 8 * i));
                }
                socket.Send(reply, reply.Length, client);
            }
        });
        return (port, served);
    }

    [Theory]
    [InlineData((byte)0, true)]      // kiss-of-death
    [InlineData((byte)2, false)]     // not an answer to this request
    public async Task SntpReferenceRefusesAReplyItCannotBelieve(byte stratum, bool echoOriginate)
    {
        var (port, served) = Responder(TimeSpan.Zero, stratum, echoOriginate);
        // Both replies arrive, so a false result means the reply was refused, not that it timed
        // out.
        Assert.False(new SntpTimeReference("127.0.0.1", port).TryQuery(TimeSpan.FromSeconds(3), out _));
        await served;
    }

    [Fact]
    public async Task SnapshotRecordsTheClockSkewAndCarriesOnPastUnreadableParts()
    {
        // The reference runs ten minutes behind this machine.
        var (port, served) = Responder(TimeSpan.FromMinutes(-10));

        NetworkSnapshot snapshot = new NetworkSnapshotCollector(new FakeProxyReader(), new FakeUpdateInventory())
            .Capture("9.9.9", new SntpTimeReference("127.0.0.1", port));
        await served;

        Assert.True((DateTime.UtcNow - snapshot.CapturedAtUtc).TotalMinutes < 1);
        Assert.NotNull(snapshot.OperatingSystem);
        Assert.NotEmpty(snapshot.Adapters);
        // The skew is positive when this machine is ahead; ±5 s allows for the truncated seconds
        // and the round trip.
        Assert.InRange(snapshot.Time.SkewSeconds.Value, 595, 605);
        Assert.Equal(ClockSkewSeverity.Critical, snapshot.Time.SkewSeverity);

        // A part this machine cannot read (the Windows version, say) is a warning, and the parts
        // that depend on it say why they are missing.
        Assert.True(snapshot.Prerequisites.Count == 4
            || snapshot.Warnings.Contains("The prerequisites were not evaluated, because the Windows version is unknown."));
    }

    [Fact]
    public void SnapshotWithoutAReferenceAsksNoClockAndASilentReferenceIsAWarning()
    {
        var collector = new NetworkSnapshotCollector(new FakeProxyReader(), new FakeUpdateInventory());

        TimeSnapshot time = collector.Capture("1.0.0").Time;
        Assert.Null(time.ReferenceUtc);
        Assert.Null(time.SkewSeconds);

        // A bound socket that never answers, so the query can only time out.
        var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        int port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
        using (udp)
        {
            // The 300 ms timeout keeps the silent case short.
            NetworkSnapshot silent = collector.Capture("1.0.0", new SntpTimeReference("127.0.0.1", port), TimeSpan.FromMilliseconds(300));
            Assert.Null(silent.Time.ReferenceUtc);
            Assert.Contains(silent.Warnings, w => w.Contains("did not answer"));
        }
    }

    /// <summary>
    /// Fixed proxy and hotfix answers keep the snapshot independent of this machine's settings.
    /// </summary>
    private sealed class FakeProxyReader : ISystemProxyReader
    {
        public SystemProxySnapshot ReadProxyConfiguration() => new SystemProxySnapshot { WinHttpAccessType = "NoProxy" };
    }

    private sealed class FakeUpdateInventory : IUpdateInventory
    {
        public ISet<string> ReadInstalledHotfixes() => new HashSet<string>();
    }
}
