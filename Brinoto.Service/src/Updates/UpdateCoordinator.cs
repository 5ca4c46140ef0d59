using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Brinoto.Contracts.Messages;
using Brinoto.Core.Connection;
using Brinoto.Core.Errors;
using Brinoto.Core.Updates;
using Brinoto.Diagnostics.Logging;
using Brinoto.Platform.Updates;
using Brinoto.Service.Connection;

namespace Brinoto.Service.Updates
{
    /// <summary>
    /// Finds, downloads and — last, and carefully — installs an update on the service's
    /// behalf, owning the one in-flight operation ever allowed.
    /// </summary>
    public sealed class UpdateCoordinator : IDisposable
    {
        /// <summary>How much time may pass between checks without one being asked for.</summary>
        public static readonly TimeSpan BackgroundInterval = TimeSpan.FromHours(24);

        /// <summary>
        /// How often progress is reported, at most, so the control connection is not
        /// flooded with an update on every read.
        /// </summary>
        public static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// How long a started update is given to produce an outcome before the service
        /// stops waiting for one.
        /// </summary>
        /// <remarks>
        /// Generously longer than the updater's own work, so that a merely slow install
        /// is not mistaken for one that failed. What it is *for* is the case where the
        /// updater never takes over, so the window stops claiming an update is on the way.
        /// </remarks>
        public static readonly TimeSpan UpdaterPatience = TimeSpan.FromMinutes(3);

        private readonly IUpdateOriginClient _origin;
        private readonly string _dataRoot;
        private readonly ProductVersion _installed;
        private readonly Logger _log;
        private readonly Func<DateTime> _utcNow;
        private readonly Func<ConnectionManager> _connections;
        private readonly IUpdateLauncher _launcher;
        private readonly RSAParameters _publicKey;
        private readonly string _fingerprint;
        private readonly object _gate = new object();

        private UpdateStage _stage;
        private UpdateOffer _offer;
        private string _manifestDocument;
        private string _packagePath;
        private DateTime? _lastChecked;
        private long? _received;
        private long? _total;
        private ErrorCode _error;
        private string _updatedTo = string.Empty;
        private bool _justUpdated;
        private DateTime? _handedOver;
        private bool _packageReady;
        private CancellationTokenSource _cancellation;
        private Task _running;
        private bool _disposed;

        /// <param name="origin">Where the manifest and package are downloaded from.</param>
        /// <param name="dataRoot">
        /// The directory staged packages, the updater's plan and the outcome file live in.
        /// </param>
        /// <param name="installedVersion">What is installed now, for the manifest's anti-rollback check.</param>
        /// <param name="log">Where its own diagnostics go.</param>
        /// <param name="connections">
        /// The connection lifecycle owner, looked up per use, because the host constructs
        /// the connection manager later than this one.
        /// </param>
        /// <param name="launcher">Hands an install over to the updater.</param>
        /// <param name="utcNow">The clock; <see cref="DateTime.UtcNow"/> unless a test supplies one.</param>
        /// <param name="publicKey">The verification key; the shipped one unless a test supplies its own.</param>
        /// <param name="fingerprint">What the shipped key is pinned to.</param>
        public UpdateCoordinator(
            IUpdateOriginClient origin,
            string dataRoot,
            ProductVersion installedVersion,
            Logger log,
            Func<ConnectionManager> connections,
            IUpdateLauncher launcher,
            Func<DateTime> utcNow = null,
            RSAParameters? publicKey = null,
            string fingerprint = null)
        {
            if (origin == null)
            {
                throw new ArgumentNullException(nameof(origin));
            }

            if (string.IsNullOrEmpty(dataRoot))
            {
                throw new ArgumentException("A data root is required.", nameof(dataRoot));
            }

            _origin = origin;
            _dataRoot = dataRoot;
            _installed = installedVersion ?? throw new ArgumentNullException(nameof(installedVersion));
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _connections = connections ?? throw new ArgumentNullException(nameof(connections));
            _launcher = launcher ?? throw new ArgumentNullException(nameof(launcher));
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
            _publicKey = publicKey ?? UpdateTrust.PublicKey();
            _fingerprint = fingerprint ?? UpdateTrust.Fingerprint();

            // Runs in the constructor before any check can start. A leftover outcome from the
            // updater is consumed once, so the applied or rolled-back state is reported only on
            // the first start after it.
            ReadWhatTheUpdaterLeftBehind();
        }

        /// <summary>Raised whenever anything about the status changes.</summary>
        public event EventHandler<UpdateStatusPayload> StatusChanged;

        /// <summary>The current stage.</summary>
        public UpdateStage Stage
        {
            get { lock (_gate) { return _stage; } }
        }

        /// <summary>Everything a client needs to show, computed from current state at call time.</summary>
        public UpdateStatusPayload Status()
        {
            lock (_gate)
            {
                // Running this on every status read is what ends a stuck handover. Nothing else
                // times it out, so the stage changes only when someone asks.
                NoticeIfTheUpdaterGaveUp();
                return Describe();
            }
        }

        /// <summary>
        /// Checks the origin for a newer release and returns whether one was started.
        /// </summary>
        /// <remarks>
        /// An unforced check runs only when the last one is at least
        /// <see cref="BackgroundInterval"/> old. A check never starts over an active
        /// operation.
        /// </remarks>
        public bool Check(bool force)
        {
            lock (_gate)
            {
                // Busy looks at the task, not the stage. A check is refused while any operation is
                // running, even after the operation has already moved the stage to ReadyToInstall
                // or Error.
                if (_disposed || Busy())
                {
                    return false;
                }

                if (!force && !DueForABackgroundCheck())
                {
                    return false;
                }

                // Runs after the interval test, so a forced check skips both gates but still
                // respects Busy.
                if (_stage == UpdateStage.ReadyToInstall && !force)
                {
                    // A background check leaves a downloaded, ready-to-install package
                    // alone; only a forced check looks again.
                    return false;
                }

                Move(UpdateStage.Checking, ErrorCode.None);
                Start(RunCheck);
                return true;
            }
        }

        /// <summary>
        /// Downloads the offered package and returns whether a download was started.
        /// </summary>
        public bool Download()
        {
            lock (_gate)
            {
                if (_disposed || Busy() || _stage != UpdateStage.UpdateAvailable || _offer == null)
                {
                    return false;
                }

                Move(UpdateStage.Downloading, ErrorCode.None);
                // The old package is marked not ready before the new download begins. A failed or
                // cancelled download therefore cannot be matched later by AlreadyDownloaded.
                _packageReady = false;
                _received = 0;
                // The offer's declared size seeds the total, so the first status shows for example
                // 0 of 48000000 before any progress callback has run.
                _total = _offer.Size;
                Start(RunDownload);
                return true;
            }
        }

        /// <summary>
        /// Cancels a check or a download; false when one is not running. An install
        /// cannot be cancelled.
        /// </summary>
        public bool Cancel()
        {
            CancellationTokenSource source;
            lock (_gate)
            {
                // The token is not cancelled once an install has begun. Clearing the connection
                // and launching the updater cannot be interrupted halfway.
                if (_stage == UpdateStage.Installing || _stage == UpdateStage.Restarting)
                {
                    return false;
                }

                // The source is taken under the lock and cancelled outside it, so a work item that
                // holds the lock cannot deadlock the caller. A disposed source counts as "nothing
                // running".
                source = _cancellation;
            }

            if (source == null)
            {
                return false;
            }

            try
            {
                source.Cancel();
            }
            catch (ObjectDisposedException)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Installs the downloaded package and returns whether the install was started.
        /// </summary>
        public bool Install()
        {
            lock (_gate)
            {
                if (_disposed || Busy() || _stage != UpdateStage.ReadyToInstall)
                {
                    return false;
                }

                if (_offer == null || _packagePath == null || _manifestDocument == null)
                {
                    return false;
                }

                _packageReady = false;
                Move(UpdateStage.Installing, ErrorCode.None);
                Start(RunInstall);
                return true;
            }
        }

        /// <summary>Stops a running operation and waits a moment for it to unwind.</summary>
        public void Dispose()
        {
            Task running;
            CancellationTokenSource source;

            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                running = _running;
                source = _cancellation;
            }

            if (source != null)
            {
                try
                {
                    source.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }
            }

            if (running != null)
            {
                try
                {
                    // Waits at most five seconds. A task that has not unwound by then keeps
                    // running, and it sees only the disposed flag.
                    running.Wait(TimeSpan.FromSeconds(5));
                }
                catch (AggregateException)
                {
                }
            }

            // Disposed only after the wait, because the running task may still be observing its
            // token.
            source?.Dispose();
        }

        private void RunCheck(CancellationToken cancellationToken)
        {
            ManifestFetchResult fetched = _origin.FetchManifest(cancellationToken);
            if (!fetched.Succeeded)
            {
                ErrorCode code = Explain(fetched.Error.Code);
                _log.Information(
                    "An update check did not reach the origin",
                    new[] { new LogField("code", code), new LogField("detail", fetched.Error.TechnicalDetail) });
                // Origin failures are logged as information, not as a warning, because an
                // unreachable origin is an expected condition.
                Fail(code);
                return;
            }

            UpdateEvaluation evaluation = UpdateReleasePolicy.Evaluate(
                UpdateManifestParser.Parse(fetched.Document), _installed, _publicKey, _fingerprint);

            // The manifest was fetched and evaluated outside the lock. Only the resulting state
            // change holds it, so status reads are not blocked by network time.
            lock (_gate)
            {
                // Updated only on a successful fetch. A failed check leaves the previous time, so
                // the next background check is still due.
                _lastChecked = _utcNow();

                switch (evaluation.Kind)
                {
                    case UpdateEvaluationKind.UpToDate:
                    case UpdateEvaluationKind.NotNewer:
                        _offer = null;
                        _manifestDocument = null;
                        Move(UpdateStage.UpToDate, ErrorCode.None);
                        break;

                    case UpdateEvaluationKind.Available:
                        // Keeps the existing offer and manifest. The package on disk was verified
                        // against those, not against the newly fetched document.
                        if (AlreadyDownloaded(evaluation.Offer))
                        {
                            // A check finding what a previous run already downloaded must
                            // not announce it again and have it downloaded all over.
                            _log.Information("The available update is the one already downloaded", new LogField("version", evaluation.Offer.Version.Text));
                            Move(UpdateStage.ReadyToInstall, ErrorCode.None);
                        }
                        else
                        {
                            _offer = evaluation.Offer;
                            _manifestDocument = fetched.Document;
                            _log.Information("An update is available", new LogField("version", evaluation.Offer.Version.Text));
                            Move(UpdateStage.UpdateAvailable, ErrorCode.None);
                        }

                        break;

                    default:
                        // Anything else is a refusal: reported as an error rather than as
                        // an update that could be downloaded.
                        _log.Warning("An update was refused", new LogField("code", evaluation.Error.Code), new LogField("detail", evaluation.Error.TechnicalDetail));
                        _offer = null;
                        _manifestDocument = null;
                        Move(UpdateStage.Failed, evaluation.Error.Code);
                        break;
                }
            }
        }

        private void RunDownload(CancellationToken cancellationToken)
        {
            UpdateOffer offer;
            lock (_gate)
            {
                if (_offer == null)
                {
                    Fail(ErrorCode.UpdateInterrupted);
                    return;
                }

                offer = _offer;
            }

            // Versioned by name as well as location, so a previous attempt's package can
            // never be mistaken for the current one by anything that looks at the file.
            string path = UpdatePaths.PackagePath(_dataRoot, offer.Version.Text, offer.FileName);
            // MinValue makes the first callback always report.
            DateTime lastReport = DateTime.MinValue;

            PackageDownloadResult result = _origin.DownloadPackage(offer, path, progress =>
            {
                DateTime now = _utcNow();
                // The final callback is never throttled. With a total of 0 it counts as complete
                // at once.
                bool complete = progress.Received >= progress.Total;
                if (!complete && now - lastReport < ProgressInterval)
                {
                    return;
                }

                lastReport = now;
                lock (_gate)
                {
                    _received = progress.Received;
                    _total = progress.Total;

                    // On completion only the Verifying move publishes, through Move. The return
                    // skips the second Publish, so the last byte counts reach clients exactly
                    // once.
                    if (complete && _stage == UpdateStage.Downloading)
                    {
                        Move(UpdateStage.Verifying, ErrorCode.None);
                        return;
                    }
                }

                // Published outside the lock, because Publish takes the lock itself to snapshot
                // the status.
                Publish();
            }, cancellationToken);

            if (!result.Succeeded)
            {
                BrinotoError failure = result.Error;
                if (failure.Code == ErrorCode.OperationCancelled)
                {
                    lock (_gate)
                    {
                        _received = null;
                        _total = null;
                        // A cancelled download returns to Available with no error. The offer is
                        // still held, so Download can be called again.
                        Move(UpdateStage.UpdateAvailable, ErrorCode.None);
                    }

                    return;
                }

                ErrorCode code = Explain(failure.Code);
                _log.Warning("An update package was not downloaded", new LogField("code", code), new LogField("detail", failure.TechnicalDetail));
                lock (_gate)
                {
                    _received = null;
                    _total = null;
                    Move(UpdateStage.Failed, code);
                }

                return;
            }

            lock (_gate)
            {
                _packagePath = result.Path;
                _packageReady = true;
                // Progress is set to the declared size, so a finished download shows as full
                // whatever the last throttled callback reported.
                _received = offer.Size;
                _total = offer.Size;
                _log.Information("An update package is ready to install", new LogField("version", offer.Version.Text));
                Move(UpdateStage.ReadyToInstall, ErrorCode.None);
            }
        }

        private void RunInstall(CancellationToken cancellationToken)
        {
            UpdateOffer offer;
            string packagePath;
            string manifest;
            lock (_gate)
            {
                // No null check here, because Install refuses to start unless all three are set.
                offer = _offer;
                packagePath = _packagePath;
                manifest = _manifestDocument;
            }

            // The connection is taken down before the handover rather than leaving it to
            // the process about to stop the service.
            ErrorCode teardown = ClearTheConnection();
            // A connection that cannot be cleared stops the install before any plan is written or
            // the updater is started.
            if (teardown != ErrorCode.None)
            {
                _log.Warning("An update was not installed because the connection could not be cleared", new LogField("code", teardown));
                lock (_gate)
                {
                    Move(UpdateStage.Failed, teardown);
                }

                return;
            }

            var plan = new UpdateInstallPlan
            {
                CreatedAt = UpdateOutcome.Now(_utcNow()),
                Version = offer.Version.Text,
                PackagePath = packagePath,
                InstallDirectory = _launcher.InstallDirectory,
                DataRoot = _dataRoot,
                ServiceName = "Brinoto",
                InterfacePath = _launcher.InterfacePath,
                ManifestDocument = manifest,
            };

            // A null result means the updater started. Any error keeps the service running as it
            // was and reports the code.
            BrinotoError launched = _launcher.Launch(plan, UpdatePaths.PlanPath(_dataRoot));
            if (launched != null)
            {
                _log.Warning("The updater could not be started", new LogField("code", launched.Code), new LogField("detail", launched.TechnicalDetail));
                lock (_gate)
                {
                    Move(UpdateStage.Failed, launched.Code);
                }

                return;
            }

            _log.Information("The updater has been started", new LogField("version", offer.Version.Text));
            lock (_gate)
            {
                // Starts the UpdaterPatience clock. Three minutes from here, with no restart,
                // Status turns this into an error.
                _handedOver = _utcNow();
                Move(UpdateStage.Restarting, ErrorCode.None);
            }
        }

        /// <summary>
        /// Whether the offered release is already downloaded and ready to install.
        /// </summary>
        /// <remarks>
        /// Compared on the version and on the package file still being there: the version
        /// alone would match after a package had been consumed or deleted.
        /// </remarks>
        private bool AlreadyDownloaded(UpdateOffer offered)
        {
            if (!_packageReady || _offer == null || _packagePath == null)
            {
                return false;
            }

            // Ordinal version text match, so "1.2.0" and "1.2" count as different releases.
            if (!string.Equals(_offer.Version.Text, offered.Version.Text, StringComparison.Ordinal))
            {
                return false;
            }

            return File.Exists(_packagePath);
        }

        private ErrorCode Explain(ErrorCode code)
        {
            if (code != ErrorCode.UpdateOriginUnavailable)
            {
                return code;
            }

            ConnectionManager connection = _connections();
            // When the tunnel may own the network state, an unreachable origin is reported as
            // needing a disconnect rather than as the origin being down.
            return connection != null && ConnectionPhases.MayOwnNetworkState(connection.Phase)
                ? ErrorCode.UpdateRequiresDisconnect
                : code;
        }

        private ErrorCode ClearTheConnection()
        {
            ConnectionManager connection = _connections();
            if (connection == null)
            {
                return ErrorCode.None;
            }

            if (!ConnectionPhases.MayOwnNetworkState(connection.Phase))
            {
                return ErrorCode.None;
            }

            _log.Information("An update is taking the connection down first", Array.Empty<LogField>());

            ConnectionResult outcome;
            try
            {
                // Blocks the worker thread on purpose. The plan must not be handed over until the
                // disconnect has finished.
                outcome = connection.DisconnectAsync(CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (InvalidOperationException)
            {
                return ErrorCode.UpdateNotReady;
            }

            // Anything short of fully Disconnected refuses the install, including a disconnect
            // that returned in some other phase.
            if (outcome.Phase != ConnectionPhase.Disconnected)
            {
                return ErrorCode.UpdateNotReady;
            }

            return ErrorCode.None;
        }

        private bool Busy()
        {
            Task running = _running;
            // A completed task counts as idle whether it ran to completion or faulted.
            return running != null && !running.IsCompleted;
        }

        private bool DueForABackgroundCheck()
        {
            // Never checked yet means due. With a 24 h interval, a check at 08:00 allows the next
            // background one at 08:00 the following day.
            return !_lastChecked.HasValue || _utcNow() - _lastChecked.Value >= BackgroundInterval;
        }

        private void Start(Action<CancellationToken> work)
        {
            var source = new CancellationTokenSource();
            CancellationTokenSource previous = _cancellation;
            _cancellation = source;
            // The previous source is disposed only after the replacement is installed, so Cancel
            // never picks up a source that has already been disposed.
            previous?.Dispose();

            CancellationToken token = source.Token;
            // LongRunning gives the work its own thread, since the disconnect and the download
            // block for a long time.
            _running = Task.Factory.StartNew(
                () =>
                {
                    try
                    {
                        // Any exception that escapes becomes ErrorCode.Unexpected, so the stage
                        // never stays stuck in Checking, Downloading or Installing.
                        work(token);
                    }
                    catch (Exception failure)
                    {
                        _log.Error("An update operation failed unexpectedly", new LogField("error", failure.GetType().Name), new LogField("detail", failure.Message));
                        Fail(ErrorCode.Unexpected);
                    }
                },
                token,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default);
        }

        private void Fail(ErrorCode code)
        {
            lock (_gate)
            {
                Move(UpdateStage.Failed, code);
            }
        }

        /// <summary>
        /// Callers must hold _gate. Publishing only on a real change stops repeated identical
        /// transitions from spamming clients.
        /// </summary>
        private void Move(UpdateStage stage, ErrorCode error)
        {
            bool changed = _stage != stage || _error != error;
            _stage = stage;
            _error = error;

            if (changed)
            {
                Publish();
            }
        }

        private void Publish()
        {
            // The handler is copied first, so an unsubscribe between the null check and the call
            // cannot cause a null invocation.
            EventHandler<UpdateStatusPayload> handler = StatusChanged;
            if (handler == null)
            {
                return;
            }

            UpdateStatusPayload status;
            lock (_gate)
            {
                status = Describe();
            }

            try
            {
                // A failing subscriber is logged and swallowed, so it cannot fail the operation
                // that published.
                handler(this, status);
            }
            catch (Exception failure)
            {
                _log.Warning("An update status could not be published", new LogField("error", failure.GetType().Name));
            }
        }

        private UpdateStatusPayload Describe()
        {
            var status = new UpdateStatusPayload
            {
                Stage = _stage,
                InstalledVersion = _installed.Text,
                JustUpdated = _justUpdated,
            };

            if (_offer != null)
            {
                status.AvailableVersion = _offer.Version.Text;
                status.ReleaseNotes = string.IsNullOrEmpty(_offer.Manifest.ReleaseNotes) ? null : _offer.Manifest.ReleaseNotes;
                status.ReleasedAt = string.IsNullOrEmpty(_offer.Manifest.ReleasedAt) ? null : _offer.Manifest.ReleasedAt;
            }
            else if (_justUpdated && _updatedTo.Length > 0)
            {
                // Right after an update nothing newer is known.
                status.AvailableVersion = null;
            }

            if (_stage == UpdateStage.Downloading || _stage == UpdateStage.Verifying)
            {
                // Byte counts are sent only while downloading or verifying. Other stages show no
                // stale progress.
                status.BytesReceived = _received;
                status.BytesTotal = _total;
            }

            if (_lastChecked.HasValue)
            {
                status.LastCheckedAt = UpdateOutcome.Now(_lastChecked.Value);
            }

            if (_error != ErrorCode.None)
            {
                status.ErrorCode = (int)_error;
                status.ErrorCodeName = _error.ToString();
            }

            return status;
        }

        private void ReadWhatTheUpdaterLeftBehind()
        {
            string path = UpdatePaths.OutcomePath(_dataRoot);
            UpdateOutcome outcome = UpdateOutcome.Load(path);
            if (outcome == null)
            {
                return;
            }

            // Deleted before the outcome is applied, so a crash while handling it cannot replay
            // the same outcome on every start.
            UpdateOutcome.TryDelete(path);
            switch (outcome.Kind)
            {
                case UpdateOutcomeKind.Installed:
                    _justUpdated = true;
                    _updatedTo = outcome.Version;
                    // Installed leaves no error and no offer. The next check decides whether
                    // anything newer exists.
                    _stage = UpdateStage.UpToDate;
                    _log.Information("An update was applied before this start", new LogField("version", outcome.Version));
                    break;

                case UpdateOutcomeKind.RolledBack:
                    _stage = UpdateStage.Failed;
                    _error = TranslateOutcomeError(outcome.ErrorCode);
                    _log.Warning("An update was attempted and the previous version was put back", new LogField("version", outcome.Version), new LogField("code", _error));
                    break;

                // Anything other than Installed or RolledBack, including an unknown kind, is treated
                // as the worst case: failed and not undone.
                default:
                    _stage = UpdateStage.Failed;
                    _error = ErrorCode.UpdateRollbackFailed;
                    _log.Error("An update failed and could not be undone", new LogField("version", outcome.Version));
                    break;
            }
        }

        private void NoticeIfTheUpdaterGaveUp()
        {
            if (_stage != UpdateStage.Restarting && _stage != UpdateStage.Installing)
            {
                return;
            }

            // Installing without a handover time never times out here. Only a launched updater is
            // waited for.
            if (!_handedOver.HasValue || _utcNow() - _handedOver.Value < UpdaterPatience)
            {
                return;
            }

            string outcomePath = UpdatePaths.OutcomePath(_dataRoot);
            UpdateOutcome outcome = UpdateOutcome.Load(outcomePath);
            // A late outcome file is consumed here as well, so ReadWhatTheUpdaterLeftBehind does
            // not report it again on the next start.
            UpdateOutcome.TryDelete(outcomePath);

            ErrorCode error = outcome == null ? ErrorCode.UpdateInterrupted : TranslateOutcomeError(outcome.ErrorCode);
            _log.Warning("The updater did not take over, so the update did not happen", new LogField("code", error));

            _handedOver = null;
            Move(UpdateStage.Failed, error);
        }

        private static ErrorCode TranslateOutcomeError(int code)
        {
            // Zero is what the updater writes when it did not name what stopped it.
            // Reported as failed — it did not install.
            if (code == 0)
            {
                return ErrorCode.UpdateInstallFailed;
            }

            // Codes not defined in ErrorCode collapse to UpdateInstallFailed, so a client never
            // receives a number it has no name for.
            return Enum.IsDefined(typeof(ErrorCode), code) ? (ErrorCode)code : ErrorCode.UpdateInstallFailed;
        }
    }
}
