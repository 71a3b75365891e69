/*
 * Starts the agent process: it sets up logging, error handlers and the embedded browser's registry
 * settings, then picks one path from the command-line arguments. Opt-out and uninstall each send
 * server requests and end the process with a numeric exit code. Otherwise an update check runs
 * first, and it may end startup by applying an update or by failing a required one. When startup
 * goes on, a named mutex decides the next step. Either this process becomes the running instance
 * and starts the connection, command handler and hidden tray window, or it forwards a login or
 * browser request to the existing instance's window through window messages. All services come
 * from the Ninject kernel, whose factory must be set before any service is requested.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using log4net;
using log4net.Config;
using Microsoft.Win32;
using Newtonsoft.Json;
using Ninject;
using Ninject.Modules;
using WebAgent.Command;
using WebAgent.Managers;
using WebAgent.Modules;
using WebAgent.Properties;
using WebAgent.Resources;
using WebAgent.Settings;
using WebAgent.View;

namespace WebAgent
{
    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    internal static class Program
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Program));
        /// <summary>
        /// Named system-wide mutex shared by the agent's processes; whichever process holds it is
        /// the running instance. It is constructed with initiallyOwned true, so the thread that
        /// first creates the name already owns it, and both AcquireSingleInstanceMutex and
        /// CheckAlreadyRunning probe it with a zero timeout.
        /// </summary>
        private static readonly Mutex SingleInstanceMutex = new Mutex(true, @"{8f0fd7d9-37f3-4b3b-95d0-100fc057da6c}");

        /// <summary>
        /// Process exit codes returned by DeleteDevice and PerformOptOut and passed to
        /// Environment.Exit: 1 for a non-OK HTTP status (or, in DeleteDevice, a reply Code other
        /// than 200), 2 for any exception.
        /// </summary>
        private const int ReturnSuccess = 0;
        private const int ReturnCommunicationError = 1;
        private const int ReturnException = 2;

        /// <summary>
        /// Outcome of CheckForUpdate: Applying and Failed stop startup, Pending lets startup
        /// continue but tells the hidden window an update is waiting, and None continues normally.
        /// </summary>
        private enum UpdateResult
        {
            None,
            Applying,
            Pending,
            Failed
        }

        [STAThread]
        private static void Main(string[] args)
        {
            // Logging is configured first so every later log call, including those in the handlers
            // below, is written; ConfigureAndWatch also reloads logging.config from the startup
            // folder when the file changes.
            XmlConfigurator.ConfigureAndWatch(new FileInfo(Path.Combine(Application.StartupPath, @"logging.config")));
            Log.Info(@"Agent startup");
            Log.Info(Application.ExecutablePath);
            Log.Info(Assembly.GetExecutingAssembly().GetName().Version);

            Arguments arguments = new Arguments(args);

            // The handler only logs; an exception that reaches it still ends the process.
            AppDomain.CurrentDomain.UnhandledException 
                += (sender, eventArgs) => Log.Error("Unhandled exception at the top level", eventArgs.ExceptionObject as Exception);

            Application.ThreadException
                += (sender, eventArgs) => Log.Error("Unhandled thread exception", eventArgs.Exception);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // The registry settings are written before any window that could host the browser is
            // created.
            ConfigureEmbeddedBrowser();

            // The kernel factory must be set before the first KernelContainer.Kernel access, which
            // the opt-out and uninstall branches below already make.
            KernelContainer.CreateKernel = CreateKernel;

            // This function does not return
            if (arguments.OptOut)
            {
                Log.Debug(@"Agent opt out");
                // Environment.Exit ends the process with PerformOptOut's code, so the kernel
                // disposal at the end of Main is not reached on this path.
                Environment.Exit(PerformOptOut());
            }

            // This function does not return
            if (arguments.Uninstall)
            {
                Log.Debug(@"Deleting device");
                Environment.Exit(DeleteDevice());
            }

            // With Update set, the check runs and then startup ends whatever the result. With
            // NoBrowser but no Update, a newer version gives Pending instead of showing prompts.
            UpdateResult result = CheckForUpdate(arguments.Update, arguments.NoBrowser);
            // Applying hands over to the update process, and Failed means a required update was
            // not installed; in either case this process only logs shutdown and disposes the
            // kernel.
            if (result == UpdateResult.Applying || result == UpdateResult.Failed)
            {
                // shutting down as another process will start when required
            }
            else
            {
                if (!arguments.Update)
                {
                    IAuthenticationManager authenticationManager = KernelContainer.Kernel.Get<IAuthenticationManager>();
                    // A NoBrowser start with no authenticated session has nothing to show, so it
                    // exits without claiming the mutex or contacting an existing instance.
                    if (arguments.NoBrowser && !authenticationManager.IsAuthenticated)
                    {
                        Log.Info(@"NoBrowser requested and no token, exiting");
                    }
                    else
                    {
                        if (AcquireSingleInstanceMutex())
                        {
                            try
                            {
                                // The connection manager is disposed at the end of this block,
                                // after the message loop returns and before settings are saved
                                // below.
                                using (ConnectionManager connectionManager = KernelContainer.Kernel.Get<ConnectionManager>())
                                {
                                    // setup a bunch of listeners before starting
                                    connectionManager.Initialize();

                                    // process commands from the server
                                    try
                                    {
                                        // A failure to start the command handler is logged and
                                        // startup continues, so the tray window still opens, just
                                        // without server commands.
                                        ICommandHandler commandHandler = KernelContainer.Kernel.Get<ICommandHandler>();
                                        commandHandler.Start();
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Warn("Exception starting command interface", ex);
                                    }

                                    // start the Windows tray icon and kick off the browser or login window
                                    try
                                    {
                                        HiddenWindow window = KernelContainer.Kernel.Get<HiddenWindow>();
                                        window.LoginOnLoad = arguments.Login;
                                        // Login mode and NoBrowser both suppress the browser; for
                                        // example, Login alone gives LoginOnLoad true and
                                        // SuppressBrowser true.
                                        window.SuppressBrowser = arguments.NoBrowser || arguments.Login;
                                        window.BrowserModel = arguments.Model;
                                        window.UpdatePending = (result == UpdateResult.Pending);
                                        // Application.Run blocks on the message loop until the
                                        // hidden window closes.
                                        Application.Run(window);
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Error("Unhandled exception at the top level", ex);
                                    }
                                }

                                // save any changed settings that did not get saved before exiting
                                ISettingsProvider settingsProvider = KernelContainer.Kernel.Get<ISettingsProvider>();
                                settingsProvider.Save();
                            }
                            finally
                            {
                                // Released in finally so the mutex is freed even when Run or Save
                                // throws, which lets a later instance start.
                                SingleInstanceMutex.ReleaseMutex();
                            }
                        }
                        else
                        {
                            Log.Info(@"The application is already running");

                            // The other instance is asked to log in when Login was requested or
                            // this process finds no authenticated session. Otherwise it is asked
                            // to open the browser, unless NoBrowser was given, in which case
                            // nothing is sent.
                            if (arguments.Login || !authenticationManager.IsAuthenticated)
                            {
                                OtherInstanceLogin();
                            }
                            else if (!arguments.NoBrowser)
                            {
                                OtherInstanceBrowser(arguments.Model);
                            }
                        }
                    }
                }
            }

            Log.Info(@"Agent shutdown");
            KernelContainer.Kernel.Dispose();
        }

        private static bool AcquireSingleInstanceMutex()
        {
            try
            {
                // A zero timeout returns at once instead of waiting for the running instance to
                // exit. If the previous owner exited without releasing the mutex, WaitOne throws
                // AbandonedMutexException yet ownership passes to this thread, which is why the
                // catch returns true.
                return SingleInstanceMutex.WaitOne(TimeSpan.Zero, true);
            }
            catch (AbandonedMutexException)
            {
                // should not happen or happen very rarely, but start anyway
                return true;
            }
        }

        /// <summary>
        /// isUpdate downloads without UI, silentOnly postpones the update as Pending, and otherwise
        /// the user is prompted. The result is Applying once ApplyUpdate is called, Failed only
        /// when a required update shown in the UI was not downloaded, Pending for silentOnly, and
        /// None in every other case, such as no version data, no newer version, a declined optional
        /// update or a failed silent download.
        /// </summary>
        private static UpdateResult CheckForUpdate(bool isUpdate, bool silentOnly)
        {
            IUpdateManager updateManager = KernelContainer.Kernel.Get<IUpdateManager>();
            VersionInformation versionInformation = updateManager.GetUpdateInformation();
            Version assemblyVersion = updateManager.CurrentVersion;

            bool isRequired = false;
            UpdateResult result = UpdateResult.None;
            // If either value is null, no update is considered and the result stays None.
            if (versionInformation != null && assemblyVersion != null && versionInformation.IsUpgradeFor(assemblyVersion))
            {
                Log.Debug(@"Update available");

                FileInfo updateFile = null;
                if (isUpdate)
                {
                    Log.Debug(@"Automatic update");
                    updateFile = updateManager.DownloadUpdate(versionInformation);
                }
                else if (silentOnly)
                {
                    // defer the update until there is UI that's OK to block
                    Log.Debug(@"No UI is being displayed now, update later");
                    result = UpdateResult.Pending;
                }
                else
                {
                    bool promptedForUpdate = false;

                    // A required update shows only an OK box, so the user cannot decline the
                    // download. An optional one is offered only when ShouldPromptUpdate allows it,
                    // and answering No leaves promptedForUpdate false.
                    if (versionInformation.IsRequiredUpgradeFor(assemblyVersion))
                    {
                        Log.Debug(@"Required update");

                        MessageBox.Show(Properties.Resources.RequiredUpdatePrompt, SystemTray.REACHit, MessageBoxButtons.OK);
                        promptedForUpdate = true;
                        isRequired = true;
                    } 
                    else if (updateManager.ShouldPromptUpdate())
                    {
                        Log.Debug(@"Optional update");

                        DialogResult dialogResult = MessageBox.Show(SystemTray.UpdatePrompt, SystemTray.REACHit, MessageBoxButtons.YesNo);
                        promptedForUpdate = dialogResult == DialogResult.Yes;
                    }

                    if (promptedForUpdate)
                    {
                        Log.Debug(@"Downloading update with UI");

                        UpdateProgressDialog dialog = new UpdateProgressDialog(updateManager, versionInformation);
                        // Any result other than OK, whether the download failed or the dialog was
                        // closed, is treated as a failed download.
                        DialogResult dialogResult = dialog.ShowDialog();
                        if (dialogResult == DialogResult.OK)
                        {
                            updateFile = dialog.DownloadedFile;
                        }
                        else
                        {
                            Log.Warn("Update download failed");
                            MessageBox.Show(Properties.Resources.UpdateFailedPrompt, SystemTray.REACHit, MessageBoxButtons.OK);
                        }
                        // Disposed only after DownloadedFile has been read from it.
                        dialog.Dispose();
                    }
                }

                if (updateFile != null)
                {
                    Log.Debug(@"Applying update");
                    // The second argument reports whether another process already holds the
                    // instance mutex, checked just before applying.
                    updateManager.ApplyUpdate(updateFile, CheckAlreadyRunning());
                    result = UpdateResult.Applying;
                }
                else if (isRequired)
                {
                    // Reached only from the prompting branch, since isRequired is set nowhere
                    // else; a required update that was not downloaded stops startup.
                    Log.Error(@"Required update failed");
                    result = UpdateResult.Failed;
                }
            }

            return result;
        }

        /// <summary>
        /// Probes the mutex without waiting and, if it was acquired, releases it again at once so
        /// the probe leaves ownership as it was.
        /// </summary>
        private static bool CheckAlreadyRunning()
        {
            bool isAlreadyRunning;
            if (SingleInstanceMutex.WaitOne(TimeSpan.Zero, true))
            {
                isAlreadyRunning = false;
                SingleInstanceMutex.ReleaseMutex();
            }
            else
            {
                isAlreadyRunning = true;
            }
            return isAlreadyRunning;
        }

        /// <summary>
        /// Makes two server calls in sequence: a POST that looks up this device's entry, then a
        /// DELETE on the path it returns. Each must answer HTTP OK with a JSON Code of 200, or 1 is
        /// returned; any exception gives 2.
        /// </summary>
        private static int DeleteDevice()
        {
            try
            {
                IRestClient restClient = KernelContainer.Kernel.Get<IRestClient>();
                ISettingsProvider settingsProvider = KernelContainer.Kernel.Get<ISettingsProvider>();
                IAuthenticationManager authenticationManager = KernelContainer.Kernel.Get<IAuthenticationManager>();
                IAddressProvider addressProvider = KernelContainer.Kernel.Get<IAddressProvider>();
                // Refresh runs before AccessToken is read, and the same token is used for both
                // requests.
                authenticationManager.Refresh();

                Uri uri = addressProvider.GetServerUri("api/ws/2/entryDsn");
                // The device id is sent with a leading slash; for an id of abc the form field is
                // /abc.
                var pars = new System.Collections.Specialized.NameValueCollection { { "deviceId", @"/" + settingsProvider.DeviceId } };
                RestResponse response = restClient.PostRequest(uri, pars, authenticationManager.AccessToken);
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    Log.WarnFormat(@"Error communicating with the server: {0}", response.StatusCode);
                    return ReturnCommunicationError;
                }

                // Template for DeserializeAnonymousType: only Code and Id are read from the reply,
                // and a missing Code stays 0 and fails the 200 check.
                var jsonObject = new { Code = 0, Id = "" };
                var jsonParameters = JsonConvert.DeserializeAnonymousType(response.Data, jsonObject);
                if (jsonParameters.Code != 200)
                {
                    Log.WarnFormat(@"Deserialize failed: {0}", response.Data);
                    return ReturnCommunicationError;
                }

                // Id is appended to /api/ws/2, so an Id of /device/7 gives the path
                // /api/ws/2/device/7; this expects Id to start with a slash.
                Uri deviceUri = addressProvider.GetServerUri(string.Format(@"/api/ws/2{0}", jsonParameters.Id));
                RestResponse deleteResponse = restClient.DeleteRequest(deviceUri, authenticationManager.AccessToken);
                if (deleteResponse.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    Log.WarnFormat(@"Error communicating with the server: {0}", deleteResponse.StatusCode);
                    return ReturnCommunicationError;
                }

                // The delete reply is parsed with the same template, and only its Code is checked.
                var deleteParameters = JsonConvert.DeserializeAnonymousType(deleteResponse.Data, jsonObject);
                if (deleteParameters.Code != 200)
                {
                    Log.WarnFormat(@"Deserialize failed: {0}", deleteResponse.Data);
                    return ReturnCommunicationError;
                }

                Log.Debug(@"Device deleted");
                return ReturnSuccess;
            }
            catch (Exception ex)
            {
                Log.Warn(@"Exception deleting device", ex);
                return ReturnException;
            }
        }

        /// <summary>
        /// Sends one authenticated request to the opt-out endpoint and returns 0 for HTTP OK, 1 for
        /// any other status and 2 on an exception; the reply body is not read.
        /// </summary>
        private static int PerformOptOut()
        {
            try
            {
                IRestClient restClient = KernelContainer.Kernel.Get<IRestClient>();
                IAddressProvider addressProvider = KernelContainer.Kernel.Get<IAddressProvider>();
                IAuthenticationManager authenticationManager = KernelContainer.Kernel.Get<IAuthenticationManager>();
                authenticationManager.Refresh();

                Uri uri = addressProvider.GetServerUri("api/ws/2/fusion/optOut");
                RestResponse response = restClient.Request(uri, authenticationManager.AccessToken);
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    Log.WarnFormat(@"Error communicating with the server: {0}", response.StatusCode);
                    return ReturnCommunicationError;
                }
            }
            catch (Exception ex)
            {
                Log.Error(@"Exception during opt-out", ex);
                return ReturnException;
            }

            return ReturnSuccess;
        }

        private static void OtherInstanceBrowser(string model)
        {
            // The running instance is found by its hidden window's title; passing null for the
            // class name means only the title is matched.
            IntPtr hWnd = NativeMethods.User32.FindWindow(null, HiddenWindow.WindowName);
            if (string.IsNullOrEmpty(model))
            {
                // With no model, a bare custom message asks the window to open the browser.
                NativeMethods.User32.SendMessage(hWnd, NativeMethods.WM_BROWSER, IntPtr.Zero, IntPtr.Zero);
            }
            else
            {
                // Copy the model string
                NativeMethods.CopyDataStruct cds;
                // dwData is set to 1 as a tag that the receiving window can read alongside the
                // data.
                cds.dwData = (IntPtr)1;
                // Byte count of the UTF-16 string plus its terminating null: a model of abc gives
                // (3 + 1) * 2 = 8 bytes, matching what StringToHGlobalUni allocates.
                cds.cbData = (model.Length + 1) * 2;
                cds.lpData = Marshal.StringToHGlobalUni(model);

                // Marshal the CDS to unmanaged memory
                IntPtr ptrCds = Marshal.AllocHGlobal(Marshal.SizeOf(cds));
                Marshal.StructureToPtr(cds, ptrCds, true);

                // Send the WM_COPYDATA message
                try
                {
                    // SendMessage waits until the other window has handled WM_COPYDATA, so both
                    // blocks can be freed right after it returns.
                    NativeMethods.User32.SendMessage(hWnd, NativeMethods.WM_COPYDATA, IntPtr.Zero, ptrCds);
                }
                finally
                {
                    // Clean up afterwards
                    Marshal.FreeHGlobal(cds.lpData);
                    Marshal.FreeHGlobal(ptrCds);
                }
            }
        }

        private static void OtherInstanceLogin()
        {
            IntPtr hWnd = NativeMethods.User32.FindWindow(null, HiddenWindow.WindowName);
            NativeMethods.User32.SendMessage(hWnd, NativeMethods.WM_LOGIN, IntPtr.Zero, IntPtr.Zero);
        }

        private static void ConfigureEmbeddedBrowser()
        {
            // Feature-control values are keyed by the executable's file name alone, so they apply
            // to any process started from a file with that name.
            string fileName = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);

            try
            {
                // CreateSubKey opens the key, or creates it if missing, under HKEY_CURRENT_USER,
                // so the settings are per user.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION"))
                {
                    if (key != null)
                    {
                        key.SetValue(fileName, 10000, RegistryValueKind.DWord);
                    }
                }

                // Both connection-limit features get the same per-server value of 8.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_MAXCONNECTIONSPER1_0SERVER"))
                {
                    if (key != null)
                    {
                        key.SetValue(fileName, 8, RegistryValueKind.DWord);
                    }
                }

                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_MAXCONNECTIONSPERSERVER"))
                {
                    if (key != null)
                    {
                        key.SetValue(fileName, 8, RegistryValueKind.DWord);
                    }
                }
            }
            catch (Exception e)
            {
                // A registry failure is logged and startup continues without these settings.
                Log.Warn(@"Exception setting embedded browser settings", e);
            }
        }

        /// <summary>
        /// Factory handed to KernelContainer; it builds a StandardKernel from the agent, settings
        /// and managers modules.
        /// </summary>
        private static IKernel CreateKernel()
        {
            INinjectModule[] modules =
                {
                    new AgentModule()
                    , new Modules.SettingsModule()
                    , new ManagersModule()
                };
            return new StandardKernel(modules);
        }
    }
}
