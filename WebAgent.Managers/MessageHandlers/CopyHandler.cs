/*
 * Supplies the copy behaviour to the shared CopyMoveHandler base: for a file the base receives
 * File.Copy, and for a directory it receives a recursive copy. CopyDirectory checks that the
 * source exists and refuses a destination inside the source. It then creates the destination if
 * needed, copies the top-level files, and recurses into each subfolder.
 */
using System;
using System.IO;
using log4net;
using WebAgent.Managers.Messages;

namespace WebAgent.Managers.MessageHandlers
{
    public class CopyHandler : CopyMoveHandler, IMessageHandler
    {
        public string Command
        {
            get { return Commands.Copy; }
        }

        public Type MessageType
        {
            get { return typeof (OperationMessage); }
        }

        public CopyHandler(ISharedFolderResolver resolver)
            :
                base(resolver)
        {
        }

        protected override Action<string, string> FileAction
        {
            get
            {
                // The two-argument File.Copy never overwrites; an existing destination file raises
                // IOException.
                return File.Copy;
            }
        }

        protected override Action<string, string> DirectoryAction
        {
            get { return CopyDirectory; }
        }

        private static void CopyDirectory(string sourceDirName, string destDirName)
        {
            var sourceDir = new DirectoryInfo(sourceDirName);

            if (!sourceDir.Exists)
            {
                Log.WarnFormat("Directory does not exist {0}", sourceDirName);
                throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirName);
            }

            // A copy inside its own source would be found again as a subfolder to copy, without end.
            var sourcePrefix = sourceDir.FullName.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Example: source C:\a gives prefix C:\a\, so C:\a\b is refused while C:\ab passes.
            // The destination C:\a itself also passes here, and then fails at the first file's
            // CopyTo because that file already exists.
            if (Path.GetFullPath(destDirName).StartsWith(sourcePrefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Cannot copy a directory into itself: " + destDirName);
            }

            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }
                
            var files = sourceDir.GetFiles();
            foreach (var file in files)
            {
                var temppath = Path.Combine(destDirName, file.Name);
                // overwrite is false, so an existing target file aborts the copy with IOException,
                // and the entries already copied stay in place.
                file.CopyTo(temppath, false);
            }

            var dirs = sourceDir.GetDirectories();
            foreach (var subdir in dirs)
            {
                var temppath = Path.Combine(destDirName, subdir.Name);
                CopyDirectory(subdir.FullName, temppath);
            }
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof (CopyHandler));
    }
}
