/*
 * Opens a URL with the system's default handler through Process.Start, logging the attempt and any
 * failure instead of throwing.
 */
using System;
using System.Diagnostics;
using log4net;

namespace WebAgent
{
    internal class BrowserLauncher : IBrowserLauncher
    {
        private static readonly ILog Log =
            LogManager.GetLogger(typeof(BrowserLauncher));

        public void LaunchBrowser(Uri uri)
        {
            LaunchBrowser(uri.ToString());
        }

        public void LaunchBrowser(string url)
        {
            try
            {
                Log.DebugFormat("Launching {0}", url);
                // The URL string is passed as the process name.
                Process.Start(url);
            }
            catch (Exception ex)
            {
                Log.Error("Exception launching browser", ex);
            }
        }
    }
}
