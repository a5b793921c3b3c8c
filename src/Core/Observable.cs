/*
 * Gives bindable types one change path: properties store through Set, which notifies only when the
 * value differs, and Notify raises events for any names directly.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ElteRel.Core
{
    /// <summary>
    /// Base of every bindable object: raises `PropertyChanged` only when a value really changes.
    /// </summary>
    public abstract class Observable : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills name with the calling property, so Selected's setter reports
        /// "Selected".
        /// </summary>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            Notify(name!);
            return true;
        }

        protected void Notify(params string[] names)
        {
            foreach (var name in names)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
