using System.Reflection;

namespace IxvaBex
{
    /// <summary>
    /// Whether the service has reached the conductor.
    /// </summary>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class ConductorDataContext : Notifier
    {
        public static ConductorDataContext instance { get; } = new ConductorDataContext();

        bool isOnline;
        public bool IsOnline
        {
            get { return isOnline; }
            private set
            {
                if (isOnline == value)
                    return;
                isOnline = value;
                OnPropertyChanged("IsOnline");
                TrayGlobalGUI.instance.CheckNeedUpdateIconTooltip();
            }
        }

        internal void SetMapData(MapStatusData data)
        {
            IsOnline = data != null && data.connected;
        }

        /// <summary>
        /// The conductor is out of reach while the service cannot communicate; otherwise the map
        /// status tells.
        /// </summary>
        internal void SetOnlineFromHipStatus(HIPStatus status)
        {
            if (status != HIPStatus.CanCommunicate)
                IsOnline = false;
        }

        internal void ServiceStopped()
        {
            IsOnline = false;
        }
    }
}
