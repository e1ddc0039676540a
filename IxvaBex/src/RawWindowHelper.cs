using PennedObjectLib;
using System;
using System.Runtime.InteropServices;

namespace IxvaBex
{
    /// <summary>
    /// user32: bringing a window found by its title to the front, or flashing it.
    /// </summary>
    static class RawWindowHelper
    {
        const uint FLASHW_ALL = 3;
        const uint FLASHW_TIMERNOFG = 12;

        [StructLayout(LayoutKind.Sequential)]
        struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        static extern bool BringWindowToTop(IntPtr hWnd);

        [DllImport("user32.dll")]
        static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

        public static void FindWindowAndBringToTop(string windowTitle)
        {
            IntPtr hwnd = WinAPIInterface.FindWindowHwnd(windowTitle);
            if (hwnd == IntPtr.Zero)
                return;
            BringWindowToTop(hwnd);
            SetForegroundWindow(hwnd);
        }

        /// <summary>
        /// Flashes the window and its taskbar button until it comes to the front.
        /// </summary>
        public static void FindWindowAndFlash(string windowTitle)
        {
            IntPtr hwnd = WinAPIInterface.FindWindowHwnd(windowTitle);
            if (hwnd == IntPtr.Zero)
                return;
            var info = new FLASHWINFO { hwnd = hwnd, dwFlags = FLASHW_ALL | FLASHW_TIMERNOFG };
            info.cbSize = (uint)Marshal.SizeOf(info);
            FlashWindowEx(ref info);
        }
    }
}
