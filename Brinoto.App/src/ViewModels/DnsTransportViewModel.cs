using System;
using Brinoto.App.Infrastructure;
using Brinoto.App.Localization;
using Brinoto.Contracts.Messages;

namespace Brinoto.App.ViewModels
{
    /// <summary>
    /// One protocol a name lookup may be carried by, ready to be shown. <see cref="DnsTransportPreference"/>
    /// decides which acts; this names it. There is no address to show alongside: the resolver is the
    /// same one, and a choice between two places to send the same question says what the person wants.
    /// </summary>
    public sealed class DnsTransportViewModel : ObservableObject
    {
        private readonly Loc _loc;

        public DnsTransportViewModel(DnsTransportPreference transport, Loc loc)
        {
            if (loc == null) throw new ArgumentNullException("loc");
            Transport = transport;
            _loc = loc;
        }

        public DnsTransportPreference Transport { get; private set; }

        /// <summary>
        /// A transport with no text of its own falls back to the Automatic label, the same pattern
        /// as modes.
        /// </summary>
        public string Label { get { return _loc.Get("DnsTransport_" + Transport, "DnsTransport_Automatic"); } }

        public void Relocalize()
        {
            Raise("Label");
        }
    }
}
