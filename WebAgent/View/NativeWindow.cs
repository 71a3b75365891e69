using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Newtonsoft.Json;
using WebAgent.Managers;
using WebAgent.Settings;

namespace WebAgent.View
{
    /// <summary>
    /// Base of the windows that show the server's pages for this device. The browser fills the
    /// window; while the agent is not connected an error message shows instead, and the page is
    /// loaded again once the connection is back.
    /// </summary>
    public class NativeWindow : Form
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(NativeWindow));

        private readonly IConnectionStatus _status;
        private readonly ISettingsProvider _settings;
        private readonly IAuthenticationManager _authentication;
        private readonly IAddressProvider _addresses;

        protected readonly WebBrowserEx _browser;
        protected readonly Label _error;

        public NativeWindow(IConnectionStatus status, ISettingsProvider settings, IRestClient client,
            IAuthenticationManager authentication, IAddressProvider addresses)
        {
            _status = status;
            _settings = settings;
            _authentication = authentication;
            _addresses = addresses;

            _browser = new WebBrowserEx
            {
                Dock = DockStyle.Fill,
                ScriptErrorsSuppressed = true
            };
            _error = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Text = "The agent is not connected to the server. The page loads again once it connects.",
                Visible = false
            };
            Controls.Add(_error);
            Controls.Add(_browser);
            Icon = Properties.Resources.AppIcon;

            _status.StatusChanged += OnStatusChanged;
        }

        public bool IsConnected
        {
            get { return _status.CurrentStatus == ConnectionStatus.Connected; }
        }

        public bool ErrorVisible
        {
            get { return _error.Visible; }
            set
            {
                _error.Visible = value;
                _browser.Visible = !value;
            }
        }

        public void DisplayError(bool visible)
        {
            this.UiThread(() => ErrorVisible = visible);
        }

        public void Restore()
        {
            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Normal;
            }
        }

        /// <summary>
        /// The server's address of this device's pages, carrying what the page needs to pair with
        /// the agent: the access token, the device id and, when given, the startup data.
        /// </summary>
        public Uri BuildPairAddress(string startupData)
        {
            var query = new List<string>
            {
                "token=" + Uri.EscapeDataString(_authentication.AccessToken ?? string.Empty),
                "device=" + _settings.DeviceId
            };
            if (!string.IsNullOrEmpty(startupData))
            {
                query.Add("startup=" + Uri.EscapeDataString(startupData));
            }
            return _addresses.GetServerUri("/", string.Join("&", query));
        }

        /// <summary>
        /// What the page opens first, e.g. {"type":"SETTINGS","openTo":"Manage_folders"}.
        /// </summary>
        public static string BuildStartupData(string type, string key, string value)
        {
            var data = new Dictionary<string, string> { { "type", type }, { key, value } };
            return JsonConvert.SerializeObject(data);
        }

        protected virtual void NavigatePaired(string page = null)
        {
            _browser.Navigate(BuildPairAddress(null));
        }

        private void OnStatusChanged(object sender, EventArgs e)
        {
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }

            this.UiThread(() =>
            {
                var wasShowingError = ErrorVisible;
                ErrorVisible = !IsConnected;
                if (IsConnected && wasShowingError && Visible)
                {
                    Log.Debug("Connected again, reloading the page");
                    NavigatePaired();
                }
            });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _status.StatusChanged -= OnStatusChanged;
            }
            base.Dispose(disposing);
        }
    }
}
