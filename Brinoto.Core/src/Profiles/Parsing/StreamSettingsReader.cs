/*
 * Turns a parsed query dictionary into transport and security settings for the URI share-link
 * parsers. TryReadTransport and TryReadSecurity map the type and security names through
 * TryMapTransport and TryMapSecurity. When a name is not recognised they return false and put the
 * raw name in unsupportedValue, so the caller can build its error. Optional fields pass through
 * GetField, which turns empty or rejected values into null. DetectInsecureRequest only ever adds a
 * warning. It runs at the end of a successful TryReadSecurity, and the Shadowsocks parser also
 * calls it directly.
 */
using System;
using System.Collections.Generic;
using Brinoto.Core.Errors;

namespace Brinoto.Core.Profiles.Parsing
{
    /// <summary>
    /// Parses the shared <c>type/security/sni/fp/alpn/path/host</c> parameter set used by the URI
    /// protocols. Kept internal: there is exactly one source of truth for these parameters and it
    /// must not be reachable from outside the parsing namespace.
    /// </summary>
    internal static class StreamSettingsReader
    {
        internal static bool TryReadTransport(
            IDictionary<string, string> query,
            IList<ParseWarning> warnings,
            out TransportSettings settings,
            out string unsupportedValue)
        {
            unsupportedValue = string.Empty;

            // A missing or empty type parameter means plain TCP.
            string rawType = GetValue(query, "type");
            TransportKind kind;
            if (string.IsNullOrEmpty(rawType))
            {
                kind = TransportKind.Tcp;
            }
            else if (!TryMapTransport(rawType, out kind))
            {
                unsupportedValue = rawType;
                // An unsupported transport adds a warning as well as failing; an unsupported
                // security layer below only fails.
                warnings.Add(ParseWarning.UnsupportedTransportRequested);
                // The out value is still assigned, as Unknown, so that a failed call leaves it
                // defined.
                settings = new TransportSettings(TransportKind.Unknown);
                return false;
            }

            settings = new TransportSettings(kind);
            // These fields are read only on success. Each one is null when it is absent, empty or
            // rejected by GetField.
            settings.Path = GetField(query, "path");
            settings.Host = GetField(query, "host");
            settings.ServiceName = GetField(query, "serviceName");
            settings.HeaderType = GetField(query, "headerType");
            return true;
        }

        internal static bool TryReadSecurity(
            IDictionary<string, string> query,
            IList<ParseWarning> warnings,
            SecurityKind defaultKind,
            out SecuritySettings settings,
            out string unsupportedValue)
        {
            unsupportedValue = string.Empty;

            // An empty or missing security parameter takes the caller's default. The Trojan
            // parser, for example, passes Tls.
            string rawSecurity = GetValue(query, "security");
            SecurityKind kind;
            if (string.IsNullOrEmpty(rawSecurity))
            {
                kind = defaultKind;
            }
            else if (!TryMapSecurity(rawSecurity, out kind))
            {
                unsupportedValue = rawSecurity;
                settings = new SecuritySettings(SecurityKind.Unknown);
                return false;
            }

            settings = new SecuritySettings(kind);
            // sni is preferred over peer. If sni is present but rejected by GetField, it counts as
            // absent, so peer is used instead.
            settings.ServerName = GetField(query, "sni") ?? GetField(query, "peer");
            settings.ClientFingerprint = GetField(query, "fp");
            settings.RealityPublicKey = GetField(query, "pbk");
            settings.RealityShortId = GetField(query, "sid");
            settings.RealitySpiderX = GetField(query, "spx");

            // ALPN is a comma list with entries trimmed and blanks dropped. For example, "h2,
            // http/1.1,," yields "h2" and "http/1.1".
            string alpn = GetField(query, "alpn");
            if (!string.IsNullOrEmpty(alpn))
            {
                foreach (string entry in alpn.Split(','))
                {
                    string protocol = entry.Trim();
                    if (protocol.Length > 0)
                    {
                        settings.AlpnProtocols.Add(protocol);
                    }
                }
            }

            // Runs only after a successful read. An unsupported security value returns before this
            // point, so no insecure warning is recorded in that case.
            DetectInsecureRequest(query, warnings);
            return true;
        }

        /// <summary>
        /// Names are checked in array order and the method stops at the first one with a truthy
        /// value ("1", "true" or "yes"). "allowInsecure=0" adds nothing. The warning is never added
        /// twice, and nothing in the returned settings reflects the request.
        /// </summary>
        internal static void DetectInsecureRequest(IDictionary<string, string> query, IList<ParseWarning> warnings)
        {
            // A request to skip certificate validation is only recorded as a warning, once.
            for (int i = 0; i < InsecureParameterNames.Length; i++)
            {
                string value;
                if (query.TryGetValue(InsecureParameterNames[i], out value) && LinkParsingHelpers.IsTruthy(value))
                {
                    if (!warnings.Contains(ParseWarning.InsecureCertificateRequestRefused))
                    {
                        warnings.Add(ParseWarning.InsecureCertificateRequestRefused);
                    }

                    return;
                }
            }
        }

        internal static bool TryMapTransport(string value, out TransportKind kind)
        {
            // Matching is case-insensitive after ToLowerInvariant, and several aliases share a
            // kind. For example, "WS" and "websocket" both map to WebSocket, and "gun" maps to
            // Grpc.
            switch (value.ToLowerInvariant())
            {
                case "tcp":
                case "raw":
                    kind = TransportKind.Tcp;
                    return true;
                case "ws":
                case "websocket":
                    kind = TransportKind.WebSocket;
                    return true;
                case "grpc":
                case "gun":
                    kind = TransportKind.Grpc;
                    return true;
                case "h2":
                case "http":
                    kind = TransportKind.Http2;
                    return true;
                case "httpupgrade":
                    kind = TransportKind.HttpUpgrade;
                    return true;
                case "quic":
                    kind = TransportKind.Quic;
                    return true;
                case "kcp":
                case "mkcp":
                    kind = TransportKind.Kcp;
                    return true;
                default:
                    kind = TransportKind.Unknown;
                    return false;
            }
        }

        internal static bool TryMapSecurity(string value, out SecurityKind kind)
        {
            switch (value.ToLowerInvariant())
            {
                case "":
                case "none":
                    kind = SecurityKind.None;
                    return true;
                case "tls":
                    kind = SecurityKind.Tls;
                    return true;
                case "reality":
                    kind = SecurityKind.Reality;
                    return true;
                default:
                    kind = SecurityKind.Unknown;
                    return false;
            }
        }

        private static string GetValue(IDictionary<string, string> query, string name)
        {
            string value;
            // Returns the raw value, which may be empty, or null when the key is absent.
            return query.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>Returns the parameter value, or <c>null</c> when absent or unsafe.</summary>
        private static string GetField(IDictionary<string, string> query, string name)
        {
            string value = GetValue(query, name);
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            // Values that fail the shared field check with a 1024 limit are dropped silently, with
            // no warning.
            if (!InputGuard.IsAcceptableField(value, 1024))
            {
                return null;
            }

            return value;
        }

        /// <summary>
        /// Dictionaries built by LinkParsingHelpers.ParseQuery ignore key case, so "AllowInsecure"
        /// matches too.
        /// </summary>
        private static readonly string[] InsecureParameterNames = new string[]
        {
            "allowInsecure", "allow_insecure", "insecure", "skip-cert-verify", "skipCertVerify"
        };
    }
}
