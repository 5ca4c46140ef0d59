using Brinoto.Core.Environment;

namespace Brinoto.Platform
{
    /// <summary>
    /// The Windows release this process runs on.
    /// </summary>
    public interface IOsInformation
    {
        /// <summary>The version the kernel reports, not the one an application manifest is shown.</summary>
        WindowsVersion Version { get; }
    }
}
