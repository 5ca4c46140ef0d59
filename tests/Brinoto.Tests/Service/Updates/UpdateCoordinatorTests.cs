/*
 * Drives UpdateCoordinator through the same RequestDispatcher and update handlers the service host
 * builds, issuing check, download, cancel, install and status calls and polling status until a
 * busy stage ends. A fake origin serves one signed manifest and writes a fixed package. PlanTaker
 * saves the install plan instead of starting an updater, so the whole check, download and install
 * path runs inside a temporary root that Dispose removes. Other tests cover releases that are
 * older or fail signature checks, a cancelled download, the outcome file an earlier update left
 * behind, and how the real UpdaterLauncher prepares its runner folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Brinoto.Contracts.Messages;
using Brinoto.Core.Errors;
using Brinoto.Core.Updates;
using Brinoto.Diagnostics.Logging;
using Brinoto.Platform.Updates;
using Brinoto.Service.Ipc;
using Brinoto.Service.Updates;
using Brinoto.Tests.Updater;
using Brinoto.Updater;
using Xunit;

namespace Brinoto.Tests.Service.Updates;

public class UpdateCoordinatorTests : IDisposable
{
    /// <summary>
    /// FakeOrigin writes exactly these bytes and Manifest hashes and measures them, so the
    /// manifest's size and SHA-256 match the download.
    /// </summary>
    private static readonly byte[] Package = Encoding.UTF8.GetBytes("package of 1.1.0");

    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own uniquely named root
    /// and tests never share directories.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "brinoto-updates-" + Guid.NewGuid().ToString("N"));
    private readonly string _dataRoot;
    private readonly string _install;
    private readonly ProductVersion _installed;

    public UpdateCoordinatorTests()
    {
        _dataRoot = Path.Combine(_root, "data");
        _install = Path.Combine(_root, "app");
        Directory.CreateDirectory(_install);
        ProductVersion.TryParse("1.0.0.0", out _installed);
    }

    public void Dispose()
    {
        // Recursive delete of the whole root; an IOException from a file still in use is ignored
        // so cleanup cannot fail the test.
        try
        {
            Directory.Delete(_root, true);
        }
        catch (IOException)
        {
        }
    }

    [Fact]
    public void ANewerSignedReleaseIsFoundDownloadedAndHandedToTheUpdater()
    {
        // Every file PlanValidator requires must exist in the install directory, or the plan saved
        // at the end would fail validation.
        foreach (string name in PlanValidator.RequiredFiles)
        {
            File.WriteAllText(Path.Combine(_install, name), "installed");
        }

        FakeOrigin origin = new FakeOrigin(Manifest("1.1.0"));
        // The coordinator trusts the scene's public key, which matches the private key the
        // manifest was signed with.
        UpdateCoordinator coordinator = Coordinator(origin, UpdateScene.PublicKey);
        RequestDispatcher dispatcher = Dispatcher(coordinator);

        Assert.Equal(UpdateStage.Idle, Status(dispatcher).Stage);
        // Accepted only says the request was taken; the outcome appears later through status,
        // which is why Settled polls for it.
        Assert.True(Accepted(dispatcher, "update.check", "{\"force\":true}"));
        UpdateStatusPayload found = Settled(dispatcher);
        Assert.Equal(UpdateStage.UpdateAvailable, found.Stage);
        Assert.Equal("1.1.0", found.AvailableVersion);
        Assert.Equal("Fixes", found.ReleaseNotes);

        Assert.True(Accepted(dispatcher, "update.download", null));
        Assert.Equal(UpdateStage.ReadyToInstall, Settled(dispatcher).Stage);
        // The download must land at the path UpdatePaths derives from the data root, the version
        // and the manifest's file name.
        string package = UpdatePaths.PackagePath(_dataRoot, "1.1.0", "brinoto-1.1.0.zip");
        Assert.Equal(package, origin.Destination);

        Assert.True(Accepted(dispatcher, "update.install", null));
        Assert.Equal(UpdateStage.Restarting, Settled(dispatcher).Stage);

        // The plan the service handed over is one the updater accepts.
        UpdateInstallPlan plan = UpdateInstallPlan.Load(UpdatePaths.PlanPath(_dataRoot));
        Assert.Equal(package, plan.PackagePath);
        // PlanTaker builds the interface path from the install directory and
        // UpdaterLauncher.InterfaceFileName.
        Assert.Equal(Path.Combine(_install, "Brinoto.exe"), plan.InterfacePath);
        ValidatedPlan validated;
        // A null result means the plan passed. The name resolver maps any service name to this
        // install directory, and the real clock is used because the plan was created moments
        // before.
        Assert.Null(PlanValidator.Validate(plan, _dataRoot, _installed, DateTime.UtcNow, name => _install,
            UpdateScene.PublicKey, UpdateScene.Fingerprint, out validated));
        coordinator.Dispose();
    }

    [Fact]
    public void TheLauncherFillsTheRunnerFolderAndRefusesAnInstallationWithoutTheUpdater()
    {
        // The launcher writes its runner files into the directory that holds this plan path, which
        // is _root/runner.
        string planPath = Path.Combine(_root, "runner", "plan.json");
        var launcher = new UpdaterLauncher(_install);
        var plan = new UpdateInstallPlan { Version = "1.1.0" };

        // With none of the runner files in the install directory, the launcher reports
        // RuntimeFileMissing.
        Assert.Equal(ErrorCode.RuntimeFileMissing, launcher.Launch(plan, planPath).Code);

        foreach (string name in UpdaterLauncher.RunnerFiles)
        {
            // Each runner file contains its own name, so the copy check below can tell the files
            // apart.
            File.WriteAllText(Path.Combine(_install, name), name);
        }

        // The copied files are not a runnable program here, so only the preparation is checked.
        launcher.Launch(plan, planPath);
        foreach (string name in UpdaterLauncher.RunnerFiles)
        {
            Assert.Equal(name, File.ReadAllText(Path.Combine(_root, "runner", name)));
        }
        // The plan is saved at planPath as part of the preparation, before any process would run.
        Assert.Equal("1.1.0", UpdateInstallPlan.Load(planPath).Version);
    }

    [Theory]
    [InlineData("older", UpdateStage.UpToDate, ErrorCode.None)]
    [InlineData("tampered", UpdateStage.Failed, ErrorCode.UpdateSignatureInvalid)]
    [InlineData("no key", UpdateStage.Failed, ErrorCode.UpdateSignatureInvalid)]
    public void AReleaseThatIsNotNewerOrNotTrustedIsNotOffered(string kind, UpdateStage stage, ErrorCode error)
    {
        // "older" offers a version below the installed one; "tampered" changes the text after
        // signing; "no key" keeps a valid manifest but gives the coordinator no key to check it
        // with.
        string manifest = Manifest(kind == "older" ? "0.9.0" : "1.1.0", tampered: kind == "tampered");
        // The cast to a nullable type gives the conditional a common type, so null can be passed
        // as the key.
        UpdateCoordinator coordinator = Coordinator(new FakeOrigin(manifest), kind == "no key" ? (RSAParameters?)null : UpdateScene.PublicKey);
        RequestDispatcher dispatcher = Dispatcher(coordinator);

        Assert.True(Accepted(dispatcher, "update.check", "{\"force\":true}"));
        UpdateStatusPayload status = Settled(dispatcher);

        Assert.Equal(stage, status.Stage);
        Assert.Null(status.AvailableVersion);
        // The payload's error code is a nullable int: an older release ends UpToDate with no
        // error, while both untrusted cases report UpdateSignatureInvalid.
        Assert.Equal(error == ErrorCode.None ? (int?)null : (int)error, status.ErrorCode);
        // With nothing on offer, a download request is not accepted.
        Assert.False(Accepted(dispatcher, "update.download", null));
        coordinator.Dispose();
    }

    [Fact]
    public void ACancelledDownloadLeavesTheReleaseOnOffer()
    {
        // HoldDownload makes DownloadPackage block until the token is cancelled.
        FakeOrigin origin = new FakeOrigin(Manifest("1.1.0")) { HoldDownload = true };
        UpdateCoordinator coordinator = Coordinator(origin, UpdateScene.PublicKey);
        RequestDispatcher dispatcher = Dispatcher(coordinator);
        Accepted(dispatcher, "update.check", "{\"force\":true}");
        Settled(dispatcher);

        Assert.True(Accepted(dispatcher, "update.download", null));
        // Waits until the download is running inside the origin, so the cancel interrupts a
        // running download instead of arriving before it starts.
        Assert.True(origin.Downloading.Wait(TimeSpan.FromSeconds(30)));
        Assert.True(Accepted(dispatcher, "update.cancel", null));

        UpdateStatusPayload status = Settled(dispatcher);
        // After cancellation the stage returns to UpdateAvailable with no error, so the same
        // release can be downloaded again.
        Assert.Equal(UpdateStage.UpdateAvailable, status.Stage);
        Assert.Null(status.ErrorCode);
        coordinator.Dispose();
    }

    [Theory]
    [InlineData(UpdateOutcomeKind.Installed, 0, UpdateStage.UpToDate, null)]
    [InlineData(UpdateOutcomeKind.RolledBack, (int)ErrorCode.UpdateServiceStartFailed, UpdateStage.Failed, (int)ErrorCode.UpdateServiceStartFailed)]
    [InlineData(UpdateOutcomeKind.Broken, (int)ErrorCode.UpdateRollbackFailed, UpdateStage.Failed, (int)ErrorCode.UpdateRollbackFailed)]
    public void WhatTheUpdaterLeftIsReportedOnceAfterTheRestart(UpdateOutcomeKind kind, int code, UpdateStage stage, int? error)
    {
        // Writes the outcome file the updater would leave behind before the coordinator is
        // created, as after a restart.
        new UpdateOutcome(kind, "1.1.0", code, UpdateOutcome.Now(DateTime.UtcNow)).TrySave(UpdatePaths.OutcomePath(_dataRoot));

        UpdateCoordinator coordinator = Coordinator(new FakeOrigin(Manifest("1.1.0")), UpdateScene.PublicKey);
        UpdateStatusPayload status = Status(Dispatcher(coordinator));

        Assert.Equal(stage, status.Stage);
        Assert.Equal(error, status.ErrorCode);
        Assert.Equal(kind == UpdateOutcomeKind.Installed, status.JustUpdated);
        // By the first status call the outcome has been read and its file deleted, so it is
        // reported once only.
        Assert.False(File.Exists(UpdatePaths.OutcomePath(_dataRoot)));
        coordinator.Dispose();
    }

    private UpdateCoordinator Coordinator(IUpdateOriginClient origin, RSAParameters? key)
    {
        // The fingerprint is computed only when a key is given; with no key both key and
        // fingerprint are null.
        return new UpdateCoordinator(origin, _dataRoot, _installed, new Logger("test", new List<ILogSink>()),
            () => null, new PlanTaker(_install),
            publicKey: key, fingerprint: key.HasValue ? UpdateReleasePolicy.Fingerprint(key.Value) : null);
    }

    /// <summary>The update handlers and the dispatcher, built as the service host builds them.</summary>
    private static RequestDispatcher Dispatcher(UpdateCoordinator coordinator)
    {
        // Each handler reaches the coordinator through a lambda; the three UpdateActionHandlers
        // differ only in their action.
        return new RequestDispatcher(new List<IRequestHandler>
        {
            new UpdateStatusHandler(() => coordinator),
            new UpdateCheckHandler(() => coordinator),
            new UpdateActionHandler(() => coordinator, UpdateActionHandler.UpdateAction.Download),
            new UpdateActionHandler(() => coordinator, UpdateActionHandler.UpdateAction.Cancel),
            new UpdateActionHandler(() => coordinator, UpdateActionHandler.UpdateAction.Install),
        }, new Logger("test", new List<ILogSink>()));
    }

    private static RequestResult Call(RequestDispatcher dispatcher, string method, string payload)
    {
        // Asserts that dispatch succeeded, so a rejected request fails here with a clear assertion
        // instead of a cast error in the caller.
        RequestResult result = dispatcher.Dispatch(method, payload, new RequestContext("test", "tester", new Subscriber()));
        Assert.True(result.Succeeded);
        return result;
    }

    private static bool Accepted(RequestDispatcher dispatcher, string method, string payload)
    {
        // The cast holds for the check, download, cancel and install handlers, which answer with
        // UpdateAcceptedPayload.
        return ((UpdateAcceptedPayload)Call(dispatcher, method, payload).Payload).Accepted;
    }

    private static UpdateStatusPayload Status(RequestDispatcher dispatcher)
    {
        return (UpdateStatusPayload)Call(dispatcher, "update.status", null).Payload;
    }

    /// <summary>
    /// Polls every 20 ms while the stage is Checking, Downloading, Verifying or Installing, for at
    /// most 30 seconds. It returns the last status even if still busy, so a stuck stage fails the
    /// caller's stage assertion.
    /// </summary>
    private static UpdateStatusPayload Settled(RequestDispatcher dispatcher)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(30);
        UpdateStatusPayload status = Status(dispatcher);
        while (DateTime.UtcNow < deadline && (status.Stage == UpdateStage.Checking || status.Stage == UpdateStage.Downloading
            || status.Stage == UpdateStage.Verifying || status.Stage == UpdateStage.Installing))
        {
            Thread.Sleep(20);
            status = Status(dispatcher);
        }
        return status;
    }

    private static string Manifest(string version, bool tampered = false)
    {
        string sha;
        using (SHA256 hasher = SHA256.Create())
        {
            // Yields uppercase hex without separators: bytes 0xAB, 0x01 become "AB-01" from
            // BitConverter, then "AB01" once the dashes are removed.
            sha = BitConverter.ToString(hasher.ComputeHash(Package)).Replace("-", string.Empty);
        }
        // The file name follows the same pattern the first test expects in the package path.
        return UpdateScene.Manifest(version, "brinoto-" + version + ".zip", Package.Length, sha, tampered: tampered);
    }

    /// <summary>An update origin serving one manifest and its package, as the HTTPS client would.</summary>
    private sealed class FakeOrigin : IUpdateOriginClient
    {
        private readonly string _manifest;
        public readonly ManualResetEventSlim Downloading = new ManualResetEventSlim();
        public bool HoldDownload;
        public string Destination;

        public FakeOrigin(string manifest)
        {
            _manifest = manifest;
        }

        public ManifestFetchResult FetchManifest(CancellationToken cancellationToken)
        {
            return ManifestFetchResult.Success(_manifest);
        }

        public PackageDownloadResult DownloadPackage(UpdateOffer offer, string destination, Action<DownloadProgress> progress, CancellationToken cancellationToken)
        {
            Destination = destination;
            Downloading.Set();
            // Waits up to 30 seconds for cancellation; WaitOne returns true only if the token was
            // cancelled, which yields a cancelled failure, while a timeout falls through to a
            // normal download.
            if (HoldDownload && cancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(30)))
            {
                return PackageDownloadResult.Failure(ErrorCode.OperationCancelled, "The download was cancelled.");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            File.WriteAllBytes(destination, Package);
            // A single progress report covering the whole package.
            progress(new DownloadProgress(Package.Length, offer.Size));
            // The written file is checked against the offer's size and hash; null means both
            // matched.
            BrinotoError integrity = PackageIntegrity.Check(destination, offer.Size, offer.Sha256);
            return integrity == null ? PackageDownloadResult.Success(destination) : PackageDownloadResult.Failure(integrity);
        }
    }

    /// <summary>
    /// Saves the plan where the updater reads it, without starting the updater: a started updater
    /// works on the machine's own data root, not on this test's.
    /// </summary>
    private sealed class PlanTaker : IUpdateLauncher
    {
        public PlanTaker(string installDirectory)
        {
            InstallDirectory = installDirectory;
        }

        public string InstallDirectory { get; }

        public string InterfacePath => Path.Combine(InstallDirectory, UpdaterLauncher.InterfaceFileName);

        public BrinotoError Launch(UpdateInstallPlan plan, string planPath)
        {
            // The plan is saved where the coordinator asked; returning null reports no launch
            // error.
            plan.Save(planPath);
            return null;
        }
    }

    private sealed class Subscriber : IEventSubscriber
    {
        /// <summary>
        /// Records subscriptions in order; Unsubscribe removes the first matching entry.
        /// </summary>
        public IList<string> Topics { get; } = new List<string>();

        public void Subscribe(string topic)
        {
            Topics.Add(topic);
        }

        public void Unsubscribe(string topic)
        {
            Topics.Remove(topic);
        }
    }
}
