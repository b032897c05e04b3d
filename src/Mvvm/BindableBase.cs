using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Tao.Mvvm
{
    /// <summary>
    /// Base of the view models: raises PropertyChanged for the bindings.
    /// </summary>
    public abstract class BindableBase : INotifyPropertyChanged
    {
        /// <summary>Raised when a property's value changes.</summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Stores Value and raises PropertyChanged for the calling property, only when it changed.
        /// </summary>
        protected bool SetProperty<T>(ref T Storage, T Value, [CallerMemberName] string PropertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(Storage, Value))
            {
                return false;
            }
            Storage = Value;
            RaisePropertyChanged(PropertyName);
            return true;
        }

        /// <summary>Raises PropertyChanged for the named property.</summary>
        protected void RaisePropertyChanged(string PropertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PropertyName));
        }
    }
}
