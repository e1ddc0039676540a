using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace IxvaBex
{
    /// <summary>
    /// Base of the bindable classes. A null name tells bindings that every property may have
    /// changed.
    /// </summary>
    public class Notifier : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
