using System;
using System.Collections.Generic;

namespace Brinoto.Engines
{
    /// <summary>
    /// What one engine build actually declares about its Shadowsocks cipher names, gathered
    /// from the binary rather than from the original project's cipher library (ADR-011).
    ///
    /// A name the engine does not declare is not refused because it looks unsafe. It is
    /// reported as Unknown and stays blocked, so a new upstream name cannot pass through
    /// unclassified (ADR-006).
    /// </summary>
    public sealed class ShadowsocksMethodCatalog
    {
        private readonly IDictionary<string, ShadowsocksMethodClass> _methods;

        private ShadowsocksMethodCatalog(IDictionary<string, ShadowsocksMethodClass> methods)
        {
            // The dictionary is stored without copying; every factory builds a fresh one, so no
            // outside reference exists.
            _methods = methods;
        }

        /// <summary>
        /// The names the Xray-core build does and does not declare, measured from it
        /// (ADR-008). Xray is the engine that actually demands these names: a profile's
        /// `Credentials.EncryptionMethod` is what Xray will see.
        /// </summary>
        public static ShadowsocksMethodCatalog CreateForXray()
        {
            Dictionary<string, ShadowsocksMethodClass> methods =
                new Dictionary<string, ShadowsocksMethodClass>(StringComparer.OrdinalIgnoreCase);

            foreach (string name in new[]
            {
                "aes-128-gcm",
                "aes-256-gcm",
                "chacha20-poly1305",
                "chacha20-ietf-poly1305",
                "xchacha20-poly1305",
                "xchacha20-ietf-poly1305",
                "2022-blake3-aes-128-gcm",
                "2022-blake3-aes-256-gcm",
                "2022-blake3-chacha20-poly1305"
            })
            {
                // Indexer assignment rather than Add, so a name repeated across lists takes the
                // last class assigned instead of throwing.
                methods[name] = ShadowsocksMethodClass.SecureAead;
            }

            methods["none"] = ShadowsocksMethodClass.NoEncryption;
            methods["plain"] = ShadowsocksMethodClass.NoEncryption;

            foreach (string name in new[]
            {
                "aes-192-gcm",
                "aes-128-cfb",
                "aes-192-cfb",
                "aes-256-cfb",
                "aes-128-ctr",
                "aes-192-ctr",
                "aes-256-ctr",
                "camellia-128-cfb",
                "camellia-192-cfb",
                "camellia-256-cfb",
                "rc4",
                "rc4-md5",
                "chacha20",
                "chacha20-ietf",
                "salsa20",
                "bf-cfb",
                "des-cfb",
                "table"
            })
            {
                methods[name] = ShadowsocksMethodClass.Unsupported;
            }

            return new ShadowsocksMethodCatalog(methods);
        }

        /// <summary>
        /// The catalogue of a build whose support has not been measured.
        /// </summary>
        public static ShadowsocksMethodCatalog CreateUnmeasured()
        {
            return new ShadowsocksMethodCatalog(
                new Dictionary<string, ShadowsocksMethodClass>(StringComparer.OrdinalIgnoreCase));
        }

        public int Count
        {
            get { return _methods.Count; }
        }

        /// <summary>
        /// True when the method is a name that carries its own derived key: the names Xray
        /// reads as "a multi-user cipher", because with one of them the password is a whole
        /// field of base64 32-byte words and not a phrase at all.
        /// </summary>
        public static bool RequiresDerivedKey(string method)
        {
            // Whitespace is trimmed before the prefix test, so " 2022-blake3-aes-128-gcm" still
            // counts.
            return !string.IsNullOrEmpty(method) &&
                   method.Trim().StartsWith("2022-", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when changing the method from one value to another crosses the boundary at
        /// which a password stops being interchangeable with a field of base64 words, so the
        /// secret already stored for the old method must not be carried across (ADR-033).
        ///
        /// False when changing between two ordinary ciphers: the phrase is kept unchanged.
        /// </summary>
        public static bool ChangingMethodNeedsANewCredential(string from, string to)
        {
            // Null and empty compare equal after trimming, so clearing an already-empty method
            // never demands a new credential.
            if (string.Equals((from ?? string.Empty).Trim(),
                              (to ?? string.Empty).Trim(),
                              StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Only crossing between a "2022-" name and any other name needs a new secret; for
            // example, aes-128-gcm to chacha20-poly1305 returns false.
            return RequiresDerivedKey(from) != RequiresDerivedKey(to);
        }

        /// <summary>
        /// The names the compatibility decision actually proceeds on, sorted for a stable
        /// error message. Empty when the engine's support has not been measured
        /// (<see cref="CapabilityConfidence"/>).
        /// </summary>
        public IList<string> SecureMethods()
        {
            List<string> names = new List<string>();
            foreach (KeyValuePair<string, ShadowsocksMethodClass> entry in _methods)
            {
                if (entry.Value == ShadowsocksMethodClass.SecureAead) names.Add(entry.Key);
            }

            // Sorted case-insensitively for messages, while MethodsIn sorts ordinally, so the two
            // can order mixed-case names differently.
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        public ShadowsocksMethodClass Classify(string method)
        {
            // Null or empty is Unknown rather than an exception, so callers get a blocked result
            // instead of a crash.
            if (string.IsNullOrEmpty(method)) return ShadowsocksMethodClass.Unknown;

            ShadowsocksMethodClass classification;
            // Trimmed before lookup, matching the trimming in RequiresDerivedKey.
            return _methods.TryGetValue(method.Trim(), out classification)
                ? classification
                : ShadowsocksMethodClass.Unknown;
        }

        public IList<string> MethodsIn(ShadowsocksMethodClass classification)
        {
            List<string> names = new List<string>();
            foreach (KeyValuePair<string, ShadowsocksMethodClass> entry in _methods)
            {
                if (entry.Value == classification) names.Add(entry.Key);
            }

            names.Sort(StringComparer.Ordinal);
            return names;
        }
    }
}
