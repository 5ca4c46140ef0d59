/*
 * Tests how ResolverSelector picks a DNS resolver, using a scripted probe that answers from a
 * lambda and records every resolver and transport it is asked about. Each test builds a preference
 * and runs selection synchronously against a fixed underlay with one adapter. It then checks
 * either the resulting plan (resolver, decision, accepted leak) or the failure code, and often the
 * exact order of probes. The cases are default public servers, user-supplied servers, a server on
 * the local subnet, servers the network provides, a transport refusal carried over to later
 * servers, and the overall time budget, measured through a stepped clock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Brinoto.Core.Connection;
using Brinoto.Core.Errors;
using Brinoto.Core.Network;
using Brinoto.Diagnostics.Logging;
using Brinoto.Platform.Network;
using Brinoto.Service.Connection;
using Xunit;

namespace Brinoto.Tests.Service;

public sealed class ResolverPolicyTests
{
    /// <summary>
    /// The only adapter in the test underlay, and the egress Select uses unless a test passes
    /// another one.
    /// </summary>
    private static readonly NetworkInterfaceId Ethernet = new NetworkInterfaceId(7, null);

    /// <summary>Answers from a table; anything not in it goes unanswered.</summary>
    private sealed class ScriptedResolverProbe : IResolverProbe
    {
        /// <summary>
        /// Decides each request's outcome; tests base it on the resolver's canonical address and
        /// the transport.
        /// </summary>
        private readonly Func<ResolverProbeRequest, ResolverProbeOutcome> _answer;
        /// <summary>
        /// Optional side effect run on every ask, after the ask is recorded and before the answer
        /// is built; the budget test uses it to advance the clock.
        /// </summary>
        private readonly Action _each;

        public ScriptedResolverProbe(Func<ResolverProbeRequest, ResolverProbeOutcome> answer, Action each = null)
        {
            _answer = answer;
            _each = each;
        }

        /// <summary>
        /// One entry per ask, in call order, as the canonical address, a slash and the transport
        /// name; tests compare this list against the exact expected sequence.
        /// </summary>
        public List<string> Asked { get; } = new List<string>();

        public Task<ResolverProbeResult> AskAsync(ResolverProbeRequest request, CancellationToken cancellationToken)
        {
            Asked.Add(request.Resolver.Canonical + "/" + request.Transport);
            _each?.Invoke();
            // The task is already completed, so selection never actually waits on a probe; the
            // result carries the transport of the request it answers.
            return Task.FromResult(new ResolverProbeResult(request.Transport, _answer(request)));
        }
    }

    /// <summary>
    /// A fresh underlay each call: one adapter with an on-link /24 prefix, so an address inside
    /// that prefix counts as local, plus a default route through a gateway on the same adapter id.
    /// </summary>
    private static NetworkUnderlay Underlay()
    {
        UnderlayInterface adapter = new UnderlayInterface(Ethernet, "Ethernet", true, false, false);
        adapter.AddOnLinkPrefix(NetworkAddress.Parse("192.168.1.0"), 24);
        return new NetworkUnderlay(new[] { adapter }, new[] { new UnderlayDefaultRoute(Ethernet, NetworkAddress.Parse("192.168.1.1"), 25) });
    }

    /// <summary>
    /// Asserts that TryCreate reports no rejection, so a malformed test preference fails here
    /// rather than being mistaken for selection behaviour; the transport mode is always Automatic.
    /// </summary>
    private static DnsPreference Preference(bool manual, DnsMode mode, string primary = null, string secondary = null)
    {
        Assert.Equal(DnsPreferenceRejection.None, DnsPreference.TryCreate(manual, mode, primary, secondary, DnsTransportMode.Automatic, out DnsPreference preference));
        return preference;
    }

    /// <summary>
    /// Builds a new selector per call with test defaults unless options are given, and a logger
    /// with an empty sink list so nothing is written.
    /// </summary>
    private static ResolverSelectionResult Select(IResolverProbe probe, DnsPreference preference, ConnectionOptions options = null, NetworkInterfaceId egress = null)
    {
        ResolverSelector selector = new ResolverSelector(probe, options ?? ConnectionOptions.CreateForTests(), new Logger("test", new List<ILogSink>()));
        // GetAwaiter().GetResult() rethrows a selector exception as itself instead of wrapping it
        // in an AggregateException; blocking here costs nothing because every probe task is
        // already complete.
        return selector.SelectAsync(preference, Underlay(), egress ?? Ethernet, null, 10808, CancellationToken.None).GetAwaiter().GetResult();
    }

    [Fact]
    public void AutomaticPreferenceUsesTheFirstPublicServerThatAnswersThroughTheTunnel()
    {
        // Only the second public provider answers, so the first provider must be tried and fail on
        // both transports before the second one is asked.
        ScriptedResolverProbe probe = new ScriptedResolverProbe(r => r.Resolver.Canonical == NetworkAddress.Parse("8.8.8.8").Canonical
            ? ResolverProbeOutcome.Answered : ResolverProbeOutcome.NoAnswer);

        ResolverSelectionResult result = Select(probe, DnsPreference.Default);

        Assert.True(result.Succeeded);
        Assert.Equal(NetworkAddress.Parse("8.8.8.8"), result.Plan.Resolver);
        Assert.Equal(ResolverDecision.ThroughTunnel, result.Plan.Decision);
        // No leak is accepted because the chosen resolver is reached through the tunnel.
        Assert.False(result.Plan.LeakAccepted);
        // Each provider's first address is asked before any second one, over both transports.
        Assert.Equal(new[] { Canonical("1.1.1.1") + "/Udp", Canonical("1.1.1.1") + "/Tcp", Canonical("8.8.8.8") + "/Udp" }, probe.Asked);
    }

    [Theory]
    [InlineData(false, ErrorCode.ResolverSelectionFailed)]
    [InlineData(true, ErrorCode.ResolverSupplied)]
    public void NothingAnsweringIsBlamedOnWhoeverChoseTheServers(bool userChose, ErrorCode expected)
    {
        // Every server is unreachable, so selection fails whichever preference is used; only the
        // blamed party changes.
        ScriptedResolverProbe probe = new ScriptedResolverProbe(r => ResolverProbeOutcome.Unreachable);
        // The custom server lies outside the adapter's on-link prefix, so it is probed through the
        // tunnel rather than bypassed.
        DnsPreference preference = userChose ? Preference(true, DnsMode.Custom, "203.0.113.53") : DnsPreference.Default;

        ResolverSelectionResult result = Select(probe, preference);

        Assert.False(result.Succeeded);
        Assert.Null(result.Plan);
        Assert.Equal(expected, result.FailureCode);
    }

    [Fact]
    public void ServerOnTheLocalNetworkIsUsedWithoutProbingAndMarkedAsOutsideTheTunnel()
    {
        // The probe would answer anything, so an empty Asked list is what proves that the local
        // server was taken without probing.
        ScriptedResolverProbe probe = new ScriptedResolverProbe(r => ResolverProbeOutcome.Answered);

        // The primary lies inside the on-link prefix; the public secondary is never reached
        // because the primary is taken first.
        ResolverSelectionResult result = Select(probe, Preference(true, DnsMode.Custom, "192.168.1.53", "203.0.113.53"));

        Assert.Empty(probe.Asked);
        Assert.Equal(NetworkAddress.Parse("192.168.1.53"), result.Plan.Resolver);
        Assert.Equal(ResolverDecision.Bypassed, result.Plan.Decision);
        Assert.True(result.Plan.LeakAccepted);
        // With no adapter supplied, this private address is reported as not travelling through the
        // tunnel; with the Ethernet adapter found, a public address outside its prefix does.
        Assert.False(ResolverPolicy.TravelsThroughTunnel(NetworkAddress.Parse("10.20.30.40"), null));
        Assert.True(ResolverPolicy.TravelsThroughTunnel(NetworkAddress.Parse("203.0.113.53"), Underlay().Find(Ethernet)));
    }

    [Fact]
    public void NetworkNameServersAreKeptAsAnAcceptedLeakOnlyWhileTheirAdapterIsThere()
    {
        ScriptedResolverProbe probe = new ScriptedResolverProbe(r => ResolverProbeOutcome.Answered);
        // NetworkDns mode names no servers of its own; it keeps whatever the adapter already has.
        DnsPreference preference = Preference(true, DnsMode.NetworkDns);

        ResolverSelectionResult kept = Select(probe, preference);
        // Interface id 99 is not in the underlay, so the adapter lookup fails and the selection is
        // refused rather than kept as a leak.
        ResolverSelectionResult refused = Select(probe, preference, egress: new NetworkInterfaceId(99, null));

        Assert.False(kept.Plan.RequiresChange);
        Assert.True(kept.Plan.LeakAccepted);
        // Neither selection probed: keeping the network's servers needs no answer from them.
        Assert.Empty(probe.Asked);
        Assert.False(refused.Succeeded);
        Assert.Equal(ErrorCode.ResolverSelectionFailed, refused.FailureCode);
    }

    [Fact]
    public void TransportThePathRefusedIsNotTriedAgainForTheNextServer()
    {
        // UDP is always refused as unsupported; over TCP only the second provider answers.
        ScriptedResolverProbe probe = new ScriptedResolverProbe(r => r.Transport == DnsTransport.Udp
            ? ResolverProbeOutcome.TransportUnsupported
            : r.Resolver.Equals(NetworkAddress.Parse("8.8.8.8")) ? ResolverProbeOutcome.Answered : ResolverProbeOutcome.NoAnswer);

        ResolverSelectionResult result = Select(probe, DnsPreference.Default);

        Assert.Equal(NetworkAddress.Parse("8.8.8.8"), result.Plan.Resolver);
        // The first provider is asked over UDP, refused, then asked over TCP; the second provider
        // is asked over TCP only, because the UDP refusal is remembered for the rest of the
        // selection.
        Assert.Equal(new[] { Canonical("1.1.1.1") + "/Udp", Canonical("1.1.1.1") + "/Tcp", Canonical("8.8.8.8") + "/Tcp" }, probe.Asked);
    }

    [Fact]
    public void SelectionStopsWhenAnotherAttemptWouldOverrunItsBudget()
    {
        // A stepped clock replaces real time, so each probe costs exactly one attempt timeout and
        // the count of asks is exact.
        ConnectionOptions options = ConnectionOptions.CreateForTests();
        SteppedClock clock = new SteppedClock();
        options.Clock = clock;
        ScriptedResolverProbe probe = new ScriptedResolverProbe(r => ResolverProbeOutcome.NoAnswer,
            () => clock.Advance(options.Timeouts.ResolverAttempt));

        ResolverSelectionResult result = Select(probe, DnsPreference.Default, options);

        Assert.False(result.Succeeded);
        // The expected asks are the budget divided by the attempt timeout, truncated. For example,
        // a 10 s budget with a 3 s attempt allows 3 asks: after three the clock is at 9 s, and a
        // fourth would end at 12 s, past the budget.
        Assert.Equal((int)(options.Timeouts.ResolverSelection.Ticks / options.Timeouts.ResolverAttempt.Ticks), probe.Asked.Count);
    }

    /// <summary>
    /// Produces the form the probe records, so expected strings match Asked however the literal was
    /// written.
    /// </summary>
    private static string Canonical(string address)
    {
        return NetworkAddress.Parse(address).Canonical;
    }
}
