/*
 * Holds the latest and required versions and a download URL, and decides whether a given version
 * falls below them. Each comparison parses its version string on every call and treats an
 * unparsable or missing string as no upgrade. The installed version comes from the registry
 * uninstall entries. It is the highest DisplayVersion among subkeys whose DisplayName matches the
 * product, searched in the plain Uninstall key first and under Wow6432Node only if none is found.
 */
using System;
using log4net;
using Microsoft.Win32;

namespace WebAgent.Settings
{
    public class VersionInformation
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(VersionInformation));

        private static string Path32 = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private static string Path64 = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

        public string LatestVer { get; set; }
        public string RequiredVer { get; set; }
        public string Url { get; set; }

        public bool IsUpgradeFor(Version version)
        {
            try
            {
                var latest = new Version(LatestVer);
                // Strictly less: 1.2.0 against LatestVer 1.3 is true, against 1.2.0 false; 1.2
                // counts below 1.2.0 because unset parts compare lower.
                return version.CompareTo(latest) < 0;
            }
            catch (Exception e)
            {
                Log.Warn("Exception comparing versions", e);
                return false;
            }
        }

        public bool IsRequiredUpgradeFor(Version version)
        {
            try
            {
                var required = new Version(RequiredVer);
                return version.CompareTo(required) < 0;
            }
            catch (Exception e)
            {
                Log.Warn("Exception comparing required versions", e);
                return false;
            }
        }

        public static Version InstallerVersion
        {
            // The Wow6432Node search runs only when the first search returns null.
            get { return FindInstalledVersion(Path32) ?? FindInstalledVersion(Path64); }
        }

        private static Version FindInstalledVersion(string path)
        {
            Version installVersion = null;
            using (RegistryKey parentKey = Registry.LocalMachine.OpenSubKey(path))
            {
                if (parentKey != null)
                {
                    foreach (string subKeyName in parentKey.GetSubKeyNames())
                    {
                        using (RegistryKey subKey = parentKey.OpenSubKey(subKeyName))
                        {
                            if (subKey != null)
                            {
                                // Convert.ToString turns a missing DisplayName into an empty
                                // string, so the Equals call below does not throw on null.
                                string displayName = Convert.ToString(subKey.GetValue("DisplayName"));

                                if (displayName.Equals("REACHit", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    Log.DebugFormat("REACHit install key found at {0}", subKeyName);
                                    var version = new Version(subKey.GetValue("DisplayVersion").ToString());
                                    Log.DebugFormat("Detected install version is {0}", version);

                                    // Keeps the highest version when several entries match, for
                                    // example 2.1 over 2.0.5.
                                    if (installVersion == null || version > installVersion)
                                    {
                                        installVersion = version;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return installVersion;
        }
    }
}
