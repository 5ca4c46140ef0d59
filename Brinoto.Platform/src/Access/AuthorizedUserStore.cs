using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Text;

namespace Brinoto.Platform.Access
{
    /// <summary>
    /// The accounts recorded as allowed to use the client, one SID a line in a file under the
    /// data root. It lets an account that was signed in during installation use the client at
    /// once, before a new sign-in gives it the group membership in its token.
    /// </summary>
    public sealed class AuthorizedUserStore
    {
        private const string FileName = "authorized-users.txt";

        private readonly string _path;

        public AuthorizedUserStore(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("A store path is required.", "path");
            }

            _path = path;
        }

        /// <summary>Where the store lives under the data root.</summary>
        public static string PathUnder(string dataRoot)
        {
            if (string.IsNullOrEmpty(dataRoot))
            {
                throw new ArgumentException("A data root is required.", "dataRoot");
            }

            return Path.Combine(dataRoot, FileName);
        }

        /// <summary>
        /// The recorded account SIDs. A missing or unreadable file reads as none, and a line that
        /// is not an account SID is passed over.
        /// </summary>
        public IList<SecurityIdentifier> Read()
        {
            List<SecurityIdentifier> accounts = new List<SecurityIdentifier>();
            string[] lines;
            try
            {
                if (!File.Exists(_path))
                {
                    return accounts;
                }

                lines = File.ReadAllLines(_path, Encoding.UTF8);
            }
            catch (IOException)
            {
                return accounts;
            }
            catch (UnauthorizedAccessException)
            {
                return accounts;
            }

            foreach (string line in lines)
            {
                SecurityIdentifier sid = TryParse(line);
                if (sid != null && sid.IsAccountSid() && !accounts.Contains(sid))
                {
                    accounts.Add(sid);
                }
            }

            return accounts;
        }

        /// <summary>
        /// Records the account; one already recorded is not added twice. Throws ArgumentException
        /// for a SID that is not an account, and <see cref="PlatformQueryException"/> when the
        /// file cannot be written.
        /// </summary>
        public void Add(SecurityIdentifier account)
        {
            if (account == null)
            {
                throw new ArgumentNullException("account");
            }

            if (!account.IsAccountSid())
            {
                throw new ArgumentException("Only an account SID can be recorded.", "account");
            }

            List<SecurityIdentifier> accounts = new List<SecurityIdentifier>(Read());
            if (accounts.Contains(account))
            {
                return;
            }

            accounts.Add(account);
            StringBuilder content = new StringBuilder();
            foreach (SecurityIdentifier sid in accounts)
            {
                content.Append(sid.Value).Append("\r\n");
            }

            // Written beside the store and moved over it, so a reader never sees half a file.
            string temporary = _path + ".tmp";
            try
            {
                File.WriteAllText(temporary, content.ToString(), new UTF8Encoding(false));
                if (File.Exists(_path))
                {
                    File.Replace(temporary, _path, null);
                }
                else
                {
                    File.Move(temporary, _path);
                }
            }
            catch (IOException exception)
            {
                throw new PlatformQueryException("The authorised accounts could not be saved: " + exception.Message, exception);
            }
            catch (UnauthorizedAccessException exception)
            {
                throw new PlatformQueryException("The authorised accounts could not be saved: " + exception.Message, exception);
            }
        }

        private static SecurityIdentifier TryParse(string line)
        {
            string text = line == null ? string.Empty : line.Trim();
            if (text.Length == 0)
            {
                return null;
            }

            try
            {
                return new SecurityIdentifier(text);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }
}
