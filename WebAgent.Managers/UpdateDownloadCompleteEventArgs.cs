using System;
using System.IO;

namespace WebAgent.Managers
{
    /// <summary>
    /// Update download completion notification arguments
    /// </summary>
    public class UpdateDownloadCompleteEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets metadata about the file downloaded
        /// </summary>
        public FileInfo UpdateFileInfo { get; set; }
        
        /// <summary>
        /// Gets or sets a value indicating whether the download and signature succeeded
        /// </summary>
        public bool Succeeded { get; set; }
    }
}
