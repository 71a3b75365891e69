// Stand-in for Microsoft.WindowsAPICodePack.Shell.ShellObject (a file or folder of the shell).
using System;
using System.IO;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public class ShellObject : IDisposable
    {
        internal ShellObject(string path)
        {
            ParsingName = path;
        }

        /// <summary>
        /// The full path the object was made from.
        /// </summary>
        internal string ParsingName { get; }

        /// <summary>
        /// The display name: the last segment of the path (the path itself for a root).
        /// </summary>
        public string Name
        {
            get
            {
                var name = Path.GetFileName(ParsingName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                return string.IsNullOrEmpty(name) ? ParsingName : name;
            }
        }

        internal bool IsDisposed { get; private set; }

        /// <summary>
        /// Gives a ShellFile for a file and a ShellObject for a folder; a path that does not
        /// exist throws FileNotFoundException.
        /// </summary>
        public static ShellObject FromParsingName(string parsingName)
        {
            if (string.IsNullOrEmpty(parsingName))
            {
                throw new ArgumentNullException(nameof(parsingName));
            }

            var path = Path.GetFullPath(parsingName);
            if (File.Exists(path))
            {
                return new ShellFile(path);
            }
            if (Directory.Exists(path))
            {
                return new ShellObject(path);
            }
            throw new FileNotFoundException("The path does not exist.", path);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            IsDisposed = true;
        }
    }
}
