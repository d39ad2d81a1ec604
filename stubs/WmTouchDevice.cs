// Stand-in for WmTouchDevice, the touch device that turns window messages into WPF touch input; no registry here
// serves it. A device is not rebuilt: every message is left unhandled.
using System;
using System.Windows;

namespace WmTouchDevice
{
    public static class MessageTouchDevice
    {
        public static void WndProc(Window window, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
        }
    }
}
