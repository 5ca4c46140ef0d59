using System;
using System.IO;
using Microsoft.Win32;

namespace Brinoto.Updater
{
    /// <summary>
    /// Reads the installation directory from the service's registered command line.
    /// </summary>
    /// <remarks>
    /// A plan whose directory disagrees with the one the service actually starts from is
    /// refused before anything moves.
    /// </remarks>
    public static class InstallDirectoryResolver
    {
        private const string ServicesKey =
            @"SYSTEM\CurrentControlSet\Services\";

        private const char Backslash = '\\';

        /// <summary>
        /// The directory the named service's executable is in, from its command line.
        /// </summary>
        public static string Resolve(string serviceName)
        {
            if (string.IsNullOrEmpty(serviceName))
            {
                return null;
            }

            string imagePath = ReadImagePath(serviceName);
            if (string.IsNullOrEmpty(imagePath))
            {
                return null;
            }

            string executable = Unquote(imagePath);
            try
            {
                string directory = Path.GetDirectoryName(executable);
                return string.IsNullOrEmpty(directory) ? null : Path.GetFullPath(directory);
            }
            catch (ArgumentException)
            {
                return null;
            }
            catch (NotSupportedException)
            {
                return null;
            }
            catch (PathTooLongException)
            {
                return null;
            }
        }

        private static string ReadImagePath(string serviceName)
        {
            try
            {
                // The service name is appended to the key path unchanged, so a name that contains
                // a backslash would open a nested key.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey + serviceName))
                {
                    if (key == null)
                    {
                        return null;
                    }
                    // An ImagePath that is not a string, such as an expandable value of another
                    // type, yields null, and then no directory is resolved.
                    return key.GetValue("ImagePath") as string;
                }
            }
            catch (System.Security.SecurityException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
            catch (IOException)
            {
                return null;
            }
        }

        /// <summary>
        /// The executable path from a service command line as the registry stores it.
        /// </summary>
        /// <remarks>
        /// A quoted path is taken to its closing quote. Of an unquoted one the first
        /// space-separated piece is taken.
        /// </remarks>
        public static string Unquote(string imagePath)
        {
            if (string.IsNullOrEmpty(imagePath))
            {
                return string.Empty;
            }

            string trimmed = imagePath.Trim();
            // A quote with nothing after it does not take this branch. It falls through to the
            // space split below and comes back as a lone quote character.
            if (trimmed.Length > 1 && trimmed[0] == '"')
            {
                int close = trimmed.IndexOf('"', 1);
                if (close > 0)
                {
                    return trimmed.Substring(1, close - 1);
                }
                // No closing quote: take the rest.
                return trimmed.Substring(1);
            }

            int space = trimmed.IndexOf(' ');
            // An unquoted path that contains spaces is cut at the first space. "C:\Program
            // Files\x.exe -k" gives "C:\Program".
            return space > 0 ? trimmed.Substring(0, space) : trimmed;
        }
    }
}
