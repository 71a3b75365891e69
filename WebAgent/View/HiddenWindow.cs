/*
 * Keeps a never-shown form alive as the application's lifetime anchor and tray presence, and turns
 * connection, authentication, upgrade and shutdown signals into tray icon changes, login prompts,
 * browser launches or exit. The constructor wires the dependencies, builds the tray menu, starts a
 * one-shot connection timer and a background thread that waits on a named global event. OnLoad
 * syncs the tray with the current connection status before subscribing to status and
 * authentication changes, then either shows the login dialog or arms the timer. Window messages
 * from other processes and the tray menu both feed into LaunchBrowser, ShowLoginWindow and Exit.
 * Every exit path ends in Close, and OnClosed then stops the shutdown thread and removes the tray
 * icon.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using Ninject;
using WebAgent.Managers;
using WebAgent.Properties;
using WebAgent.Settings;
using Timer = System.Timers.Timer;

namespace WebAgent.View
{
    /// <summary>
    /// Hidden window to allow for lifecycle management
    /// </summary>
    internal sealed class HiddenWindow : Form, IInterfaceRoot
    {
        /// <summary>
        /// Set as the form's Text in the constructor, so the hidden window always carries this
        /// fixed, publicly readable title.
        /// </summary>
        public static readonly string WindowName = "WebAgentHiddenWindow";
        
        /// <summary>
        /// Creates an instance of this HiddenWindow
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", MessageId = "_contextMenu")]
        [SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", MessageId = "_notifyIcon")]
        [SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", MessageId = "_aboutMenuItem")]
        [SuppressMessage(
            "Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", MessageId = "_launchReachBrowserMenuItem")
        ]
        [SuppressMessage(
            "Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", MessageId = "_quitReachToolStripMenuItem")
        ]
        public HiddenWindow(
            IAuthenticationManager authenticationManager, IConnectionStatus connectionStatus, IUpdateManager updater,
            ISettingsLauncher settingsLauncher, IMainWindowLauncher mainLauncher, IInterfaceReceiver uiReceiver,
            IAddressProvider addresses, IFusionUtilities fusion, IMetricsProvider metrics)
        {
            _authenticationManager = authenticationManager;
            _connectionStatus = connectionStatus;
            _updater = updater;
            _metrics = metrics;

            // The About form is resolved once here and reused for the form's whole life, so
            // about_Click can reuse one instance with Show or Activate.
            _launchAboutWindow = KernelContainer.Kernel.Get<About>();
            _settingsLauncher = settingsLauncher;
            _mainLauncher = mainLauncher;
            _addresses = addresses;
            _fusion = fusion;

            InitializeComponent();
            Text = WindowName;
            Icon = Properties.Resources.AppIcon;
            // Hidden before the form is ever shown; together with ShowInTaskbar, the tray icon is
            // the only visible sign of the application.
            Hide();
            ShowInTaskbar = false;
            _notifyIcon.Icon = Resources.SystemTray.NotConnectedIcon;
            _notifyIcon.Visible = true;
            // AutoReset is false, so the timer fires at most once per enable, ConnectionTimeout
            // (5000 ms) after OnLoad arms it.
            _connectionTimer = new Timer(ConnectionTimeout)
            {
                AutoReset = false
            };
            // Elapsed runs on a thread-pool thread; LaunchBrowser hands the work to UiThread
            // itself. If a connection came first, the Connected case has already disabled the
            // timer and this never runs.
            _connectionTimer.Elapsed += (sender, args) =>
            {
                if (_connectionStatus.CurrentStatus == ConnectionStatus.Disconnected)
                {
                    LaunchBrowser(null);
                }
            };
            // These two subscriptions are made at construction, while status and authentication
            // subscriptions wait for OnLoad so they follow the initial tray sync.
            uiReceiver.ProcessStart += OnUiReceiverProcessStart;
            _connectionStatus.UpgradeRequired += OnUpgradeRequired;
            _shutdownThread = new Thread(ShutdownThreadStart);
            _shutdownThread.Start();
        }

        private void OnUiReceiverProcessStart(object sender, ProcessStartEventArgs args)
        {
            // Process.Start is run on the UI thread rather than on whichever thread raised the
            // receiver event.
            this.UiThread(
                () =>
                {
                    Process.Start(args.Process);
                });
        }

        /// <summary>
        /// Body of the background thread. It blocks until the named global event is signalled by
        /// some other process, then exits without prompting.
        /// </summary>
        private void ShutdownThreadStart()
        {
            try
            {
                EventWaitHandle evt;
                // Another process may already have created the event; only if none exists is it
                // created here with an explicit access list.
                if (!EventWaitHandle.TryOpenExisting("Global\\51AA6D02-E2B5-49FB-9799-1C79650EF098", out evt))
                {
                    // The rule grants the built-in Users group Synchronize (to wait) and Modify
                    // (to set), so processes of ordinary users can open and signal an event made
                    // in the Global namespace.
                    var sid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                    var rule =
                        new EventWaitHandleAccessRule(
                            sid, EventWaitHandleRights.Synchronize | EventWaitHandleRights.Modify,
                            AccessControlType.Allow);
                    var sec = new EventWaitHandleSecurity();
                    sec.AddAccessRule(rule);
                    bool created;
                    // Manual reset with an initial state of false: the event stays signalled once
                    // set, so every waiter is released, not just one.
                    evt = new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\51AA6D02-E2B5-49FB-9799-1C79650EF098", out created, sec);
                }
                evt.WaitOne();
                Log.Info("Shutdown event signaled. Shutting down.");
                evt.Close();
                // Exit(false) skips the confirmation prompt; it is moved to the UI thread because
                // it shows no dialog but calls Close on the form.
                this.UiThread(() => Exit(false));
            }
            catch (Exception ex)
            {
                // If the event cannot be opened or created the thread simply ends, and the
                // application keeps running without this shutdown path.
                Log.Warn("Error creating or accessing shutdown event", ex);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the login window should be displayed on load.
        /// </summary>
        /// <value>
        /// <c>true</c> if login window should be displayed on next load of the HiddenWindow.
        /// </value>
        public bool LoginOnLoad { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the browser should suppressed upon a successful login.
        /// </summary>
        /// <value>
        /// <c>true</c> if suppress browser; otherwise, <c>false</c>.
        /// </value>
        public bool SuppressBrowser { get; set; }

        /// <summary>
        /// Gets or sets the browser model. If set, the ReachIt browser will
        /// be opened to this model upon a successful login.
        /// </summary>
        /// <value>
        /// The browser model.
        /// </value>
        public string BrowserModel { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether an application update is pending.
        /// </summary>
        /// <value>
        /// <c>true</c> if application install is pending; otherwise, <c>false</c>.
        /// </value>
        public bool UpdatePending { get; set; }

        #region Overrides

        protected override void OnLoad(EventArgs e)
        {
            Visible = false;
            ShowInTaskbar = false;
            WindowState = FormWindowState.Minimized;

            // _currentStatus starts as Disconnected, so on a disconnected start this call only
            // makes the icon visible; on a connected start it runs the Connected branch before any
            // event arrives.
            OnConnectionStatusChanged(this, EventArgs.Empty);
            _authenticationManager.AuthenticationChanged += OnAuthenticationChanged;
            _connectionStatus.StatusChanged += OnConnectionStatusChanged;

            // LoginOnLoad is cleared after use so a later reload does not force the login dialog
            // again.
            if (LoginOnLoad || !_authenticationManager.IsAuthenticated)
            {
                // Show the login form if we haven't signed in yet, or if it's requested
                ShowLoginWindow();
                LoginOnLoad = false;
            }
            else if (!SuppressBrowser)
            {
                // Authenticated at startup and the browser is wanted: if no connection arrives
                // within 5 seconds the timer opens the browser anyway; if one arrives first, the
                // Connected case opens it with BrowserModel instead.
                _connectionTimer.Enabled = true;
            }


            base.OnLoad(e);
        }
        

        protected override void OnClosed(EventArgs e)
        {
            // Closing ends the shutdown-wait thread and hides the tray icon so it does not linger
            // in the notification area after exit.
            _shutdownThread.Abort();
            _notifyIcon.Visible = false;
            base.OnClosed(e);
        }

        /// <summary>
        /// Override this method to customize the behavior of the WndProc
        /// </summary>
        /// <param name="m">The Windows <see cref="Message"/> to process.</param>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == NativeMethods.WM_QUERYENDSESSION)
            {
                Log.DebugFormat("WM_QUERYENDSESSION received - l:0x{0:X}", m.LParam.ToInt64());
                // The end-session flags sit in the low 32 bits of lParam, hence the narrowing cast
                // before testing for CloseApp.
                var flag = (NativeMethods.EndSessionFlags)(uint)(long)m.LParam;
                if ((flag & NativeMethods.EndSessionFlags.CloseApp) == NativeMethods.EndSessionFlags.CloseApp)
                {
                    Log.Debug("Registering for restart due to upgrade");
                    // CloseApp means the system asks the application to close while the session
                    // goes on; registering for restart lets it be started again afterwards. Null
                    // means no command-line arguments.
                    NativeMethods.Kernel32.RegisterApplicationRestart(null, NativeMethods.RestartFlags.None);
                }
                // A result of 1 tells the system the application does not object to ending the
                // session.
                m.Result = (IntPtr)1;
            }
            else if (m.Msg == NativeMethods.WM_ENDSESSION)
            {
                Log.DebugFormat("WM_ENDSESSION received - w:{0} l:0x{1:X}", m.WParam.ToInt32(), m.LParam.ToInt64());
                // A nonzero wParam means the session really is ending; zero means it was cancelled
                // and the application keeps running.
                if (m.WParam.ToInt32() != 0)
                {
                    Exit(false);
                }

                m.Result = (IntPtr)0;
            }
            else if (m.Msg == (int) NativeMethods.WM_LOGIN)
            {
                Log.Debug("Displaying login form requested via custom message");
                ShowLoginWindow();
            }
            else if (m.Msg == (int) NativeMethods.WM_BROWSER)
            {
                Log.Debug("Browser request via custom message");
                LaunchBrowser(null);
            }
            else if (m.Msg == NativeMethods.WM_COPYDATA)
            {
                // lParam points to a COPYDATASTRUCT whose lpData holds a UTF-16 string;
                // PtrToStringUni without a length reads up to the first null character, and that
                // string is the model passed to LaunchBrowser.
                Log.Debug("Launching browser as requested vis custom message");
                //get the struct from pointer
                var data =
                    (NativeMethods.CopyDataStruct)
                    Marshal.PtrToStructure(m.LParam, typeof(NativeMethods.CopyDataStruct));
                var model = Marshal.PtrToStringUni(data.lpData);
                LaunchBrowser(model);
            }
            // Every message, handled or not, still goes on to the base handler.
            base.WndProc(ref m);
        }

        #endregion

        #region IInterfaceRoot interface

        public void LaunchSettings(string page)
        {
            // The page string is passed through unchanged; the tray menu sends "Manage_folders".
            this.UiThread(() => _settingsLauncher.Launch(page));
        }

        /// <summary>
        /// Downloads the and launch file.
        /// </summary>
        /// <param name="modelId">The ReachIt model ID of the file to download. Should be in the format /{modelId}_{guid}</param>
        /// <param name="destination">Fully qualified destination path or file name only.
        /// If file name only, the program's previously used directory will be used.</param>
        /// <param name="prompt">if set to <c>true</c> [prompt].</param>
        /// <param name="launchAfter">if set to <c>true</c> [launch after].</param>
        public void DownloadAndLaunchFile(string modelId, string destination, bool prompt, bool launchAfter)
        {
            this.UiThread(
                () =>
                {
                    // Bring this window to front
                    NativeMethods.User32.SetForegroundWindow(Handle);

                    // modelId is appended directly after the path prefix, so "/m_g" yields
                    // "/api/ws/2/m_g" relative to the server address.
                    var requestUri = _addresses.GetServerUri(string.Format("/api/ws/2{0}", modelId));

                    // With prompt set, destination only pre-fills the save dialog and the user's
                    // choice replaces it; cancelling ends the request with no download.
                    if (prompt)
                    {
                        var dialog = new SaveFileDialog
                        {
                            FileName = destination,
                            OverwritePrompt = true,
                        };

                        if (dialog.ShowDialog(this) != DialogResult.OK)
                        {
                            Log.Debug("User canceled Download Save As");
                            return;
                        }

                        destination = dialog.FileName;
                    }
                    var downloadDialog = new FileDownloadDialog(_authenticationManager)
                    {
                        LaunchAfter = launchAfter,
                    };
                    // Shown modeless and owned by this window, so the call returns while the
                    // download goes on in its own dialog.
                    downloadDialog.Show(this);
                    downloadDialog.StartDownload(requestUri.ToString(), destination);
                });
        }

        public void DisplayMessage(string message)
        {
            this.UiThread(() => MessageBox.Show(message, Resources.SystemTray.REACHit));
        }

        #endregion IInterfaceRoot interface

        #region UI events

        private void OpenWebInterface(object sender, EventArgs e)
        {
            // Tray double-click and the first menu item both arrive here; without a session the
            // login dialog is shown rather than the browser.
            if (_authenticationManager.IsAuthenticated)
            {
                LaunchBrowser(null);
            }
            else
            {
                ShowLoginWindow();
            }
        }

        /// <summary>
        /// Launches the default browser and navigates to the model specified
        /// </summary>
        /// <param name="model">The model to launch</param>
        /// <param name="fusion">Whether to launch in fusion mode</param>
        public void LaunchBrowser(string model = null, bool fusion = false)
        {
            // Both parameters are forwarded as given; a null model leaves the choice of start page
            // to the launcher.
            this.UiThread(()=>_mainLauncher.Launch(model, fusion));
        }

        /// <summary>
        /// Receives connection status change notifications
        /// </summary>
        private void OnConnectionStatusChanged(object sender, EventArgs e)
        {
            // Status events can still arrive after the form is disposed; this check stops them
            // from touching disposed controls.
            if (IsDisposed)
                return;

            this.UiThread(() =>
            {
                _notifyIcon.Visible = true;

                // Check the last current status vs. what we just got. If
                // they're the same, nothing to do
                if (_currentStatus==_connectionStatus.CurrentStatus)
                    return;

                _currentStatus = _connectionStatus.CurrentStatus;
                Log.DebugFormat("Current status changed to {0}", _currentStatus);
                switch (_currentStatus)
                {
                    case ConnectionStatus.Connected:
                        _notifyIcon.Icon = Resources.SystemTray.ConnectedIcon;
                        _configReachFolderMenuItem.Enabled = true;

                        // _connected is shared with other threads and is only read or written
                        // under _connectionLock; the timer is disabled on the first switch to
                        // connected.
                        lock (_connectionLock)
                        {
                            if (!_connected)
                            {
                                _connected = true;
                                _connectionTimer.Enabled = false;
                            }
                        }
                        // _connectedOnce is never reset, so across many disconnects and reconnects
                        // the browser opens automatically only once per run, and not at all when
                        // SuppressBrowser is set.
                        if (!_connectedOnce)
                        {
                            _connectedOnce = true;
                            if (!SuppressBrowser)
                            {
                                LaunchBrowser(BrowserModel);
                            }
                        }
                        break;
                    case ConnectionStatus.Disconnected:
                        lock (_connectionLock)
                        {
                            _connected = false;
                        }
                        _notifyIcon.Icon = Resources.SystemTray.NotConnectedIcon;
                        // While disconnected the folder settings entry in the tray menu is
                        // unavailable.
                        _configReachFolderMenuItem.Enabled = false;
                        break;
                    default:
                        Log.WarnFormat("Unexpected connection status: {0}", _currentStatus);
                        break;
                }
            });
        }

        /// <summary>
        /// Receives authentication notifications
        /// </summary>
        private void OnAuthenticationChanged(object sender, EventArgs e)
        {
            Log.Debug("Authentication changed");
            if (IsDisposed)
                return;

            // Only a sign-out reacts here; a sign-in needs no action because the Connected status
            // change handles the browser launch.
            this.UiThread(()=> {
                /* If we just signed out, pop the login form up */
                if (!_authenticationManager.IsAuthenticated)
                {
                    ShowLoginWindow();
                }
            });
        }

        /// <summary>
        /// Invoked on a UpgradeRequired notification
        /// </summary>
        private void OnUpgradeRequired(object sender, EventArgs eventArgs)
        {
            Log.Debug("Upgrade required");
            // While an update is flagged as pending, further upgrade notifications do not start
            // another check.
            if (!UpdatePending)
            {
                CheckForUpdate(null);
            }
        }

        /// <summary>
        /// Does nothing unless the server reports a newer version. A required upgrade shows a
        /// notice and always downloads; an optional one is offered only when ShouldPromptUpdate
        /// agrees and the user says Yes. A failed required download closes the application; a
        /// successful download is applied and also closes it. Only when the application stays open
        /// is UpdatePending cleared and defaultAction run.
        /// </summary>
        private void CheckForUpdate(Action defaultAction)
        {
            bool close = false;
            var info = _updater.GetUpdateInformation();
            var thisVersion = _updater.CurrentVersion;

            if (info != null && thisVersion != null && info.IsUpgradeFor(thisVersion))
            {
                Log.Debug("Update available");
                FileInfo updateFile = null;
                bool doUpdate = false;
                if (info.IsRequiredUpgradeFor(thisVersion))
                {
                    Log.Debug("Required update");
                    // A required update offers no choice: only OK is shown and the download
                    // follows.
                    MessageBox.Show(Properties.Resources.RequiredUpdatePrompt, Resources.SystemTray.REACHit, MessageBoxButtons.OK);
                    doUpdate = true;
                }
                else if (_updater.ShouldPromptUpdate())
                {
                    Log.Debug("Optional update");
                    var result = MessageBox.Show(Resources.SystemTray.UpdatePrompt, Resources.SystemTray.REACHit,
                        MessageBoxButtons.YesNo);
                    doUpdate = result == DialogResult.Yes;
                }
                if (doUpdate)
                {
                    Log.Debug("Downloading update with UI");
                    var prompt = new UpdateProgressDialog(_updater, info);
                    var result = prompt.ShowDialog();
                    if (result == DialogResult.OK)
                    {
                        updateFile = prompt.DownloadedFile;
                    }
                    else
                    {
                        MessageBox.Show(Properties.Resources.UpdateFailedPrompt, Resources.SystemTray.REACHit, MessageBoxButtons.OK);
                        if (info.IsRequiredUpgradeFor(thisVersion))
                        {
                            Log.Error("Required update failed");
                            // Close is sent to the UI thread; close is set so UpdatePending and
                            // defaultAction are left untouched.
                            this.UiThread(Close);
                            close = true;
                        }
                    }
                    prompt.Dispose();
                }
                if (updateFile != null)
                {
                    Log.DebugFormat("Applying update from {0}", updateFile.FullName);
                    // After the update is handed to ApplyUpdate the method does not close the form
                    // itself; close only stops the pending flag and default action.
                    _updater.ApplyUpdate(updateFile, true);
                    close = true;
                }
                if (!close)
                {
                    UpdatePending = false;
                    if (defaultAction != null)
                        defaultAction();
                }
            }
        }

        private void configReachFolders_Click(object sender, EventArgs e)
        {
            Log.Debug("Launching settings from system tray");
            LaunchSettings("Manage_folders");
        }

        /// <summary>
        /// Modal and non-reentrant: _launchLoginWindow is non-null only while the dialog is open,
        /// so a second request just brings that dialog forward. If it closes without a session the
        /// whole application exits.
        /// </summary>
        private void ShowLoginWindow()
        {
            Log.Debug("Showing login window");
            // Reported on every call, including when an open dialog is only activated.
            _metrics.ReportAppState(false);

            if (_launchLoginWindow != null)
            {
                _launchLoginWindow.Activate();
                return;
            }
            
            _launchLoginWindow = KernelContainer.Kernel.Get<ServerLoginForm>();
            try
            {
                // ShowDialog blocks until the dialog closes; an exception from it is logged and
                // treated like a closed dialog.
                _launchLoginWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                Log.Warn("Exception on login window", ex);
            }
            _launchLoginWindow.Dispose();
            // Cleared so the next call creates a fresh dialog instead of activating a disposed
            // one.
            _launchLoginWindow = null;

            if (!_authenticationManager.IsAuthenticated)
            {
                Log.Warn("Login window closed without being authenticated. Exiting");
                Exit(false);
            }
        }

        private void about_Click(object sender, EventArgs e)
        {
            Log.Debug("Launching about");
            try
            {
                // The About form is kept and reused: shown if hidden, brought to front if already
                // open.
                if (_launchAboutWindow.Visible)
                {
                    _launchAboutWindow.Activate();
                }
                else
                {
                    _launchAboutWindow.Show();
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Error opening about", ex);
            }
        }

        private void quitReachToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Log.Debug("Exiting via tray menu");
            // Only the tray menu asks for confirmation; end-session, shutdown-event and
            // login-failure exits pass false.
            Exit(true);
        }

        /// <summary>
        /// When _fusion reports an installation, exit may be confirmed first and _fusion is stopped
        /// before closing; answering No leaves everything running. Without it the form closes at
        /// once.
        /// </summary>
        private void Exit(bool prompt)
        {
            if (_fusion.IsFusionInstalled())
            {
                if (prompt)
                {
                    Log.Debug("Fusion installed. Prompting for exit confirmation");
                    DialogResult result = MessageBox.Show(Resources.SystemTray.FusionExitPrompt,
                                                          Resources.SystemTray.REACHit, MessageBoxButtons.YesNo);
                    if (result == DialogResult.No)
                    {
                        Log.Debug("User chose not to exit");
                        return;
                    }
                }
                _fusion.StopFusion();
            }
            Close();
        }

        #endregion UI events

        protected override void Dispose(bool disposing)
        {
            // components owns the tray icon and context menu, since both were created with it as
            // their container.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// The tray icon double-click and the first menu item share OpenWebInterface; texts and
        /// images come from the form's resource file.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(HiddenWindow));
            this._notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this._contextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this._launchReachBrowserMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this._configReachFolderMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this._aboutMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this._quitReachToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this._contextMenu.SuspendLayout();
            this.SuspendLayout();
            // 
            // _notifyIcon
            // 
            this._notifyIcon.ContextMenuStrip = this._contextMenu;
            resources.ApplyResources(this._notifyIcon, "_notifyIcon");
            this._notifyIcon.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.OpenWebInterface);
            // 
            // _contextMenu
            // 
            this._contextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._launchReachBrowserMenuItem,
            this._configReachFolderMenuItem,
            this._aboutMenuItem,
            this._quitReachToolStripMenuItem});
            this._contextMenu.Name = "contextMenuStrip1";
            resources.ApplyResources(this._contextMenu, "_contextMenu");
            // 
            // _launchReachBrowserMenuItem
            // 
            this._launchReachBrowserMenuItem.Name = "_launchReachBrowserMenuItem";
            resources.ApplyResources(this._launchReachBrowserMenuItem, "_launchReachBrowserMenuItem");
            this._launchReachBrowserMenuItem.Click += new System.EventHandler(this.OpenWebInterface);
            // 
            // _configReachFolderMenuItem
            // 
            resources.ApplyResources(this._configReachFolderMenuItem, "_configReachFolderMenuItem");
            this._configReachFolderMenuItem.Name = "_configReachFolderMenuItem";
            this._configReachFolderMenuItem.Click += new System.EventHandler(this.configReachFolders_Click);
            // 
            // _aboutMenuItem
            // 
            this._aboutMenuItem.Name = "_aboutMenuItem";
            resources.ApplyResources(this._aboutMenuItem, "_aboutMenuItem");
            this._aboutMenuItem.Click += new System.EventHandler(this.about_Click);
            // 
            // _quitReachToolStripMenuItem
            // 
            this._quitReachToolStripMenuItem.Name = "_quitReachToolStripMenuItem";
            resources.ApplyResources(this._quitReachToolStripMenuItem, "_quitReachToolStripMenuItem");
            this._quitReachToolStripMenuItem.Click += new System.EventHandler(this.quitReachToolStripMenuItem_Click);
            // 
            // HiddenWindow
            // 
            resources.ApplyResources(this, "$this");
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "HiddenWindow";
            this.ShowInTaskbar = false;
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this._contextMenu.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion Component Designer generated code

        #region Variables

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.NotifyIcon _notifyIcon;
        private System.Windows.Forms.ContextMenuStrip _contextMenu;
        private System.Windows.Forms.ToolStripMenuItem _launchReachBrowserMenuItem;
        private System.Windows.Forms.ToolStripMenuItem _configReachFolderMenuItem;
        private System.Windows.Forms.ToolStripMenuItem _aboutMenuItem;
        private System.Windows.Forms.ToolStripMenuItem _quitReachToolStripMenuItem;

        /// <summary>
        /// The login window
        /// </summary>
        private ServerLoginForm _launchLoginWindow;

        private readonly IConnectionStatus _connectionStatus;
        private readonly IAuthenticationManager _authenticationManager;
        private readonly About _launchAboutWindow;
        private readonly IMetricsProvider _metrics;

        /// <summary>
        /// Last status acted on by OnConnectionStatusChanged; starting at Disconnected makes the
        /// first connected report count as a transition.
        /// </summary>
        private ConnectionStatus _currentStatus = ConnectionStatus.Disconnected;

        /// <summary>
        /// Flag denotes whether we have connected in this instance
        /// </summary>
        private bool _connectedOnce;
        /// <summary>
        /// Guards _connected, which is written from status handlers and read against the timer.
        /// </summary>
        private readonly Object _connectionLock = new Object();

        private bool _connected;
        private readonly IUpdateManager _updater;
        private readonly Timer _connectionTimer;
        /// <summary>
        /// In milliseconds, as System.Timers.Timer expects: 5 * 1000 = 5000 ms.
        /// </summary>
        private const double ConnectionTimeout = 5*1000; // 5 seconds
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(HiddenWindow));
        /// <summary>
        /// Runs ShutdownThreadStart; started in the constructor and aborted in OnClosed.
        /// </summary>
        private readonly Thread _shutdownThread;
        private readonly IMainWindowLauncher _mainLauncher;
        private readonly ISettingsLauncher _settingsLauncher;
        private readonly IAddressProvider _addresses;
        private readonly IFusionUtilities _fusion;

        #endregion
    }
}
