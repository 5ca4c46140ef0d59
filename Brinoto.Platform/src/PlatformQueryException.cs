using System;

namespace Brinoto.Platform
{
    /// <summary>
    /// A question put to the operating system or to local storage could not be answered: a
    /// file that cannot be read, a record that cannot be decrypted, a service manager call that
    /// was refused. The message is written for the operator and names what was being asked.
    /// </summary>
    [Serializable]
    public class PlatformQueryException : Exception
    {
        public PlatformQueryException(string message)
            : base(message)
        {
        }

        public PlatformQueryException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
