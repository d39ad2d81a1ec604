// Stand-in for MessageBoxManager, which relabels the buttons of the message boxes that the process shows; no
// registry here serves it. While registered on a thread, a user32 hook sets the Yes/No labels of each message box
// that thread opens (Windows only; elsewhere Register does nothing).
using System.Runtime.InteropServices;

namespace System.Windows.Forms
{
    public static class MessageBoxManager
    {
        private const int WH_CALLWNDPROCRET = 12;
        private const int WM_INITDIALOG = 0x0110;
        private const int IDYES = 6;
        private const int IDNO = 7;

        private delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

        private static readonly HookProc hookProc = MessageBoxHookProc;

        [ThreadStatic]
        private static IntPtr hook;

        public static string Yes = "&Yes";
        public static string No = "&No";

        /// <summary>
        /// Hooks the calling thread once; later calls on the same thread change nothing.
        /// </summary>
        public static void Register()
        {
            if (hook != IntPtr.Zero || Environment.OSVersion.Platform != PlatformID.Win32NT)
                return;
            hook = SetWindowsHookEx(WH_CALLWNDPROCRET, hookProc, IntPtr.Zero, GetCurrentThreadId());
        }

        private static IntPtr MessageBoxHookProc(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0)
            {
                var msg = (CWPRETSTRUCT)Marshal.PtrToStructure(lParam, typeof(CWPRETSTRUCT));
                if (msg.message == WM_INITDIALOG)
                {
                    SetDlgItemText(msg.hwnd, IDYES, Yes);
                    SetDlgItemText(msg.hwnd, IDNO, No);
                }
            }
            return CallNextHookEx(hook, nCode, wParam, lParam);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct CWPRETSTRUCT
        {
            public IntPtr lResult;
            public IntPtr lParam;
            public IntPtr wParam;
            public uint message;
            public IntPtr hwnd;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hInstance, int threadId);

        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr idHook, int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool SetDlgItemText(IntPtr hWnd, int nIDDlgItem, string lpString);

        [DllImport("kernel32.dll")]
        private static extern int GetCurrentThreadId();
    }
}
