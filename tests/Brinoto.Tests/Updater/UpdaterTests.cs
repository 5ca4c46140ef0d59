/*
 * Tests the updater in two ways. It runs the built updater executable to check its argument
 * handling. It also drives UpdateApplier on UpdateScene plans, with RecordingServices and
 * FixedHealth, for a successful install, rollbacks after each kind of failure, and PlanValidator's
 * refusals. Install and rollback tests check the sequence of service calls, the files left in the
 * install directory and the outcome file. Refusal tests alter one thing in the scene and expect a
 * specific error code, a detail phrase and no validated plan.
 */
using System;
using System.IO;
using Brinoto.Core.Errors;
using Brinoto.Core.Updates;
using Brinoto.Platform.ServiceControl;
using Brinoto.Platform.Updates;
using Brinoto.Updater;
using Xunit;

namespace Brinoto.Tests.Updater;

public class UpdaterTests
{
    /// <summary>
    /// The updater's log goes into the scene root, so Dispose removes it together with everything
    /// else.
    /// </summary>
    private static UpdateApplier Applier(UpdateScene scene, RecordingServices services, FixedHealth health)
    {
        return new UpdateApplier(new UpdaterLog(Path.Combine(scene.Root, "updater.log")), services, health, scene.DataRoot);
    }

    /// <summary>
    /// The built updater started as the service starts it. With --apply it looks for the plan under
    /// the machine's common data folder, where a test machine has none.
    /// </summary>
    [Theory]
    [InlineData("", "Brinoto.Updater.exe --apply")]
    [InlineData("--apply", "There is no plan to carry out.")]
    public void TheUpdaterWithoutItsArgumentOrWithoutAPlanExitsWith2(string argument, string said)
    {
        var (exit, output, error) = BuiltProgram.Run("Brinoto.Updater.exe", argument);

        Assert.Equal(2, exit);
        // Output and error are combined, so the check passes whichever stream the message went to.
        Assert.Contains(said, output + error);
    }

    [Fact]
    public void AValidatedPlanIsAppliedAndTheNewServiceAnswers()
    {
        using (UpdateScene scene = new UpdateScene())
        {
            ValidatedPlan validated;
            // The unmodified scene validates: a null error.
            Assert.Null(scene.Validate(out validated));
            Assert.Equal("1.1.0", validated.Offer.Version.Text);

            RecordingServices services = new RecordingServices();
            UpdateApplier applier = Applier(scene, services, new FixedHealth());
            // Uses the scene clock and writes the outcome file where the service would look for
            // it.
            UpdateOutcome outcome = applier.Apply(validated, scene.Now, scene.OutcomePath);

            Assert.Equal(UpdateOutcomeKind.Installed, outcome.Kind);
            Assert.True(applier.OutcomeRecorded);
            // Query and stop the old service, then start the new one; because the health check
            // answers, no further calls follow.
            Assert.Equal(new[] { "query", "stop", "start" }, services.Calls);
            Assert.Equal("new", scene.Read("Brinoto.Service.exe"));
            Assert.Equal("new", scene.Read(Path.Combine("engines", "readme.txt")));
            // Backup, staging and package go once the new service has answered.
            Assert.Empty(Directory.GetFileSystemEntries(UpdatePaths.BackupDirectory(scene.DataRoot)));
            Assert.False(Directory.Exists(UpdatePaths.StagingDirectory(scene.DataRoot)));
            Assert.False(File.Exists(scene.Plan.PackagePath));

            UpdateOutcome saved = UpdateOutcome.Load(scene.OutcomePath);
            Assert.Equal(UpdateOutcomeKind.Installed, saved.Kind);
            Assert.Equal("1.1.0", saved.Version);
        }
    }

    [Theory]
    [InlineData("unhealthy", ErrorCode.UpdateServiceStartFailed, "query stop start query stop start")]
    [InlineData("start fails", ErrorCode.UpdateServiceStartFailed, "query stop start query start")]
    [InlineData("stop fails", ErrorCode.UpdateServiceStopFailed, "query stop")]
    [InlineData("package altered", ErrorCode.UpdateSizeMismatch, "")]
    public void AFailedUpdateLeavesThePreviousInstallationRunning(string fault, ErrorCode cause, string calls)
    {
        using (UpdateScene scene = new UpdateScene())
        {
            ValidatedPlan validated;
            Assert.Null(scene.Validate(out validated));
            // With FailStarts at 1 only the first start, of the new build, throws, so the start
            // during rollback succeeds.
            RecordingServices services = new RecordingServices { FailStop = fault == "stop fails", FailStarts = fault == "start fails" ? 1 : 0 };
            if (fault == "package altered")
            {
                // One extra byte makes the package size differ from the manifest, so the failure
                // occurs before any service call and the call list stays empty.
                File.AppendAllText(scene.Plan.PackagePath, "x");
            }

            UpdateOutcome outcome = Applier(scene, services, new FixedHealth { Answers = fault != "unhealthy" })
                .Apply(validated, scene.Now, scene.OutcomePath);

            Assert.Equal(UpdateOutcomeKind.RolledBack, outcome.Kind);
            Assert.Equal((int)cause, outcome.ErrorCode);
            // "unhealthy": query stop start for the new build, then query stop start again to
            // restore the old one. "start fails": query stop start, then query start, because the
            // service is already stopped. "stop fails": query stop only.
            Assert.Equal(calls, string.Join(" ", services.Calls));
            Assert.Equal(WindowsServiceState.Running, services.State);
            foreach (string name in PlanValidator.RequiredFiles)
            {
                // Every required file holds the old contents again after rollback.
                Assert.Equal("old", scene.Read(name));
            }
            Assert.Equal((int)cause, UpdateOutcome.Load(scene.OutcomePath).ErrorCode);
        }
    }

    [Theory]
    [InlineData("too old", ErrorCode.UpdateInstallFailed, "older than")]
    [InlineData("dated ahead", ErrorCode.UpdateInstallFailed, "in the future")]
    [InlineData("other version", ErrorCode.UpdateInstallFailed, "different versions")]
    [InlineData("not newer", ErrorCode.UpdateInstallFailed, "would install")]
    [InlineData("built-in trust", ErrorCode.UpdateSignatureInvalid, "key")]
    [InlineData("package elsewhere", ErrorCode.UpdateInstallFailed, "outside the service download directory")]
    [InlineData("package gone", ErrorCode.UpdatePackageMoveFailed, "not there")]
    [InlineData("other directory", ErrorCode.UpdateInstallFailed, "does not run from")]
    [InlineData("unregistered", ErrorCode.UpdateInstallFailed, "service registration")]
    [InlineData("drive root", ErrorCode.UpdateInstallFailed, "drive root")]
    [InlineData("in data root", ErrorCode.UpdateInstallFailed, "inside the data root")]
    [InlineData("incomplete", ErrorCode.UpdateInstallFailed, "missing Brinoto.Updater.exe")]
    [InlineData("interface elsewhere", ErrorCode.UpdateInstallFailed, "interface outside")]
    public void APlanIsRefusedBeforeAnythingMoves(string fault, ErrorCode code, string detail)
    {
        // The "not newer" case offers 1.0.0, equal to the installed version.
        using (UpdateScene scene = new UpdateScene(fault == "not newer" ? "1.0.0" : "1.1.0"))
        {
            UpdateInstallPlan plan = scene.Plan;
            string fileName = Path.GetFileName(plan.PackagePath);
            ValidatedPlan validated = null;
            BrinotoError error = null;
            switch (fault)
            {
                // A plan created 31 minutes before the scene clock is refused as too old; one
                // dated 6 minutes ahead is refused as coming from the future.
                case "too old": plan.CreatedAt = UpdateOutcome.Now(scene.Now.AddMinutes(-31)); break;
                case "dated ahead": plan.CreatedAt = UpdateOutcome.Now(scene.Now.AddMinutes(6)); break;
                case "other version": plan.Version = "1.2.0"; break;
                case "built-in trust":
                    // This overload takes no key or fingerprint, and the test-signed manifest is
                    // then refused with UpdateSignatureInvalid.
                    error = PlanValidator.Validate(plan, scene.DataRoot, scene.Installed, scene.Now, name => scene.Install, out validated);
                    Assert.Null(validated);
                    break;
                case "package elsewhere":
                    // An identical copy outside the download directory, so only the package's
                    // location is wrong.
                    File.Copy(plan.PackagePath, Path.Combine(scene.Root, fileName));
                    plan.PackagePath = Path.Combine(scene.Root, fileName);
                    break;
                case "package gone": File.Delete(plan.PackagePath); break;
                case "other directory": scene.Resolved = Path.Combine(scene.Root, "elsewhere"); break;
                case "unregistered": plan.ServiceName = "Other"; break;
                // Both the plan and the resolution point at the drive root, so only the drive-root
                // rule fails.
                case "drive root": scene.Resolved = plan.InstallDirectory = Path.GetPathRoot(scene.Root); break;
                case "in data root":
                    // The install directory is moved inside the data root, and the resolution and
                    // interface path follow it, so only the nesting rule fails.
                    scene.Resolved = plan.InstallDirectory = Path.Combine(scene.DataRoot, "app");
                    Directory.Move(scene.Install, plan.InstallDirectory);
                    plan.InterfacePath = Path.Combine(plan.InstallDirectory, "Brinoto.exe");
                    break;
                case "incomplete": File.Delete(Path.Combine(scene.Install, "Brinoto.Updater.exe")); break;
                case "interface elsewhere": plan.InterfacePath = Path.Combine(scene.Root, "Brinoto.exe"); break;
            }

            // Keeps the error from the overload case; every other case validates here.
            error = error ?? scene.Validate(out validated);

            Assert.NotNull(error);
            Assert.Null(validated);
            Assert.Equal(code, error.Code);
            Assert.Contains(detail, error.TechnicalDetail);
        }
    }
}
