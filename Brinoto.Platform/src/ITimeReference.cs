using System;

namespace Brinoto.Platform
{
    /// <summary>
    /// A clock outside this machine, asked only when the user wants the clock checked.
    /// </summary>
    public interface ITimeReference
    {
        /// <summary>Names the reference in a snapshot, so its reading is not taken for the machine's own.</summary>
        string Source { get; }

        /// <summary>
        /// Asks the reference what time it is now. False when no usable answer came within the
        /// timeout; nothing is thrown for an unreachable or silent reference.
        /// </summary>
        bool TryQuery(TimeSpan timeout, out DateTime referenceUtc);
    }
}
