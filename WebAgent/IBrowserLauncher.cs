using System;

namespace WebAgent
{
    /// <summary>
    /// Opens addresses in the user's default browser.
    /// </summary>
    public interface IBrowserLauncher
    {
        void LaunchBrowser(Uri uri);

        void LaunchBrowser(string url);
    }
}
