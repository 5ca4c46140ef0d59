using System;
using System.Globalization;

namespace Brinoto.Core.Environment
{
    /// <summary>
    /// A Windows version: major, minor, build, update build revision, service pack, and whether the
    /// SKU is a server.
    /// </summary>
    public sealed class WindowsVersion : IEquatable<WindowsVersion>, System.IComparable<WindowsVersion>
    {
        public WindowsVersion(
            int major,
            int minor,
            int build,
            int updateBuildRevision = 0,
            int servicePackMajor = 0,
            int servicePackMinor = 0,
            bool isServer = false)
        {
            if (major < 0)
            {
                throw new ArgumentOutOfRangeException("major");
            }

            if (minor < 0)
            {
                throw new ArgumentOutOfRangeException("minor");
            }

            if (build < 0)
            {
                throw new ArgumentOutOfRangeException("build");
            }

            if (updateBuildRevision < 0)
            {
                throw new ArgumentOutOfRangeException("updateBuildRevision");
            }

            if (servicePackMajor < 0)
            {
                throw new ArgumentOutOfRangeException("servicePackMajor");
            }

            if (servicePackMinor < 0)
            {
                throw new ArgumentOutOfRangeException("servicePackMinor");
            }

            this.Major = major;
            this.Minor = minor;
            this.Build = build;
            this.UpdateBuildRevision = updateBuildRevision;
            this.ServicePackMajor = servicePackMajor;
            this.ServicePackMinor = servicePackMinor;
            this.IsServer = isServer;
        }

        /// <summary>Gets the major version (for example 6 or 10).</summary>
        public int Major { get; private set; }

        /// <summary>Gets the minor version (for example 1 for the 6.1 kernel family).</summary>
        public int Minor { get; private set; }

        /// <summary>Gets the build number.</summary>
        public int Build { get; private set; }

        /// <summary>Gets the cumulative-update build revision (the UBR), or 0 if not read.</summary>
        public int UpdateBuildRevision { get; private set; }

        /// <summary>Gets the service pack major version, or 0 if no service pack number is tracked separately.</summary>
        public int ServicePackMajor { get; private set; }

        /// <summary>Gets the service pack minor version, or 0.</summary>
        public int ServicePackMinor { get; private set; }

        /// <summary>Gets a value indicating whether this is a Windows Server SKU, rather than a client SKU.</summary>
        public bool IsServer { get; private set; }

        /// <summary>Gets the support-tier classification for this version; see <see cref="Brinoto.Core.Compatibility.SupportTierPolicy"/>.</summary>
        public Brinoto.Core.Compatibility.OsTier Tier
        {
            get { return Brinoto.Core.Compatibility.SupportTierPolicy.Resolve(this.Major, this.Minor, this.Build); }
        }

        /// <summary>
        /// Returns true if this version is at least the given major/minor/build triple, for example to
        /// distinguish Windows 7 SP1 (build 7601+) from pre-SP1 builds (build &lt; 7601).
        /// </summary>
        public bool IsAtLeast(int major, int minor, int build)
        {
            // Comparison is lexicographic on major, then minor, then build. For example 10.0.0 is
            // at least 6.1.7601.
            if (this.Major != major)
            {
                return this.Major > major;
            }
            if (this.Minor != minor)
            {
                return this.Minor > minor;
            }
            return this.Build >= build;
        }

        public override string ToString()
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0}.{1}.{2}.{3}",
                this.Major,
                this.Minor,
                this.Build,
                this.UpdateBuildRevision);
        }

        /// <summary>
        /// Equality includes service pack and server flag, while CompareTo and the hash do not. A
        /// client and a server of one build compare as 0 but are not equal.
        /// </summary>
        public bool Equals(WindowsVersion other)
        {
            if (other == null)
            {
                return false;
            }

            return this.Major == other.Major &&
                   this.Minor == other.Minor &&
                   this.Build == other.Build &&
                   this.UpdateBuildRevision == other.UpdateBuildRevision &&
                   this.ServicePackMajor == other.ServicePackMajor &&
                   this.ServicePackMinor == other.ServicePackMinor &&
                   this.IsServer == other.IsServer;
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as WindowsVersion);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // The hash skips service pack and server flag. That stays consistent with Equals
                // because equal values still hash alike.
                int hash = 17;
                hash = hash * 31 + this.Major;
                hash = hash * 31 + this.Minor;
                hash = hash * 31 + this.Build;
                hash = hash * 31 + this.UpdateBuildRevision;
                return hash;
            }
        }

        public int CompareTo(WindowsVersion other)
        {
            // A null compares as lower, so non-null versions sort after null.
            if (other == null)
            {
                return 1;
            }

            int result = this.Major.CompareTo(other.Major);
            if (result != 0)
            {
                return result;
            }

            result = this.Minor.CompareTo(other.Minor);
            if (result != 0)
            {
                return result;
            }

            result = this.Build.CompareTo(other.Build);
            if (result != 0)
            {
                return result;
            }

            return this.UpdateBuildRevision.CompareTo(other.UpdateBuildRevision);
        }
    }

    /// <summary>
    /// Resolves a Windows version to its human-readable release name (for example Windows 10/11,
    /// Windows Server, Windows 7). Returns a generic "Unrecognised Windows" label for any version
    /// outside the known families instead of failing.
    /// </summary>
    /// <remarks>
    /// Windows 10, Windows 11, and the Windows Server releases from 2016 on share the 10.0 version;
    /// servers are told apart by <see cref="WindowsVersion.IsServer"/>, and Windows 11 by its build
    /// number (22000 or higher).
    /// </remarks>
    public static class WindowsReleaseNames
    {
        /// <summary>
        /// Windows 11's first build number (21H2). Build numbers below this with a major/minor of
        /// 10.0 are reported as Windows 10; build numbers 22000 and above are Windows 11.
        /// </summary>
        public const int Windows11FirstBuild = 22000;

        /// <summary>
        /// Produces a human-readable "release (build N)" description for a Windows version using the
        /// documented product-family thresholds.
        /// </summary>
        public static string Describe(WindowsVersion version)
        {
            if (version == null)
            {
                throw new ArgumentNullException("version");
            }

            string family = ResolveFamily(version);
            // Only the service pack major is shown; the minor never appears.
            string servicePack = version.ServicePackMajor > 0 ? " SP" + version.ServicePackMajor.ToString(CultureInfo.InvariantCulture) : string.Empty;

            return string.Format(
                CultureInfo.InvariantCulture,
                "{0}{1} (build {2})",
                family,
                servicePack,
                version.Build);
        }

        /// <summary>
        /// Resolves just the product family / release name (without service pack or build suffix) for
        /// a Windows version, falling back to a generic label for any version outside the known
        /// families.
        /// </summary>
        public static string ResolveFamily(WindowsVersion version)
        {
            if (version == null)
            {
                throw new ArgumentNullException("version");
            }

            // 10.0 family: Windows 10, Windows 11, and Windows Server 2016 through 2025 all share
            // the 10.0 major/minor; Windows 11 is the only client build at or above 22000.
            if (version.Major == 10 && version.Minor == 0)
            {
                // Server is checked before build, so a server with build 22000 or higher still
                // reads as the server family, not Windows 11.
                if (version.IsServer)
                {
                    return "Windows Server (10.0 family)";
                }

                if (version.Build < Windows11FirstBuild)
                {
                    return "Windows 10";
                }

                return "Windows 11";
            }

            // 6.x family: 6.3 and 6.2 are Windows 8.1 and 8, 6.1 is Windows 7, 6.0 is Vista; each has
            // its server counterpart.
            if (version.Major == 6)
            {
                if (version.Minor == 3)
                {
                    return version.IsServer ? "Windows Server 2012 R2" : "Windows 8.1";
                }

                if (version.Minor == 2)
                {
                    return version.IsServer ? "Windows Server 2012" : "Windows 8";
                }

                if (version.Minor == 1)
                {
                    return version.IsServer ? "Windows Server 2008 R2" : "Windows 7";
                }

                if (version.Minor == 0)
                {
                    return version.IsServer ? "Windows Server 2008" : "Windows Vista";
                }
            }

            // Example: 5.1 reads as "Unrecognised Windows 5.1"; a 6.x minor above 3 falls here
            // too.
            return string.Format(
                CultureInfo.InvariantCulture,
                "Unrecognised Windows {0}.{1}",
                version.Major,
                version.Minor);
        }
    }
}
