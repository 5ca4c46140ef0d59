/*
 * Drives the service control manager one service at a time. Install, Configure and Uninstall work
 * through advapi32 handles from OpenManager and OpenExisting, each closed in a finally block,
 * while QueryState, Start and Stop use ServiceController. Install registers the service and then
 * calls Configure, which opens the service again and lets ApplyConfiguration set the description
 * and restart policy. Uninstall stops the service before deleting it. Native failures become
 * PlatformQueryException through Refused, with a Win32Exception as the cause, and
 * ServiceController failures go through Failed; QueryState alone answers a missing service with
 * NotInstalled instead of throwing.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Brinoto.Platform.Interop;

namespace Brinoto.Platform.ServiceControl
{
    /// <summary>
    /// The service control manager of this machine. Registration, removal and the restart
    /// policy go through advapi32; state, start and stop through ServiceController.
    /// </summary>
    public sealed class WindowsServiceControlManager : IServiceControlManager
    {
        /// <summary>How long <see cref="Uninstall"/> waits for a running service to stop before removing it.</summary>
        private static readonly TimeSpan UninstallStopTimeout = TimeSpan.FromSeconds(30);

        /// <summary>The number of failures answered with a restart; the restart policy repeats the last one.</summary>
        private const int RestartActionCount = 3;

        /// <summary>
        /// Registers the service to start automatically as LocalSystem, launched with
        /// --run-service, and applies its description and restart policy.
        /// </summary>
        public void Install(ServiceInstallOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException("options");
            }

            // The manager handle needs create-service rights here; the finally block closes it
            // even when CreateService fails.
            IntPtr manager = OpenManager(NativeMethods.ScManagerConnect | NativeMethods.ScManagerCreateService);
            try
            {
                // The path is quoted so that spaces in it, as in C:\Program Files\..., are not
                // split into separate arguments when the command line is parsed.
                string commandLine = "\"" + options.ExecutablePath + "\" --run-service";
                // No account name means LocalSystem.
                IntPtr service = NativeMethods.CreateService(manager, options.ServiceName, options.DisplayName,
                    NativeMethods.ServiceQueryStatus,
                    NativeMethods.ServiceWin32OwnProcess, NativeMethods.ServiceAutoStart, NativeMethods.ServiceErrorNormal,
                    commandLine, null, IntPtr.Zero, null, null, null);
                if (service == IntPtr.Zero)
                {
                    // The error code is read while the throw expression is evaluated, which is
                    // before the finally block's CloseServiceHandle runs and could replace it.
                    throw Refused("The service " + options.ServiceName + " could not be installed", Marshal.GetLastWin32Error());
                }

                // This handle only confirms that the service was created, so it is closed at once;
                // Configure opens its own.
                NativeMethods.CloseServiceHandle(service);
            }
            finally
            {
                NativeMethods.CloseServiceHandle(manager);
            }

            // This runs after the manager handle is closed. If it throws, the service stays
            // registered without its description or restart policy, and Configure can be called
            // again on its own.
            Configure(options);
        }

        /// <summary>
        /// Applies the description and the restart policy to a service that is already
        /// registered.
        /// </summary>
        public void Configure(ServiceInstallOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException("options");
            }

            // Connect rights are enough on the manager; the rights that matter are requested on
            // the service handle.
            IntPtr manager = OpenManager(NativeMethods.ScManagerConnect);
            try
            {
                // SERVICE_START is needed as well: Windows refuses a restart action from a caller
                // that could not start the service itself.
                IntPtr service = OpenExisting(manager, options.ServiceName,
                    NativeMethods.ServiceChangeConfig | NativeMethods.ServiceStart);
                // Nested try blocks close the service handle first and the manager handle last,
                // whichever step throws.
                try
                {
                    ApplyConfiguration(service, options);
                }
                finally
                {
                    NativeMethods.CloseServiceHandle(service);
                }
            }
            finally
            {
                NativeMethods.CloseServiceHandle(manager);
            }
        }

        /// <summary>Stops the service if it runs, then removes its registration.</summary>
        public void Uninstall(string serviceName)
        {
            RequireName(serviceName);

            IntPtr manager = OpenManager(NativeMethods.ScManagerConnect);
            try
            {
                // Opening the service first makes a missing service fail here with the "could not
                // be opened" message. Delete access is what DeleteService needs.
                IntPtr service = OpenExisting(manager, serviceName,
                    NativeMethods.StandardDelete | NativeMethods.ServiceStop | NativeMethods.ServiceQueryStatus);
                try
                {
                    // For a service that is already stopped this returns at once. If the service
                    // does not stop within 30 seconds it throws, and the registration is left in
                    // place.
                    Stop(serviceName, UninstallStopTimeout);
                    // DeleteService only marks the service; the service control manager removes it
                    // once every handle, this one included, is closed.
                    if (!NativeMethods.DeleteService(service))
                    {
                        int error = Marshal.GetLastWin32Error();
                        // Already marked by an earlier attempt: it goes once its last handle closes.
                        if (error != NativeMethods.ErrorServiceMarkedForDelete)
                        {
                            throw Refused("The service " + serviceName + " could not be removed", error);
                        }
                    }
                }
                finally
                {
                    NativeMethods.CloseServiceHandle(service);
                }
            }
            finally
            {
                NativeMethods.CloseServiceHandle(manager);
            }
        }

        /// <inheritdoc />
        public WindowsServiceState QueryState(string serviceName)
        {
            RequireName(serviceName);

            using (ServiceController controller = new ServiceController(serviceName))
            {
                try
                {
                    // Map keeps only four states, so Paused, PausePending and ContinuePending come
                    // back as Unknown.
                    return Map(controller.Status);
                }
                catch (InvalidOperationException exception)
                {
                    // Only a service that does not exist becomes NotInstalled; any other failure,
                    // such as access denied, is thrown through Failed.
                    if (IsMissing(exception))
                    {
                        return WindowsServiceState.NotInstalled;
                    }

                    throw Failed("The state of the service " + serviceName + " could not be read", exception);
                }
            }
        }

        /// <inheritdoc />
        public void Start(string serviceName, TimeSpan timeout)
        {
            Change(serviceName, timeout, true);
        }

        /// <inheritdoc />
        public void Stop(string serviceName, TimeSpan timeout)
        {
            Change(serviceName, timeout, false);
        }

        /// <summary>
        /// Starts or stops the service and waits for it to get there. A service still in the
        /// opposite transition (stopping when it is to start, starting when it is to stop) does
        /// not accept the request until that transition has finished.
        /// </summary>
        private static void Change(string serviceName, TimeSpan timeout, bool start)
        {
            RequireName(serviceName);

            ServiceControllerStatus target = start ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
            using (ServiceController controller = new ServiceController(serviceName))
            {
                try
                {
                    // The status is read once and every check below compares against this
                    // snapshot, not against a fresh read.
                    ServiceControllerStatus status = controller.Status;
                    if (status == target)
                    {
                        return;
                    }

                    // Starting while the service is StopPending first waits for Stopped. Each wait
                    // gets the whole timeout, so with 30 seconds the call can take up to about 60
                    // seconds in all.
                    if (status == (start ? ServiceControllerStatus.StopPending : ServiceControllerStatus.StartPending))
                    {
                        controller.WaitForStatus(start ? ServiceControllerStatus.Stopped : ServiceControllerStatus.Running, timeout);
                    }

                    // A service already moving toward the target gets no new command and is only
                    // waited for. After the wait above, status still holds StopPending, so a start
                    // request does send Start.
                    if (status != (start ? ServiceControllerStatus.StartPending : ServiceControllerStatus.StopPending))
                    {
                        if (start)
                        {
                            controller.Start();
                        }
                        else
                        {
                            controller.Stop();
                        }
                    }

                    controller.WaitForStatus(target, timeout);
                }
                catch (System.ServiceProcess.TimeoutException exception)
                {
                    // The seconds are truncated for the message, so a timeout of 2.9 seconds is
                    // reported as 2.
                    throw new PlatformQueryException(string.Format(CultureInfo.InvariantCulture,
                        "The service {0} did not {1} within {2} seconds.", serviceName, start ? "start" : "stop",
                        (int)timeout.TotalSeconds), exception);
                }
                catch (InvalidOperationException exception)
                {
                    throw Failed("The service " + serviceName + " could not be " + (start ? "started" : "stopped"), exception);
                }
            }
        }

        /// <summary>
        /// The description, and a restart after each of the first failures with the configured
        /// delay; the failure count resets after the configured period without one.
        /// </summary>
        private static void ApplyConfiguration(IntPtr service, ServiceInstallOptions options)
        {
            NativeMethods.ServiceDescription description = new NativeMethods.ServiceDescription();
            // A null description is sent as an empty string.
            description.Description = options.Description ?? string.Empty;
            if (!NativeMethods.ChangeServiceConfig2(service, NativeMethods.ServiceConfigDescription, ref description))
            {
                throw Refused("The description of the service " + options.ServiceName + " could not be set",
                    Marshal.GetLastWin32Error());
            }

            int actionSize = Marshal.SizeOf(typeof(NativeMethods.ScAction));
            // One unmanaged block holds the three ScAction structures back to back. The finally
            // block frees it even when ChangeServiceConfig2 fails.
            IntPtr actions = Marshal.AllocHGlobal(actionSize * RestartActionCount);
            try
            {
                for (int i = 0; i < RestartActionCount; i++)
                {
                    NativeMethods.ScAction action = new NativeMethods.ScAction();
                    action.Type = NativeMethods.ScActionRestart;
                    // The delay is in milliseconds, clamped to the uint range, and fractions are
                    // dropped: 90 seconds gives 90000, and a negative delay gives 0. Every action
                    // gets the same delay.
                    action.Delay = (uint)Math.Max(0d, Math.Min(uint.MaxValue, options.RestartDelay.TotalMilliseconds));
                    // The action at index i starts i * actionSize bytes into the block. fDeleteOld
                    // is false because the block is newly allocated and holds no earlier
                    // structure.
                    Marshal.StructureToPtr(action, new IntPtr(actions.ToInt64() + i * actionSize), false);
                }

                NativeMethods.ServiceFailureActions failure = new NativeMethods.ServiceFailureActions();
                // The reset period is in seconds with the same clamping, so one day gives 86400.
                failure.ResetPeriod = (uint)Math.Max(0d, Math.Min(uint.MaxValue, options.FailureResetPeriod.TotalSeconds));
                failure.ActionCount = RestartActionCount;
                failure.Actions = actions;
                if (!NativeMethods.ChangeServiceConfig2(service, NativeMethods.ServiceConfigFailureActions, ref failure))
                {
                    throw Refused("The restart policy of the service " + options.ServiceName + " could not be set",
                        Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                Marshal.FreeHGlobal(actions);
            }
        }

        private static IntPtr OpenManager(uint access)
        {
            IntPtr manager = NativeMethods.OpenSCManager(null, null, access);
            if (manager == IntPtr.Zero)
            {
                throw Refused("The service control manager could not be opened", Marshal.GetLastWin32Error());
            }

            return manager;
        }

        private static IntPtr OpenExisting(IntPtr manager, string serviceName, uint access)
        {
            IntPtr service = NativeMethods.OpenService(manager, serviceName, access);
            if (service == IntPtr.Zero)
            {
                throw Refused("The service " + serviceName + " could not be opened", Marshal.GetLastWin32Error());
            }

            return service;
        }

        private static WindowsServiceState Map(ServiceControllerStatus status)
        {
            switch (status)
            {
                case ServiceControllerStatus.Stopped:
                    return WindowsServiceState.Stopped;
                case ServiceControllerStatus.StartPending:
                    return WindowsServiceState.StartPending;
                case ServiceControllerStatus.StopPending:
                    return WindowsServiceState.StopPending;
                case ServiceControllerStatus.Running:
                    return WindowsServiceState.Running;
                default:
                    return WindowsServiceState.Unknown;
            }
        }

        /// <summary>ServiceController reports an unknown service as an InvalidOperationException around ERROR_SERVICE_DOES_NOT_EXIST.</summary>
        private static bool IsMissing(InvalidOperationException exception)
        {
            Win32Exception inner = exception.InnerException as Win32Exception;
            // Only ERROR_SERVICE_DOES_NOT_EXIST counts as missing. An InvalidOperationException
            // without a Win32Exception inside it is not treated as missing.
            return inner != null && inner.NativeErrorCode == NativeMethods.ErrorServiceDoesNotExist;
        }

        private static PlatformQueryException Failed(string what, InvalidOperationException exception)
        {
            Win32Exception inner = exception.InnerException as Win32Exception;
            // The inner Win32 message is used when there is one, since it names the system error.
            // Otherwise the outer message is used.
            return new PlatformQueryException(what + ": " + (inner != null ? inner.Message : exception.Message), exception);
        }

        private static PlatformQueryException Refused(string what, int error)
        {
            // Win32Exception turns the error code into the system's message text, which goes into
            // the message and also becomes the cause.
            Win32Exception cause = new Win32Exception(error);
            return new PlatformQueryException(what + ": " + cause.Message, cause);
        }

        private static void RequireName(string serviceName)
        {
            // Both null and empty names are rejected before any call reaches the service control
            // manager.
            if (string.IsNullOrEmpty(serviceName))
            {
                throw new ArgumentException("A service name is required.", "serviceName");
            }
        }
    }
}
