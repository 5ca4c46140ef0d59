using System.Collections.Generic;

namespace Brinoto.Platform
{
    /// <summary>
    /// Lists the updates Windows reports as installed.
    /// </summary>
    public interface IUpdateInventory
    {
        /// <summary>
        /// The installed hotfix identifiers (such as "KB4474419"), or null when the list could not
        /// be asked for. An empty set means the list was read and is empty.
        /// </summary>
        ISet<string> ReadInstalledHotfixes();
    }
}
