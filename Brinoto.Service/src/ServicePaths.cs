using System;
using System.IO;
using System.Reflection;

namespace Brinoto.Service
{
    /// <summary>
    /// Where the service keeps its files. Machine-wide, because the service
    /// runs as SYSTEM and a path under any one profile would be unreachable
    /// when nobody is signed in.
    /// </summary>
    public static class ServicePaths
    {
        public const string ServiceName = "Brinoto";
        public const string DisplayName = "Brinoto";
        public const string Description =
            "Performs the privileged network work for the Brinoto client. "
            + "Stopping this service disconnects any active Brinoto connection.";

        public static string DataRoot
        {
            get
            {
                // CommonApplicationData is machine-wide, so the same root is reached by the
                // service, the installer and any user.
                string programData = Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonApplicationData);
                return Path.Combine(programData, "Brinoto");
            }
        }

        public static string LogDirectory
        {
            get { return Path.Combine(DataRoot, "logs"); }
        }

        public static string StateDirectory
        {
            get { return Path.Combine(DataRoot, "state"); }
        }

        public static string ProfileStorePath
        {
            get { return Path.Combine(DataRoot, "profiles.json"); }
        }

        public static string SubscriptionStorePath
        {
            get { return Path.Combine(DataRoot, "subscriptions.json"); }
        }

        public static string DnsPreferencePath
        {
            get { return Path.Combine(DataRoot, "dns.json"); }
        }

        public static string ServiceLogPath
        {
            get { return Path.Combine(LogDirectory, "service.log"); }
        }

        /// <summary>
        /// Used as the image path on install and configure, so it has to name the executable the
        /// service is launched from.
        /// </summary>
        public static string ExecutablePath
        {
            get
            {
                // The assembly the service is actually running, which is what
                // the Service Control Manager launches.
                return Assembly.GetEntryAssembly()?.Location
                       ?? Assembly.GetExecutingAssembly().Location;
            }
        }
    }
}
