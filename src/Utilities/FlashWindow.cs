/*
 * Stops a window's taskbar button from flashing: Stop fills a FLASHWINFO for the window handle
 * with the stop flag and passes it to user32's FlashWindowEx; the struct is laid out sequentially
 * so its fields match the native layout.
 */
using System;
using System.Runtime.InteropServices;

namespace VelmeVex.Utilities
{
    public static class FlashWindow
    {
        private const uint FLASHW_STOP = 0;

        [StructLayout(LayoutKind.Sequential)]
        private struct FLASHWINFO
        {
            /// <summary>
            /// FlashWindowEx reads the struct's size from cbSize, so Stop sets it with
            /// Marshal.SizeOf.
            /// </summary>
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        [DllImport("user32.dll")]
        private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

        /// <summary>
        /// Stops the taskbar button of the window from flashing and restores its normal state.
        /// </summary>
        public static void Stop(IntPtr hwnd)
        {
            FLASHWINFO info = new FLASHWINFO
            {
                cbSize = (uint)Marshal.SizeOf(typeof(FLASHWINFO)),
                hwnd = hwnd,
                dwFlags = FLASHW_STOP
            };
            FlashWindowEx(ref info);
        }
    }
}
