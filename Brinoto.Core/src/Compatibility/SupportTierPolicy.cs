namespace Brinoto.Core.Compatibility
{
    /// <summary>
    /// Maps a Windows version number to its <see cref="OsTier"/>.
    /// </summary>
    public static class SupportTierPolicy
    {
        /// <summary>The first build of Windows 7 with Service Pack 1.</summary>
        private const int Windows7ServicePack1Build = 7601;

        /// <summary>
        /// Resolves a version to its tier: 10.0 and above is supported, 6.1 from build 7601 up to 6.3
        /// is legacy, and everything older is unsupported.
        /// </summary>
        public static OsTier Resolve(int major, int minor, int build)
        {
            if (major >= 10)
            {
                return OsTier.Supported;
            }

            if (major == 6)
            {
                // 6.1 RTM (build 7600) lacks Service Pack 1, which every later prerequisite needs.
                if (minor == 1 && build >= Windows7ServicePack1Build)
                {
                    return OsTier.Legacy;
                }

                if (minor == 2 || minor == 3)
                {
                    return OsTier.Legacy;
                }
            }

            return OsTier.Unsupported;
        }
    }
}
