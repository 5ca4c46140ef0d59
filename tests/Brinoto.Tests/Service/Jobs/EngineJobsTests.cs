using System;
using System.Collections.Generic;
using System.IO;
using Brinoto.Contracts.Messages;
using Brinoto.Core.Errors;
using Brinoto.Core.Profiles;
using Brinoto.Diagnostics.Logging;
using Brinoto.Engines;
using Brinoto.Engines.Xray;
using Brinoto.Platform.Network;
using Brinoto.Platform.Storage;
using Brinoto.Service.Engines;
using Brinoto.Service.Ipc;
using Brinoto.Service.Profiles;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brinoto.Tests.Service.Jobs;

// The engines these services start take the lowest free port of one loopback range, so the
// services run one at a time.
[Collection("Service jobs")]
public sealed class EngineJobsTests
{
    [Fact]
    public void TheEngineStartsOnALoopbackPortReportsRunningAndStops()
    {
        using (ServiceUnderTest service = new ServiceUnderTest())
        {
            string profileId = service.AddServer();

            EngineStatusResponse started = service.Answer<EngineStatusResponse>("engine.start", new EngineStartRequest { ProfileId = profileId });

            Assert.Equal("Running", started.State);
            Assert.Equal("127.0.0.1", started.SocksAddress);
            Assert.Equal(profileId, started.ProfileId);
            // The configuration Xray was given: a SOCKS inbound on the reported loopback port and
            // the server as its outbound.
            JObject config = JObject.Parse(Assert.Single(service.Machine.Launches).StandardInput);
            Assert.Equal("socks", (string)config["inbounds"][0]["protocol"]);
            Assert.Equal(started.SocksPort, (int)config["inbounds"][0]["port"]);
            Assert.Equal("shadowsocks", (string)config["outbounds"][0]["protocol"]);
            Assert.Contains("203.0.113.10", config["outbounds"][0].ToString());

            Assert.Equal(started.SocksPort, service.Answer<EngineStatusResponse>("engine.status").SocksPort);

            EngineStatusResponse stopped = service.Answer<EngineStatusResponse>("engine.stop");
            Assert.Equal("Stopped", stopped.State);
            Assert.Null(stopped.SocksPort);
            Assert.False(service.Machine.Processes[0].IsRunning);
        }
    }

    [Fact]
    public void AStartIsRefusedWithoutAKnownProfile()
    {
        using (ServiceUnderTest service = new ServiceUnderTest())
        {
            Assert.Equal(ErrorCode.CommandRejected, service.Call("engine.start").Error.Code);
            Assert.Equal(ErrorCode.ProfileNotFound, service.Call("engine.start", new EngineStartRequest { ProfileId = "missing" }).Error.Code);
            Assert.Empty(service.Machine.Launches);
        }
    }

    [Fact]
    public void AnEngineThatExitsAtOnceFailsTheStartWithItsExitCodeAndLastOutput()
    {
        using (ServiceUnderTest service = new ServiceUnderTest())
        {
            string profileId = service.AddServer();
            service.Machine.ExitAtOnce = 23;

            RequestResult result = service.Call("engine.start", new EngineStartRequest { ProfileId = profileId });

            Assert.Equal(ErrorCode.EngineExitedEarly, result.Error.Code);
            Assert.Contains("Exit code 23.", result.Error.TechnicalDetail);
            Assert.Contains("failed to load config", result.Error.TechnicalDetail);
            EngineStatusResponse status = service.Answer<EngineStatusResponse>("engine.status");
            Assert.Equal("Failed", status.State);
            Assert.Equal((int)ErrorCode.EngineExitedEarly, status.LastErrorCode);
            Assert.Null(status.SocksPort);

            // An engine that exits while the start still waits for it fails that start, and no
            // restart follows it.
            service.Machine.ExitAtOnce = null;
            service.Machine.ExitDuringStart = TimeSpan.FromMilliseconds(300);
            Assert.Equal(ErrorCode.EngineExitedEarly, service.Call("engine.start", new EngineStartRequest { ProfileId = profileId }).Error.Code);
            Assert.False(Scratch.Until(() => service.Machine.Launches.Count > 2, 2));
            Assert.Equal("Failed", service.Answer<EngineStatusResponse>("engine.status").State);
        }
    }

    [Fact]
    public void AnEngineThatKeepsCrashingIsRestartedUntilTheLoopLimitThenFailed()
    {
        // Built as ServiceHost.CreateSupervisor builds it (Xray, the engine root, the machine double
        // as launcher, the loopback port allocator and probe) except for the crash-loop policy: two
        // restarts 10-20 ms apart instead of the default five restarts 1, 2, 4, 8 and 16 s apart
        // (the sequence CrashLoopPolicyTests checks), so the loop ends in about a second.
        FakeMachine machine = new FakeMachine { CrashAfter = TimeSpan.FromMilliseconds(300) };
        string root = Scratch.NewDirectory();
        EngineDescriptor descriptor = new XrayEngine().Descriptor;
        Directory.CreateDirectory(Path.Combine(root, descriptor.DirectoryName, descriptor.Version));
        File.WriteAllText(Path.Combine(root, descriptor.DirectoryName, descriptor.Version, descriptor.ExecutableFileName), "engine");
        List<EngineStatus> seen = new List<EngineStatus>();
        CrashLoopPolicy policy = new CrashLoopPolicy(2, TimeSpan.FromMinutes(1), TimeSpan.FromMilliseconds(10),
            TimeSpan.FromMilliseconds(20), TimeSpan.FromMinutes(1), null);
        using (EngineSupervisor supervisor = new EngineSupervisor(new XrayEngine(), new EngineBinaryResolver(root), machine,
            new LoopbackPortAllocator(), new LoopbackProbe(), new Logger("test", new List<ILogSink>()), null, policy))
        {
            supervisor.StateChanged += (sender, status) => { lock (seen) seen.Add(status); };
            Profile profile = new ProfileRegistry(new InMemoryProfileStore(), new Logger("test", new List<ILogSink>()))
                .Preview(ServiceUnderTest.ServerLink).Outcomes[0].Profile;

            Assert.True(supervisor.Start(profile, CompatibilityPolicy.SecureOnly).Succeeded);

            Assert.True(Scratch.Until(() => supervisor.GetStatus().State == EngineRunState.Failed));
            EngineStatus failed = supervisor.GetStatus();
            Assert.Equal(ErrorCode.EngineCrashLoop, failed.LastError);
            Assert.Equal(3, failed.RestartCount);
            Assert.Equal(3, machine.Launches.Count);
            lock (seen) Assert.Equal(2, seen.FindAll(s => s.State == EngineRunState.Restarting && s.LastError == ErrorCode.EngineCrashed).Count);

            // Once disposed, the supervisor refuses a start and still answers a stop.
            supervisor.Dispose();
            Assert.Equal("The supervisor has been disposed.", supervisor.Start(profile, CompatibilityPolicy.SecureOnly).Error.TechnicalDetail);
            Assert.True(supervisor.Stop().Succeeded);
        }
        Scratch.Delete(root);
    }
}
