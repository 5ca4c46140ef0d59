using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Brinoto.Core.Network
{
    /// <summary>Every signal of one connectivity check, and what they add up to.</summary>
    public sealed class ConnectivityVerdict
    {
        private readonly List<ConnectivitySignal> _signals = new List<ConnectivitySignal>();

        public void Add(ConnectivitySignal signal)
        {
            if (signal == null) throw new ArgumentNullException("signal");
            _signals.Add(signal);
        }

        /// <summary>Succeeded when any signal of the kind succeeded; Failed otherwise, also when there is none.</summary>
        public SignalOutcome OutcomeFor(ConnectivitySignalKind kind)
        {
            foreach (ConnectivitySignal signal in _signals)
            {
                if (signal.Kind == kind && signal.Outcome == SignalOutcome.Succeeded)
                {
                    return SignalOutcome.Succeeded;
                }
            }
            return SignalOutcome.Failed;
        }

        /// <summary>
        /// True when a validated HTTPS exchange succeeded and a name resolved: a TCP connection alone
        /// may be answered by a captive portal.
        /// </summary>
        public bool IsOnline
        {
            get
            {
                return OutcomeFor(ConnectivitySignalKind.HttpsFetch) == SignalOutcome.Succeeded &&
                       OutcomeFor(ConnectivitySignalKind.Resolution) == SignalOutcome.Succeeded;
            }
        }

        /// <summary>One line: the outcome per kind, for example "tcp=ok https=failed dns=ok online=no".</summary>
        public string Summarise()
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "tcp={0} https={1} dns={2} online={3}",
                Word(ConnectivitySignalKind.Tcp),
                Word(ConnectivitySignalKind.HttpsFetch),
                Word(ConnectivitySignalKind.Resolution),
                IsOnline ? "yes" : "no");
        }

        /// <summary>One line: every probe in order, with its outcome and duration.</summary>
        public string SummariseTiming()
        {
            var builder = new StringBuilder();
            foreach (ConnectivitySignal signal in _signals)
            {
                if (builder.Length > 0) builder.Append("; ");
                builder.AppendFormat(
                    CultureInfo.InvariantCulture,
                    "{0} {1} {2} {3}ms",
                    signal.Kind,
                    signal.Target,
                    signal.Outcome == SignalOutcome.Succeeded ? "ok" : "failed",
                    (long)signal.Elapsed.TotalMilliseconds);
            }
            return builder.ToString();
        }

        private string Word(ConnectivitySignalKind kind)
        {
            foreach (ConnectivitySignal signal in _signals)
            {
                if (signal.Kind == kind)
                {
                    return OutcomeFor(kind) == SignalOutcome.Succeeded ? "ok" : "failed";
                }
            }
            return "none";
        }
    }
}
