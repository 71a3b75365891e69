/*
 * Downloads files over HTTP in three ways: a blocking call and an event-based async call that
 * share one WebClient, and a task-based call that opens its own HttpClient, sends a bearer token
 * and streams the body to disk. The WebClient's progress and completion events are translated into
 * this class's own DownloadProgress and DownloadComplete events. Dispose releases only the shared
 * WebClient, so the task-based method keeps working afterwards.
 */
using log4net;
using Microsoft.WindowsAPICodePack.Shell;
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace WebAgent.Managers
{
    public class DownloadProgressEventArgs : EventArgs
    {
        public int ProgressPercentage { get; set; }
    }

    public class DownloadCompleteEventArgs : EventArgs
    {
        public string Filename { get; set; }
        public bool Succeeded { get; set; }
    }

    public class FileDownloader : IFileDownloader, IDisposable
    {
        public event EventHandler<DownloadProgressEventArgs> DownloadProgress;
        public event EventHandler<DownloadCompleteEventArgs> DownloadComplete;

        private static readonly ILog Log = LogManager.GetLogger(typeof(FileDownloader));
        /// <summary>
        /// WebClient accepts only one transfer at a time, so callers must not overlap DownloadFile
        /// and DownloadFileAsync calls on this shared instance.
        /// </summary>
        private WebClient _client;

        public FileDownloader()
        {
            _client = new WebClient();
            _client.DownloadProgressChanged += OnDownloadProgressChanged;
            _client.DownloadFileCompleted += OnDownloadFileCompleted;
        }

        public void DownloadFile(string source, string destination)
        {
            Log.DebugFormat("Downloading from {0} to {1}", source, destination);
            _client.DownloadFile(source, destination);
        }

        public void DownloadFileAsync(string source, string destination)
        {
            Log.DebugFormat("Downloading async from {0} to {1}", source, destination);
            // The destination is passed again as the user state, which OnDownloadFileCompleted
            // reports back as the file name.
            _client.DownloadFileAsync(new Uri(source), destination, destination);
        }

        public async Task DownloadFileAsyncTask(string source, string destination, string token, IProgress<int> progress, CancellationToken cancellation)
        {
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(@"Bearer", token);
                // ResponseHeadersRead returns as soon as the headers arrive, so the body is read
                // in chunks below instead of being buffered in memory first.
                using (var response = await client.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, cancellation))
                {
                    if (!response.IsSuccessStatusCode)
                        throw new HttpListenerException((int) response.StatusCode);

                    // A missing Content-Length becomes -1, which turns progress reporting off; the
                    // download itself still completes.
                    var totalLength = response.Content.Headers.ContentLength ?? -1L;
                    var canReportProgress = totalLength != -1 && progress != null;

                    using (var stream = await response.Content.ReadAsStreamAsync())
                    {
                        // FileMode.Create replaces any existing file at the destination.
                        using (var fileStream = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 4096, useAsync: true))
                        {
                            long totalBytesRead = 0L;
                            var buffer = new byte[4096];

                            bool isMoreToRead = true;
                            do
                            {
                                cancellation.ThrowIfCancellationRequested();

                                var bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, cancellation);

                                // A zero-byte read marks the end of the stream; continue jumps to
                                // the while test, which now ends the loop.
                                if (bytesRead == 0)
                                {
                                    isMoreToRead = false;
                                    continue;
                                }

                                await fileStream.WriteAsync(buffer, 0, bytesRead, cancellation);

                                totalBytesRead += bytesRead;
                                if (canReportProgress)
                                    progress.Report((int)((totalBytesRead * 1d) / (totalLength * 1d) * 100));
                            } while (isMoreToRead);
                        }
                    }
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // A second call finds _client null and does nothing.
            if (disposing && _client != null)
            {
                _client.DownloadProgressChanged -= OnDownloadProgressChanged;
                _client.Dispose();
                _client = null;
            }
        }

        private void  OnDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs args)
        {
            var progressArgs = new DownloadProgressEventArgs
            {
                ProgressPercentage = args.ProgressPercentage
            };
            var handler = DownloadProgress;
            if (handler != null)
                handler(this, progressArgs);
        }

        private void OnDownloadFileCompleted(object sender, AsyncCompletedEventArgs args)
        {
            var handler = DownloadComplete;
            // Errors are logged here; the subscriber itself only sees Succeeded as false.
            if (Log.IsWarnEnabled && args.Error != null)
                Log.Warn("Error downloading file", args.Error);

            if (handler != null)
            {
                // A transfer counts as succeeded only when it neither failed nor was cancelled.
                handler(this, new DownloadCompleteEventArgs
                {
                    Filename = args.UserState.ToString(),
                    Succeeded = args.Error == null && !args.Cancelled
                });
            }
        }
    }
}
