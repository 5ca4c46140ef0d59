using System;
using System.IO;

namespace Brinoto.Platform.Updates
{
    /// <summary>
    /// Where update working files live.
    /// </summary>
    public static class UpdatePaths
    {
        /// <summary>
        /// The name of the update directory under a data root.
        /// </summary>
        public const string DirectoryName = "update";

        /// <summary>
        /// The update directory under a data root.
        /// </summary>
        public static string Root(string dataRoot)
        {
            // Every path is built from this root, so a null or empty data root throws here and
            // never resolves against the current directory.
            return Path.Combine(Require(dataRoot), DirectoryName);
        }

        /// <summary>
        /// Where verified packages are kept between checking and installing.
        /// </summary>
        public static string DownloadDirectory(string dataRoot)
        {
            return Path.Combine(Root(dataRoot), "download");
        }

        /// <summary>
        /// Private staging for the runner: the package is unpacked here, never directly over the
        /// install directory.
        /// </summary>
        public static string StagingDirectory(string dataRoot)
        {
            return Path.Combine(Root(dataRoot), "staging");
        }

        /// <summary>
        /// Where the previous release's files are kept.
        /// </summary>
        public static string BackupDirectory(string dataRoot)
        {
            return Path.Combine(Root(dataRoot), "backup");
        }

        /// <summary>
        /// Where the installer runner is copied before it is launched.
        /// </summary>
        public static string RunnerDirectory(string dataRoot)
        {
            return Path.Combine(Root(dataRoot), "runner");
        }

        /// <summary>
        /// The install plan handed from the client to the runner, kept under the runner directory.
        /// </summary>
        public static string PlanPath(string dataRoot)
        {
            // The plan sits inside the runner directory, next to the copied runner.
            return Path.Combine(RunnerDirectory(dataRoot), "install-plan.json");
        }

        /// <summary>
        /// The record of how the last update ended — see <see cref="UpdateOutcome"/>.
        /// </summary>
        public static string OutcomePath(string dataRoot)
        {
            // The outcome record lives in the update root, outside the download, staging, backup
            // and runner subdirectories.
            return Path.Combine(Root(dataRoot), "last-update.json");
        }

        /// <summary>
        /// The runner's own log.
        /// </summary>
        public static string LogPath(string dataRoot)
        {
            return Path.Combine(Root(dataRoot), "updater.log");
        }

        /// <summary>
        /// The path a package of a given version and name is downloaded to.
        /// Keying by version means a second check for the same release finds the file
        /// instead of downloading it again.
        /// </summary>
        public static string PackagePath(string dataRoot, string version, string fileName)
        {
            return Path.Combine(DownloadDirectory(dataRoot), Require(version), Require(fileName));
        }

        /// <summary>
        /// This rejects only null and empty values. Separators and rooted values are not checked
        /// here.
        /// </summary>
        private static string Require(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentException("A path component is required.", "value");
            }
            return value;
        }
    }
}
