/*
 * A Windows Forms host that passes each window message to MessageTouchDevice for touch input, and
 * then to normal processing.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using WmTouchDevice;
using WindowsFormsHost = System.Windows.Forms.Integration.WindowsFormsHost;


namespace Zalrazo
{
    public class CefWindowsFormsHost : WindowsFormsHost
    {
        static CefWindowsFormsHost()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(CefWindowsFormsHost), new FrameworkPropertyMetadata(typeof(CefWindowsFormsHost)));
        }
        protected override IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Runs first, with the host's containing window; any handled flag it sets is passed on
            // to base.
            MessageTouchDevice.WndProc(System.Windows.Window.GetWindow(this), msg, wParam, lParam, ref handled);
            return base.WndProc(hwnd, msg, wParam, lParam, ref handled);
        }
    }
}
