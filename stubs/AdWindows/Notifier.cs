// Part of the Autodesk.Windows stand-in: the property-change plumbing that every ribbon object
// shares, so a handler hears each change the way it would from the host's ribbon.
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Autodesk.Windows
{
    public abstract class Notifier : INotifyPropertyChanged
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public event PropertyChangedEventHandler PropertyChanged;

        protected T Get<T>(T fallback = default, [CallerMemberName] string name = null) =>
            _values.TryGetValue(name, out var v) ? (T)v : fallback;

        protected void Set<T>(T value, [CallerMemberName] string name = null)
        {
            if (_values.TryGetValue(name, out var old) && Equals(old, value)) return;
            _values[name] = value;
            OnPropertyChanged(name);
        }

        protected virtual void OnPropertyChanged(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
