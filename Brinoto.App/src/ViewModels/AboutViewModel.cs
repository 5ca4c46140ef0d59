/*
 * Supplies the About page's fixed facts (product name, interface version, contract version and
 * engine credits) plus one localized acknowledgement. Only the acknowledgement depends on the
 * language, so Relocalize re-raises just that property.
 */
using System;
using Brinoto.App.Infrastructure;
using Brinoto.App.Localization;
using Brinoto.Contracts;

namespace Brinoto.App.ViewModels
{
    /// <summary>What Brinoto is and what it builds on.</summary>
    public sealed class AboutViewModel : ObservableObject
    {
        private readonly Loc _loc;

        public AboutViewModel(Loc loc)
        {
            if (loc == null) throw new ArgumentNullException("loc");
            _loc = loc;
        }

        public static string ProductName { get { return "Brinoto"; } }
        /// <summary>
        /// Reads the assembly version through DiagnosticsViewModel, so this page and the
        /// diagnostics page show the same number.
        /// </summary>
        public static string Version { get { return DiagnosticsViewModel.InterfaceVersion; } }
        public static string ContractVersionText { get { return ContractVersion.Display; } }

        public static string Engines
        {
            get { return "Xray-core (MPL-2.0) · sing-box (GPL-3.0) · Wintun"; }
        }

        public string Acknowledgement { get { return _loc.Get("About_Acknowledgement"); } }

        public void Relocalize()
        {
            Raise("Acknowledgement");
        }
    }
}
