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

        /// <summary>
        /// With updateTooltip set, a network or peer has been added or removed, so the tray's
        /// tooltip, which counts the devices, is checked too.
        /// </summary>
        public void OnPropertyChanged([CallerMemberName] string propertyName = null, bool updateTooltip = false)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            if (updateTooltip)
                TrayGlobalGUI.instance.CheckNeedUpdateIconTooltip();
        }
    }
}
