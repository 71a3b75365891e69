/*
 * Tests that drive the agent's tray window with Windows messages and check what follows: a login
 * request stores a new refresh token, second-start messages open the main window at home or at a
 * forwarded model, an end-session message closes a tray window, and a required update offered when
 * the server closes the connection is downloaded, refused and ends that window. OfferedUpdate sets
 * up the update by changing the shared server options and writing an Uninstall registry entry, and
 * Dispose restores both. All tests share one AgentFixture, so each one closes the windows it
 * opened and restores the connection for the next test.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using Ninject;
using WebAgent.Managers;
using WebAgent.Server;
using WebAgent.Settings;
using WebAgent.View;
using Xunit;

namespace WebAgent.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel, so these tests can change the shared
    /// agent's windows, options and connection one at a time.
    /// </summary>
    [Collection("agent")]
    public class WindowTests
    {
        private readonly AgentFixture _agent;

        public WindowTests(AgentFixture agent)
        {
            _agent = agent;
        }

        [Fact]
        public void LoginRequestSignsInThroughTheServerPageAndStoresTheNewRefreshToken()
        {
            // The token is captured first so that the wait below detects a change rather than any
            // stored value.
            var before = _agent.Token;
            // Not waited for: the login window is modal.
            Tray.Send(_agent.Window, (int)NativeMethods.WM_LOGIN, IntPtr.Zero, IntPtr.Zero, false);

            AgentFixture.WaitUntil(() => _agent.Token != before, "the new refresh token is stored");
            AgentFixture.WaitUntil(() => _agent.OpenForms<ServerLoginForm>().Length == 0, "the login window closes");
            // Checked only after the login window has closed.
            Assert.True(_agent.Server.IsAgentConnected);
        }

        [Fact]
        public void SecondStartRequestsOpenTheWebInterfaceAtHomeAndAtTheForwardedModel()
        {
            // The home page URL must carry this device id.
            var device = "device=" + _agent.Kernel.Get<ISettingsProvider>().DeviceId;
            // Leftover main windows are closed so that WaitForPage only sees the page opened by
            // this message.
            Tray.CloseAll<MainWindow>(_agent);
            Tray.Send(_agent.Window, (int)NativeMethods.WM_BROWSER, IntPtr.Zero, IntPtr.Zero);
            Tray.WaitForPage<MainWindow>(_agent, url => url.Contains(device) && !url.Contains("startup="), "the home page");

            // As Program.OtherInstanceBrowser sends the model of a second start.
            var model = "/model_" + Guid.NewGuid().ToString("N");
            // cbData counts UTF-16 bytes including the terminator: "/model_" plus 32 hex digits is
            // 39 characters, so (39 + 1) * 2 = 80 bytes.
            var copy = new NativeMethods.CopyDataStruct { dwData = (IntPtr)1, cbData = (model.Length + 1) * 2, lpData = Marshal.StringToHGlobalUni(model) };
            var pointer = Marshal.AllocHGlobal(Marshal.SizeOf(copy));
            try
            {
                // fDeleteOld is false because the freshly allocated block holds no earlier
                // structure to release.
                Marshal.StructureToPtr(copy, pointer, false);
                // This is sent without the false flag that the modal login uses, so it returns
                // after the window has read the structure, and only then does the finally block
                // free both buffers.
                Tray.Send(_agent.Window, NativeMethods.WM_COPYDATA, IntPtr.Zero, pointer);
            }
            finally
            {
                Marshal.FreeHGlobal(copy.lpData);
                Marshal.FreeHGlobal(pointer);
            }
            var startup = "startup={\"type\":\"MODEL\",\"model\":\"" + model + "\"}";
            Tray.WaitForPage<MainWindow>(_agent, url => url.Contains(startup), startup);
            // Closed again so that no main window is left open for later tests.
            Tray.CloseAll<MainWindow>(_agent);
        }

        [Fact]
        public void SessionEndClosesTheTrayWindow()
        {
            // A separate tray window is opened so that closing it leaves the fixture's window
            // alone.
            var window = Tray.Open(_agent, _agent.Kernel.Get<IFusionUtilities>());
            var closeApp = (IntPtr)(int)NativeMethods.EndSessionFlags.CloseApp;
            // A zero wParam means the session is not ending, so the window must stay open.
            Tray.Send(window, NativeMethods.WM_ENDSESSION, IntPtr.Zero, closeApp);
            Assert.False(_agent.Ui(() => window.IsDisposed));

            // A nonzero wParam means the session does end, and this time the window has to close.
            Tray.Send(window, NativeMethods.WM_ENDSESSION, (IntPtr)1, closeApp);
            AgentFixture.WaitUntil(() => _agent.Ui(() => window.IsDisposed), "the tray window closes");
        }

        [Fact]
        public void RequiredUpdateOnAnUpgradeCloseIsDownloadedRefusedUnsignedAndEndsTheAgent()
        {
            var status = _agent.Kernel.Get<IConnectionStatus>();
            var upgradeRequired = false;
            EventHandler onUpgrade = (sender, args) => upgradeRequired = true;
            // The handler is removed in finally so that later tests do not set this local.
            status.UpgradeRequired += onUpgrade;
            var window = Tray.Open(_agent, _agent.Kernel.Get<IFusionUtilities>(), true);
            // The failed required update closes the tray window that answers it: not the fixture's.
            _agent.Window.UpdatePending = true;
            try
            {
                using (var update = new OfferedUpdate(_agent, "window-update"))
                {
                    UpdateDownloadCompleteEventArgs completed = null;
                    UpdateProgressDialog dialog = null;
                    // The progress dialog is looked up when the download completes, while it is
                    // still open, so that its result can be checked after the prompts are
                    // answered.
                    Tray.Field<IUpdateManager>(window, "_updater").DownloadCompleted += (sender, args) =>
                    {
                        dialog = Application.OpenForms.OfType<UpdateProgressDialog>().SingleOrDefault();
                        completed = args;
                    };
                    // The prompts then come in order: first the required-update prompt, then the
                    // failure prompt for the unsigned installer.
                    Assert.True(_agent.Server.Close(4605));
                    Assert.Equal(Properties.Resources.RequiredUpdatePrompt, Tray.Answer(_agent, "OK"));
                    Assert.True(upgradeRequired);

                    Assert.Equal(Properties.Resources.UpdateFailedPrompt, Tray.Answer(_agent, "OK"));
                    Assert.Equal(DialogResult.Abort, dialog.DialogResult);
                    Assert.False(completed.Succeeded);
                    // The downloaded file must hold exactly the bytes of the installer that was
                    // built.
                    Assert.Equal(update.Installer, File.ReadAllBytes(completed.UpdateFileInfo.FullName));
                    AgentFixture.WaitUntil(() => _agent.Ui(() => window.IsDisposed), "the agent's tray window closes");
                }
            }
            finally
            {
                status.UpgradeRequired -= onUpgrade;
                _agent.Window.UpdatePending = false;
                Tray.Detach(_agent, window);
                // After 4605 the agent waits for its update instead of reconnecting: start it again.
                _agent.Kernel.Get<ConnectionManager>().Initialize();
            }
            // This passes only after the Initialize call in finally has brought the agent back to
            // the server.
            Assert.True(_agent.Server.WaitForAgent(AgentFixture.Timeout));
        }
    }

    /// <summary>
    /// The stand-in offers a required update (2.0.0, required from 1.5.0) whose installer is
    /// unsigned, and the registry says 1.0.0 is installed; all undone on dispose.
    /// </summary>
    internal sealed class OfferedUpdate : IDisposable
    {
        /// <summary>
        /// Created under LocalMachine by the constructor and removed with its whole tree by
        /// Dispose.
        /// </summary>
        private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\webagent-tests";

        private readonly StandInOptions _options;
        /// <summary>
        /// Holds LatestVersion, RequiredVersion and InstallerPath in that order, and Dispose
        /// restores them by index.
        /// </summary>
        private readonly string[] _was;
        /// <summary>
        /// Path of the marker file that the built installer writes when it runs.
        /// </summary>
        private readonly string _ran;

        public OfferedUpdate(AgentFixture agent, string folder)
        {
            // CreateDirectory also returns a folder that already exists, and FullName makes the
            // path absolute.
            folder = Directory.CreateDirectory(Path.Combine(agent.Root, folder)).FullName;
            _ran = Path.Combine(folder, "installer-ran");
            var installer = BuildInstaller(folder, _ran);
            Installer = File.ReadAllBytes(installer);

            _options = agent.ServerOptions;
            _was = new[] { _options.LatestVersion, _options.RequiredVersion, _options.InstallerPath };
            _options.LatestVersion = "2.0.0";
            _options.RequiredVersion = "1.5.0";
            _options.InstallerPath = installer;

            // The entry's name is the one VersionInformation matches, read from its source.
            var source = AgentFixture.Source("WebAgent.Settings/VersionInformation.cs");
            using (var key = Registry.LocalMachine.CreateSubKey(Uninstall))
            {
                // This captures the first string literal passed to displayName.Equals in that
                // source. With no match, Groups[1].Value is empty and the entry gets an empty
                // name.
                key.SetValue("DisplayName", Regex.Match(source, "displayName\\.Equals\\(\"([^\"]+)\"").Groups[1].Value);
                key.SetValue("DisplayVersion", "1.0.0");
                // Flush commits the values before the agent reads the entry.
                key.Flush();
            }
        }

        public byte[] Installer { get; private set; }

        /// <summary>
        /// Whether the installer was run (Mono runs a managed exe that it is asked to start).
        /// </summary>
        public bool Ran
        {
            get { return File.Exists(_ran); }
        }

        public void Dispose()
        {
            _options.LatestVersion = _was[0];
            _options.RequiredVersion = _was[1];
            _options.InstallerPath = _was[2];
            // With throwOnMissingSubKey set to false, Dispose still succeeds when the key is
            // already gone.
            Registry.LocalMachine.DeleteSubKeyTree(Uninstall, false);
        }

        /// <summary>
        /// An unsigned setup.exe whose only work is to write the file ran.
        /// </summary>
        private static string BuildInstaller(string folder, string ran)
        {
            var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("setup"), AssemblyBuilderAccess.Save, folder);
            var type = assembly.DefineDynamicModule("setup", "setup.exe").DefineType("Setup", TypeAttributes.Public);
            var main = type.DefineMethod("Main", MethodAttributes.Public | MethodAttributes.Static, typeof(void), new[] { typeof(string[]) });
            var il = main.GetILGenerator();
            // The path and then the contents are pushed, matching WriteAllText(string, string),
            // and the return follows.
            il.Emit(OpCodes.Ldstr, ran);
            il.Emit(OpCodes.Ldstr, "ran");
            il.Emit(OpCodes.Call, typeof(File).GetMethod("WriteAllText", new[] { typeof(string), typeof(string) }));
            il.Emit(OpCodes.Ret);
            // The type is completed before the entry point is set and the assembly is saved.
            type.CreateType();
            // ConsoleApplication makes the saved module an executable with Main as its entry.
            assembly.SetEntryPoint(main, PEFileKinds.ConsoleApplication);
            assembly.Save("setup.exe");
            // Save wrote setup.exe into the folder given to DefineDynamicAssembly.
            return Path.Combine(folder, "setup.exe");
        }
    }
}
