using System.Runtime.InteropServices;

namespace Brinoto.Platform.Interop
{
    internal static partial class NativeMethods
    {
        /// <summary>OSVERSIONINFOEXW.</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct OsVersionInfoEx
        {
            public uint OSVersionInfoSize;
            public uint MajorVersion;
            public uint MinorVersion;
            public uint BuildNumber;
            public uint PlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string CSDVersion;
            public ushort ServicePackMajor;
            public ushort ServicePackMinor;
            public ushort SuiteMask;
            public byte ProductType;
            public byte Reserved;
        }

        /// <summary>Returns an NTSTATUS; 0 is success.</summary>
        [DllImport("ntdll.dll")]
        internal static extern int RtlGetVersion(ref OsVersionInfoEx versionInformation);
    }
}
