using Brinoto.Core.Diagnostics;

namespace Brinoto.Platform
{
    /// <summary>
    /// Reads the proxy the system is configured with, as both of Windows's proxy settings hold it.
    /// </summary>
    public interface ISystemProxyReader
    {
        /// <summary>A detached reading; a setting that cannot be read is left empty or described as unreadable.</summary>
        SystemProxySnapshot ReadProxyConfiguration();
    }
}
