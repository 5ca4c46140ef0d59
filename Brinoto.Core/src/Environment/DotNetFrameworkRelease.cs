using System;

namespace Brinoto.Core.Environment
{
    /// <summary>
    /// Maps the .NET Framework 4.x <c>Release</c> registry value (under
    /// <c>HKLM\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full</c>) to its documented minimum
    /// version name.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Microsoft documents 528040 as the minimum <c>Release</c> value for .NET Framework 4.8, and
    /// 533320 for 4.8.1. 533320+ reads as 4.8.1, 528040+ as 4.8, and lower values are still named
    /// (4.7.2 and earlier) rather than rejected, since the caller decides how to surface an
    /// unsupported-but-still-present framework.
    /// </para>
    /// </remarks>
    public static class DotNetFrameworkRelease
    {
        /// <summary>Microsoft's documented minimum <c>Release</c> value for .NET Framework 4.8.</summary>
        public const int MinimumReleaseFor48 = 528040;

        /// <summary>Microsoft's documented minimum <c>Release</c> value for .NET Framework 4.8.1.</summary>
        public const int MinimumReleaseFor481 = 533320;

        /// <summary>
        /// Entries run highest first; Describe returns the first threshold met, so the descending
        /// order must be kept.
        /// </summary>
        private static readonly ReleaseThreshold[] Thresholds = new ReleaseThreshold[]
        {
            new ReleaseThreshold(MinimumReleaseFor481, "4.8.1"),
            new ReleaseThreshold(MinimumReleaseFor48, "4.8"),
            new ReleaseThreshold(461808, "4.7.2"),
            new ReleaseThreshold(461308, "4.7.1"),
            new ReleaseThreshold(460798, "4.7"),
            new ReleaseThreshold(394802, "4.6.2"),
            new ReleaseThreshold(394254, "4.6.1"),
            new ReleaseThreshold(393295, "4.6"),
            new ReleaseThreshold(379893, "4.5.2"),
            new ReleaseThreshold(378675, "4.5.1"),
            new ReleaseThreshold(378389, "4.5"),
        };

        private sealed class ReleaseThreshold
        {
            public ReleaseThreshold(int minimumRelease, string version)
            {
                this.MinimumRelease = minimumRelease;
                this.Version = version;
            }

            public int MinimumRelease { get; private set; }
            public string Version { get; private set; }
        }

        /// <summary>
        /// Returns the .NET Framework version name implied by a given <c>Release</c> value, or null if
        /// the value is below every documented threshold.
        /// </summary>
        public static string Describe(int release)
        {
            for (int i = 0; i < Thresholds.Length; i++)
            {
                // Example: 528040 to 533319 reads as "4.8", and 533320 or more as "4.8.1".
                if (release >= Thresholds[i].MinimumRelease)
                {
                    return Thresholds[i].Version;
                }
            }

            // Below 378389 there is no name; callers supply their own fallback.
            return null;
        }

        /// <summary>
        /// Returns true iff the given <c>Release</c> value satisfies this suite's required .NET
        /// Framework floor (4.8 or higher).
        /// </summary>
        public static bool Satisfies48(int release)
        {
            return release >= MinimumReleaseFor48;
        }
    }
}
