/*
 * Hosts a browser-based settings page in a window that opens to a requested page, either by
 * navigating a new paired address or, when already visible, by calling the page's openToPage
 * script. The last requested page is remembered so that a navigation made without a page argument
 * lands on the same page. Popup requests from the page are intercepted: links with the custom
 * scheme go to the shell when _fusion reports installed, and all others open in a modal
 * ExternalWindow. A COM-visible Scripting object gives page script folder lookups that return JSON
 * or null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using log4net;
using Newtonsoft.Json;
using WebAgent.Managers;
using WebAgent.Settings;

namespace WebAgent.View
{
    public class SettingsWindow : NativeWindow
    {
        /// <summary>
        /// Set before the work moves to the UI thread, so NavigatePaired can fall back to it when
        /// given a null or empty page.
        /// </summary>
        private string _lastLaunchedPage;
        private readonly IFusionUtilities _fusion;
        private IContainer components;

        public SettingsWindow(IConnectionStatus status, ISettingsProvider settings, IRestClient client,
            IAuthenticationManager authentication, IFusionUtilities fusion, IAddressProvider address) : base(status, settings, client,
            authentication, address)
        {
            InitializeComponent();
            _fusion = fusion;
            // Page script reaches the public methods of Scripting through window.external.
            _browser.ObjectForScripting = new Scripting();
            _browser.Navigating += (sender, args) =>
            {
                Log.DebugFormat("Navigating {0}", args.Url);
            };
            // Every popup request is handled here, so the default separate browser window is never
            // opened.
            _browser.NewWindow3 += OnNewWindow3;
            _browser.NavigateError += (sender, args) =>
            {
                Log.WarnFormat("Error navigating to {0} ({1})", args.Url, args.StatusCode);
            };
        }

        public void Launch(string page)
        {
            _lastLaunchedPage = page;
            this.UiThread(() =>
            {
                // The error display follows the connection state every time, whichever branch
                // below runs.
                ErrorVisible = !IsConnected;
                Log.DebugFormat("Opening settings to {0}", page);
                if (Visible)
                {
                    Log.Debug("Page already open, switching pages");
                    // The page already loaded switches itself through script, so the paired
                    // session is not reloaded.
                    _browser.InvokeScript("openToPage", new object[] { page });
                }
                else
                {
                    Log.Debug("Fresh settings pair");
                    NavigatePaired(page);
                    Show();
                }
                // Runs in both branches so a minimized or background window is restored and
                // brought to the front.
                Restore();
                Activate();
                NativeMethods.User32.SetForegroundWindow(Handle);
            });
        }

        protected override void NavigatePaired(string page = null)
        {
            if (string.IsNullOrEmpty(page))
            {
                // May still be null if Launch has never run, and the null page then goes into the
                // startup data.
                page = _lastLaunchedPage;
            }
            var url = BuildPairAddress(NativeWindow.BuildStartupData("SETTINGS", "openTo", page));
            try
            {
                _browser.Navigate(url);
            }
            catch (Exception ex)
            {
                Log.Warn("Exception during Navigate", ex);
                // A failed Navigate is logged and shown as the error display instead of being
                // thrown to the caller.
                DisplayError(true);
            }
        }

        private void OnNewWindow3(object sender, WebBrowserNewWindow3EventArgs args)
        {
            Log.DebugFormat("New Window requested for {0}", args.Url);
            // args.Url must be an absolute URL, because the Uri constructor throws on anything
            // else.
            var uri = new Uri(args.Url);
            if (uri.Scheme == "lenovoreachit")
            {
                if (_fusion.IsFusionInstalled())
                {
                    // Process.Start hands the URL to the handler the shell has registered for the
                    // scheme; without that install the link is only logged and dropped.
                    Process.Start(args.Url);
                }
                else
                {
                    Log.Warn("Fusion uri received without Fusion installed");
                }
            }
            else
            {
                var newWindow = new ExternalWindow(args.Url);
                newWindow.ShowDialog(this);
                // Disp is taken from the external window's browser only after the modal dialog has
                // closed.
                args.Disp = newWindow.Browser.ActiveXInstance;
                newWindow.Dispose();
            }
            // Cancelled on every path, so the browser never opens its own window for the request.
            args.Cancel = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(SettingsWindow));
            this.SuspendLayout();
            resources.ApplyResources(this._error, "_error");
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.Name = "SettingsWindow";
            this.ResumeLayout(false);
        }

        #endregion

        private static readonly ILog Log = LogManager.GetLogger(typeof (SettingsWindow));

        [ComVisible(true)]
        public class Scripting : ScriptingBase
        {
            public string GetSpecialFolder(string folderName)
            {
                string result = null;
                // Matching ignores case, and unrecognised names fall through to return null.
                switch (folderName.ToLowerInvariant())
                {
                    case "reachit":
                        result = SharedFolder.GetLocalStorageFolder().Path;
                        break;
                    case "documents":
                        result = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                        break;
                    case "music":
                        result = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
                        break;
                    case "videos":
                        result = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
                        break;
                    case "pictures":
                        result = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                        break;
                    default:
                        break;
                }
                return result;
            }

            public string GetFolders(string parent)
            {
                try
                {
                    var list = new List<string>();
                    // A null or empty parent lists drive roots by name, such as "C:\", instead of
                    // subfolders.
                    if (string.IsNullOrEmpty(parent))
                    {
                        var drives = DriveInfo.GetDrives();
                        list.AddRange(drives.Select(driveInfo => driveInfo.Name));
                    }
                    else
                    {
                        var dirInfo = new DirectoryInfo(parent);
                        // Only folders that pass FileUtilities.ShouldShowDirectory are kept, and
                        // only their names are returned, not full paths.
                        var dirs = dirInfo.GetDirectories().Where(FileUtilities.ShouldShowDirectory);
                        list.AddRange(dirs.Select(directoryInfo => directoryInfo.Name));
                    }
                    // The names are wrapped in SimpleJsonListWrapper and serialized; any
                    // exception, such as a missing path or denied access, is logged and the method
                    // returns null.
                    return JsonConvert.SerializeObject(new SimpleJsonListWrapper<List<string>>(list));
                }
                catch (Exception e)
                {
                    Log.Warn("Exception getting folders", e);
                }
                return null;
            }
        }
    }
}
