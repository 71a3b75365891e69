/*
 * Finds or starts the SHAREit desktop application. IsInstalled checks that a file context-menu
 * handler key under HKLM has a default value equal to a fixed GUID. GetInstallPath reads the
 * install directory only when that check passes. GetHandle first looks for an existing top-level
 * window titled "SHAREit"; if there is none, it launches shareit.exe from the install path with
 * "-c" and polls for its main window. Each method logs and swallows exceptions, returning false,
 * null or IntPtr.Zero instead of throwing.
 */
using System;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using log4net;

namespace WebAgent.Managers
{
    /// <summary>
    /// Utilities and constants related to the SHAREit application
    /// </summary>
    public static class ShareitUtilities
    { 
        /// <summary>
        /// Logging framework instance
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(ShareitUtilities));
        
        /// <summary>
        /// How long to wait for SHAREit to open
        /// </summary>
        private static readonly TimeSpan HandleWaitTimeout = TimeSpan.FromSeconds(30.0);

        /// <summary>
        /// SHAREit's GUID in the registry when installed
        /// </summary>
        private static readonly Guid ShareitContextMenuGuid = new Guid("430BD134-576D-4E75-87CD-0F5C6221A82B");

        /// <summary>
        /// Check if SHAREit is installed
        /// </summary>
        /// <returns>True if installed, false otherwise</returns>
        public static bool IsInstalled()
        {
            // Stays false on every failure path, including a missing key.
            var installed = false;
            try
            {
                using (
                    var shareitKey =
                        Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\*\shellex\ContextMenuHandlers\SHAREit.FileContextMenuExt")
                    )
                {
                    if (shareitKey != null)
                    {
                        try
                        {
                            // The empty name reads the key's default value; when it is absent,
                            // Guid.Empty is returned and can never match, so the result stays
                            // false.
                            var value = new Guid(shareitKey.GetValue("", Guid.Empty).ToString());
                            installed = (value == ShareitContextMenuGuid);
                        }
                        catch (FormatException)
                        {
                            Log.Warn("Unexpected format of SHAREit registry key");
                        }
                        catch (System.Security.SecurityException)
                        {
                            Log.Warn("Unable to access SHAREit key due to security");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Error checking registry key", ex);
            }
            return installed;
        }

        /// <summary>
        /// Get the location of SHAREit's installation directory
        /// </summary>
        /// <returns>Install directory or null on error</returns>
        public static string GetInstallPath()
        {
            string result = null;
            if (IsInstalled())
            {
                try
                {
                    using (var shareitKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\SHAREit"))
                    {
                        if (shareitKey != null)
                        {
                            // A missing InstallPath value makes GetValue return null, and ToString
                            // then throws; the catch below logs it and the method returns null.
                            result = shareitKey.GetValue("InstallPath").ToString();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("Error reading install path", ex);
                }
            }
            return result;
        }

        /// <summary>
        /// Find a running instance of SHAREit
        /// </summary>
        /// <returns>Pointer to the shell window or Zero</returns>
        public static IntPtr GetHandle()
        {
            var result = IntPtr.Zero;
            try
            {
                // With a null class name, the window is matched by its title alone.
                result = NativeMethods.FindWindow(null, "SHAREit");
                if (result == IntPtr.Zero)
                {
                    Log.Debug("SHAREit not running");
                    var installDir = GetInstallPath();
                    if (installDir != null)
                    {
                        var process = Path.Combine(installDir, "shareit.exe");
                        Log.DebugFormat("Found SHAREit at {0}", process);
                        // Process.Start returns null when no new process is started; in that case
                        // no wait happens and IntPtr.Zero is returned.
                        var instance = Process.Start(process, "-c");
                        if (instance != null)
                        {
                            Log.Debug("SHAREit process started");
                            var started = DateTime.Now;
                            // Checks every 100 ms for up to 30 seconds, so about 300 polls at
                            // most; on timeout, zero is returned even though the process keeps
                            // running.
                            while (result == IntPtr.Zero && (DateTime.Now - started) < HandleWaitTimeout)
                            {
                                Thread.Sleep(100);
                                result = instance.MainWindowHandle;
                            }
                            // Releases only the Process object; the launched application is left
                            // running.
                            instance.Dispose();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception here, for example from starting a missing executable, returns
                // whatever handle was found so far, normally zero.
                Log.Warn("Unexpected error getting SHAREit handle", ex);
            }
            return result;
        }
    }
}
