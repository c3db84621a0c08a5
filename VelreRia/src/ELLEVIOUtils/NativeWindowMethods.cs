using System;
using System.Runtime.InteropServices;

namespace ELLEVIOUtils
{
    public static class NativeWindowMethods
    {
        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
