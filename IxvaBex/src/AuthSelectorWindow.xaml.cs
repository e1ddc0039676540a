using System.ComponentModel;
using System.Windows;

namespace IxvaBex
{
    /// <summary>
    /// Lets the user choose how to answer the service's sign-in request.
    /// </summary>
    public partial class AuthSelectorWindow : Window
    {
        static AuthSelectorWindow _instance;
        public static AuthSelectorWindow instance => _instance ?? (_instance = new AuthSelectorWindow());

        AuthSelectorWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the window, or flashes it when it is open already; with force it also comes to
        /// the front.
        /// </summary>
        public void ShowOrFlash(bool force)
        {
            DataContext = TrayApplicationContext.RunningServiceInfo;
            if (IsVisible)
                RawWindowHelper.FindWindowAndFlash(Title);
            else
                Show();
            if (force)
                this.ShowActive();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }

        void Provider_Click(object sender, RoutedEventArgs e)
        {
            UAuthProvider.RunSelectedAuthProvider(((UAuthProvider)((FrameworkElement)sender).DataContext).Type);
        }
    }
}
