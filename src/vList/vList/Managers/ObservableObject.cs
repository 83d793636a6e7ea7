/*
 * Gives derived classes INotifyPropertyChanged support for data binding. A property setter calls
 * SetValue, which stores the value and raises PropertyChanged with the caller's name, supplied by
 * CallerMemberName, only when Equals says the value changed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace vList.Managers
{
    /// <summary>
    /// creates an object that can be bound to controls
    /// </summary>
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string info = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        protected bool SetValue<T>(ref T backingField, T value, [CallerMemberName] string propertyName = "")
        {
            // The static Equals treats null and null as equal, so setting null over null returns
            // false and raises no event.
            if (Equals(backingField, value))
            {
                return false;
            }
            backingField = value;

            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
