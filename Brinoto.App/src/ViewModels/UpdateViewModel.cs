/*
 * Mirrors the service's update pipeline on the updates panel and sends the check, download, cancel
 * and install requests. State arrives only through Apply, either pushed by the owner or fetched by
 * RefreshAsync, which every successful command runs afterwards so the shown stage is the service's
 * own. Failures are the one case decided locally: a failed command, or a failed forced check, sets
 * Failed and keeps the error's code name for the headline. Every stored field feeds derived
 * properties and command predicates, so any change ends in RaiseEverything, which re-announces all
 * of them and re-evaluates the four commands.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Brinoto.App.Infrastructure;
using Brinoto.App.Localization;
using Brinoto.App.Services;
using Brinoto.Contracts.Messages;

namespace Brinoto.App.ViewModels
{
    /// <summary>
    /// Drives the updates panel: checking, downloading, and installing.
    /// The decisions are made by the service; this only turns its report into wording and commands.
    /// </summary>
    public sealed class UpdateViewModel : ObservableObject
    {
        private readonly IServiceChannel _channel;
        private readonly Loc _loc;
        private UpdateStage _stage;
        private string _installedVersion = string.Empty;
        private string _availableVersion;
        private string _releaseNotes;
        /// <summary>
        /// Byte counts from the service; either can be null while the size is unknown.
        /// </summary>
        private long? _received;
        private long? _total;
        /// <summary>
        /// Code name of the last failure, turned into wording only when the headline is read.
        /// </summary>
        private string _errorName;
        private bool _justUpdated;
        /// <summary>
        /// Set only by a user-started check; it covers the time between the click and the service's
        /// answer, when the stage may still read something other than Checking.
        /// </summary>
        private bool _checking;

        public UpdateViewModel(IServiceChannel channel, Loc loc)
        {
            if (channel == null) { throw new ArgumentNullException("channel"); }
            if (loc == null) { throw new ArgumentNullException("loc"); }

            _channel = channel;
            _loc = loc;

            // Each predicate reads a Can property on demand; RaiseCommands is what makes a changed
            // answer visible.
            Check = new AsyncCommand(CheckAsync, () => CanCheck);
            Download = new AsyncCommand(DownloadAsync, () => CanDownload);
            Install = new AsyncCommand(InstallAsync, () => CanInstall);
            Cancel = new AsyncCommand(CancelAsync, () => CanCancel);
        }

        /// <summary>Raised once the service has accepted the install.</summary>
        public event EventHandler InstallStarted;

        public AsyncCommand Check { get; private set; }

        public AsyncCommand Download { get; private set; }

        public AsyncCommand Install { get; private set; }

        public AsyncCommand Cancel { get; private set; }

        // ----------------------------------------------------------------------------- state.

        public UpdateStage Stage
        {
            get { return _stage; }
        }

        public string InstalledVersion
        {
            get { return _installedVersion; }
        }

        public string AvailableVersion
        {
            get { return _availableVersion; }
        }

        public string ReleaseNotes
        {
            get { return _releaseNotes; }
        }

        public bool HasReleaseNotes
        {
            get { return !string.IsNullOrEmpty(_releaseNotes); }
        }

        /// <summary>Download progress in 0..1, or null when the size is not known.</summary>
        public double? Progress
        {
            get
            {
                // A missing count or a total of zero or less gives null, so there is no division
                // by zero and HasProgress hides the bar.
                if (!_received.HasValue || !_total.HasValue || _total.Value <= 0)
                {
                    return null;
                }

                double value = (double)_received.Value / _total.Value;
                // Clamped to 0..1: 5,242,880 of 10,485,760 bytes gives 0.5, and a received count
                // above the total shows as 1.
                return value < 0 ? 0 : (value > 1 ? 1 : value);
            }
        }

        public bool HasProgress
        {
            get { return Progress.HasValue; }
        }

        public string ProgressText
        {
            get
            {
                // Needs only both counts, not a positive total, so a zero total still reads "0.0 /
                // 0.0 MB" while Progress is null.
                if (!_received.HasValue || !_total.HasValue)
                {
                    return null;
                }

                return Megabytes(_received.Value) + " / " + Megabytes(_total.Value);
            }
        }

        public bool JustUpdated
        {
            get { return _justUpdated; }
        }

        // ----------------------------------------------------------------------------- copy.

        public string Headline
        {
            get
            {
                // Stage-specific wording; the available version falls back to empty text for the
                // Format calls, and any stage not listed reads as idle.
                switch (_stage)
                {
                    case UpdateStage.Checking:
                        return _loc.Get("Update_Checking");
                    case UpdateStage.UpdateAvailable:
                        return _loc.Format("Update_Available", _availableVersion ?? string.Empty);
                    case UpdateStage.Downloading:
                        return _loc.Get("Update_Downloading");
                    case UpdateStage.Verifying:
                        return _loc.Get("Update_Verifying");
                    case UpdateStage.ReadyToInstall:
                        return _loc.Format("Update_Ready", _availableVersion ?? string.Empty);
                    case UpdateStage.Installing:
                        return _loc.Get("Update_Installing");
                    case UpdateStage.Restarting:
                        return _loc.Get("Update_Restarting");
                    case UpdateStage.Failed:
                        return Wording();
                    case UpdateStage.UpToDate:
                        // UpToDate reads differently right after an update, naming the installed
                        // version.
                        return _justUpdated
                            ? _loc.Format("Update_Updated", _installedVersion)
                            : _loc.Get("Update_UpToDate");
                    default:
                        return _loc.Get("Update_Idle");
                }
            }
        }

        public bool HasProblem
        {
            get { return _stage == UpdateStage.Failed; }
        }

        public bool CanCheck
        {
            // A user check is refused while one is already in flight or while the service reports
            // any working stage.
            get { return !_checking && !Busy; }
        }

        public bool CanDownload
        {
            get { return _stage == UpdateStage.UpdateAvailable; }
        }

        public bool CanInstall
        {
            get { return _stage == UpdateStage.ReadyToInstall; }
        }

        public bool CanCancel
        {
            get { return _stage == UpdateStage.Downloading || _stage == UpdateStage.Verifying; }
        }

        public bool ShowBadge
        {
            get
            {
                return _stage == UpdateStage.UpdateAvailable
                    || _stage == UpdateStage.Downloading
                    || _stage == UpdateStage.Verifying
                    || _stage == UpdateStage.ReadyToInstall;
            }
        }

        /// <summary>
        /// Working stages only; UpdateAvailable, ReadyToInstall, Failed and UpToDate are not among
        /// them, so Check is enabled there.
        /// </summary>
        private bool Busy
        {
            get
            {
                return _stage == UpdateStage.Checking
                    || _stage == UpdateStage.Downloading
                    || _stage == UpdateStage.Verifying
                    || _stage == UpdateStage.Installing
                    || _stage == UpdateStage.Restarting;
            }
        }

        // ------------------------------------------------------------- service traffic.

        public void Apply(UpdateStatusPayload status)
        {
            // A null status is ignored and leaves the panel as it was.
            if (status == null)
            {
                return;
            }

            _stage = status.Stage;
            // The installed version is normalised to empty because the Updated headline formats it
            // without a fallback; the other fields are stored as sent, nulls included.
            _installedVersion = status.InstalledVersion ?? string.Empty;
            _availableVersion = status.AvailableVersion;
            _releaseNotes = status.ReleaseNotes;
            _received = status.BytesReceived;
            _total = status.BytesTotal;
            _errorName = status.ErrorCodeName;
            _justUpdated = status.JustUpdated;
            RaiseEverything();
        }

        /// <summary>Asks the service where the pipeline stands, without starting anything.</summary>
        public async Task RefreshAsync()
        {
            // A failed status call changes nothing on screen.
            var result = await _channel.CallAsync<UpdateStatusPayload>("update.status").ConfigureAwait(true);
            if (result.Succeeded)
            {
                Apply(result.Value);
            }
        }

        /// <summary>The start-up check. Best effort: a failure is not shown.</summary>
        public Task CheckInBackgroundAsync()
        {
            // Passes force as false, so a failure here is dropped, and _checking is not set, so
            // Check stays available unless the stage is a working one.
            return SendCheckAsync(false);
        }

        /// <summary>Rebuilds the wording when the culture changed.</summary>
        public void Relocalize()
        {
            RaiseEverything();
        }

        // -------------------------------------------------------------------- commands.

        private async Task CheckAsync()
        {
            _checking = true;
            // Re-evaluated before the call so Check disables at once, and again in finally so it
            // comes back even if the call throws.
            RaiseCommands();
            try
            {
                await SendCheckAsync(true).ConfigureAwait(true);
            }
            finally
            {
                _checking = false;
                RaiseCommands();
            }
        }

        private async Task SendCheckAsync(bool force)
        {
            // 60-second limit; the accepted payload is not read, because the stage is fetched
            // again below.
            var result = await _channel.CallAsync<UpdateAcceptedPayload>(
                "update.check",
                new UpdateCheckRequest { Force = force },
                TimeSpan.FromSeconds(60)).ConfigureAwait(true);

            if (!result.Succeeded)
            {
                // A failed background check stays silent and leaves the shown stage as it was.
                // Only a forced check switches to Failed.
                if (force)
                {
                    _stage = UpdateStage.Failed;
                    // Keeps only the code name; Wording turns it into text when Headline is read.
                    _errorName = result.Error == null ? null : result.Error.CodeName;
                    RaiseEverything();
                }

                return;
            }

            await RefreshAsync().ConfigureAwait(true);
        }

        private async Task DownloadAsync()
        {
            // Download and cancel ignore whether the service accepted; the refreshed status shows
            // the outcome.
            await SendAsync("update.download").ConfigureAwait(true);
        }

        private async Task CancelAsync()
        {
            await SendAsync("update.cancel").ConfigureAwait(true);
        }

        private async Task InstallAsync()
        {
            // InstallStarted fires only when the call succeeded and the service set Accepted; a
            // refusal still refreshes the status.
            bool accepted = await SendAsync("update.install").ConfigureAwait(true);
            if (!accepted)
            {
                return;
            }

            EventHandler handler = InstallStarted;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>Sends a one-shot command and reports whether the service took it up.</summary>
        private async Task<bool> SendAsync(string method)
        {
            // No request body and a 30-second limit, shorter than the check's 60.
            var result = await _channel.CallAsync<UpdateAcceptedPayload>(
                method, null, TimeSpan.FromSeconds(30)).ConfigureAwait(true);

            if (!result.Succeeded)
            {
                // Any failed command moves the panel to Failed, whatever stage it was in.
                _stage = UpdateStage.Failed;
                _errorName = result.Error == null ? null : result.Error.CodeName;
                RaiseEverything();
                return false;
            }

            // Refreshes even when the service declines, so the panel follows the service's stage;
            // a null payload counts as not accepted.
            await RefreshAsync().ConfigureAwait(true);
            return result.Value != null && result.Value.Accepted;
        }

        private string Wording()
        {
            // Looks up the key TextKeys.Error gives for the stored code name, handing
            // Error_Unexpected to Loc.Get as the second key.
            return _loc.Get(TextKeys.Error(_errorName), "Error_Unexpected");
        }

        private static string Megabytes(long bytes)
        {
            // Binary megabytes with one decimal below 10 and none from 10 up: 5,242,880 bytes
            // gives "5.0 MB" and 15,728,640 gives "15 MB", with the current culture's decimal
            // separator.
            double mb = bytes / (1024.0 * 1024.0);
            return mb.ToString(
                mb >= 10 ? "0" : "0.0",
                CultureInfo.CurrentCulture) + " MB";
        }

        private void RaiseCommands()
        {
            Check.RaiseCanExecuteChanged();
            Download.RaiseCanExecuteChanged();
            Install.RaiseCanExecuteChanged();
            Cancel.RaiseCanExecuteChanged();
        }

        private void RaiseEverything()
        {
            // Lists every bindable property by name; a new derived property must be added here or
            // its change is not announced.
            RaiseAll(
                "Stage", "InstalledVersion", "AvailableVersion", "ReleaseNotes", "HasReleaseNotes",
                "Progress", "HasProgress", "ProgressText", "JustUpdated",
                "Headline", "HasProblem", "CanCheck", "CanDownload", "CanInstall", "CanCancel", "ShowBadge");
            RaiseCommands();
        }
    }
}
