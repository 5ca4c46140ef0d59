using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Brinoto.App.Infrastructure
{
    /// <summary>
    /// A command whose work is a task. It does not block a second run while the first is in
    /// flight: the view models guard their own work where that matters, per row or per run.
    /// </summary>
    public sealed class AsyncCommand : ICommand
    {
        private readonly Func<object, Task> _execute;
        private readonly Func<bool> _canExecute;
        private readonly Action<Exception> _onError;
        private EventHandler _changed;

        public AsyncCommand(Func<Task> execute, Func<bool> canExecute = null, Action<Exception> onError = null)
        {
            if (execute == null) { throw new ArgumentNullException("execute"); }
            _execute = delegate { return execute(); };
            _canExecute = canExecute;
            _onError = onError;
        }

        public AsyncCommand(Func<object, Task> execute, Func<bool> canExecute = null, Action<Exception> onError = null)
        {
            if (execute == null) { throw new ArgumentNullException("execute"); }
            _execute = execute;
            _canExecute = canExecute;
            _onError = onError;
        }

        /// <summary>
        /// Raised by <see cref="RaiseCanExecuteChanged"/>, and by WPF whenever it re-queries
        /// commands after input.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add
            {
                _changed += value;
                CommandManager.RequerySuggested += value;
            }
            remove
            {
                _changed -= value;
                CommandManager.RequerySuggested -= value;
            }
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute();
        }

        /// <summary>
        /// Starts the work. A failure goes to the error handler when there is one; without one it
        /// surfaces on the caller's synchronization context like any other unhandled exception.
        /// </summary>
        public async void Execute(object parameter)
        {
            try
            {
                await ExecuteAsync(parameter).ConfigureAwait(true);
            }
            catch (Exception error) when (_onError != null)
            {
                _onError(error);
            }
        }

        /// <summary>Runs the work and completes with it; does nothing while disabled.</summary>
        public Task ExecuteAsync(object parameter)
        {
            if (!CanExecute(parameter))
            {
                return Task.FromResult(0);
            }
            return _execute(parameter) ?? Task.FromResult(0);
        }

        public void RaiseCanExecuteChanged()
        {
            EventHandler handler = _changed;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
