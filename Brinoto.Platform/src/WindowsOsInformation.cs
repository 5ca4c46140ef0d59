using System;
using System.Globalization;
using Brinoto.Core.Environment;
using Brinoto.Platform.Interop;
using Microsoft.Win32;

namespace Brinoto.Platform
{
    /// <summary>
    /// Reads the running Windows version from the kernel (RtlGetVersion), which, unlike
    /// Environment.OSVersion, is not capped at 6.2 for a process without a compatibility
    /// manifest. The update build revision, edition and display version come from
    /// HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion. The values are read on first use and
    /// kept for the life of the object.
    /// </summary>
    public sealed class WindowsOsInformation : IOsInformation
    {
        private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        private const byte WorkstationProductType = 1;

        private readonly object _gate = new object();
        private WindowsVersion _version;
        private string _editionId;
        private string _displayVersion;

        /// <inheritdoc />
        public WindowsVersion Version
        {
            get
            {
                EnsureRead();
                return _version;
            }
        }

        /// <summary>The EditionID registry value (for example Professional), or null when absent.</summary>
        public string EditionId
        {
            get
            {
                EnsureRead();
                return _editionId;
            }
        }

        /// <summary>The DisplayVersion registry value (for example 23H2), or null on releases that lack it.</summary>
        public string DisplayVersion
        {
            get
            {
                EnsureRead();
                return _displayVersion;
            }
        }

        private void EnsureRead()
        {
            lock (_gate)
            {
                if (_version != null)
                {
                    return;
                }

                NativeMethods.OsVersionInfoEx info = new NativeMethods.OsVersionInfoEx();
                info.OSVersionInfoSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(NativeMethods.OsVersionInfoEx));
                int status = NativeMethods.RtlGetVersion(ref info);
                if (status != 0)
                {
                    throw new PlatformQueryException(string.Format(CultureInfo.InvariantCulture,
                        "The Windows version could not be read (status 0x{0:X8}).", status));
                }

                int updateBuildRevision = 0;
                string editionId = null;
                string displayVersion = null;
                // The 64-bit view is asked for so a 32-bit process reads the same key; on a 32-bit
                // system it falls back to the only view there is.
                using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = machine.OpenSubKey(CurrentVersionKey))
                {
                    if (key != null)
                    {
                        object ubr = key.GetValue("UBR");
                        if (ubr is int && (int)ubr >= 0)
                        {
                            updateBuildRevision = (int)ubr;
                        }

                        editionId = key.GetValue("EditionID") as string;
                        displayVersion = key.GetValue("DisplayVersion") as string;
                    }
                }

                _editionId = editionId;
                _displayVersion = displayVersion;
                _version = new WindowsVersion(
                    (int)info.MajorVersion,
                    (int)info.MinorVersion,
                    (int)info.BuildNumber,
                    updateBuildRevision,
                    info.ServicePackMajor,
                    info.ServicePackMinor,
                    info.ProductType != WorkstationProductType);
            }
        }
    }
}
