using System.Windows;

namespace IxvaBex
{
    public static class WindowExtension
    {
        /// <summary>
        /// Shows the window, restored, and brings it to the front.
        /// </summary>
        public static void ShowActive(this Window window)
        {
            window.Show();
            if (window.WindowState == WindowState.Minimized)
                window.WindowState = WindowState.Normal;
            window.Activate();
            window.Topmost = true;
            window.Topmost = false;
            window.Focus();
        }
    }
}
