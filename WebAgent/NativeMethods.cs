using System;
using System.Runtime.InteropServices;

namespace WebAgent
{
    internal static class NativeMethods
    {
        internal const int WM_QUERYENDSESSION = 0x0011;
        internal const int WM_ENDSESSION = 0x0016;
        internal const int WM_COPYDATA = 0x004A;

        /// <summary>
        /// The agent's own messages, in the WM_APP range, by which a second start asks the running
        /// agent for the login window or the browser.
        /// </summary>
        internal const uint WM_LOGIN = 0x8001;
        internal const uint WM_BROWSER = 0x8002;

        [Flags]
        internal enum EndSessionFlags : uint
        {
            CloseApp = 0x00000001
        }

        [Flags]
        internal enum RestartFlags
        {
            None = 0
        }

        /// <summary>
        /// The same layout as the agent's other WM_COPYDATA sender, so both sides of the
        /// second-start message agree.
        /// </summary>
        internal struct CopyDataStruct
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        internal static class User32
        {
            [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            internal static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            internal static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            internal static extern bool SetForegroundWindow(IntPtr hWnd);
        }

        internal static class Kernel32
        {
            [DllImport("kernel32", CharSet = CharSet.Unicode)]
            internal static extern int RegisterApplicationRestart(string pwzCommandline, RestartFlags dwFlags);
        }

        internal static class WinInet
        {
            internal const int INTERNET_OPTION_SUPPRESS_BEHAVIOR = 81;
            internal const int INTERNET_SUPPRESS_COOKIE_PERSIST = 3;

            [DllImport("wininet.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            internal static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);
        }
    }
}
