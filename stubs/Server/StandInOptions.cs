// Stands in for the file service's server: what the stand-in serves (its command-line options).
using System;
using System.IO;

namespace WebAgent.Server
{
    public class StandInOptions
    {
        public StandInOptions()
        {
            TokenLifetime = 3600;
            ReplyTimeout = TimeSpan.FromSeconds(30);
            Log = Console.Out;
        }

        /// <summary>
        /// Port on 127.0.0.1; 0 picks a free one.
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// Folder whose files entryDsn, model, download and thumbnail serve.
        /// </summary>
        public string FilesFolder { get; set; }

        /// <summary>
        /// latestVer of agentVersion; without it agentVersion answers 404.
        /// </summary>
        public string LatestVersion { get; set; }

        /// <summary>
        /// requiredVer of agentVersion; "0.0" when not given.
        /// </summary>
        public string RequiredVersion { get; set; }

        /// <summary>
        /// Installer file served at /downloads/{its name}, given as agentVersion's url.
        /// </summary>
        public string InstallerPath { get; set; }

        /// <summary>
        /// expires_in of issued access tokens, in seconds; they stop working after it.
        /// </summary>
        public int TokenLifetime { get; set; }

        /// <summary>
        /// How long a waiting Send waits for the final reply.
        /// </summary>
        public TimeSpan ReplyTimeout { get; set; }

        /// <summary>
        /// Where the one-line-per-request log goes; null for none.
        /// </summary>
        public TextWriter Log { get; set; }
    }
}
