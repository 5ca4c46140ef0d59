using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Brinoto.App.Infrastructure
{
    /// <summary>
    /// Base of every view model: property change notification for the bindings.
    /// </summary>
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Stores the value and announces it. Returns true only when the value actually changed, so
        /// callers can run their follow-up work on a real change alone.
        /// </summary>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }
            field = value;
            Raise(name);
            return true;
        }

        protected void Raise(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        protected void RaiseAll(params string[] names)
        {
            if (names == null)
            {
                return;
            }
            foreach (string name in names)
            {
                Raise(name);
            }
        }
    }
}
