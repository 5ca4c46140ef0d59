/*
 * Decides whether one engine can carry a connection plan's profile, using only the capabilities
 * that engine reported about itself. Evaluate runs its checks in a fixed order: measurement
 * confidence, then protocol, then transport, then security layer. It returns at the first failure,
 * so a result names one offending feature. Only a Shadowsocks profile that passes every check goes
 * on to the cipher check, where the plan's compatibility policy decides whether a legacy or
 * unencrypted cipher proceeds with an announcement or is refused. Refusals come back as results
 * carrying the offending value; only null arguments throw.
 */
using System;
using Brinoto.Core.Profiles;

namespace Brinoto.Engines
{
    /// <summary>
    /// The plan-wide compatibility decision.
    ///
    /// Generic on purpose: it never knows which engine is involved, only what that engine
    /// reported about itself, so a new engine needs no change here (ADR-011).
    /// </summary>
    public static class EngineCompatibilityEvaluator
    {
        /// <summary>
        /// Example: a Trojan profile over WebSocket with TLS, checked against Xray's capabilities,
        /// passes all three set lookups. Because it is not Shadowsocks, it returns Supported
        /// without consulting the cipher catalogue.
        /// </summary>
        public static EngineCompatibilityResult Evaluate(ConnectionPlan plan, EngineCapabilities capabilities)
        {
            if (plan == null) throw new ArgumentNullException("plan");
            if (capabilities == null) throw new ArgumentNullException("capabilities");

            // Only Unverified stops here. An engine that reports Measured with empty sets, as the
            // sing-box tunnel does, fails at the protocol check instead, with
            // ProtocolNotImplemented.
            if (capabilities.Confidence == CapabilityConfidence.Unverified)
            {
                return new EngineCompatibilityResult(
                    EngineCompatibilityVerdict.Unmeasured,
                    "This engine's real capabilities have not been measured, so no support can be promised.");
            }

            Profile profile = plan.Profile;

            if (!capabilities.Supports(profile.Protocol))
            {
                return new EngineCompatibilityResult(
                    EngineCompatibilityVerdict.ProtocolNotImplemented,
                    "The engine does not implement the protocol.",
                    profile.Protocol.ToString());
            }

            if (!capabilities.Supports(profile.Transport.Kind))
            {
                return new EngineCompatibilityResult(
                    EngineCompatibilityVerdict.TransportNotImplemented,
                    "The engine does not implement the transport.",
                    profile.Transport.Kind.ToString());
            }

            if (!capabilities.Supports(profile.Security.Kind))
            {
                return new EngineCompatibilityResult(
                    EngineCompatibilityVerdict.SecurityNotImplemented,
                    "The engine does not implement the security layer.",
                    profile.Security.Kind.ToString());
            }

            // This is reached only after protocol, transport and security have all matched, so for
            // Shadowsocks the cipher verdict is the final one.
            if (profile.Protocol == ProxyProtocol.Shadowsocks)
            {
                return EvaluateShadowsocksMethod(plan, capabilities);
            }

            return new EngineCompatibilityResult(
                EngineCompatibilityVerdict.Supported,
                "The engine implements everything this profile needs.");
        }

        private static EngineCompatibilityResult EvaluateShadowsocksMethod(
            ConnectionPlan plan,
            EngineCapabilities capabilities)
        {
            string method = plan.Profile.Credentials.EncryptionMethod;

            // A missing or empty name is refused as not implemented rather than passed to
            // Classify, which would call it Unknown and so yield Unmeasured.
            if (string.IsNullOrEmpty(method))
            {
                return new EngineCompatibilityResult(
                    EngineCompatibilityVerdict.CipherNotImplemented,
                    "The Shadowsocks profile carries no cipher name.");
            }

            // Classify trims the name and looks it up in the engine's catalogue. Xray's catalogue
            // ignores case, so " AES-128-GCM " classifies as SecureAead.
            ShadowsocksMethodClass classification = capabilities.ShadowsocksMethods.Classify(method);

            switch (classification)
            {
                case ShadowsocksMethodClass.SecureAead:
                    return new EngineCompatibilityResult(
                        EngineCompatibilityVerdict.Supported,
                        "The cipher is authenticated encryption and is supported.",
                        method);

                // Both classes take one path: the engine supports them, so only the policy
                // decides, and the default SecureOnly policy refuses them.
                case ShadowsocksMethodClass.Legacy:
                case ShadowsocksMethodClass.NoEncryption:
                    // Permitted only under an explicit policy, and the caller must say so,
                    // naming the insecurity (ADR-006).
                    if (plan.CompatibilityPolicy == CompatibilityPolicy.AllowWeakCiphers)
                    {
                        return new EngineCompatibilityResult(
                            EngineCompatibilityVerdict.SupportedUnderCompatibilityPolicy,
                            "The engine supports this cipher, and the compatibility policy " +
                                "permits its weakness. The user must be told.",
                            method);
                    }

                    return new EngineCompatibilityResult(
                        EngineCompatibilityVerdict.RefusedByPolicy,
                        "The engine supports this cipher, but it provides weak or no " +
                            "confidentiality and the secure-only policy is in force.",
                        method);

                case ShadowsocksMethodClass.Unsupported:
                    return new EngineCompatibilityResult(
                        EngineCompatibilityVerdict.CipherNotImplemented,
                        "The engine does not implement this cipher. No compatibility policy " +
                            "can change that.",
                        method);

                // This covers Unknown, which Classify returns for any name the catalogue does not
                // list, so an unlisted name is never treated as supported.
                default:
                    return new EngineCompatibilityResult(
                        EngineCompatibilityVerdict.Unmeasured,
                        "This engine's support for the cipher has not been measured.",
                        method);
            }
        }
    }
}
