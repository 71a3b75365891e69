/*
 * Drives the agent's tray window and the windows it opens as a user would, through context menu
 * items, message boxes and the browser windows' scripting objects. The Tray helper reaches private
 * fields and WndProc by reflection, and it runs everything that touches a form on the UI thread
 * through agent.Ui or Invoke. Tests that quit build a second tray window with Tray.Open and detach
 * it from the shared events, so the fixture's own window keeps answering and stays open. Windows a
 * test opens are closed again so the next test finds only its own.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Ninject;
using WebAgent.Managers;
using WebAgent.Settings;
using WebAgent.View;
using Xunit;

namespace WebAgent.Tests
{
    /// <summary>
    /// Shares the single agent and its tray window with the other classes of the collection, so
    /// window state left by one test can meet the next.
    /// </summary>
    [Collection("agent")]
    public class TrayTests
    {
        private readonly AgentFixture _agent;

        public TrayTests(AgentFixture agent)
        {
            _agent = agent;
        }

        [Fact]
        public void TrayIconAndFoldersItemFollowTheConnection()
        {
            // The menu item is found by its control name in the tray icon's context menu.
            var folders = Tray.Item(_agent.Window, "_configReachFolderMenuItem");
            // True only when both the item's enabled state and the shown icon match the given
            // connection state; icons are compared pixel by pixel because the shown and expected
            // icons are separate objects.
            Func<bool, bool> shows = connected => _agent.Ui(() => folders.Enabled == connected
                && Tray.SameImage(Tray.Field<NotifyIcon>(_agent.Window, "_notifyIcon").Icon,
                    connected ? Resources.SystemTray.ConnectedIcon : Resources.SystemTray.NotConnectedIcon));
            Assert.True(shows(true));

            // 4500 (server error): the agent reconnects after a back-off of at least 1.5 seconds.
            Assert.True(_agent.Server.Close(4500));
            // The tray must first show the disconnected state and then the connected one once the
            // agent is back.
            AgentFixture.WaitUntil(() => shows(false), "the tray shows the agent not connected");
            AgentFixture.WaitUntil(() => shows(true), "the tray shows the agent connected again");
            // The server side must see the agent connected again as well.
            Assert.True(_agent.Server.WaitForAgent(AgentFixture.Timeout));
        }

        [Fact]
        public void OpenItemShowsTheWebInterfaceAtTheHomePage()
        {
            // Earlier main windows are closed so the wait below can match only a window opened by
            // this click.
            Tray.CloseAll<MainWindow>(_agent);
            _agent.Ui(() => Tray.Item(_agent.Window, "_launchReachBrowserMenuItem").PerformClick());

            // The home page is told apart by the device id in its address and by the lack of a
            // startup parameter.
            var device = "device=" + _agent.Kernel.Get<ISettingsProvider>().DeviceId;
            var page = Tray.WaitForPage<MainWindow>(_agent, url => url.Contains(device) && !url.Contains("startup="), "the home page");
            Assert.StartsWith(_agent.Server.BaseAddress.ToString(), page);
            Tray.CloseAll<MainWindow>(_agent);
        }

        [Fact]
        public void ConfigureFoldersOpensSettingsAtManageFoldersWhosePageListsSubfolders()
        {
            Tray.CloseAll<SettingsWindow>(_agent);
            _agent.Ui(() => Tray.Item(_agent.Window, "_configReachFolderMenuItem").PerformClick());
            // WaitForPage compares unescaped addresses, so the startup JSON can be matched as
            // written.
            var folders = "startup={\"type\":\"SETTINGS\",\"openTo\":\"Manage_folders\"}";
            Tray.WaitForPage<SettingsWindow>(_agent, url => url.Contains(folders), folders);

            // The folder holds one ordinary subfolder, one dot-named folder and a file, and only
            // the first should be listed.
            var parent = Directory.CreateDirectory(Path.Combine(_agent.Root, "tray-folders")).FullName;
            Directory.CreateDirectory(Path.Combine(parent, "Photos"));
            Directory.CreateDirectory(Path.Combine(parent, ".hidden"));
            File.WriteAllText(Path.Combine(parent, "file.txt"), "not a folder");
            var page = _agent.OpenForms<SettingsWindow>().Single();
            // The scripting object is read on the UI thread because it belongs to the browser
            // control.
            var scripting = (SettingsWindow.Scripting)_agent.Ui(() => page.Controls.OfType<WebBrowserEx>().Single().ObjectForScripting);

            // "Documents" resolves to the user's Personal special folder.
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.Personal), scripting.GetSpecialFolder("Documents"));
            // GetFolders answers with JSON whose List holds subfolder names, leaving out the
            // dot-named folder and the file.
            Assert.Equal(new[] { "Photos" }, JObject.Parse(scripting.GetFolders(parent))["List"].ToObject<string[]>());
            Tray.CloseAll<SettingsWindow>(_agent);
        }

        [Fact]
        public void AboutShowsTheVersionAndHidesOnClose()
        {
            _agent.Ui(() => Tray.Item(_agent.Window, "_aboutMenuItem").PerformClick());
            // About hides rather than closes, so an earlier hidden About may still be open, and
            // only the visible one is taken.
            var about = _agent.OpenForms<About>().Single(form => _agent.Ui(() => form.Visible));

            var text = _agent.Ui(() => about.Controls.OfType<Label>().Single().Text);
            // The label shows the version of the assembly that holds Program.
            Assert.Contains("Version " + typeof(Program).Assembly.GetName().Version, text);
            _agent.Ui(about.Close);
            // Closing hides the form without disposing it.
            Assert.False(_agent.Ui(() => about.Visible || about.IsDisposed));
        }

        [Fact]
        public void QuitItemClosesTheTrayWindow()
        {
            // A second window built with the kernel's real companion utilities, so quitting it
            // leaves the fixture's window running.
            var window = Tray.Open(_agent, _agent.Kernel.Get<IFusionUtilities>());
            _agent.Ui(() => Tray.Item(window, "_quitReachToolStripMenuItem").PerformClick());
            AgentFixture.WaitUntil(() => _agent.Ui(() => window.IsDisposed), "the tray window closes");
            // Quitting also hides the tray icon, so no icon is left behind.
            Assert.False(_agent.Ui(() => Tray.Field<NotifyIcon>(window, "_notifyIcon").Visible));
        }

        [Fact]
        public void QuitAsksFirstWhenTheCompanionAppIsInstalled()
        {
            var companion = new InstalledCompanionApp();
            var window = Tray.Open(_agent, companion);
            var quit = Tray.Item(window, "_quitReachToolStripMenuItem");

            // BeginInvoke lets the click run on the UI thread while the test thread waits for the
            // modal prompt it raises; Invoke would block until the box was answered.
            window.BeginInvoke((Action)quit.PerformClick);
            // Answering No leaves the window open and the companion running.
            Assert.Equal(Resources.SystemTray.FusionExitPrompt, Tray.Answer(_agent, "No"));
            Assert.False(_agent.Ui(() => window.IsDisposed || companion.Stopped));

            window.BeginInvoke((Action)quit.PerformClick);
            // Answering Yes closes the window and stops the companion through StopFusion.
            Tray.Answer(_agent, "Yes");
            AgentFixture.WaitUntil(() => _agent.Ui(() => window.IsDisposed), "the tray window closes");
            Assert.True(companion.Stopped);
        }

        /// <summary>
        /// The companion app cannot be installed here (its registry class and its local port), so
        /// this double stands in for an installed one.
        /// </summary>
        private class InstalledCompanionApp : IFusionUtilities
        {
            /// <summary>
            /// Set by StopFusion so a test can tell whether quitting stopped the companion.
            /// </summary>
            public bool Stopped { get; private set; }

            public int FusionCommandPort
            {
                get { return 0; }
            }

            public bool IsFusionInstalled()
            {
                // Always reports the companion as installed, so quitting asks first.
                return true;
            }

            public void LaunchFusion()
            {
            }

            public void StopFusion()
            {
                Stopped = true;
            }
        }
    }

    /// <summary>
    /// Reaches the tray window's menu, messages and the agent's other windows as a user or Windows
    /// would.
    /// </summary>
    internal static class Tray
    {
        public static T Field<T>(object owner, string name)
        {
            // Reads a private instance field declared on the runtime type of owner.
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        public static ToolStripItem Item(HiddenWindow window, string name)
        {
            // Looks the item up by its Name in the context menu of the window's private tray icon.
            return Field<NotifyIcon>(window, "_notifyIcon").ContextMenuStrip.Items[name];
        }

        public static bool SameImage(Icon shown, Icon expected)
        {
            using (var a = shown.ToBitmap())
            using (var b = expected.ToBitmap())
            {
                // Pixels are walked with a single index: with a width of 16, index 17 is column 1
                // of row 1. Equal only if the sizes match and every pixel's ARGB value matches.
                return a.Size == b.Size && Enumerable.Range(0, a.Width * a.Height)
                    .All(i => a.GetPixel(i % a.Width, i / a.Width).ToArgb() == b.GetPixel(i % a.Width, i / a.Width).ToArgb());
            }
        }

        /// <summary>
        /// Calls the window's WndProc with a message, as Windows delivers one sent by another process.
        /// </summary>
        public static IntPtr Send(HiddenWindow window, int msg, IntPtr wParam, IntPtr lParam, bool wait = true)
        {
            Func<IntPtr> deliver = () =>
            {
                // Message is a struct and is boxed in the argument array; reflection writes the
                // ref argument back into args, so the Result set by WndProc is read from there.
                var args = new object[] { Message.Create(window.Handle, msg, wParam, lParam) };
                typeof(HiddenWindow).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, args);
                return ((Message)args[0]).Result;
            };
            if (!wait)
            {
                // Without waiting, the message is queued on the UI thread and Zero is returned at
                // once.
                window.BeginInvoke(deliver);
                return IntPtr.Zero;
            }
            // Invoke runs the delivery on the UI thread and hands back its result.
            return (IntPtr)window.Invoke(deliver);
        }

        /// <summary>
        /// Waits until a visible window of the type shows a page whose address (unescaped) is the
        /// one wanted; gives the address.
        /// </summary>
        public static string WaitForPage<T>(AgentFixture agent, Func<string, bool> wanted, string what) where T : WebAgent.View.NativeWindow
        {
            string page = null;
            // Any stops at the first matching form, so page keeps that form's address when the
            // wait ends.
            AgentFixture.WaitUntil(() => agent.OpenForms<T>().Any(form => agent.Ui(() =>
            {
                var url = form.Controls.OfType<WebBrowserEx>().Single().Url;
                // Unescaped so callers can match quotes and braces as written.
                page = url == null ? null : Uri.UnescapeDataString(url.ToString());
                // Checked on every poll, and a hidden window never matches.
                return form.Visible && page != null && wanted(page);
            })), typeof(T).Name + " shows " + what);
            return page;
        }

        public static void CloseAll<T>(AgentFixture agent) where T : Form
        {
            foreach (var form in agent.OpenForms<T>())
            {
                // Each close runs on the UI thread that owns the form.
                agent.Ui(form.Close);
            }
        }

        /// <summary>
        /// Waits for a message box, clicks its button and gives its text.
        /// </summary>
        public static string Answer(AgentFixture agent, string button)
        {
            Form box = null;
            // The box is found among the open forms by its form type name, and it must be visible.
            AgentFixture.WaitUntil(() => (box = agent.Ui(() => Application.OpenForms.Cast<Form>()
                .FirstOrDefault(form => form.GetType().Name == "MessageBoxForm" && form.Visible))) != null, "a message box shows");
            // Mnemonic ampersands are stripped so that "No" matches "&No".
            box.Invoke((Action)(() => box.Controls.OfType<Button>().Single(b => b.Text.Replace("&", "") == button).PerformClick()));
            // Waiting until the box leaves OpenForms ensures the click was handled before the text
            // is read.
            AgentFixture.WaitUntil(() => agent.Ui(() => !Application.OpenForms.Cast<Form>().Contains(box)), "the message box closes");
            // The text comes from a private field of the box.
            return Field<string>(box, "msgbox_text");
        }

        /// <summary>
        /// A second tray window, built on the UI thread from the kernel's services as AgentModule
        /// builds the first, for tests that close it. Unless it is to answer an upgrade request, it
        /// is detached at once, leaving those requests to the fixture's window.
        /// </summary>
        public static HiddenWindow Open(AgentFixture agent, IFusionUtilities fusion, bool answersUpgrade = false)
        {
            var kernel = agent.Kernel;
            var window = agent.Ui(() =>
            {
                // Built on the UI thread so the window and its controls belong to it; fusion is
                // the only service not taken from the kernel.
                var created = new HiddenWindow(kernel.Get<IAuthenticationManager>(), kernel.Get<IConnectionStatus>(),
                    kernel.Get<IUpdateManager>(), kernel.Get<ISettingsLauncher>(), kernel.Get<IMainWindowLauncher>(),
                    kernel.Get<IInterfaceReceiver>(), kernel.Get<IAddressProvider>(), fusion, kernel.Get<IMetricsProvider>())
                {
                    SuppressBrowser = true
                };
                // Show creates the handle that Invoke and BeginInvoke on this window need.
                created.Show();
                return created;
            });
            if (!answersUpgrade)
            {
                // Detached at once, so requests from the shared events are answered only by the
                // fixture's window.
                Detach(agent, window);
            }
            return window;
        }

        /// <summary>
        /// A tray window subscribes to the agent's upgrade and process-start requests for the life
        /// of the process, as there is only one; a closed second one must stop answering them.
        /// </summary>
        public static void Detach(AgentFixture agent, HiddenWindow window)
        {
            // CreateDelegate on the window and its handler's name builds a delegate equal to the
            // subscribed one, since delegates compare by target and method, so -= removes the
            // window's subscription.
            agent.Kernel.Get<IConnectionStatus>().UpgradeRequired
                -= (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), window, "OnUpgradeRequired");
            // The same removal for the process-start event.
            agent.Kernel.Get<IInterfaceReceiver>().ProcessStart -= (EventHandler<ProcessStartEventArgs>)Delegate.CreateDelegate(
                typeof(EventHandler<ProcessStartEventArgs>), window, "OnUiReceiverProcessStart");
        }
    }
}
