using System;

namespace Brinoto.Platform.ServiceControl
{
    /// <summary>
    /// What a package supplies to install the background service: how it is named, which executable it runs,
    /// and how failures are recovered.
    /// </summary>
    public sealed class ServiceInstallOptions
    {
        /// <param name="serviceName">The service name. Must not be empty.</param>
        /// <param name="displayName">The display name. Must not be empty.</param>
        /// <param name="executablePath">The executable to run. Must not be empty.</param>
        public ServiceInstallOptions(string serviceName, string displayName, string executablePath)
        {
            // All three names are checked only for null or empty; whitespace passes.
            if (string.IsNullOrEmpty(serviceName))
            {
                throw new ArgumentException("A service name is required.", "serviceName");
            }
            if (string.IsNullOrEmpty(displayName))
            {
                throw new ArgumentException("A display name is required.", "displayName");
            }
            if (string.IsNullOrEmpty(executablePath))
            {
                throw new ArgumentException("An executable path is required.", "executablePath");
            }

            ServiceName = serviceName;
            DisplayName = displayName;
            ExecutablePath = executablePath;
            // Empty rather than null, so callers can use Description without a null check.
            Description = string.Empty;
            // The defaults are five seconds before each restart and a failure count that resets
            // after a day of running; both can be changed after construction.
            RestartDelay = TimeSpan.FromSeconds(5);
            FailureResetPeriod = TimeSpan.FromDays(1);
        }

        /// <summary>The service's registry name.</summary>
        public string ServiceName { get; private set; }

        /// <summary>Shown in the services console.</summary>
        public string DisplayName { get; private set; }

        /// <summary>The service binary.</summary>
        public string ExecutablePath { get; private set; }

        /// <summary>Free-form description shown alongside the service. Empty by default.</summary>
        public string Description { get; set; }

        /// <summary>
        /// Delay before the service is restarted after a failure. The default is five seconds.
        /// </summary>
        public TimeSpan RestartDelay { get; set; }

        /// <summary>
        /// How long a service must run before its failure count resets. The default is one day.
        /// </summary>
        public TimeSpan FailureResetPeriod { get; set; }
    }
}
