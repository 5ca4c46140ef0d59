using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Brinoto.Core.Errors;
using Brinoto.Core.Network;
using Brinoto.Diagnostics.Logging;
using Brinoto.Platform.Network;

namespace Brinoto.Service.Connection
{
    /// <summary>
    /// Turns a name-server preference into an answer. When one has to be chosen, candidates
    /// are asked through the tunnel and the first that answers is accepted.
    ///
    /// Which of UDP and TCP is used to ask is decided by DnsTransportPolicy and by the mode.
    /// Where the mode learns from the path, a transport the engine refuses is not tried
    /// again for the rest of one selection.
    ///
    /// A resolver on the local network is not probed: it is returned marked as rejected,
    /// with a reason the user can read.
    /// </summary>
    public sealed class ResolverSelector
    {
        private readonly IResolverProbe _probe;
        private readonly ConnectionOptions _options;
        private readonly Logger _log;

        public ResolverSelector(IResolverProbe probe, ConnectionOptions options, Logger log)
        {
            if (probe == null) throw new ArgumentNullException("probe");
            if (options == null) throw new ArgumentNullException("options");
            if (log == null) throw new ArgumentNullException("log");

            _probe = probe;
            _options = options;
            _log = log;
        }

        /// <summary>
        /// Chooses the answer that will be given to the client, or says that none could be.
        /// </summary>
        /// <param name="preference">What the user asked for.</param>
        /// <param name="underlay">The substrate, used to find the egress adapter.</param>
        /// <param name="egress">The interface the connection transits.</param>
        /// <param name="supplied">The address the user supplied, if any.</param>
        /// <param name="proxyPort">Where the engine's SOCKS5 endpoint is.</param>
        public async Task<ResolverSelectionResult> SelectAsync(DnsPreference preference,
                                                               NetworkUnderlay underlay,
                                                               NetworkInterfaceId egress,
                                                               NetworkAddress supplied,
                                                               int proxyPort,
                                                               CancellationToken cancellationToken)
        {
            // The decision carries both the resolution and its candidate list; the switch below
            // reads only what each resolution needs.
            DnsDecision decision = ResolverPolicy.Decide(preference, underlay, egress, supplied);

            _log.Information(
                "Name server policy decided",
                new LogField("mode", preference.EffectiveMode),
                new LogField("transport", DnsTransportPolicy.Describe(preference.EffectiveTransport)),
                new LogField("resolution", decision.Resolution),
                new LogField("candidates", decision.Candidates.Count));

            switch (decision.Resolution)
            {
                case DnsResolution.UseClientApps:
                    return ResolverSelectionResult.Chosen(ResolverPlan.Keep(decision.Reason));

                case DnsResolution.UseSuppliedTunnelServer:
                    // This case takes the first candidate without probing it, so the policy must
                    // offer at least one here.
                    return ResolverSelectionResult.Chosen(
                        ResolverPlan.Supplied(decision.Candidates[0], decision.Reason));

                case DnsResolution.LeaveUnchanged:
                    return ResolverSelectionResult.Chosen(decision.LeakAccepted
                        ? ResolverPlan.KeepAndLeak(decision.Reason)
                        : ResolverPlan.Keep(decision.Reason));

                case DnsResolution.ChooseAutomatically:
                    return await ChooseAsync(
                        decision, preference.EffectiveTransport, underlay, egress,
                        proxyPort, cancellationToken)
                        .ConfigureAwait(false);

                // An unrecognised resolution is refused rather than treated as keeping the
                // client's own servers.
                default:
                    return ResolverSelectionResult.Refused(ErrorCode.ResolverSelectionFailed,
                        decision.Reason);
            }
        }

        private async Task<ResolverSelectionResult> ChooseAsync(DnsDecision decision,
                                                                DnsTransportMode transportMode,
                                                                NetworkUnderlay underlay,
                                                                NetworkInterfaceId egress,
                                                                int proxyPort,
                                                                CancellationToken cancellationToken)
        {
            // With no candidates the loop would end having made zero attempts; an explicit reason
            // is clearer than "after 0 attempt(s)".
            if (decision.Candidates.Count == 0)
            {
                return ResolverSelectionResult.Refused(ErrorCode.ResolverSelectionFailed,
                    "The policy asked for a name server to be chosen and offered none.");
            }

            UnderlayInterface adapter = underlay.Find(egress);

            // Built once per selection, so the order of transports is the same for every
            // candidate.
            IList<DnsTransport> sequence = DnsTransportPolicy.Sequence(transportMode);
            // Fresh for each call: what is learned about refused transports lasts for this
            // selection only.
            PathKnowledge path = new PathKnowledge(transportMode);

            // Measured on the injected clock so that the budget check below can be exercised
            // without real waiting.
            TimeSpan started = _options.Clock.Elapsed;
            int attempts = 0;

            for (int i = 0; i < decision.Candidates.Count; i++)
            {
                // Checked once per candidate; a probe already in flight is left to the token
                // passed to it.
                cancellationToken.ThrowIfCancellationRequested();

                NetworkAddress candidate = decision.Candidates[i];

                // A name server on the local network does not travel through the tunnel.
                // That is reported rather than quietly skipped: the user named this address
                // and they should learn that it was not used and why.
                if (!ResolverPolicy.TravelsThroughTunnel(candidate, adapter))
                {
                    _log.Warning(
                        "The chosen name server is on the local network, so lookups will not travel through the tunnel",
                        new LogField("resolver", Describe(candidate)));

                    return ResolverSelectionResult.Chosen(ResolverPlan.Replace(candidate,
                        "The name server you entered is on your local network, so lookups will not travel through the tunnel and the sites you visit may be visible to whoever runs it.",
                        rejectedLocal: true));
                }

                for (int t = 0; t < sequence.Count; t++)
                {
                    DnsTransport transport = sequence[t];

                    // Skipped transports cost no attempt and no time, so a refused transport does
                    // not shrink the budget for later candidates.
                    if (path.HasGivenUpOn(transport))
                        continue;

                    // The whole selection has to fit in the sequence's stated total even if
                    // every attempt runs to its own deadline, so another attempt is begun
                    // only where one more could still be waited for.
                    if (_options.Clock.Elapsed - started + _options.Timeouts.ResolverAttempt
                        > _options.Timeouts.ResolverSelection)
                    {
                        _log.Warning(
                            "The time allowed for choosing a name server ran out",
                            new LogField("attempts", attempts),
                            new LogField("untried", decision.Candidates.Count - i));

                        return NothingAnswered(decision, attempts);
                    }

                    ResolverProbeRequest request = new ResolverProbeRequest(
                        candidate,
                        proxyPort,
                        transport,
                        _options.Timeouts.ResolverSetup,
                        _options.Timeouts.ResolverResponse);

                    ResolverProbeResult result = await _probe.AskAsync(request, cancellationToken)
                        .ConfigureAwait(false);

                    // Counted after the probe returns, so a cancelled probe is not counted.
                    attempts++;

                    if (result.Reached)
                    {
                        // Where the mode follows truncation, a server that answers but whose
                        // answer did not fit is asked over the next transport.
                        if (result.Outcome == ResolverProbeOutcome.AnsweredTruncated
                            && DnsTransportPolicy.FollowsTruncation(transportMode)
                            && t + 1 < sequence.Count)
                        {
                            _log.Information(
                                "A name server answered but the answer did not fit, so the other transport will be tried",
                                new LogField("resolver", Describe(candidate)),
                                new LogField("transport", transport));
                            // Moving on without recording anything keeps a truncated answer from
                            // marking the transport as refused.
                            continue;
                        }

                        _log.Information(
                            "A name server answered through the tunnel and will be used",
                            new LogField("resolver", Describe(candidate)),
                            new LogField("transport", transport),
                            new LogField("outcome", result.Outcome),
                            new LogField("attempts", attempts));

                        // This is the address that was demonstrated to answer.
                        return ResolverSelectionResult.Chosen(
                            ResolverPlan.Replace(candidate, decision.Reason, rejectedLocal: false));
                    }

                    // Only failures reach here; a reached server has already returned or moved to
                    // the next transport.
                    path.Record(transport, result, _log);
                }
            }

            return NothingAnswered(decision, attempts);
        }

        private static ResolverSelectionResult NothingAnswered(DnsDecision decision, int attempts)
        {
            // When the user chose the candidates, the failure is reported as theirs, with its own
            // error code.
            return ResolverSelectionResult.Refused(
                decision.UserChosen
                    ? ErrorCode.ResolverSupplied
                    : ErrorCode.ResolverSelectionFailed,
                "No name server answered through the tunnel after " + attempts.ToString(CultureInfo.InvariantCulture)
                + " attempt(s).");
        }

        /// <summary>
        /// Says which preset an address is, without saying what it is, for the log and the
        /// detail of an error.
        /// </summary>
        internal static string Describe(NetworkAddress resolver)
        {
            if (resolver == null) return "none";

            // Compared against both addresses of every preset; the first match wins if presets
            // share an address.
            foreach (DnsPreset preset in DnsPresets.All)
            {
                if (preset.Primary.Equals(resolver)) return preset.Name + ":primary";
                if (preset.Secondary.Equals(resolver)) return preset.Name + ":secondary";
            }

            // The address itself is never written, only whether it is private or public.
            return ResolverPolicy.IsPrivate(resolver) ? "custom:private" : "custom:public";
        }

        /// <summary>
        /// What has been learned about this path during one selection.
        /// </summary>
        private sealed class PathKnowledge
        {
            private readonly DnsTransportMode _mode;
            private readonly HashSet<DnsTransport> _abandoned = new HashSet<DnsTransport>();

            public PathKnowledge(DnsTransportMode mode)
            {
                _mode = mode;
            }

            /// <summary>Has a transport been refused, meaning nothing sent over it can get through?</summary>
            public bool HasGivenUpOn(DnsTransport transport)
            {
                // Always false where the mode does not learn from the path, because nothing is
                // added then.
                return _abandoned.Contains(transport);
            }

            /// <summary>
            /// Records a refusal, so the next candidate does not spend a probe rediscovering it.
            /// Only done where the mode learns from the path.
            /// </summary>
            public void Record(DnsTransport transport, ResolverProbeResult result, Logger log)
            {
                // Only a refused transport is recorded; a timeout or other failure leaves the
                // transport available to later candidates.
                if (!result.TransportRefused) return;

                if (!DnsTransportPolicy.LearnsFromThePath(_mode)) return;

                log.Information(
                    "The engine will not carry this transport, so it will not be tried again during this attempt",
                    new LogField("transport", transport));

                _abandoned.Add(transport);
            }
        }
    }
}
