using System;
using System.Windows.Input;

namespace Brinoto.App.Infrastructure
{
    /// <summary>
    /// A command that runs synchronously on the thread that invokes it.
    /// </summary>
    public sealed class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<bool> _canExecute;
        private EventHandler _changed;

        /// <summary>Takes the command parameter. Always enabled.</summary>
        public RelayCommand(Action<object> execute)
        {
            if (execute == null) { throw new ArgumentNullException("execute"); }
            _execute = execute;
        }

        /// <summary>Ignores the command parameter; enabled while <paramref name="canExecute"/> says so.</summary>
        public RelayCommand(Action execute, Func<bool> canExecute = null)
        {
            if (execute == null) { throw new ArgumentNullException("execute"); }
            _execute = delegate { execute(); };
            _canExecute = canExecute;
        }

        /// <summary>
        /// Raised by <see cref="RaiseCanExecuteChanged"/>, and by WPF whenever it re-queries
        /// commands after input, so a condition nobody announces is still re-read.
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

        /// <summary>Does nothing while the command is disabled, including when called from code.</summary>
        public void Execute(object parameter)
        {
            if (!CanExecute(parameter))
            {
                return;
            }
            _execute(parameter);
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
