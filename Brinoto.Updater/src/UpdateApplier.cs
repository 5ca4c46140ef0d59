/*
 * Installs a validated update and falls back to the previous installation when a later step fails.
 * Apply runs Prepare first, which checks the package, expands it into staging and waits for the
 * installation to go idle without touching the service. Replace then stops the service, moves the
 * current installation into a timestamped backup, copies staging in, starts the service and asks
 * it to answer. Any failure after the move goes through Rollback, which puts the backup back and
 * restarts. Every outcome passes through Record, which saves to the path stored by the current
 * Apply call, and each step is written through UpdaterLog.
 */
using System;
using System.Globalization;
using System.IO;
using Brinoto.Core.Errors;
using Brinoto.Core.Updates;
using Brinoto.Platform;
using Brinoto.Platform.ServiceControl;
using Brinoto.Platform.Processes;
using Brinoto.Platform.Updates;

namespace Brinoto.Updater
{
    /// <summary>
    /// Puts a staged version in place, starts it, and, where that fails,
    /// puts the previous one straight back.
    /// </summary>
    public sealed class UpdateApplier
    {
        readonly UpdaterLog _log;
        readonly IServiceControlManager _services;

        /// <summary>How long the service is given to stop.</summary>
        public static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(45d);

        /// <summary>How long a start is allowed to take.</summary>
        public static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(60d);

        /// <summary>How long the new service is given to answer a request.</summary>
        public static readonly TimeSpan HealthTimeout = TimeSpan.FromSeconds(30d);

        /// <summary>
        /// Passed to WaitUntilIdle only in Prepare, while the service is still running; the second
        /// wait in Replace, after the stop, leaves it out.
        /// </summary>
        const string ServiceFileName = "Brinoto.Service.exe";

        /// <summary>
        /// Uses IpcServiceHealthCheck as the default check.
        /// </summary>
        public UpdateApplier(UpdaterLog log, IServiceControlManager services, string dataRoot)
            : this(log, services, new IpcServiceHealthCheck(), dataRoot)
        {
        }

        public UpdateApplier(UpdaterLog log, IServiceControlManager services,
                             IServiceHealthCheck health, string dataRoot)
        {
            // Health is checked first, so a null health is the error reported even when other
            // arguments are also null.
            if (health == null)
            {
                throw new ArgumentNullException("health");
            }

            _health = health;

            if (log == null)
            {
                throw new ArgumentNullException("log");
            }

            if (services == null)
            {
                throw new ArgumentNullException("services");
            }

            // The staging and backup directories are both built from this root, so an empty one is
            // refused here rather than producing relative paths later.
            if (string.IsNullOrEmpty(dataRoot))
            {
                throw new ArgumentException("A data root is required.", "dataRoot");
            }

            _log = log;
            _services = services;
            _dataRoot = dataRoot;
        }

        /// <summary>
        /// Both fields are set only by the constructor.
        /// </summary>
        readonly IServiceHealthCheck _health;
        readonly string _dataRoot;

        /// <summary>
        /// Brings the staged version in and returns the outcome;
        /// <see cref="OutcomeRecorded"/> says whether it was saved for the
        /// service.
        /// </summary>
        public UpdateOutcome Apply(ValidatedPlan validated, DateTime utcNow, string outcomePath)
        {
            if (validated == null)
            {
                throw new ArgumentNullException("validated");
            }

            // A null path becomes empty, which Record reads as nothing to save.
            _outcomePath = outcomePath ?? string.Empty;

            string version = validated.Offer.Version.Text;
            _log.Write("Applying update " + version);

            // Prepare's failures are reported as RolledBack with the cause's numeric code,
            // although the installation was never touched.
            ErrorCode preparation = Prepare(validated);
            if (preparation != ErrorCode.Success)
            {
                _log.Write("Refused before anything was replaced: " + preparation);
                return Record(new UpdateOutcome(UpdateOutcomeKind.RolledBack, version,
                    (int)preparation, UpdateOutcome.Now(utcNow)));
            }

            return Replace(validated, utcNow);
        }

        /// <summary>
        /// Whether an outcome was saved where the service reads it.
        /// </summary>
        public bool OutcomeRecorded { get; private set; }

        /// <summary>
        /// Set at the start of each Apply and read by every Record call during that run, so Record
        /// is only meaningful after Apply has stored it.
        /// </summary>
        string _outcomePath = string.Empty;

        /// <summary>
        /// Saves the outcome where the service reads it, when a path was
        /// given.
        /// </summary>
        UpdateOutcome Record(UpdateOutcome outcome)
        {
            // OutcomeRecorded holds the result of the latest save. A run can record more than once
            // (Installed, then RolledBack or Broken), and the last attempt decides its value.
            if (_outcomePath.Length > 0)
            {
                OutcomeRecorded = outcome.TrySave(_outcomePath);
            }

            return outcome;
        }

        /// <summary>
        /// Everything that can be checked before the service is touched.
        /// </summary>
        ErrorCode Prepare(ValidatedPlan validated)
        {
            UpdateOffer offer = validated.Offer;

            _log.Write("Checking the package against the signed manifest");
            BrinotoError integrity = PackageIntegrity.Check(
                validated.Plan.PackagePath, offer.Size, offer.Sha256);

            // A null result means the size and SHA-256 matched the offer.
            if (integrity != null)
            {
                _log.Write("Package check failed: " + integrity.TechnicalDetail);
                return integrity.Code;
            }

            // Built the same way in Replace and Rollback, so all three refer to one staging
            // directory.
            string staging = UpdatePaths.StagingDirectory(_dataRoot);

            _log.Write("Expanding the package");
            ExtractionResult extracted = PackageExtractor.Extract(
                validated.Plan.PackagePath, staging);

            if (!extracted.Succeeded)
            {
                _log.Write("Package could not be expanded: " + extracted.Error.TechnicalDetail);
                // Every failure after extraction begins removes staging so a half-expanded package
                // is not left behind.
                DirectoryTransfer.TryDelete(staging);
                return extracted.Error.Code;
            }

            _log.Write("Expanded " + extracted.Files
                .Count.ToString(CultureInfo.InvariantCulture) + " files");

            // A package lacking any required file is refused with UpdateSignatureInvalid before
            // the service is stopped.
            foreach (string required in PlanValidator.RequiredFiles)
            {
                if (!File.Exists(Path.Combine(staging, required)))
                {
                    _log.Write("The package is missing " + required);
                    DirectoryTransfer.TryDelete(staging);
                    return ErrorCode.UpdateSignatureInvalid;
                }
            }

            // First wait, made while the service is still running.
            System.Collections.Generic.IList<string> busy =
                InstallationInUse.WaitUntilIdle(
                    validated.InstallDirectory, InstallationInUse.Patience,
                    _log.Write, ServiceFileName);

            // Any names left after the wait block the update; each is logged by file name only.
            if (busy.Count > 0)
            {
                foreach (string name in busy)
                {
                    _log.Write("Still running from the installation: " + Path.GetFileName(name));
                }

                DirectoryTransfer.TryDelete(staging);
                return ErrorCode.UpdateBlockedByUserProcess;
            }

            return ErrorCode.Success;
        }

        UpdateOutcome Replace(ValidatedPlan validated, DateTime utcNow)
        {
            string version = validated.Offer.Version.Text;
            string destination = validated.InstallDirectory;
            string staging = UpdatePaths.StagingDirectory(_dataRoot);
            // The backup folder is named by UTC time, with the year, month, day, a literal T,
            // hours, minutes and seconds, then a literal Z; 14:03:09 on a given day ends in
            // T140309Z. Two runs within the same second would map to the same folder.
            string backup = Path.Combine(
                UpdatePaths.BackupDirectory(_dataRoot),
                utcNow.ToString("yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture));
            string serviceName = validated.Plan.ServiceName;

            _log.Write("Stopping " + serviceName);
            // When the stop fails nothing has been moved, so only staging is removed and the
            // outcome recorded.
            if (!Stop(serviceName))
            {
                DirectoryTransfer.TryDelete(staging);
                return Record(Failed(version, ErrorCode.UpdateServiceStopFailed, utcNow));
            }

            // Second wait, after the stop, so processes that were waiting on the service have a
            // chance to exit.
            System.Collections.Generic.IList<string> busy =
                InstallationInUse.WaitUntilIdle(
                    destination, InstallationInUse.Patience, _log.Write);

            if (busy.Count > 0)
            {
                foreach (string name in busy)
                {
                    _log.Write("Still running from the installation: " + Path.GetFileName(name));
                }

                DirectoryTransfer.TryDelete(staging);
                // The outcome is saved before the old service is started again, and the start's
                // result is not checked.
                UpdateOutcome blocked = Record(Failed(version, ErrorCode.UpdateBlockedByUserProcess, utcNow));
                Start(serviceName);
                return blocked;
            }

            try
            {
                // Ensures the backup's parent exists before the current installation is moved into
                // it.
                Directory.CreateDirectory(UpdatePaths.BackupDirectory(_dataRoot));

                _log.Write("Moving the current installation aside");
                DirectoryTransfer.Move(destination, backup);

                _log.Write("Putting the new installation in place");
                DirectoryTransfer.Copy(staging, destination);
            }
            catch (IOException failure)
            {
                _log.Write("The installation could not be replaced: " + failure.Message);
                // Rollback checks the backup folder itself to tell whether the move had already
                // happened.
                return Rollback(validated, backup, ErrorCode.UpdateCopyFailed, utcNow);
            }
            catch (UnauthorizedAccessException failure)
            {
                _log.Write("The installation could not be replaced: " + failure.Message);
                return Rollback(validated, backup, ErrorCode.UpdateCopyFailed, utcNow);
            }

            // Code 0 marks success.
            UpdateOutcome outcome = new UpdateOutcome(UpdateOutcomeKind.Installed, version,
                0, UpdateOutcome.Now(utcNow));

            // Recorded before anything that can fail, so the service is told
            // how the run went whatever happens from here on.
            Record(outcome);

            _log.Write("Starting " + serviceName);
            if (!Start(serviceName))
            {
                // A failed start rolls back, and Rollback records a new outcome over the Installed
                // one.
                return Rollback(validated, backup, ErrorCode.UpdateServiceStartFailed, utcNow);
            }

            _log.Write("Asking the new service to answer");
            // A service that starts but does not answer is rolled back the same way as one that
            // does not start.
            if (!Healthy())
            {
                return Rollback(validated, backup, ErrorCode.UpdateServiceStartFailed, utcNow);
            }

            _log.Write("Update " + version + " is installed and answering");

            // Backup, staging and package are removed only once the new service has answered; each
            // delete swallows its own failure.
            DirectoryTransfer.TryDelete(backup);
            DirectoryTransfer.TryDelete(staging);
            TryDeleteFile(validated.Plan.PackagePath);

            return outcome;
        }

        UpdateOutcome Rollback(ValidatedPlan validated, string backup,
                               ErrorCode cause, DateTime utcNow)
        {
            string version = validated.Offer.Version.Text;
            string destination = validated.InstallDirectory;
            string serviceName = validated.Plan.ServiceName;

            _log.Write("Rolling back after " + cause);

            // A missing or empty backup means the move never happened, so the old installation is
            // still in place and only needs starting again.
            if (!Directory.Exists(backup) || Directory.GetFileSystemEntries(backup).Length == 0)
            {
                // Nothing of the old one was moved, so the machine never left
                // the old one.
                UpdateOutcome lost = Record(Failed(version, cause, utcNow));
                Start(serviceName);
                DirectoryTransfer.TryDelete(UpdatePaths.StagingDirectory(_dataRoot));
                return lost;
            }

            // Stops whatever is running from the installation before the backup is restored over
            // it; a failed stop is not acted on here.
            Stop(serviceName);

            try
            {
                _log.Write("Putting back what was moved aside");
                DirectoryTransfer.Restore(backup, destination);
                DirectoryTransfer.TryDelete(backup);
            }
            catch (IOException failure)
            {
                _log.Write("The previous installation could not be put back: " + failure.Message);
                // A failed restore is recorded as Broken with UpdateRollbackFailed, and the old
                // service is not started.
                return Record(Broken(version, utcNow));
            }
            catch (UnauthorizedAccessException failure)
            {
                _log.Write("The previous installation could not be put back: " + failure.Message);
                return Record(Broken(version, utcNow));
            }

            _log.Write("The previous installation is back; starting it");

            // Recorded before the old service is started, so a failed start below saves Broken
            // over this outcome.
            UpdateOutcome outcome = Record(Failed(version, cause, utcNow));

            if (!Start(serviceName))
            {
                _log.Write("The previous service did not start");
                return Record(Broken(version, utcNow));
            }

            DirectoryTransfer.TryDelete(UpdatePaths.StagingDirectory(_dataRoot));

            _log.Write("Rolled back. The machine is running the version it had.");
            return outcome;
        }

        /// <returns>False when the service could not be stopped.</returns>
        bool Stop(string serviceName)
        {
            try
            {
                WindowsServiceState state = _services.QueryState(serviceName);

                // A service that is already stopped or not installed counts as stopped without a
                // call to Stop.
                if (state == WindowsServiceState.Stopped || state == WindowsServiceState.NotInstalled)
                {
                    return true;
                }

                // Only PlatformQueryException is turned into false; any other exception reaches
                // the caller.
                _services.Stop(serviceName, StopTimeout);
                return true;
            }
            catch (PlatformQueryException failure)
            {
                _log.Write("The service could not be stopped: " + failure.Message);
                return false;
            }
        }

        /// <returns>False when the service could not be started.</returns>
        bool Start(string serviceName)
        {
            try
            {
                // Any PlatformQueryException, including one from a start that takes longer than
                // StartTimeout to complete, counts as a failed start.
                _services.Start(serviceName, StartTimeout);
                return true;
            }
            catch (PlatformQueryException failure)
            {
                _log.Write("The service could not be started: " + failure.Message);
                return false;
            }
        }

        /// <returns>
        /// Whether the new service answered within <see cref="HealthTimeout"/>.
        /// Being started is not enough: a version that starts and then will
        /// not answer is a version the update failed.
        /// </returns>
        bool Healthy()
        {
            // The check writes its own lines through the updater log.
            bool answered = _health.IsHealthy(HealthTimeout, _log.Write);

            if (!answered)
            {
                _log.Write("The new service did not answer within the health timeout");
            }

            return answered;
        }

        /// <summary>
        /// Starts the interface again in the user's session. A launch that
        /// fails is only logged; the update has already succeeded.
        /// </summary>
        public void RelaunchInterface(string interfacePath)
        {
            // The interface is started with its own folder as the working directory.
            InteractiveLaunchResult relaunch = InteractiveSessionLauncher.Start(
                interfacePath, Path.GetDirectoryName(interfacePath));

            if (relaunch.Started)
            {
                _log.Write("The interface was started again in the user session");
            }
            else
            {
                _log.Write("The interface was not started again: " + relaunch.Detail);
            }
        }

        /// <summary>
        /// Builds a RolledBack outcome carrying the cause's numeric code.
        /// </summary>
        UpdateOutcome Failed(string version, ErrorCode cause, DateTime utcNow)
        {
            return new UpdateOutcome(UpdateOutcomeKind.RolledBack, version,
                (int)cause, UpdateOutcome.Now(utcNow));
        }

        /// <summary>
        /// Builds a Broken outcome whose code is always UpdateRollbackFailed.
        /// </summary>
        UpdateOutcome Broken(string version, DateTime utcNow)
        {
            return new UpdateOutcome(UpdateOutcomeKind.Broken, version,
                (int)ErrorCode.UpdateRollbackFailed, UpdateOutcome.Now(utcNow));
        }

        /// <summary>
        /// A missing file or a failed delete is ignored and leaves the package in place.
        /// </summary>
        void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// The updater's own log: a plain text file, rolled over once it grows
    /// large, with each line echoed to the console.
    /// </summary>
    public sealed class UpdaterLog
    {
        /// <summary>
        /// 512 shifted left by 10 is 524288 bytes, 512 KiB.
        /// </summary>
        const long MaximumBytes = 512L << 10;

        readonly string _path;
        readonly object _gate = new object();

        public UpdaterLog(string path)
        {
            // With a null or empty path, Write returns at once and echoes nothing to the console
            // either.
            _path = path ?? string.Empty;
            // The size is checked only here, so the file can grow past the limit during one run.
            Roll();
        }

        public void Write(string message)
        {
            if (_path.Length == 0)
            {
                return;
            }

            // Each line is the UTC time to milliseconds, two spaces, the message and a newline.
            string line = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ",
                CultureInfo.InvariantCulture) + "  " + (message ?? string.Empty) + Environment.NewLine;

            try
            {
                // The lock serialises directory creation and appends from concurrent callers; the
                // console echo below happens outside it.
                lock (_gate)
                {
                    string directory = Path.GetDirectoryName(_path);
                    if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    // UTF8Encoding(false) writes no byte order mark.
                    File.AppendAllText(_path, line, new System.Text.UTF8Encoding(false));
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            // Reached even when the file write failed, so the console still gets the line.
            Console.Out.Write(line);
        }

        void Roll()
        {
            try
            {
                if (!File.Exists(_path))
                {
                    return;
                }

                FileInfo info = new FileInfo(_path);
                if (info.Length < MaximumBytes)
                {
                    return;
                }

                // Only one earlier generation is kept: an existing .1 file is deleted before the
                // current log takes its name.
                string rolled = _path + ".1";
                if (File.Exists(rolled))
                {
                    File.Delete(rolled);
                }

                File.Move(_path, rolled);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
