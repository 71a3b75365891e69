using log4net;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using WebAgent.Managers;
using WebAgent.Properties;

namespace WebAgent.View
{
    /// <summary>
    /// User interface for a file download operation.
    /// </summary>
    public partial class FileDownloadDialog : Form
    {
        private static readonly ILog Log = LogManager.GetLogger(
            MethodInfo.GetCurrentMethod().DeclaringType);

        private readonly IAuthenticationManager _authentication;
        private readonly WebClient _client;
        private string _source;
        private string _destination;
        private bool _refreshed;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="authentication">Authentication manager</param>
        public FileDownloadDialog(IAuthenticationManager authentication)
        {
            _authentication = authentication;
            InitializeComponent();
            Icon = Properties.Resources.AppIcon;

            _client = new WebClient();
            _client.DownloadProgressChanged += (sender, args) =>
            {
                _progress.Value = args.ProgressPercentage;
            };
            _client.DownloadFileCompleted += OnDownloadFileCompleted;
        }

        /// <summary>
        /// Gets or sets a value indicating whether or not to launch the downloaded
        /// file when the operation is complete.
        /// </summary>
        public bool LaunchAfter { get; set; }

        private void _cancel_Click(object sender, EventArgs e)
        {
            _client.CancelAsync();
        }

        /// <summary>
        /// Start a file download operation.
        /// </summary>
        /// <param name="source">Source URL</param>
        /// <param name="destination">Destination file path</param>
        public void StartDownload(string source, string destination)
        {
            _source = source;
            _destination = destination;

            this.UiThread(() =>
            {
                _progress.Value = 0;
                _title.Text = CompactPathString(destination, _title.Width, _title.Font);

                // The header is set again on each start, so a retry sends the current token and
                // not the one used on the first attempt.
                _client.Headers[HttpRequestHeader.Authorization] =
                    string.Format("Bearer {0}", _authentication.AccessToken);
                // Passing the destination as the user state lets the completion handler find the
                // file without reading the fields.
                _client.DownloadFileAsync(new Uri(source), destination, destination);
            });
        }

        private async void OnDownloadFileCompleted(object sender, AsyncCompletedEventArgs args)
        {
            if (args.Cancelled)
            {
                // UserState carries the destination path, so a cancelled download deletes its
                // partial file instead of leaving it behind.
                File.Delete(args.UserState.ToString());
            }
            else if (args.Error != null)
            {
                var webException = args.Error as WebException;

                // Only a first HTTP 401 leads to a retry. Other protocol errors, timeouts, name
                // failures and a 401 after the refresh go straight to the failure message.
                if (webException != null
                    && webException.Status == WebExceptionStatus.ProtocolError
                    && ((HttpWebResponse)webException.Response).StatusCode == HttpStatusCode.Unauthorized
                    && !_refreshed)
                {
                    _refreshed = true;
                    await _authentication.RefreshTaskAsync();
                    // This returns before Close, so the dialog stays open for the new attempt.
                    // StartDownload reads the refreshed AccessToken when it sets the header.
                    StartDownload(_source, _destination);

                    return;
                }
                else
                {
                    MessageBox.Show(this, Properties.Resources.DownloadFailureMessage);
                }
            }
            else
            {
                if (LaunchAfter)
                {
                    var destination = args.UserState.ToString();
                    // The read-only flag is added to the existing attributes, so any flags already
                    // on the file are kept.
                    File.SetAttributes(
                        destination,
                        File.GetAttributes(destination) | FileAttributes.ReadOnly);

                    LaunchForeground(destination);
                }
            }

            // Every path except the 401 retry ends here, closing the dialog after a cancel, a
            // failure or a success.
            Close();
        }

        private static void LaunchForeground(string filename)
        {
            try
            {
                var startInfo = new ProcessStartInfo() { FileName = filename };
                var process = Process.Start(startInfo);

                // Try a few times to put the newly launched process' window
                // into the foreground
                if (process == null)
                {
                    Log.Warn("Process was null when trying to launch");
                    return;
                }

                var attempt = 0;
                bool success;
                // There are at most four attempts, 300 ms apart, so the UI thread is blocked for
                // up to about 1.2 s.
                do
                {
                    // Sleep briefly before trying to set foreground
                    // Needed to give other process time to finish instantiating
                    System.Threading.Thread.Sleep(300);
                    success = NativeMethods.User32.SetForegroundWindow(process.MainWindowHandle);
                    attempt++;
                } while (!success && attempt < 4);
                process.Dispose();

            }
            catch (Exception e)
            {
                Log.Warn("Exception starting process", e);
            }
        }

        // Restrict file paths to user specified width
        private static string CompactPathString(string original, int width, Font font)
        {
            // With ModifyString, MeasureText overwrites the string it is given, so the work is
            // done on a copy to leave the caller's string as it was.
            var destination = string.Copy(original);
            TextRenderer.MeasureText(
                destination,
                font,
                new Size(width, 0),
                TextFormatFlags.ModifyString | TextFormatFlags.PathEllipsis);
            return destination;
        }
    }
}
