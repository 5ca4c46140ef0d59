using System;

namespace Brinoto.App.Infrastructure
{
    /// <summary>Moves work onto the thread that owns the user interface.</summary>
    public interface IUiDispatcher
    {
        /// <summary>Queues the action; it may run after the caller has returned.</summary>
        void Post(Action action);
    }

    /// <summary>Runs the action at once on the calling thread. For hosts without a UI thread.</summary>
    public sealed class ImmediateDispatcher : IUiDispatcher
    {
        public void Post(Action action)
        {
            if (action != null)
            {
                action();
            }
        }
    }
}
