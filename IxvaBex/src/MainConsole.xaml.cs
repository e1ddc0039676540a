using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace IxvaBex
{
    /// <summary>
    /// The network view of this device. It takes the peer feed while it is shown; closing it
    /// hides it.
    /// </summary>
    public partial class MainConsole : Window
    {
        static MainConsole _instance;
        public static MainConsole instance => _instance ?? (_instance = new MainConsole());

        readonly ICollectionView devicesView, peersView;

        MainConsole()
        {
            InitializeComponent();
            DataContext = ThisDeviceDataContext.instance;
            tabs.SelectedIndex = (int)TrayGlobalGUI.instance.networkTabSelection;
            devicesView = CollectionViewSource.GetDefaultView(ThisDeviceDataContext.instance.Devices);
            peersView = CollectionViewSource.GetDefaultView(ThisDeviceDataContext.instance.Peers);
            devicesView.Filter = peersView.Filter = CollectionFilter.instance.CustomFilter;
            CollectionFilter.instance.PropertyChanged += (s, e) => { devicesView.Refresh(); peersView.Refresh(); };
            IsVisibleChanged += (s, e) => Utils.NoTryInDebugger(() =>
            {
                if (IsVisible)
                    TrayApplicationContext.MainContext.SubscribeOnPeers();
                else
                    TrayApplicationContext.MainContext.UnsubscribeFromPeers();
            }, "Peer feed");
        }

        /// <summary>
        /// Shown in the corner of the work area, by the tray.
        /// </summary>
        public void ShowAtTheEdge()
        {
            Rect area = SystemParameters.WorkArea;
            Left = area.Right - Width;
            Top = area.Bottom - Height;
            this.ShowActive();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }

        void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.Source == tabs)
                TrayGlobalGUI.instance.networkTabSelection = (TrayGlobalGUI.NetworkTabSelection)tabs.SelectedIndex;
        }

        void Ping_Click(object sender, RoutedEventArgs e)
        {
            ((HIPHost)((FrameworkElement)sender).DataContext).CmdPing_Click(sender, e);
        }

        void Logout_Click(object sender, RoutedEventArgs e)
        {
            TrayApplicationContext.MainContext.TryToElevateAndPerformCommand("UAuthLogoutMenuItem");
        }

        void Firewall_Click(object sender, RoutedEventArgs e)
        {
            var command = firewall.IsChecked == true ? ElevatableCommands.Firewall_On : ElevatableCommands.Firewall_Off;
            TrayApplicationContext.MainContext.TryToElevateAndPerformCommand(command.ToString());
        }
    }
}
