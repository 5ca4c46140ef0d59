using System;
using Brinoto.App.Infrastructure;
using Brinoto.App.Localization;
using Brinoto.Contracts.Messages;

namespace Brinoto.App.ViewModels
{
    /// <summary>
    /// One way of resolving names, ready to be shown. The address is read from the service and
    /// shown beside the name so the choice is visible as what it changes; it is never typed here.
    /// </summary>
    public sealed class DnsModeViewModel : ObservableObject
    {
        private readonly Loc _loc;

        public DnsModeViewModel(DnsPreferenceMode mode, Loc loc, string addresses)
        {
            if (loc == null) throw new ArgumentNullException("loc");
            Mode = mode;
            // Addresses may be null; HasAddresses then hides the address beside the label.
            Addresses = addresses;
            _loc = loc;
        }

        public DnsPreferenceMode Mode { get; private set; }
        public string Addresses { get; private set; }

        /// <summary>
        /// The key follows the enum name; a mode with no text of its own falls back to the
        /// Automatic label.
        /// </summary>
        public string Label { get { return _loc.Get("DnsMode_" + Mode, "DnsMode_Automatic"); } }
        public bool HasAddresses { get { return !string.IsNullOrEmpty(Addresses); } }

        public void Relocalize()
        {
            Raise("Label");
        }
    }
}
