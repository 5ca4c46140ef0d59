using System;

namespace Brinoto.Core.Network
{
    /// <summary>What kind of evidence a <see cref="ConnectivitySignal"/> is.</summary>
    public enum ConnectivitySignalKind
    {
        /// <summary>A TCP connection was attempted.</summary>
        Tcp,

        /// <summary>An HTTPS request was made and its answer judged.</summary>
        HttpsFetch,

        /// <summary>A name was looked up.</summary>
        Resolution
    }

    /// <summary>Whether one probe succeeded.</summary>
    public enum SignalOutcome
    {
        Succeeded,
        Failed
    }

    /// <summary>One piece of connectivity evidence: a probe, its target and what it found.</summary>
    public sealed class ConnectivitySignal
    {
        public ConnectivitySignal(ConnectivitySignalKind kind, SignalOutcome outcome, string target, string detail)
        {
            Kind = kind;
            Outcome = outcome;
            Target = target ?? string.Empty;
            Detail = detail ?? string.Empty;
        }

        public ConnectivitySignalKind Kind { get; private set; }

        public SignalOutcome Outcome { get; private set; }

        /// <summary>What was probed, such as a host and port, or a name.</summary>
        public string Target { get; private set; }

        /// <summary>A short note on what was found.</summary>
        public string Detail { get; private set; }

        /// <summary>How long the probe took.</summary>
        public TimeSpan Elapsed { get; set; }
    }
}
