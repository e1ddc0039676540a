using System;
using System.Runtime.InteropServices;

namespace PennedObjectLib
{
    /// <summary>
    /// user32: finding a top-level window by its title, and closing it.
    /// </summary>
    static class WinAPIInterface
    {
        const uint WM_CLOSE = 0x0010;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// IntPtr.Zero when no window has this title.
        /// </summary>
        public static IntPtr FindWindowHwnd(string windowTitle)
        {
            return FindWindow(null, windowTitle);
        }

        /// <summary>
        /// Asks the window to close, as its Cancel or close button would.
        /// </summary>
        public static void CancelWindow(IntPtr hwnd)
        {
            PostMessage(hwnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
        }
    }
}
