using System;

namespace WebAgent.Managers
{
    /// <summary>
    /// Download progress notification arguments
    /// </summary>
    public class UpdateDownloadProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets completion percentage
        /// </summary>
        public int ProgressPercentage { get; set; }
    }
}
