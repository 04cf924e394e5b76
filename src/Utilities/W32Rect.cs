using System.Runtime.InteropServices;

namespace VelmeVex.Utilities
{
    // The Win32 RECT, in screen pixels.
    [StructLayout(LayoutKind.Sequential)]
    public struct W32Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
