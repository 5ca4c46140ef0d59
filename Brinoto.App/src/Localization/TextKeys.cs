using Brinoto.App.Services;
using Brinoto.Contracts;
using Brinoto.Contracts.Messages;

namespace Brinoto.App.Localization
{
    /// <summary>
    /// The keys the code looks text up by. Keys built from a name follow the service's spelling:
    /// <c>Error_</c> and <c>Remedy_</c> plus the error code's name are the keys the service itself
    /// sends as <c>UserMessageKey</c> and <c>RemedyKey</c>.
    /// </summary>
    public static class TextKeys
    {
        public const string Announcement_Unknown = "Announcement_Unknown";
        public const string Connection_Cancelling = "Connection_Cancelling";
        public const string Connection_Connecting = "Connection_Connecting";
        public const string Connection_Disconnecting = "Connection_Disconnecting";
        public const string Connection_ReconnectExhausted = "Connection_ReconnectExhausted";
        public const string Connection_ReconnectingAttempt = "Connection_ReconnectingAttempt";
        public const string Connection_Submitting = "Connection_Submitting";
        public const string Connection_WaitingForNetwork = "Connection_WaitingForNetwork";
        public const string Degradation_Unknown = "Degradation_Unknown";
        public const string Error_Unexpected = "Error_Unexpected";
        public const string Problem_Copied = "Problem_Copied";
        public const string Server_Unnamed = "Server_Unnamed";
        public const string State_Unknown = "State_Unknown";
        public const string Test_Exit = "Test_Exit";
        public const string Test_ExitCountry = "Test_ExitCountry";
        public const string Test_Failed = "Test_Failed";
        public const string Test_Running = "Test_Running";
        public const string Test_Success = "Test_Success";
        public const string Test_Timeout = "Test_Timeout";

        /// <summary>A missing code name reads as the unexpected error.</summary>
        public static string Error(string codeName)
        {
            return string.IsNullOrEmpty(codeName) ? Error_Unexpected : "Error_" + codeName;
        }

        /// <summary>Null when there is no code name, so the lookup falls through to its fallback.</summary>
        public static string Remedy(string codeName)
        {
            return string.IsNullOrEmpty(codeName) ? null : "Remedy_" + codeName;
        }

        public static string State(ConnectionState state)
        {
            return "State_" + state;
        }

        public static string Degradation(DegradationCode code)
        {
            return "Degradation_" + code;
        }

        public static string Announcement(AnnouncementKind kind)
        {
            return "Announcement_" + kind;
        }

        public static string Subsystem(SubsystemReport report)
        {
            return "Subsystem_" + report;
        }

        /// <summary>The engine's reason for a verdict; null when none was given.</summary>
        public static string Compatibility(string reason)
        {
            return string.IsNullOrEmpty(reason) ? null : "Compatibility_" + reason;
        }

        public static string Compatibility(ProfileCompatibility compatibility)
        {
            return "Compatibility_" + compatibility;
        }

        public static string Warning(string name)
        {
            return string.IsNullOrEmpty(name) ? null : "ParseWarning_" + name;
        }

        /// <summary>The user's sentence for a failed call.</summary>
        public static string Describe(ErrorInfo error, Loc loc)
        {
            return loc.Get(Error(error == null ? null : error.CodeName), Error_Unexpected);
        }
    }
}
