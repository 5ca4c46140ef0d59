using System;
using Brinoto.Core.Compatibility;
using Brinoto.Core.Environment;

namespace Brinoto.Core.Diagnostics
{
    /// <summary>
    /// Operating-system portion of a <see cref="NetworkSnapshot"/>.
    /// </summary>
    public sealed class OperatingSystemSnapshot
    {
        public string Description { get; set; }
        public string Version { get; set; }
        public int Major { get; set; }
        public int Minor { get; set; }
        public int Build { get; set; }
        public int UpdateBuildRevision { get; set; }
        public int ServicePackMajor { get; set; }

        /// <summary>True if this is a Windows Server SKU rather than a client SKU; see <see cref="WindowsVersion.IsServer"/>.</summary>
        public bool IsServer { get; set; }

        /// <summary>Support-tier classification for this version; see <see cref="WindowsVersion.Tier"/>.</summary>
        public OsTier Tier { get; set; }

        /// <summary>Windows edition identifier (registry <c>EditionID</c>); null when not read.</summary>
        public string EditionId { get; set; }

        /// <summary>Display version such as "22H2" (registry <c>DisplayVersion</c>); null when not read.</summary>
        public string DisplayVersion { get; set; }

        /// <summary>
        /// Describes where <c>Major</c>/<c>Minor</c>/<c>Build</c>/<c>UpdateBuildRevision</c> were read
        /// from; null when not recorded.
        /// </summary>
        public string VersionSource { get; set; }

        /// <summary>
        /// <c>System.Environment.OSVersion.Version</c> as reported to the process, captured alongside
        /// the other readings; null when not read.
        /// </summary>
        public string ManagedReportedVersion { get; set; }

        public SystemArchitecture OsArchitecture { get; set; }
        public SystemArchitecture ProcessArchitecture { get; set; }
        public bool IsWow64Process { get; set; }
        /// <summary>
        /// The release value is nullable to keep an unread value apart from a real number, matching
        /// PrerequisiteEvaluator's input.
        /// </summary>
        public int? DotNetFrameworkRelease { get; set; }
        /// <summary>
        /// This is meant to hold the version name; it may be null when the release is unread or
        /// below 4.5.
        /// </summary>
        public string DotNetFrameworkVersion { get; set; }
    }
}
