using System;
using System.Collections.Generic;
using System.Globalization;

namespace Brinoto.Core.Environment.Prerequisites
{
    /// <summary>
    /// Result of evaluating one <see cref="PrerequisiteId"/> from observed evidence.
    /// </summary>
    public sealed class PrerequisiteResult
    {
        public PrerequisiteResult(PrerequisiteId id, PrerequisiteState state, string evidence, bool isBlocking)
        {
            if (evidence == null)
            {
                throw new ArgumentNullException("evidence");
            }

            this.Id = id;
            this.State = state;
            this.Evidence = evidence;
            this.IsBlocking = isBlocking;
        }

        public PrerequisiteId Id { get; private set; }
        public PrerequisiteState State { get; private set; }

        /// <summary>
        /// A short human-readable description of what was observed (for example
        /// "Release 533320 (4.8.1); 4.8 requires 528040 or higher").
        /// </summary>
        public string Evidence { get; private set; }

        /// <summary>True if a <see cref="PrerequisiteState.NotSatisfied"/> result stops a connection.</summary>
        public bool IsBlocking { get; private set; }

        /// <summary>True if this result stops the connection operation: a blocking prerequisite whose evaluation came out NotSatisfied.</summary>
        public bool StopsConnection
        {
            // Undetermined never stops a connection, even when blocking; only NotSatisfied does.
            get { return this.IsBlocking && this.State == PrerequisiteState.NotSatisfied; }
        }
    }

    /// <summary>
    /// Evaluates this suite's own prerequisite rules from already-measured evidence. Does no I/O
    /// itself: callers supply the measured values.
    /// </summary>
    /// <remarks>
    /// Evaluated are the Windows 7 service pack, the .NET Framework 4.8 floor, and two Windows 7
    /// updates.
    /// </remarks>
    public static class PrerequisiteEvaluator
    {
        /// <summary>Windows 7 SHA-2 code-signing support hotfix (KB4474419). Blocking on Windows 7 SP1.</summary>
        public const string Sha2HotfixId = "KB4474419";

        /// <summary>
        /// Windows 7 convenience rollup (KB3125574). Advisory: not a hard gate the way the SHA-2
        /// hotfix is.
        /// </summary>
        public const string ConvenienceRollupHotfixId = "KB3125574";

        /// <summary>
        /// Evaluates the full set of prerequisites this suite evaluates, from observed evidence.
        /// Every operating system gets a .NET 4.8 evaluation result, but on versions other than
        /// Windows 7 the service-pack and update entries evaluate to
        /// <see cref="PrerequisiteState.NotApplicable"/>.
        /// </summary>
        public static IList<PrerequisiteResult> Evaluate(
            WindowsVersion version,
            int? dotNetRelease,
            ISet<string> installedHotfixes)
        {
            if (version == null)
            {
                throw new ArgumentNullException("version");
            }

            // The result always has four entries, in the order service pack, .NET, SHA-2 update,
            // convenience rollup.
            List<PrerequisiteResult> results = new List<PrerequisiteResult>();

            results.Add(EvaluateServicePack(version));
            results.Add(EvaluateDotNet(dotNetRelease));

            // Windows 7 is detected by 6.1 alone, so Server 2008 R2 also gets the update checks.
            bool isWindows7 = version.Major == 6 && version.Minor == 1;

            if (isWindows7)
            {
                results.Add(EvaluateHotfix(
                    PrerequisiteId.Sha2CodeSigningSupport,
                    Sha2HotfixId,
                    installedHotfixes,
                    isBlocking: true));

                results.Add(EvaluateHotfix(
                    PrerequisiteId.ConvenienceRollup,
                    ConvenienceRollupHotfixId,
                    installedHotfixes,
                    isBlocking: false));
            }
            else
            {
                results.Add(new PrerequisiteResult(
                    PrerequisiteId.Sha2CodeSigningSupport,
                    PrerequisiteState.NotApplicable,
                    "Only relevant on Windows 7.",
                    isBlocking: false));

                results.Add(new PrerequisiteResult(
                    PrerequisiteId.ConvenienceRollup,
                    PrerequisiteState.NotApplicable,
                    "Only relevant on Windows 7.",
                    isBlocking: false));
            }

            return results;
        }

        private static PrerequisiteResult EvaluateServicePack(WindowsVersion version)
        {
            // Every other version gets a non-blocking NotApplicable result, so only 6.1 can be
            // stopped here.
            if (version.Major != 6 || version.Minor != 1)
            {
                return new PrerequisiteResult(
                    PrerequisiteId.WindowsServicePack,
                    PrerequisiteState.NotApplicable,
                    "No service pack requirement on this Windows version.",
                    isBlocking: false);
            }

            // Windows 7's build number went 7600 (RTM, no SP) -> 7601 (Service Pack 1). Either the
            // service pack number or the build number is accepted as evidence of SP1.
            bool satisfied = version.ServicePackMajor >= 1 || version.Build >= 7601;

            return new PrerequisiteResult(
                PrerequisiteId.WindowsServicePack,
                satisfied ? PrerequisiteState.Satisfied : PrerequisiteState.NotSatisfied,
                string.Format(
                    CultureInfo.InvariantCulture,
                    "Service pack major {0}, build {1}; Windows 7 SP1 requires build {2}.",
                    version.ServicePackMajor,
                    version.Build,
                    7601),
                isBlocking: true);
        }

        private static PrerequisiteResult EvaluateDotNet(int? dotNetRelease)
        {
            // An unreadable release is Undetermined rather than NotSatisfied, so it does not stop
            // a connection despite being blocking.
            if (dotNetRelease == null)
            {
                return new PrerequisiteResult(
                    PrerequisiteId.DotNetFramework48,
                    PrerequisiteState.Undetermined,
                    "The .NET Framework release value could not be read from the registry.",
                    isBlocking: true);
            }

            int release = dotNetRelease.Value;
            bool satisfied = DotNetFrameworkRelease.Satisfies48(release);
            string describedVersion = DotNetFrameworkRelease.Describe(release);

            return new PrerequisiteResult(
                PrerequisiteId.DotNetFramework48,
                satisfied ? PrerequisiteState.Satisfied : PrerequisiteState.NotSatisfied,
                string.Format(
                    CultureInfo.InvariantCulture,
                    "Release {0} ({1}); 4.8 requires {2} or higher.",
                    release,
                    describedVersion ?? "below 4.5",
                    DotNetFrameworkRelease.MinimumReleaseFor48),
                isBlocking: true);
        }

        private static PrerequisiteResult EvaluateHotfix(
            PrerequisiteId id,
            string hotfixId,
            ISet<string> installedHotfixes,
            bool isBlocking)
        {
            if (installedHotfixes == null)
            {
                return new PrerequisiteResult(
                    id,
                    PrerequisiteState.Undetermined,
                    "The list of installed updates could not be enumerated.",
                    isBlocking);
            }

            // Set membership uses the set's own comparer, so case matching depends on how the
            // caller built it.
            if (installedHotfixes.Contains(hotfixId))
            {
                return new PrerequisiteResult(
                    id,
                    PrerequisiteState.Satisfied,
                    hotfixId + " is present in the installed updates list.",
                    isBlocking);
            }

            // Absence from the per-KB list is not proof the fix is missing: a later cumulative rollup
            // may supersede the individual KB while still containing the fix, so this is Undetermined.
            return new PrerequisiteResult(
                id,
                PrerequisiteState.Undetermined,
                hotfixId + " was not found in the installed updates list. It may have been superseded by a " +
                    "later rollup, so absence is not proof it is missing.",
                isBlocking);
        }
    }
}
