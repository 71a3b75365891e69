using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Net;
using log4net;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json;
using WebAgent.Settings;

namespace WebAgent.Managers
{  
    /// <summary>
    /// Manages any updates required to the object
    /// </summary>
    public class UpdateManager : IUpdateManager
    {
        /// <summary>
        /// Logging framework instance
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(UpdateManager));

        /// <summary>
        /// The settings manager
        /// </summary>
        private readonly ISettingsProvider _settings;

        /// <summary>
        /// Rest client used to retrieve metadata
        /// </summary>
        private readonly IRestClient _client;

        /// <summary>
        /// File downloader used to retrieve files
        /// </summary>
        private readonly IFileDownloader _downloader;

        /// <summary>
        /// Address provider for server URLs
        /// </summary>
        private readonly IAddressProvider _addresses;

        /// <summary>
        /// Fusion utilities instance
        /// </summary>
        private readonly IFusionUtilities _fusion;

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateManager"/> class
        /// </summary>
        /// <param name="settings">Settings manager instance</param>
        /// <param name="client">Client instance to use</param>
        /// <param name="downloader">File downloader to use</param>
        /// <param name="addresses">Address provider instance to use</param>
        /// <param name="fusion">An instance of Fusion utilities to use</param>
        public UpdateManager(ISettingsProvider settings, IRestClient client, IFileDownloader downloader, IAddressProvider addresses, 
            IFusionUtilities fusion)
        {
            _settings = settings;
            _client = client;
            _downloader = downloader;
            _addresses = addresses;
            _fusion = fusion;

            // Forwards downloader progress as this manager's own event with itself as the sender.
            // The handler is copied to a local first, so a subscriber removed between the null
            // check and the call cannot cause a null invoke.
            _downloader.DownloadProgress += 
                (sender, args) =>
                {
                    var progress = DownloadProgress;
                    if (progress != null)
                    {
                        progress(this, new UpdateDownloadProgressEventArgs {ProgressPercentage = args.ProgressPercentage});
                    }
                };

            // Both the synchronous and asynchronous download paths can raise this handler,
            // depending on the downloader.
            _downloader.DownloadComplete += OnDownloadComplete;
        }
        
        /// <summary>
        /// Update download completion event
        /// </summary>
        public event EventHandler<UpdateDownloadCompleteEventArgs> DownloadCompleted;
       
        /// <summary>
        /// Update download progress event
        /// </summary>
        public event EventHandler<UpdateDownloadProgressEventArgs> DownloadProgress;

        /// <summary>
        /// Gets the target platform
        /// </summary>
        public string PlatformName
        {
            get
            {
                // The platform segment picks which version channel the server reports in
                // GetUpdateInformation.
                if (!_fusion.IsFusionInstalled())
                {
                    return "windows";
                }

                return "windowscortana";
            }
        }

        /// <summary>
        /// Download an update
        /// </summary>
        /// <param name="info">Version information for the update</param>
        /// <returns>The file downloaded</returns>
        public FileInfo DownloadUpdate(VersionInformation info)
        {
            // A fresh random temp directory is created on every call, before the download starts.
            var saveLocation = GetSaveLocation(info);
            
            try
            {
                // Any exception returns null, and so does an installer whose signature does not
                // validate. The completion event happens only in OnDownloadComplete, not here.
                _downloader.DownloadFile(info.Url, saveLocation);
                if (!ValidateSignature(saveLocation))
                {
                    Log.Warn("Update file signature is not valid");
                    return null;
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Error downloading update file", ex);
                return null;
            }

            return new FileInfo(saveLocation);
        }

        /// <summary>
        /// Download an update asynchronously
        /// </summary>
        /// <param name="info">Version information for the update</param>
        public void DownloadUpdateAsync(VersionInformation info)
        {
            var saveLocation = GetSaveLocation(info);
            _downloader.DownloadFileAsync(info.Url, saveLocation);
        }

        /// <summary>
        /// Get the save location for an update
        /// </summary>
        /// <param name="info">Version information</param>
        /// <returns>A file path</returns>
        private static string GetSaveLocation(VersionInformation info)
        {
            var tempDir = CreateTempDirectory();
            // Throws UriFormatException for a relative or malformed URL. The file name is the last
            // path segment, ignoring any query string.
            var uri = new Uri(info.Url);
            var updateFile = Path.GetFileName(uri.AbsolutePath);
            var saveLocation = Path.Combine(tempDir, updateFile);
            Log.DebugFormat("Update file save location: {0}", saveLocation);
            return saveLocation;
        }

        /// <summary>
        /// Apply an update by running the new installer
        /// </summary>
        /// <param name="file">The installer to run</param>
        /// <param name="relaunch">True if the installer should relaunch the agent afterwards</param>
        public void ApplyUpdate(FileInfo file, bool relaunch)
        {
            EventWaitHandle shutdown;
            // Opens a named global event only if another process has already created it. Setting
            // it signals those agents, and Close releases only this process's handle.
            if (EventWaitHandle.TryOpenExisting(@"Global\51AA6D02-E2B5-49FB-9799-1C79650EF098", out shutdown))
            {
                // Other agents; explicitly stop them
                Log.Debug("Other agents running, shutting them down");
                shutdown.Set();
                shutdown.Close();
            }

            if (relaunch)
            {
                try
                {
                    // CreateSubKey under HKLM needs write access there. Failures are logged and
                    // the installer is still launched.
                    using (var regKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Evritra\REACHit"))
                    {
                        if (regKey != null)
                        {
                            regKey.SetValue("AutoUpdate", "true", RegistryValueKind.String);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("Exception writing restart information", ex);
                }

                try
                {
                    Log.Debug("Upgrading agent and relaunching");
                    // Runs the installer silently with no reboot. Both branches pass the same
                    // arguments, except that this one leaves out NOAGENT=1.
                    Process.Start(file.FullName, @"/s /v""/qn /norestart REBOOT=ReallySuppress""");
                }
                catch (Exception ex)
                {
                    Log.Warn("Exception launching update", ex);
                }
            }
            else
            {
                try
                {
                    Log.Debug("Upgrading agent without relaunch");
                    // NOAGENT=1 is passed to the installer only in this branch.
                    Process.Start(file.FullName, @"/s /v""/qn NOAGENT=1 /norestart REBOOT=ReallySuppress""");
                }
                catch (Exception ex)
                {
                    Log.Warn("Exception launching update", ex);
                }
            }      
        }

        /// <summary>
        /// Check if the update prompt should be displayed
        /// </summary>
        /// <returns>True if the UI should display an update prompt</returns>
        /// <remarks>True if the agent was last updated more than 10 days ago</remarks>
        public bool ShouldPromptUpdate()
        {
            var result = false;
            try
            {
                using (TaskService taskService = new TaskService())
                {
                    // The second argument searches subfolders of the scheduler library for the
                    // task name.
                    var updateTask = taskService.FindTask("REACHit Agent Update", true);
                    var lastRunTime = _settings.FirstRun;

                    Log.DebugFormat("Agent last updated {0}", lastRunTime);

                    if (updateTask != null)
                    {
                        // If the task has been run, use the later of FirstRun and LastRunTime instead
                        lastRunTime = lastRunTime > updateTask.LastRunTime ? lastRunTime : updateTask.LastRunTime;
                        Log.DebugFormat("Last update run time was {0}", lastRunTime);
                    }

                    // Prompts once more than 10 days have passed. For example, a last run 11 days
                    // ago returns true and one 9 days ago returns false. Any scheduler error
                    // leaves the result false.
                    if (DateTime.Now - lastRunTime > TimeSpan.FromDays(10.0))
                    {
                        Log.Debug("Should prompt for update");
                        result = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Exception retrieving task information", ex);
            }
            return result;
        }

        /// <summary>
        /// Gets the version of the agent currently running
        /// </summary>
        /// <returns>Version information</returns>
        public Version CurrentVersion
        {
            get
            {
                return VersionInformation.InstallerVersion;
            }
        }

        /// <summary>
        /// Return information about the latest available version
        /// </summary>
        /// <returns>A VersionInformation object, or null if request fails</returns>
        public VersionInformation GetUpdateInformation()
        {
            VersionInformation latest = null;
            try
            {
                // The platform name becomes the last path segment, e.g.
                // /api/ws/2/agentVersion/windows.
                var api = string.Format("/api/ws/2/agentVersion/{0}", PlatformName);
                var uri = _addresses.GetServerUri(api);
                var response = _client.Request(uri);

                if (response.StatusCode != HttpStatusCode.OK)
                {
                    Log.WarnFormat("HTTP error retrieving version information: {0}", response.StatusCode);
                }
                else if (string.IsNullOrEmpty(response.Data))
                {
                    Log.Warn("Empty response requesting version information");
                }
                else
                {
                    // The body is deserialised without comparing versions; deciding whether to
                    // update is left to the caller. The current version is read here only for
                    // logging.
                    latest = JsonConvert.DeserializeObject<VersionInformation>(response.Data);
                    var current = CurrentVersion;
                    Log.DebugFormat("Version check - Current = {0}, Available = {1}", current, latest.LatestVer);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Exception while checking for update", ex);
            }

            return latest;
        }

        /// <summary>
        /// Check the signature of a downloaded installer
        /// </summary>
        /// <param name="filename">Installer file name</param>
        /// <returns>True if the signature is valid, false if attestation fails, or not signed by Evritra</returns>
        private static bool ValidateSignature(string filename)
        {
            try
            {
                // Throws CryptographicException for an unsigned file, which is caught below and
                // treated as invalid.
                var cert = X509Certificate.CreateFromSignedFile(filename);
                var cert2 = new X509Certificate2(cert);

                // Check certificate is from Evritra
                var subName = cert2.GetNameInfo(X509NameType.DnsName, false) ?? string.Empty;
                // All three checks must pass: the DNS name matches case-insensitively, the
                // certificate chain verifies, and the file's Authenticode signature is trusted.
                // Short-circuiting skips the later checks once one fails.
                return subName.Equals("EVRITRA", StringComparison.InvariantCultureIgnoreCase) 
                    && cert2.Verify() && AuthenticodeTools.IsTrusted(filename);
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                // This can happen if the file is not signed at all
                Log.Error("Exception checking installer certificate", ex);
                return false;
            }            
        }

        /// <summary>
        /// Platform agnostic event handler for file download complete event
        /// </summary>
        /// <param name="sender">Downloader</param>
        /// <param name="args">Details</param>
        private void OnDownloadComplete(object sender, DownloadCompleteEventArgs args)
        { 
            // A failed download skips validation and is reported with Succeeded false but with the
            // FileInfo still set.
            var result = args.Succeeded;
            FileInfo updateFile;
            try
            {
                updateFile = new FileInfo(args.Filename);
                if (result)
                {
                    // A CryptographicException is handled inside ValidateSignature. Any other
                    // exception escapes to the catch below, which reports failure with a null
                    // file.
                    result = ValidateSignature(args.Filename);

                    // The installer is extracted before validation, so mark it to be cleaned up
                    // If the directory is empty, it will be deleted on reboot, otherwise it will remain
                    NativeMethods.MoveFileEx(updateFile.FullName, null, NativeMethods.MoveFileFlags.MovefileDelayUntilReboot);
                    // Queues the directory for deletion at reboot as well. The MoveFileEx results
                    // are not checked, so a failed scheduling does not change the result.
                    NativeMethods.MoveFileEx(updateFile.DirectoryName, null, NativeMethods.MoveFileFlags.MovefileDelayUntilReboot);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Exception completing download", ex);
                updateFile = null;
                result = false;
            }

            // Subscribers receive the outcome on whatever thread the downloader raised completion
            // on.
            var completed = DownloadCompleted;
            if (completed != null)
            {
                completed(this, new UpdateDownloadCompleteEventArgs { UpdateFileInfo = updateFile, Succeeded = result });
            }
        }

        /// <summary>
        /// Creates a random temporary directory to save the update into
        /// </summary>
        /// <returns>A directory path</returns>
        private static string CreateTempDirectory()
        {
            string directory;
            do
            {
                // Retries until a path that does not yet exist is found. Exists and Create are
                // separate steps, so the uniqueness relies on the random name.
                directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            } while (Directory.Exists(directory));

            Directory.CreateDirectory(directory);
            Log.DebugFormat("Temporary directory created: {0}", directory);
            return directory;
        }
    }
}
