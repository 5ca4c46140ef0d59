using System;
using System.IO;
using Brinoto.Core.Errors;
using Brinoto.Core.Updates;
using Brinoto.Platform.ServiceControl;
using Brinoto.Platform.Updates;

namespace Brinoto.Updater
{
    /// <summary>
    /// Entry point of the updater.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Its only mode is <c>--apply</c> and it takes no arguments beyond that: everything it will
    /// act on is the plan the service wrote, and the directories involved are either fixed
    /// product paths under the data root or come from the service's own registration (see
    /// <see cref="InstallDirectoryResolver"/>).
    /// </para>
    /// <para>
    /// Exit codes: 0 applied. 2 wrong usage, no plan, or the installed version could not be
    /// read. 3 the plan was refused or the update was rolled back. 4 the installation was left
    /// broken or an unexpected error occurred.
    /// </para>
    /// </remarks>
    internal static class Program
    {
        private const int ExitSuccess = 0;
        private const int ExitUsageError = 2;
        private const int ExitRolledBack = 3;
        private const int ExitBroken = 4;

        // The applier in use, so an unexpected failure does not overwrite an outcome it has
        // already recorded.
        private static UpdateApplier _applier;

        private static int Main(string[] args)
        {
            // Exactly one argument is accepted, and it must match case-sensitively. Nothing else
            // on the command line can steer the updater.
            if (args == null || args.Length != 1 || args[0] != "--apply")
            {
                WriteUsage();
                return ExitUsageError;
            }

            string dataRoot = DataRoot();
            UpdaterLog log = new UpdaterLog(UpdatePaths.LogPath(dataRoot));

            try
            {
                return Apply(dataRoot, log);
            }
            catch (Exception ex)
            {
                // Record the failure, and an outcome unless the applier already saved one.
                log.Write("Unexpected failure: " + ex.GetType().Name + ": " + ex.Message);

                UpdateApplier applier = _applier;
                // An outcome the applier already saved is kept, so it is not replaced by a generic
                // failure whose version is empty and whose code is 1.
                if (applier == null || !applier.OutcomeRecorded)
                {
                    new UpdateOutcome(UpdateOutcomeKind.RolledBack, string.Empty,
                                      1, UpdateOutcome.Now(DateTime.UtcNow))
                        .TrySave(UpdatePaths.OutcomePath(dataRoot));
                }
                return ExitBroken;
            }
        }

        /// <summary>The real driver: find the plan, validate it, hand it to the applier.</summary>
        private static int Apply(string dataRoot, UpdaterLog log)
        {
            string planPath = UpdatePaths.PlanPath(dataRoot);
            UpdateInstallPlan plan = UpdateInstallPlan.Load(planPath);
            if (plan == null)
            {
                log.Write("There is no plan to carry out.");
                return ExitUsageError;
            }

            // The plan is removed as soon as it has been read, whatever is decided next, so a
            // crash cannot leave an old plan behind to repeat a move.
            TryDelete(planPath);

            // The installed version is read from Brinoto.Service.exe in the directory taken from
            // the registry, not from the plan.
            ProductVersion installed = InstalledVersion(plan, log);
            if (installed == null)
            {
                log.Write("The installed version could not be read.");
                return ExitUsageError;
            }

            // The clock is read once, here, and handed down.
            DateTime now = DateTime.UtcNow;

            ValidatedPlan validated;
            BrinotoError refusal = PlanValidator.Validate(plan, dataRoot, installed, now,
                InstallDirectoryResolver.Resolve, out validated);
            if (refusal != null)
            {
                log.Write("The plan was refused: " + refusal.Code.ToString()
                    + " - " + refusal.TechnicalDetail);
                // A refusal is recorded as RolledBack, with the error code as its number, because
                // nothing has been moved yet.
                new UpdateOutcome(UpdateOutcomeKind.RolledBack, plan.Version,
                                  (int)refusal.Code, UpdateOutcome.Now(now))
                    .TrySave(UpdatePaths.OutcomePath(dataRoot));
                return ExitRolledBack;
            }

            IServiceControlManager manager = new WindowsServiceControlManager();
            UpdateApplier applier = new UpdateApplier(log, manager, dataRoot);
            // The applier is stored before Apply runs, so Main's handler can tell whether an
            // outcome was already recorded.
            _applier = applier;

            UpdateOutcome outcome = applier.Apply(validated, now,
                                                  UpdatePaths.OutcomePath(dataRoot));

            // The interface is relaunched whatever happened.
            applier.RelaunchInterface(validated.Plan.InterfacePath);

            switch (outcome.Kind)
            {
                case UpdateOutcomeKind.Installed:
                    return ExitSuccess;

                case UpdateOutcomeKind.RolledBack:
                    return ExitRolledBack;

                default:
                    return ExitBroken;
            }
        }

        /// <summary>
        /// The version actually installed, as its assembly reports it.
        /// </summary>
        /// <remarks>
        /// Read from the installed service executable rather than taken from the plan.
        /// </remarks>
        private static ProductVersion InstalledVersion(UpdateInstallPlan plan, UpdaterLog log)
        {
            string directory = InstallDirectoryResolver.Resolve(plan.ServiceName);
            if (string.IsNullOrEmpty(directory))
            {
                return null;
            }

            string executable = Path.Combine(directory, "Brinoto.Service.exe");
            try
            {
                // GetAssemblyName reads metadata without loading the file into this process. A
                // file that is not an assembly throws BadImageFormatException.
                Version assembly = System.Reflection.AssemblyName.GetAssemblyName(executable).Version;
                ProductVersion version;
                if (!ProductVersion.TryParse(assembly.ToString(), out version))
                {
                    log.Write("The installed service has a version that cannot be ordered.");
                    return null;
                }
                return version;
            }
            catch (IOException)
            {
                return null;
            }
            catch (BadImageFormatException)
            {
                return null;
            }
            catch (System.Security.SecurityException)
            {
                return null;
            }
        }

        /// <summary>The common application data root, whether or not it exists yet.</summary>
        private static string DataRoot()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                "Brinoto");
        }

        private static void TryDelete(string path)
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
                // The plan is left in place.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Usage goes to standard error and its exit code is 2, the same code as for a missing
        /// plan.
        /// </summary>
        private static void WriteUsage()
        {
            Console.Error.WriteLine("Brinoto updater.");
            Console.Error.WriteLine();
            Console.Error.WriteLine("  Brinoto.Updater.exe --apply");
            Console.Error.WriteLine();
            Console.Error.WriteLine("Carries out the update the Brinoto service has already downloaded and verified.");
            Console.Error.WriteLine("It is started by the service. There is nothing to configure and nothing to pass.");
        }
    }
}
