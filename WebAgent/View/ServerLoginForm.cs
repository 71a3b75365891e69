/*
 * Hosts an embedded browser for a code-based sign-in. On load it navigates to the server's auth
 * endpoint; each completed navigation is checked for the redirect path, and a "code" parameter
 * found there is exchanged through the authentication manager before the form closes. Navigation
 * failures swap the browser for an error panel whose retry button reloads the auth page. Cut,
 * copy, paste and undo reach the page through ExecCommand from both the context menu and keyboard
 * shortcuts, each gated by the MSHTML queryCommandEnabled check.
 */
using log4net;
using MSHTML;
using System;
using System.Collections.Specialized;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Web;
using System.Windows.Forms;
using WebAgent.Managers;
using WebAgent.Properties;
using WebAgent.Settings;
using System.IO;
using System.Reflection;

namespace WebAgent.View
{
    /// <summary>
    /// Simplified web browser used to authenticate a user.
    /// </summary>
    public partial class ServerLoginForm : Form
    {
        private static readonly ILog Log = LogManager.GetLogger(
            System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Matched as a substring of the whole navigated URL, so any URL containing this path
        /// followed by a query triggers code handling; the trailing ? means the bare path alone
        /// does not match.
        /// </summary>
        private const string RedirectQuery = @"/api/code.html?";

        private readonly IAddressProvider _addresses;
        private readonly IAuthenticationManager _authenticationManager;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="addresses">Address provider</param>
        /// <param name="authenticationManager">Authentication manager</param>
        public ServerLoginForm(IAddressProvider addresses, IAuthenticationManager authenticationManager)
        {
            _addresses = addresses;
            _authenticationManager = authenticationManager;

            InitializeComponent();
            Icon = Properties.Resources.AppIcon;

            // Show browser by default
            _browser.Visible = true;
            // The browser and the error panel are toggled as a pair here, in
            // LoadAuthenticationPage and on navigation errors, so only one of them shows at a
            // time.
            _errorLayout.Visible = false;

            // Menu items are re-enabled each time the menu opens, so they reflect what the
            // document allows at that moment.
            _contextMenu.Opening += (sender, args) => { UpdateContextMenuButtons(); };
            _copyMenuItem.Click += (sender, args) => { ExecBrowserCommand("Copy"); };
            _cutMenuItem.Click += (sender, args) => { ExecBrowserCommand("Cut"); };
            _pasteMenuItem.Click += (sender, args) => { ExecBrowserCommand("Paste"); };

            _browser.Navigated += CheckPage;
            // The user recovers from the error panel through the retry button, which reloads the
            // auth page.
            _browser.NavigateError += (sender, args) =>
                {
                    Log.WarnFormat("Error navigating to {0} ({1})", args.Url, args.StatusCode);
                    _browser.Visible = false;
                    _errorLayout.Visible = true;
                };
            _browser.PreviewKeyDown += OnPreviewKeyDown;
            _retry.Click += (sender, args) => { LoadAuthenticationPage(); };
        }

        /// <summary>
        /// An "error" parameter closes the form without authorizing; a "code" parameter is awaited
        /// through Authorize before closing; a redirect with neither is only logged and the form
        /// stays open.
        /// </summary>
        private async void CheckPage(object sender, WebBrowserNavigatedEventArgs args)
        {
            Log.Debug(args.Url.GetLeftPart(UriPartial.Path));
            if (args.Url.ToString().Contains(RedirectQuery))
            {
                // Url.Query keeps its leading ?, which ParseQueryString drops, so
                // "?code=abc&state=x" yields code=abc.
                var parameters = HttpUtility.ParseQueryString(args.Url.Query);
                // Checked first, so a redirect carrying both error and code closes without
                // authorizing.
                if (!string.IsNullOrEmpty(parameters["error"]))
                {
                    Log.DebugFormat("Authentication error: {0}", parameters["error"]);
                    Close();
                    return;
                }

                if (!string.IsNullOrEmpty(parameters["code"]))
                {
                    Log.Debug("User authenticated");

                    // Get access and refresh tokens
                    await _authenticationManager.Authorize(parameters["code"]);

                    // Close this now that we're authenticated
                    Close();
                }
                else
                {
                    Log.Warn("Redirect Uri detected but not any parameters");
                    Log.Warn(args.Url.Query);
                }
            }
        }

        private Uri AuthenticationUri
        {
            get
            {
                // Rebuilt on each access; the query comes out as
                // response_type=code&client_id=...&redirect_uri=%2Fapi%2Fcode.html&scope=ws+ss.
                return _addresses.GetServerUri("/api/auth", ToQueryString(new NameValueCollection()
                {
                    { "response_type", "code" },
                    { "client_id", "YOUR_CLIENT_ID" },
                    { "redirect_uri", "/api/code.html" },
                    { "scope", "ws ss"}
                }));
            }
        }

        // Support some common shortcuts
        private void OnPreviewKeyDown(object sender, PreviewKeyDownEventArgs args)
        {
            // Alt+F4
            if (args.Alt && args.KeyCode == Keys.F4)
            {
                Close();
            }

            // Ctrl+C, Ctrl+Insert
            if ((args.Control && args.KeyCode == Keys.C) || (args.Control && args.KeyCode == Keys.Insert))
            {
                ExecBrowserCommand("Copy");
            }

            // Ctrl+X, Shift+Delete
            if ((args.Control && args.KeyCode == Keys.X) || (args.Shift && args.KeyCode == Keys.Delete))
            {
                ExecBrowserCommand("Cut");
            }

            // Ctrl+V, Shift+Insert
            if ((args.Control && args.KeyCode == Keys.V) || (args.Shift && args.KeyCode == Keys.Insert))
            {
                ExecBrowserCommand("Paste");
            }

            // Ctrl+Z
            if (args.Control && args.KeyCode == Keys.Z)
            {
                // Undo has no context menu item and is reachable only through Ctrl+Z.
                ExecBrowserCommand("Undo");
            }
        }

        /// <summary>
        /// Event handler for loading the form.
        /// </summary>
        /// <param name="e">Additional event arguments</param>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            _browser.OpenLinksInDefaultBrowser();

            WebBrowserEx.SuppressCookiePersist();
            // Navigation starts only here, after base.OnLoad, as LoadAuthenticationPage requires.
            LoadAuthenticationPage();
        }

        /// <summary>
        /// Clear browser and load authentication endpoint.
        /// </summary>
        /// <remarks>
        /// This method should only be called after the form has loaded.
        /// </remarks>
        private void LoadAuthenticationPage()
        {
            // Ensure browser visible
            _browser.Visible = true;
            _errorLayout.Visible = false;

            // Clear history
            if (_browser.Document != null)
            {
                // Replaces the current page with a blank document before the fresh navigation,
                // which matters on retry.
                _browser.Document.OpenNew(true);
            }

            // Go to authentication endpoint
            Log.DebugFormat("Opening {0} to log in", AuthenticationUri);

            // A synchronous Navigate exception gets the same error panel as an asynchronous
            // NavigateError.
            try
            {
                _browser.Navigate(AuthenticationUri);
            }
            catch (Exception e)
            {
                Log.Warn("Exception during Navigate", e);
                _browser.Visible = false;
                _errorLayout.Visible = true;
            }
        }

        /// <summary>
        /// Emits one key=value pair per value, so a key holding 1 and 2 gives a=1&amp;a=2; only
        /// values are URL-encoded, and an empty collection yields an empty string.
        /// </summary>
        private static string ToQueryString(NameValueCollection nvc)
        {
            var array = nvc.AllKeys.SelectMany(
                key => nvc.GetValues(key),
                (key, value) => string.Format(
                    "{0}={1}", key, WebUtility.UrlEncode(value))).ToArray();
            return string.Join("&", array);
        }

        private void ExecBrowserCommand(string command)
        {
            var doc = _browser.Document;
            if (doc != null)
            {
                // Commands the document reports as disabled are skipped.
                if (IsCommandEnabled(command))
                {
                    doc.ExecCommand(command, false, null);
                }
            }
        }

        private void UpdateContextMenuButtons()
        {
            // Update items in context menu based on content
            _copyMenuItem.Enabled = IsCommandEnabled("Copy");
            _cutMenuItem.Enabled = IsCommandEnabled("Cut");
            _pasteMenuItem.Enabled = IsCommandEnabled("Paste");
        }

        private bool IsCommandEnabled(string command)
        {
            // Stays false with no document or a DOM that is not IHTMLDocument2, which disables the
            // menu items and makes the shortcuts do nothing.
            var enabled = false;
            var doc = _browser.Document;
            if (doc != null)
            {
                IHTMLDocument2 domDoc = doc.DomDocument as IHTMLDocument2;
                if (domDoc != null)
                {
                    enabled = domDoc.queryCommandEnabled(command);
                }
            }
            return enabled;
        }
    }
}
