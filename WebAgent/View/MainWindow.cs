using System;
using System.Windows.Forms;
using log4net;
using WebAgent.Managers;
using WebAgent.Settings;

namespace WebAgent.View
{
    /// <summary>
    /// The web interface: the server's pages for this device, opened at a model, at search results
    /// from the companion app, or at the home page. Closing it only hides it, so the launcher can
    /// show it again.
    /// </summary>
    public class MainWindow : NativeWindow
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(MainWindow));

        private string _model;
        private bool _fromFusion;

        public MainWindow(IConnectionStatus status, ISettingsProvider settings, IRestClient client,
            IAuthenticationManager authentication, IAddressProvider address)
            : base(status, settings, client, authentication, address)
        {
            Text = Resources.SystemTray.REACHit;
            ClientSize = new System.Drawing.Size(1024, 720);
            StartPosition = FormStartPosition.CenterScreen;
            _browser.Navigated += (sender, args) => Log.DebugFormat("Navigated to {0}", args.Url);
        }

        public void Launch(string model, bool fromFusion)
        {
            _model = model;
            _fromFusion = fromFusion;
            this.UiThread(() =>
            {
                ErrorVisible = !IsConnected;
                Log.DebugFormat("Opening the web interface at {0}", model ?? "the home page");
                NavigatePaired();
                Show();
                Restore();
                Activate();
                NativeMethods.User32.SetForegroundWindow(Handle);
            });
        }

        protected override void NavigatePaired(string page = null)
        {
            string startupData = null;
            if (!string.IsNullOrEmpty(_model))
            {
                startupData = _fromFusion
                    ? BuildStartupData("RESULTS", "query", _model)
                    : BuildStartupData("MODEL", "model", _model);
            }
            try
            {
                _browser.Navigate(BuildPairAddress(startupData));
            }
            catch (Exception ex)
            {
                Log.Warn("Exception during Navigate", ex);
                DisplayError(true);
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }
    }
}
