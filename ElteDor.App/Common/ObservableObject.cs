/*
 * Base class for bindable view models. SetProperty stores a new value and raises PropertyChanged
 * only when the value differs, and CallerMemberName supplies the calling property's name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ElteDor.App.Common
{
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // The static object.Equals accepts nulls. When the values are equal, nothing is
            // assigned and no event fires, so the false result tells callers the property did not
            // change.
            if (Equals(field, value))
            {
                return false;
            }
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
