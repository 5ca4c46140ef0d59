/*
 * Declares the Windows service control manager calls and structures for installing, configuring
 * and deleting a service. A caller first opens the manager with OpenSCManager, then gets a service
 * handle from OpenService or CreateService, changes it through ChangeServiceConfig2 or
 * DeleteService, and releases each handle with CloseServiceHandle. Every import sets SetLastError,
 * so a failure code can be read with Marshal.GetLastWin32Error right after the call.
 */
using System;
using System.Runtime.InteropServices;

namespace Brinoto.Platform.Interop
{
    internal static partial class NativeMethods
    {
        /// <summary>
        /// Manager and service access masks are separate spaces, so ScManagerCreateService and
        /// ServiceChangeConfig sharing a value does not clash.
        /// </summary>
        internal const uint ScManagerConnect = 0x0001;
        internal const uint ScManagerCreateService = 0x0002;
        internal const uint ServiceChangeConfig = 0x0002;
        internal const uint ServiceQueryStatus = 0x0004;
        internal const uint ServiceStart = 0x0010;
        internal const uint ServiceStop = 0x0020;
        internal const uint StandardDelete = 0x00010000;
        internal const uint ServiceWin32OwnProcess = 0x00000010;
        internal const uint ServiceAutoStart = 0x00000002;
        internal const uint ServiceErrorNormal = 0x00000001;
        /// <summary>
        /// Info levels for ChangeServiceConfig2; each must be passed with the overload whose struct
        /// matches it.
        /// </summary>
        internal const uint ServiceConfigDescription = 1;
        internal const uint ServiceConfigFailureActions = 2;
        internal const int ScActionRestart = 1;

        /// <summary>
        /// Win32 error codes as read through Marshal.GetLastWin32Error after a failed call.
        /// </summary>
        internal const int ErrorServiceDoesNotExist = 1060;
        internal const int ErrorServiceMarkedForDelete = 1072;

        /// <summary>SERVICE_DESCRIPTIONW.</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct ServiceDescription
        {
            public string Description;
        }

        /// <summary>SERVICE_FAILURE_ACTIONSW; Actions points at an array of <see cref="ScAction"/>.</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct ServiceFailureActions
        {
            /// <summary>
            /// Seconds without failures before the service's failure count is reset to zero.
            /// </summary>
            public uint ResetPeriod;
            public string RebootMessage;
            public string Command;
            public uint ActionCount;
            /// <summary>
            /// Unmanaged memory holding ActionCount ScAction entries, which the caller allocates
            /// and frees around the call.
            /// </summary>
            public IntPtr Actions;
        }

        /// <summary>SC_ACTION.</summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct ScAction
        {
            public int Type;
            /// <summary>
            /// Milliseconds to wait before taking the action.
            /// </summary>
            public uint Delay;
        }

        /// <summary>
        /// Returns IntPtr.Zero on failure; a non-zero handle must be released with
        /// CloseServiceHandle.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr OpenSCManager(string machineName, string databaseName, uint desiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr OpenService(IntPtr manager, string serviceName, uint desiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "CreateServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr CreateService(IntPtr manager, string serviceName, string displayName,
            uint desiredAccess, uint serviceType, uint startType, uint errorControl, string binaryPathName,
            string loadOrderGroup, IntPtr tagId, string dependencies, string serviceStartName, string password);

        /// <summary>
        /// Two overloads share one entry point, and only the struct type differs, so the info level
        /// decides how the native side reads the buffer.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool ChangeServiceConfig2(IntPtr service, uint infoLevel, ref ServiceDescription info);

        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool ChangeServiceConfig2(IntPtr service, uint infoLevel, ref ServiceFailureActions info);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool DeleteService(IntPtr service);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool CloseServiceHandle(IntPtr handle);
    }
}
