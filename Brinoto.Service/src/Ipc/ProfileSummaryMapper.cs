using System;
using System.Globalization;
using Brinoto.Contracts.Messages;
using Brinoto.Core.Profiles;
using Brinoto.Core.Profiles.Parsing;
using Brinoto.Engines;
using Brinoto.Service.Profiles;

namespace Brinoto.Service.Ipc
{
    /// <summary>
    /// Maps a stored profile onto the contract a library entry is drawn from.
    /// </summary>
    internal static class ProfileSummaryMapper
    {
        internal static ProfileSummary ToContract(Profile profile, IProxyEngine engine, LatencyCache latency)
        {
            ProfileSummary summary = new ProfileSummary
            {
                Id = profile.Id,
                DisplayName = InputGuard.SanitizeDisplayName(profile.DisplayName),
                Protocol = profile.Protocol.ToString(),
                Transport = profile.Transport.Kind.ToString(),
                Security = profile.Security.Kind.ToString(),
                ServerLabel = DescribeServer(profile.Endpoint),
                Origin = profile.Origin.ToString(),
                SubscriptionId = profile.SubscriptionId,
            };

            EngineCompatibilityResult verdict = Evaluate(profile, engine);
            summary.Compatibility = Categorise(verdict);
            // The raw verdict name is sent next to the category, because Degraded and
            // RequiresExternalComponent fall into the same category and the client still needs to
            // tell them apart.
            summary.CompatibilityReason = verdict == null ? null : verdict.Verdict.ToString();
            summary.LatencyMilliseconds = latency == null ? (double?)null : latency.Read(profile.Id);
            return summary;
        }

        /// <summary>
        /// The server a profile names, rendered the way a list draws it: the host beside its port, with a host
        /// carrying a colon wrapped in brackets so the port is not mistaken for part of the address.
        /// </summary>
        internal static string DescribeServer(ServerEndpoint endpoint)
        {
            string host = endpoint.Host;
            // Any colon marks an IPv6 literal, so "::1" with port 443 is drawn as "[::1]:443".
            if (host.IndexOf(':') >= 0)
            {
                host = "[" + host + "]";
            }
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1}", host, endpoint.Port);
        }

        /// <remarks>
        /// Evaluated against a fixed local inbound rather than the user's configured one. The verdict here is a
        /// statement about the record and the engine, and a list should not reclassify every entry each time the
        /// local port is edited.
        /// </remarks>
        internal static EngineCompatibilityResult Evaluate(Profile profile, IProxyEngine engine)
        {
            if (engine == null)
            {
                return null;
            }

            // 1080 is a fixed local port, and the most capable policy reports the best the engine
            // can do, so the verdict does not depend on user settings.
            ConnectionPlan plan = new ConnectionPlan(profile, new LocalInboundSettings(1080, true), CompatibilityPolicy.AllowWeakCiphers);
            try
            {
                return engine.Evaluate(plan);
            }
            catch (EngineConfigurationException)
            {
                return null;
            }
        }

        internal static ProfileCompatibility Categorise(EngineCompatibilityResult verdict)
        {
            if (verdict == null)
            {
                return ProfileCompatibility.Unknown;
            }

            switch (verdict.Verdict)
            {
                case EngineCompatibilityVerdict.Supported:
                {
                    return ProfileCompatibility.Supported;
                }
                case EngineCompatibilityVerdict.SupportedUnderCompatibilityPolicy:
                {
                    return ProfileCompatibility.SupportedWithWarning;
                }
                // An entry that needs an external component is shown as degraded, not unsupported,
                // because it can still work once that component is present.
                case EngineCompatibilityVerdict.RequiresExternalComponent:
                {
                    return ProfileCompatibility.SupportedWithWarning;
                }
                case EngineCompatibilityVerdict.Unknown:
                {
                    return ProfileCompatibility.Unknown;
                }
                // Any verdict not named above, including ones added later, is shown as
                // unsupported.
                default:
                {
                    return ProfileCompatibility.Unsupported;
                }
            }
        }
    }
}
