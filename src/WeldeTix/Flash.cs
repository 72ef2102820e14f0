using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Launcher
{
    /// <summary>
    /// Flashes a window's taskbar button to tell the user that something has finished.
    /// </summary>
    public static class Flash
    {
        const uint FLASHW_TRAY = 2;
        const uint FLASHW_TIMERNOFG = 12; // Flash until the window comes to the foreground.

        struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        [DllImport("user32.dll")]
        static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

        public static bool FlashWindowEx(Window window)
        {
            FLASHWINFO info = new() { hwnd = new WindowInteropHelper(window).Handle, dwFlags = FLASHW_TRAY | FLASHW_TIMERNOFG };
            info.cbSize = (uint)Marshal.SizeOf(info);
            return FlashWindowEx(ref info);
        }
    }
}
