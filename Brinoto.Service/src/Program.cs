/*
 * Reads one command-line option and either hosts the service, under the service manager or in a
 * console window, or runs a one-shot management command, then turns the outcome into a process
 * exit code. Every management command except status first checks for the Administrators role and
 * returns 4 without it. Install, uninstall and status go through the service control manager and
 * map a PlatformQueryException to 3. Provisioning and removal commands print the lines their
 * helpers return and exit 0 even when those lines carry warnings. Usage text goes to standard
 * error.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Threading;
using Brinoto.Contracts;
using Brinoto.Platform.Access;
using Brinoto.Platform.ServiceControl;
using Brinoto.Service.Ipc;

namespace Brinoto.Service
{
    /// <summary>
    /// Entry point.
    ///
    /// The same executable is both the service host launched by the SCM and
    /// the management tool, so there is exactly one copy of the code to
    /// version and one set of paths to get right:
    ///
    /// <code>
    ///   Brinoto.Service.exe --run-service     launched by the service manager
    ///   Brinoto.Service.exe --console         run the host in this window
    ///   Brinoto.Service.exe --install         register and start the service
    ///   Brinoto.Service.exe --uninstall       stop and remove the service
    ///   Brinoto.Service.exe --status          report whether it is installed
    /// </code>
    ///
    /// Install and uninstall must run elevated: creating a service running as
    /// LocalSystem without that is impossible anyway.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Exit codes returned by Main are 0 for success, 2 for a missing or unknown option, 3 when
        /// a command or the whole run fails, and 4 when a command that needs elevation runs without
        /// administrative rights.
        /// </summary>
        private const int ExitSuccess = 0;
        private const int ExitUsageError = 2;
        private const int ExitCommandFailed = 3;
        private const int ExitNotElevated = 4;

        /// <summary>
        /// Any exception that escapes a command, including kinds the commands do not catch
        /// themselves, is printed to standard error as its type name and message and becomes exit
        /// code 3. A null args array is treated as empty, which prints usage and returns 2.
        /// </summary>
        private static int Main(string[] args)
        {
            try
            {
                return Run(args ?? new string[0]);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Unexpected failure: "
                                        + ex.GetType().Name + ": " + ex.Message);
                return ExitCommandFailed;
            }
        }

        private static int Run(string[] args)
        {
            // Running with no option at all is a usage error, not a request for help, so it exits
            // with 2, while --help and -h print the same text and exit with 0.
            if (args.Length == 0)
            {
                WriteUsage();
                return ExitUsageError;
            }

            // Only the first argument is read and any later ones are ignored. Matching is exact
            // and case-sensitive, so "--Install" falls through to the default branch.
            switch (args[0])
            {
                case "--run-service":
                    // ServiceBase.Run blocks until the service manager stops the service, so the
                    // return below runs only after the service has ended.
                    RunAsService();
                    return ExitSuccess;
                case "--console":
                    return RunInConsole();
                case "--install":
                    return Install();
                case "--uninstall":
                    return Uninstall();
                case "--provision":
                    return Provision();
                case "--deprovision":
                    return Deprovision();
                case "--prepare-uninstall":
                    return PrepareUninstall();
                case "--remove-user-data":
                    return RemoveUserData();
                case "--remove-user-data-if-asked":
                    return RemoveUserDataIfAsked();
                case "--status":
                    return ReportStatus();
                case "--help":
                case "-h":
                    WriteUsage();
                    return ExitSuccess;
                default:
                    Console.Error.WriteLine("Unknown option: " + args[0]);
                    WriteUsage();
                    return ExitUsageError;
            }
        }

        private static void RunAsService()
        {
            ServiceBase.Run(new ServiceBase[] { new BrinotoWindowsService() });
        }

        private static int RunInConsole()
        {
            Console.WriteLine("Brinoto service, console mode. Press Ctrl+C to stop.");
            Console.WriteLine("Contract version " + ContractVersion.Display);

            // The console host gets a sink list holding only the console sink, so its log output
            // appears in this window.
            var sinks = new List<Brinoto.Diagnostics.Logging.ILogSink>
            {
                new ConsoleLogSink()
            };

            using (var host = new ServiceHost("Brinoto.Service",
                                              IpcSecurityPolicy.CreateDefault(),
                                              sinks))
            {
                // The console host passes waitForPipe false, while the service's OnStart passes
                // true.
                host.Start(waitForPipe: false);

                var stopped = new ManualResetEventSlim(false);
                // Setting Cancel stops Ctrl+C from ending the process at once. The handler instead
                // releases the wait below, so control leaves the using block and the host is
                // disposed normally before the method returns.
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stopped.Set();
                };

                stopped.Wait();
                Console.WriteLine("Stopping.");
            }
            return ExitSuccess;
        }

        private static int Install()
        {
            // Elevation is checked before any service manager object is created, so no service
            // manager call is attempted without rights.
            if (!IsElevated())
            {
                Console.Error.WriteLine(
                    "Installing the service requires administrative rights. "
                    + "Run this from an elevated prompt.");
                return ExitNotElevated;
            }

            var manager = new WindowsServiceControlManager();
            // Only PlatformQueryException is mapped here. Any other exception reaches Main and
            // also yields 3.
            try
            {
                var options = new ServiceInstallOptions(
                    ServicePaths.ServiceName,
                    ServicePaths.DisplayName,
                    ServicePaths.ExecutablePath)
                {
                    Description = ServicePaths.Description
                };

                // Install and Start are separate calls. If Start throws after Install has
                // succeeded, the exit code is 3, but the registration already made is not undone
                // here. Start waits at most 30 seconds.
                manager.Install(options);
                Console.WriteLine("Installed " + ServicePaths.ServiceName + ".");

                manager.Start(ServicePaths.ServiceName, TimeSpan.FromSeconds(30));
                Console.WriteLine("Started.");
                return ExitSuccess;
            }
            catch (Brinoto.Platform.PlatformQueryException ex)
            {
                Console.Error.WriteLine(ex.Message);
                return ExitCommandFailed;
            }
        }

        private static int Uninstall()
        {
            if (!IsElevated())
            {
                Console.Error.WriteLine(
                    "Removing the service requires administrative rights. "
                    + "Run this from an elevated prompt.");
                return ExitNotElevated;
            }

            var manager = new WindowsServiceControlManager();
            try
            {
                // This makes a single Uninstall call and does not stop the service itself first.
                manager.Uninstall(ServicePaths.ServiceName);
                Console.WriteLine("Removed " + ServicePaths.ServiceName + ".");
                return ExitSuccess;
            }
            catch (Brinoto.Platform.PlatformQueryException ex)
            {
                Console.Error.WriteLine(ex.Message);
                return ExitCommandFailed;
            }
        }

        private static int Provision()
        {
            if (!IsElevated())
            {
                Console.Error.WriteLine(
                    "Provisioning requires administrative rights. "
                    + "The installer runs this.");
                return ExitNotElevated;
            }

            // Provisioning reports failures as lines instead of throwing, so this command exits 0
            // even when some lines are warnings. Callers must read the output to spot a partial
            // failure.
            ProvisioningReport report = Provisioning.Provision();
            foreach (string line in report.Lines)
            {
                Console.WriteLine(line);
            }
            return ExitSuccess;
        }

        private static int Deprovision()
        {
            if (!IsElevated())
            {
                Console.Error.WriteLine(
                    "Removing the group requires administrative rights. "
                    + "The uninstaller runs this.");
                return ExitNotElevated;
            }

            // Deliberately keeps state and logs. Removal of user data is a
            // separate step.
            ProvisioningReport report = Provisioning.Deprovision();
            // Lines are printed in the order Deprovision produced them, and as with provisioning,
            // warning lines do not change the exit code.
            foreach (string line in report.Lines)
            {
                Console.WriteLine(line);
            }
            return ExitSuccess;
        }

        private static int PrepareUninstall()
        {
            if (!IsElevated())
            {
                Console.Error.WriteLine(
                    "Preparing to uninstall requires administrative rights.");
                return ExitNotElevated;
            }

            // Each line the preparation step returns is printed, and the command exits 0 once
            // elevated, whatever those lines say.
            foreach (string line in UninstallPreparation.Run())
            {
                Console.WriteLine(line);
            }
            return ExitSuccess;
        }

        private static int RemoveUserData()
        {
            if (!IsElevated())
            {
                Console.Error.WriteLine(
                    "Removing the data directory requires administrative rights. "
                    + "The uninstaller runs this.");
                return ExitNotElevated;
            }

            // This removal is unconditional. Unlike the if-asked variant below, no user preference
            // is consulted.
            foreach (string line in UserDataRemoval.Run())
            {
                Console.WriteLine(line);
            }
            return ExitSuccess;
        }

        private static int RemoveUserDataIfAsked()
        {
            if (!IsElevated())
            {
                Console.Error.WriteLine(
                    "Removing the data directory requires administrative rights. "
                    + "The uninstaller runs this.");
                return ExitNotElevated;
            }

            // The gate for servers, subscriptions and settings.
            if (!UninstallPreference.AnyUserAsked())
            {
                // When no user asked, the command still succeeds with exit 0, so an uninstaller
                // can call it every time and let the preference decide.
                Console.WriteLine(
                    "Keeping the servers, subscriptions and settings. "
                    + "Nobody asked for them to be deleted.");
                return ExitSuccess;
            }

            foreach (string line in UserDataRemoval.Run())
            {
                Console.WriteLine(line);
            }
            return ExitSuccess;
        }

        /// <summary>
        /// Status needs no elevation. It prints the service name followed by the string form of
        /// whatever state the manager returns.
        /// </summary>
        private static int ReportStatus()
        {
            try
            {
                var manager = new WindowsServiceControlManager();
                WindowsServiceState state = manager.QueryState(ServicePaths.ServiceName);
                Console.WriteLine(ServicePaths.ServiceName + ": " + state);
                return ExitSuccess;
            }
            catch (Brinoto.Platform.PlatformQueryException ex)
            {
                Console.Error.WriteLine(ex.Message);
                return ExitCommandFailed;
            }
        }

        /// <summary>
        /// Checks the current identity against the built-in Administrators role. A
        /// SecurityException while reading the identity counts as not elevated instead of failing
        /// the command.
        /// </summary>
        private static bool IsElevated()
        {
            try
            {
                using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent())
                {
                    var principal = new System.Security.Principal.WindowsPrincipal(identity);
                    return principal.IsInRole(
                        System.Security.Principal.WindowsBuiltInRole.Administrator);
                }
            }
            catch (System.Security.SecurityException)
            {
                return false;
            }
        }

        private static void WriteUsage()
        {
            // The help text is written to standard error both for usage errors and for --help, and
            // options are grouped by whether a person or the installer runs them.
            string[] lines = new string[]
            {
                "Brinoto service host - contract " + ContractVersion.Display,
                string.Empty,
                "Usage:",
                "  Brinoto.Service.exe --install            Register and start the service (elevated).",
                "  Brinoto.Service.exe --uninstall          Stop and remove the service (elevated).",
                "  Brinoto.Service.exe --status             Report whether the service is installed.",
                "  Brinoto.Service.exe --console            Run in this window, for development.",
                "  Brinoto.Service.exe --run-service        Used by the Service Control Manager.",
                string.Empty,
                "Used by the installer (elevated):",
                "  Brinoto.Service.exe --provision          Data directory, group, signed-in accounts.",
                "  Brinoto.Service.exe --deprovision        Remove the group. User data is kept.",
                "  Brinoto.Service.exe --prepare-uninstall  Disconnect and restore network settings.",
                "  Brinoto.Service.exe --remove-user-data   Delete servers, subscriptions and settings.",
                "  Brinoto.Service.exe --remove-user-data-if-asked",
                "                                             The same, but only if a user asked for it."
            };

            foreach (string line in lines)
            {
                Console.Error.WriteLine(line);
            }
        }
    }
}
