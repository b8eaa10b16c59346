/*
 * Implements INotifyPropertyChanged for view models. SetProperty writes a backing field and raises
 * PropertyChanged only when the new value differs by Equals, returning whether it changed.
 * CallerMemberName fills in the calling property's name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GalvoFen.ViewModels
{
    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
