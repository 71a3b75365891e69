// Stand-in for the mono-webkit engine that Mono's WebBrowser control loads when
// MONO_BROWSER_ENGINE=webkit: it fetches pages over HTTP (following redirects) and raises the
// load events on the UI thread. It does no rendering and runs no script.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Mono.WebBrowser;
using Mono.WebBrowser.DOM;

namespace Mono.WebKit
{
    public class WebBrowser : IWebBrowser, INavigation
    {
        // Shared by every browser in the process, as a desktop browser shares its cookies.
        internal static readonly CookieContainer Cookies = new CookieContainer();

        private SynchronizationContext _uiContext;
        private Document _document;
        private int _navigationId;
        private bool _initialized;

        public bool Load(IntPtr handle, int width, int height)
        {
            // Mono's Control constructor has installed the WindowsFormsSynchronizationContext of
            // the thread that creates the control before it calls Load.
            _uiContext = SynchronizationContext.Current ?? new SynchronizationContext();
            _initialized = true;
            return true;
        }

        public void Shutdown()
        {
            _initialized = false;
            Interlocked.Increment(ref _navigationId);
        }

        public bool Initialized
        {
            get { return _initialized; }
        }

        public IDocument Document
        {
            get { return _document; }
        }

        public INavigation Navigation
        {
            get { return this; }
        }

        public IWindow Window
        {
            get { return null; }
        }

        public bool Offline { get; set; }

        public void Go(string url)
        {
            Go(url, LoadFlags.None);
        }

        public void Go(string url, LoadFlags flags)
        {
            // A newer navigation (or Stop) makes the events of an older one be dropped.
            var id = Interlocked.Increment(ref _navigationId);
            var address = ToAbsolute(url);
            _uiContext.Post(state => Start(id, address), null);
        }

        public void Reload()
        {
            Reload(ReloadOption.None);
        }

        public void Reload(ReloadOption option)
        {
            if (_document != null)
            {
                Go(_document.Url);
            }
        }

        public void Stop()
        {
            Interlocked.Increment(ref _navigationId);
        }

        private void Start(int id, string url)
        {
            if (id != _navigationId)
            {
                return;
            }
            var started = new LoadStartedEventArgs(url, string.Empty);
            LoadStarted?.Invoke(this, started);
            if (started.Cancel || id != _navigationId)
            {
                return;
            }
            ThreadPool.QueueUserWorkItem(state => Fetch(id, url));
        }

        private void Fetch(int id, string url)
        {
            var finalUrl = url;
            var text = string.Empty;
            string error = null;
            try
            {
                if (!url.Equals("about:blank", StringComparison.OrdinalIgnoreCase))
                {
                    text = Download(url, out finalUrl);
                }
            }
            catch (System.Exception e)
            {
                error = e.Message;
            }
            _uiContext.Post(state => Finish(id, url, finalUrl, text, error), null);
        }

        private void Finish(int id, string url, string finalUrl, string text, string error)
        {
            if (id != _navigationId)
            {
                return;
            }
            if (error == null)
            {
                _document = new Document(finalUrl, text);
                LoadCommited?.Invoke(this, new LoadCommitedEventArgs(finalUrl));
            }
            else
            {
                Console.Error.WriteLine("mono-webkit: loading {0} failed: {1}", url, error);
                StatusChanged?.Invoke(this, new StatusChangedEventArgs(error, 0));
                finalUrl = url;
            }
            // A Navigated handler may have started another navigation or closed the window.
            if (id == _navigationId)
            {
                LoadFinished?.Invoke(this, new LoadFinishedEventArgs(finalUrl));
            }
        }

        private static string Download(string url, out string finalUrl)
        {
            var request = WebRequest.Create(url);
            var http = request as HttpWebRequest;
            if (http != null)
            {
                http.AllowAutoRedirect = true;
                http.CookieContainer = Cookies;
                http.Accept = "text/html,*/*";
            }
            WebResponse response;
            try
            {
                response = request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                // An error status still comes with a page, which a browser shows.
                response = e.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8, true))
            {
                finalUrl = response.ResponseUri.AbsoluteUri;
                return reader.ReadToEnd();
            }
        }

        private static string ToAbsolute(string url)
        {
            Uri uri;
            if (Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                return uri.AbsoluteUri;
            }
            return new Uri("http://" + url).AbsoluteUri;
        }

        public void Render(byte[] data)
        {
            Render(Encoding.UTF8.GetString(data));
        }

        public void Render(string html)
        {
            Render(html, _document != null ? _document.Url : "about:blank", "text/html");
        }

        public void Render(string html, string uri, string contentType)
        {
            _document = new Document(uri, html);
        }

        // No script engine, no history, no focus or size handling.
        public void ExecuteScript(string script)
        {
        }

        public void FocusIn(FocusOption focus)
        {
        }

        public void FocusOut()
        {
        }

        public void Activate()
        {
        }

        public void Deactivate()
        {
        }

        public void Resize(int width, int height)
        {
        }

        public bool Back()
        {
            return false;
        }

        public bool Forward()
        {
            return false;
        }

        public void Home()
        {
        }

        public void Go(int index)
        {
        }

        public void Go(int index, bool relative)
        {
        }

        public bool CanGoBack
        {
            get { return false; }
        }

        public bool CanGoForward
        {
            get { return false; }
        }

        public int HistoryCount
        {
            get { return 0; }
        }

#pragma warning disable 67 // events the interface requires and this engine never raises
        public event LoadStartedEventHandler LoadStarted;
        public event LoadCommitedEventHandler LoadCommited;
        public event LoadFinishedEventHandler LoadFinished;
        public event StatusChangedEventHandler StatusChanged;
        public event ProgressChangedEventHandler ProgressChanged;
        public event SecurityChangedEventHandler SecurityChanged;
        public event ContextMenuEventHandler ContextMenuShown;
        public event NavigationRequestedEventHandler NavigationRequested;
        public event CreateNewWindowEventHandler CreateNewWindow;
        public event AlertEventHandler Alert;
        public event EventHandler Focus;
        public event NodeEventHandler KeyDown;
        public event NodeEventHandler KeyPress;
        public event NodeEventHandler KeyUp;
        public event NodeEventHandler MouseClick;
        public event NodeEventHandler MouseDoubleClick;
        public event NodeEventHandler MouseDown;
        public event NodeEventHandler MouseEnter;
        public event NodeEventHandler MouseLeave;
        public event NodeEventHandler MouseMove;
        public event NodeEventHandler MouseUp;
#pragma warning restore 67
    }
}
