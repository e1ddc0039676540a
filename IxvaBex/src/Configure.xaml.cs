using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace IxvaBex
{
    /// <summary>
    /// Edits the selected profile; saving makes it the service's and restarts the service.
    /// </summary>
    public partial class Configure : Window
    {
        static Configure _instance;
        public static Configure instance => _instance ?? (_instance = new Configure());

        Configure()
        {
            InitializeComponent();
            DataContext = ProfilesCollection.instance;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }

        void Save_Click(object sender, RoutedEventArgs e)
        {
            // Enter leaves the focus in the field, so its text is taken here.
            hosts.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            Profile profile = ProfilesCollection.instance.SelectedProfile;
            if (profile == null || Validation.GetHasError(hosts))
                return;
            profile.Save();
            ProfilesCollection.instance.SetCurrentProfile(profile);
            Hide();
            TrayApplicationContext.MainContext.RestartHIPIfNeeded();
        }
    }
}
