using System.Windows.Forms;

namespace WebAgent.View
{
    /// <summary>
    /// Shows a page that the settings page opens in a new window.
    /// </summary>
    public class ExternalWindow : Form
    {
        public ExternalWindow(string url)
        {
            Browser = new WebBrowserEx { Dock = DockStyle.Fill, ScriptErrorsSuppressed = true };
            Controls.Add(Browser);
            Icon = Properties.Resources.AppIcon;
            Text = Resources.SystemTray.REACHit;
            ClientSize = new System.Drawing.Size(800, 600);
            StartPosition = FormStartPosition.CenterParent;
            Browser.Navigate(url);
        }

        public WebBrowserEx Browser { get; private set; }
    }
}
