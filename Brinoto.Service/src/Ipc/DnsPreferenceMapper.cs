using Brinoto.Contracts.Messages;
using Brinoto.Core.Network;

namespace Brinoto.Service.Ipc
{
    /// <summary>
    /// The DNS handlers' projection of the core preference onto the contract, and back.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Both sides speak one numbering.</b> The named mode travels as <see cref="DnsPreferenceMode"/>, whose underlying
    /// number is the core <see cref="DnsMode"/>'s, so the mapping in either direction is a cast onto a validated value.
    /// </para>
    /// <para>
    /// <b>Every value crossing the wire is range-checked.</b> An unrecognised number becomes a refusal rather than being
    /// passed along.
    /// </para>
    /// </remarks>
    internal static class DnsPreferenceMapper
    {
        internal static DnsPreferenceReport ToContract(DnsPreference preference)
        {
            DnsPreferenceReport report = new DnsPreferenceReport
            {
                ManualEnabled = preference.ManualEnabled,
                Mode = ToContract(preference.Mode),
                ModeName = preference.Mode.ToString(),
                EffectiveMode = ToContract(preference.EffectiveMode),
                PermitsNetworkDns = preference.PermitsNetworkDns,
                Transport = ToContract(preference.Transport),
                EffectiveTransport = ToContract(preference.EffectiveTransport),
                ChoosesTransport = preference.ChoosesTransport,
                CustomPrimary = preference.CustomPrimary == null ? null : preference.CustomPrimary.Canonical,
                CustomSecondary = preference.CustomSecondary == null ? null : preference.CustomSecondary.Canonical,
            };

            // Every report lists every preset, whatever mode is selected.
            foreach (DnsPreset preset in DnsPresets.All)
            {
                report.Presets.Add(new DnsPresetInfo
                {
                    Mode = ToContract(preset.Mode),
                    Name = preset.Name,
                    Primary = preset.Primary.Canonical,
                    Secondary = preset.Secondary.Canonical,
                });
            }

            return report;
        }

        internal static DnsPreferenceMode ToContract(DnsMode mode)
        {
            // Outbound values the contract does not define become Automatic rather than an unknown
            // number.
            return System.Enum.IsDefined(typeof(DnsPreferenceMode), (int)mode) ? (DnsPreferenceMode)(int)mode : DnsPreferenceMode.Automatic;
        }

        /// <summary>False for a value neither build defines — the receiver refuses instead of guessing.</summary>
        internal static bool TryFromContract(DnsPreferenceMode mode, out DnsMode result)
        {
            result = DnsMode.Automatic;
            // Checked against the core enum, so a value only the contract knows is refused here.
            if (!System.Enum.IsDefined(typeof(DnsMode), (int)mode)) return false;
            result = (DnsMode)(int)mode;
            return true;
        }

        internal static DnsTransportPreference ToContract(DnsTransportMode transport)
        {
            return System.Enum.IsDefined(typeof(DnsTransportPreference), (int)transport) ? (DnsTransportPreference)(int)transport : DnsTransportPreference.Automatic;
        }

        internal static bool TryFromContract(DnsTransportPreference transport, out DnsTransportMode result)
        {
            result = DnsTransportMode.Automatic;
            // First the contract must define the number; then the core policy must accept it.
            if (!System.Enum.IsDefined(typeof(DnsTransportPreference), (int)transport)) return false;

            // Through the core's own check, so a value the core does not define is refused here rather than read as
            // Automatic at the resolver.
            if (!DnsTransportPolicy.IsDefined((DnsTransportMode)(int)transport)) return false;

            result = (DnsTransportMode)(int)transport;
            return true;
        }
    }
}
