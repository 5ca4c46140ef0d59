using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using Brinoto.Core.Errors;
using Brinoto.Core.Updates;
using Brinoto.Platform.Updates;

namespace Brinoto.Updater
{
    /// <summary>
    /// A window on what the updater will act on, and the checks that establish it.
    /// </summary>
    /// <remarks>
    /// What is refused: a plan that is too old or dated in the future, whose manifest does not
    /// evaluate to an update for the installed copy, whose version differs from the manifest's,
    /// whose package is not the one in the service download directory or is missing, or whose
    /// installation directory is not the one the service is registered against or is not a
    /// usable installation. The manifest is evaluated again here rather than trusting the plan.
    /// </remarks>
    public sealed class ValidatedPlan
    {
        internal ValidatedPlan(UpdateInstallPlan plan, UpdateOffer offer, string installDirectory)
        {
            Plan = plan;
            Offer = offer;
            InstallDirectory = installDirectory;
        }

        public UpdateInstallPlan Plan { get; private set; }

        /// <summary>The update, re-derived from the manifest by the verified client's own rules.</summary>
        public UpdateOffer Offer { get; private set; }

        /// <summary>The installation directory the service is actually registered against.</summary>
        public string InstallDirectory { get; private set; }
    }

    /// <summary>
    /// Validates an update plan before any move.
    /// </summary>
    public static class PlanValidator
    {
        /// <summary>
        /// How long a plan is treated as current.
        /// </summary>
        public static readonly TimeSpan MaximumAge = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Validate a plan against the documents it names and the installation it is being
        /// applied to.
        /// </summary>
        public static BrinotoError Validate(UpdateInstallPlan plan, string dataRoot,
                                              ProductVersion installed, DateTime utcNow,
                                              Func<string, string> resolveInstallDirectory,
                                              out ValidatedPlan validated)
        {
            // The built-in key and fingerprint are used, so the trust anchor never comes from the
            // plan itself.
            return Validate(plan, dataRoot, installed, utcNow, resolveInstallDirectory,
                            UpdateTrust.PublicKey(), UpdateTrust.Fingerprint(), out validated);
        }

        /// <summary>
        /// Validate a plan against an explicit key and fingerprint.
        /// </summary>
        /// <remarks>
        /// The manifest the plan carries is evaluated against the given key and fingerprint,
        /// not against anything the plan itself names.
        /// </remarks>
        public static BrinotoError Validate(UpdateInstallPlan plan, string dataRoot,
                                              ProductVersion installed, DateTime utcNow,
                                              Func<string, string> resolveInstallDirectory,
                                              RSAParameters publicKey, string fingerprint,
                                              out ValidatedPlan validated)
        {
            validated = null;
            if (plan == null)
            {
                return new BrinotoError(ErrorCode.UpdateInstallFailed,
                    "There is no plan to carry out.");
            }

            BrinotoError error;

            // Age first: only a recently written plan gets as far as having its fields read.
            error = CheckAge(plan, utcNow);
            if (error != null) return error;

            // The manifest is parsed and evaluated against the version read from disk, so a plan
            // cannot claim an upgrade that policy would not offer.
            UpdateEvaluation evaluation = UpdateReleasePolicy.Evaluate(
                UpdateManifestParser.Parse(plan.ManifestDocument), installed, publicKey, fingerprint);
            if (evaluation.Kind != UpdateEvaluationKind.Available || evaluation.Offer == null)
            {
                return evaluation.Error ?? new BrinotoError(ErrorCode.UpdateInstallFailed,
                    "The plan does not name a release this program would install.");
            }

            UpdateOffer offer = evaluation.Offer;

            // The plan must carry the manifest that justifies the version it names.
            if (!string.Equals(offer.Version.Text, plan.Version, StringComparison.Ordinal))
            {
                return new BrinotoError(ErrorCode.UpdateInstallFailed,
                    "The plan and the manifest it carries name different versions.");
            }

            error = CheckPackagePath(plan, dataRoot, offer);
            if (error != null) return error;

            // The directory is resolved from the registry independently. Values from the plan are
            // compared against it, never used in its place.
            string directory = resolveInstallDirectory(plan.ServiceName);
            if (string.IsNullOrEmpty(directory))
            {
                return new BrinotoError(ErrorCode.UpdateInstallFailed,
                    "The installation directory could not be determined from the service registration.");
            }

            if (!SamePath(directory, plan.InstallDirectory))
            {
                return new BrinotoError(ErrorCode.UpdateInstallFailed,
                    "The plan names a directory the service does not run from.");
            }

            if (SamePath(dataRoot, directory) || IsUnder(dataRoot, directory))
            {
                return new BrinotoError(ErrorCode.UpdateInstallFailed,
                    "The installation directory is inside the data root.");
            }

            error = CheckInstallDirectory(directory, plan);
            if (error != null) return error;

            validated = new ValidatedPlan(plan, offer, directory);
            return null;
        }

        /// <summary>
        /// Whether a plan was written recently enough to be acted on.
        /// </summary>
        private static BrinotoError CheckAge(UpdateInstallPlan plan, DateTime utcNow)
        {
            DateTime writtenAt;
            // Only a UTC timestamp exactly in the form "2024-01-02T03:04:05Z" parses. Any other
            // form, or a missing value, is refused.
            if (!DateTime.TryParseExact(plan.CreatedAt, "yyyy-MM-ddTHH:mm:ssZ",
                                        CultureInfo.InvariantCulture,
                                        DateTimeStyles.AdjustToUniversal
                                        | DateTimeStyles.AssumeUniversal,
                                        out writtenAt))
            {
                return new BrinotoError(ErrorCode.UpdateInstallFailed,
                    "The plan does not say when it was written.");
            }

            TimeSpan age = utcNow - writtenAt;
            if (age > MaximumAge)
            {
                return new BrinotoError(ErrorCode.UpdateInstallFailed,
                    "The plan is older than this program will act on.");
            }

            // Up to 5 minutes of clock skew is tolerated. A plan written 4 minutes "ahead" passes,
            // while one 6 minutes ahead is refused.
            if (age < TimeSpan.FromMinutes(-5))
            {
                return new BrinotoError(ErrorCode.UpdateInstallFailed,
                    "The plan is dated in the future.");
            }

            return null;
        }

        /// <summary>
        /// The package the plan names is the one the service downloaded, and it is there.
        /// </summary>
        private static BrinotoError CheckPackagePath(UpdateInstallPlan plan, string dataRoot,
                                                       UpdateOffer offer)
        {
            // The expected path is rebuilt from the verified offer, which keeps the plan from
            // pointing at an arbitrary file.
            string expected = UpdatePaths.PackagePath(dataRoot, offer.Version.Text, offer.FileName);
            if (!SamePath(expected, plan.PackagePath))
            {
                return new BrinotoError(ErrorCode.UpdateInstallFailed,
                    "The plan names a package outside the service download directory.");
            }

            if (!File.Exists(plan.PackagePath))
            {
                return new BrinotoError(ErrorCode.UpdatePackageMoveFailed,
                    "The package named by the plan is not there.");
            }

            return null;
        }

        /// <summary>
        /// The directory is one this update can be installed into.
        /// </summary>
        private static BrinotoError CheckInstallDirectory(string directory, UpdateInstallPlan plan)
        {
            if (!Directory.Exists(directory))
            {
                return new BrinotoError(ErrorCode.UpdateInstallFailed,
                    "The installation directory does not exist.");
            }

            // A drive root is not "an installation directory".
            if (SamePath(Path.GetPathRoot(directory) ?? string.Empty, directory))
            {
                return new BrinotoError(ErrorCode.UpdateInstallFailed,
                    "The installation directory is a drive root.");
            }

            // Nothing inside the Windows directory is replaced.
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (SamePath(windows, directory) || IsUnder(windows, directory))
            {
                return new BrinotoError(ErrorCode.UpdateInstallFailed,
                    "The installation directory is inside Windows.");
            }

            // This uses the data root named by the plan; the dataRoot argument is checked in Validate.
            if (SamePath(plan.DataRoot, directory) || IsUnder(plan.DataRoot, directory))
            {
                return new BrinotoError(ErrorCode.UpdateInstallFailed,
                    "The installation directory is inside the data root.");
            }

            foreach (string file in RequiredFiles)
            {
                if (!File.Exists(Path.Combine(directory, file)))
                {
                    return new BrinotoError(ErrorCode.UpdateInstallFailed,
                        "The installation directory is missing " + file + ".");
                }
            }

            // The interface path the plan names must be the one inside the directory.
            if (!SamePath(Path.Combine(directory, InterfaceFileName), plan.InterfacePath))
            {
                return new BrinotoError(ErrorCode.UpdateInstallFailed,
                    "The plan names an interface outside the installation directory.");
            }

            return null;
        }

        /// <summary>The interface file the updater will start once the installation has moved.</summary>
        public const string InterfaceFileName = "Brinoto.exe";

        /// <summary>
        /// The files a complete installation has.
        /// </summary>
        public static readonly string[] RequiredFiles =
        {
            InterfaceFileName,
            "Brinoto.Service.exe",
            "Brinoto.Updater.exe",
        };

        /// <summary>
        /// Equal paths once both are resolved, compared without regard to case.
        /// </summary>
        public static bool SamePath(string left, string right)
        {
            if (string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right))
            {
                return false;
            }

            try
            {
                // Only trailing separators are trimmed, so "C:\A\" equals "C:\A". The comparison
                // is by text and does not resolve links.
                string a = Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar);
                string b = Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar);
                return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (NotSupportedException)
            {
                return false;
            }
            catch (PathTooLongException)
            {
                return false;
            }
        }

        /// <summary>Whether a path names something inside a directory, at any depth.</summary>
        public static bool IsUnder(string parent, string child)
        {
            if (string.IsNullOrEmpty(parent) || string.IsNullOrEmpty(child))
            {
                return false;
            }

            try
            {
                string prefix = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar)
                              + Path.DirectorySeparatorChar;
                // A path equal to the parent plus a separator counts as under it. The parent
                // itself does not, and the callers check that case with SamePath.
                return Path.GetFullPath(child).StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (NotSupportedException)
            {
                return false;
            }
            catch (PathTooLongException)
            {
                return false;
            }
        }
    }
}
