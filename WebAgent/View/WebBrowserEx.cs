using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Ninject;

namespace WebAgent.View
{
    public class WebBrowserNavigateErrorEventArgs : EventArgs
    {
        public WebBrowserNavigateErrorEventArgs(string url, int statusCode)
        {
            Url = url;
            StatusCode = statusCode;
        }

        public string Url { get; private set; }

        public int StatusCode { get; private set; }
    }

    public class WebBrowserNewWindow3EventArgs : EventArgs
    {
        public WebBrowserNewWindow3EventArgs(string url, object disp)
        {
            Url = url;
            Disp = disp;
        }

        public string Url { get; private set; }

        public bool Cancel { get; set; }

        /// <summary>
        /// The browser that shows the new window; a handler may hand its own.
        /// </summary>
        public object Disp { get; set; }
    }

    /// <summary>
    /// A WebBrowser that also raises the browser's navigation-error and new-window events, which
    /// come from its DWebBrowserEvents2 connection point.
    /// </summary>
    public class WebBrowserEx : WebBrowser
    {
        private AxHost.ConnectionPointCookie _cookie;

        public event EventHandler<WebBrowserNavigateErrorEventArgs> NavigateError;

        public event EventHandler<WebBrowserNewWindow3EventArgs> NewWindow3;

        /// <summary>
        /// Keeps cookies of this process from being written to disk, so a sign-in lasts only as
        /// long as the agent runs.
        /// </summary>
        public static void SuppressCookiePersist()
        {
            var option = Marshal.AllocHGlobal(sizeof(int));
            try
            {
                Marshal.WriteInt32(option, NativeMethods.WinInet.INTERNET_SUPPRESS_COOKIE_PERSIST);
                NativeMethods.WinInet.InternetSetOption(IntPtr.Zero, NativeMethods.WinInet.INTERNET_OPTION_SUPPRESS_BEHAVIOR, option, sizeof(int));
            }
            finally
            {
                Marshal.FreeHGlobal(option);
            }
        }

        /// <summary>
        /// Links that would open a new browser window open in the user's default browser instead.
        /// </summary>
        public void OpenLinksInDefaultBrowser()
        {
            NewWindow3 += (sender, args) =>
            {
                args.Cancel = true;
                KernelContainer.Kernel.Get<IBrowserLauncher>().LaunchBrowser(args.Url);
            };
        }

        public object InvokeScript(string name, object[] args)
        {
            return Document == null ? null : Document.InvokeScript(name, args);
        }

        protected override void CreateSink()
        {
            base.CreateSink();
            if (ActiveXInstance != null)
            {
                _cookie = new AxHost.ConnectionPointCookie(ActiveXInstance, new EventSink(this), typeof(DWebBrowserEvents2));
            }
        }

        protected override void DetachSink()
        {
            if (_cookie != null)
            {
                _cookie.Disconnect();
                _cookie = null;
            }
            base.DetachSink();
        }

        [ComImport]
        [Guid("34A715A0-6587-11D0-924A-0020AFC7AC4D")]
        [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
        [TypeLibType(TypeLibTypeFlags.FHidden)]
        public interface DWebBrowserEvents2
        {
            [DispId(271)]
            void NavigateError([MarshalAs(UnmanagedType.IDispatch)] object pDisp, [In] ref object url,
                [In] ref object frame, [In] ref object statusCode, [In, Out] ref bool cancel);

            [DispId(273)]
            void NewWindow3([In, Out, MarshalAs(UnmanagedType.IDispatch)] ref object ppDisp, [In, Out] ref bool cancel,
                uint dwFlags, [MarshalAs(UnmanagedType.BStr)] string bstrUrlContext, [MarshalAs(UnmanagedType.BStr)] string bstrUrl);
        }

        [ClassInterface(ClassInterfaceType.None)]
        private class EventSink : StandardOleMarshalObject, DWebBrowserEvents2
        {
            private readonly WebBrowserEx _browser;

            public EventSink(WebBrowserEx browser)
            {
                _browser = browser;
            }

            public void NavigateError(object pDisp, ref object url, ref object frame, ref object statusCode, ref bool cancel)
            {
                _browser.NavigateError?.Invoke(_browser, new WebBrowserNavigateErrorEventArgs((string)url, (int)statusCode));
            }

            public void NewWindow3(ref object ppDisp, ref bool cancel, uint dwFlags, string bstrUrlContext, string bstrUrl)
            {
                var args = new WebBrowserNewWindow3EventArgs(bstrUrl, ppDisp);
                _browser.NewWindow3?.Invoke(_browser, args);
                ppDisp = args.Disp;
                cancel = args.Cancel;
            }
        }
    }
}
