using System;

namespace Brinoto.Platform.Network
{
    /// <summary>
    /// Tells its subscribers that the machine is going to sleep or has woken.
    /// </summary>
    public interface IPowerEventWatcher
    {
        event EventHandler<PowerEventArgs> PowerChanged;
    }
}
