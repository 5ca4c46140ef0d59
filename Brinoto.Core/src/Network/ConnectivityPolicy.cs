using System;
using System.Collections.Generic;

namespace Brinoto.Core.Network
{
    /// <summary>One place a connectivity check reaches.</summary>
    public sealed class ProbeEndpoint
    {
        public ProbeEndpoint(string host, int port, bool supportsHttps, string httpsPath, string expectedBody)
        {
            if (string.IsNullOrEmpty(host)) throw new ArgumentException("An endpoint needs a host.", "host");
            if (port < 1 || port > 65535) throw new ArgumentOutOfRangeException("port");

            Host = host;
            Port = port;
            SupportsHttps = supportsHttps;
            HttpsPath = string.IsNullOrEmpty(httpsPath) ? "/" : httpsPath;
            ExpectedBody = expectedBody;
        }

        public string Host { get; private set; }

        public int Port { get; private set; }

        /// <summary>True when an HTTPS request to the endpoint is part of the check.</summary>
        public bool SupportsHttps { get; private set; }

        public string HttpsPath { get; private set; }

        /// <summary>Text the answer must contain; null means the answer is a 204 or an empty body.</summary>
        public string ExpectedBody { get; private set; }
    }

    /// <summary>What a connectivity check reaches and how long it may take.</summary>
    public sealed class ConnectivityPolicy
    {
        private readonly List<ProbeEndpoint> _endpoints = new List<ProbeEndpoint>();
        private readonly List<string> _resolutionNames = new List<string>();

        /// <summary>Endpoints, tried in order.</summary>
        public IList<ProbeEndpoint> Endpoints { get { return _endpoints; } }

        /// <summary>Names looked up when no HTTPS exchange has already proved one resolves.</summary>
        public IList<string> ResolutionNames { get { return _resolutionNames; } }

        /// <summary>The limit for one probe.</summary>
        public TimeSpan ProbeTimeout { get; set; }

        /// <summary>The limit for one lookup; zero or less means <see cref="ProbeTimeout"/>.</summary>
        public TimeSpan ResolutionTimeout { get; set; }

        /// <summary>The limit for the whole check.</summary>
        public TimeSpan TotalTimeout { get; set; }

        /// <summary>The check that proves traffic flows through a new tunnel.</summary>
        public static ConnectivityPolicy CreateTunnelDefault()
        {
            ConnectivityPolicy policy = CreateWellKnown();
            policy.ProbeTimeout = TimeSpan.FromSeconds(5);
            policy.ResolutionTimeout = TimeSpan.Zero;
            policy.TotalTimeout = TimeSpan.FromSeconds(15);
            return policy;
        }

        /// <summary>The check that the host is online again after its network state was put back.</summary>
        public static ConnectivityPolicy CreateRecoveryDefault()
        {
            ConnectivityPolicy policy = CreateWellKnown();
            policy.ProbeTimeout = TimeSpan.FromSeconds(3);
            policy.ResolutionTimeout = TimeSpan.FromSeconds(2);
            policy.TotalTimeout = TimeSpan.FromSeconds(10);
            return policy;
        }

        private static ConnectivityPolicy CreateWellKnown()
        {
            var policy = new ConnectivityPolicy();
            policy.Endpoints.Add(new ProbeEndpoint("www.google.com", 443, true, "/generate_204", null));
            policy.Endpoints.Add(new ProbeEndpoint("cp.cloudflare.com", 443, true, "/generate_204", null));
            policy.ResolutionNames.Add("www.google.com");
            policy.ResolutionNames.Add("cp.cloudflare.com");
            return policy;
        }
    }
}
