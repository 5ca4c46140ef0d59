using System;
using System.Windows.Threading;

namespace Brinoto.App.Infrastructure
{
    /// <summary>
    /// Posts to the WPF dispatcher of the thread that created this instance, which must be the UI
    /// thread.
    /// </summary>
    public sealed class WpfDispatcher : IUiDispatcher
    {
        private readonly Dispatcher _dispatcher;

        public WpfDispatcher()
        {
            _dispatcher = Dispatcher.CurrentDispatcher;
        }

        public void Post(Action action)
        {
            if (action == null)
            {
                return;
            }
            _dispatcher.BeginInvoke(action);
        }
    }
}
