/*
 * Describes a shared folder by path, display name and identifying Guid. A new folder gets a fresh
 * Guid and a shell-derived name. The copy constructor keeps the Guid. The local storage folder
 * uses a fixed Guid and lives under the user profile.
 */
using System;
using System.IO;
using Microsoft.WindowsAPICodePack.Shell;

namespace WebAgent.Settings
{
    [Serializable]
    public class SharedFolder
    {
        // Well known guid for the local storage folder.
        public static readonly Guid LocalStorageGuid = new Guid("84ed5f69-1050-4e71-b14c-88f44a72fd81");

        public string Path { get; set; }
        public string Name { get; set; }
        public Guid Guid { get; set; }

        internal SharedFolder() : this(string.Empty) { }

        public SharedFolder(string path)
        {
            Guid = Guid.NewGuid();
            Path = path;
            // An empty or null path leaves Name null.
            if (!string.IsNullOrEmpty(path))
            {
                try
                {
                    var shellObject = ShellObject.FromParsingName(path);
                    Name = shellObject.Name;
                }
                catch (Exception)
                {
                    // Used when the shell can't parse the path; for C:\Data\Docs this gives Docs.
                    Name = new DirectoryInfo(path).Name;
                }
            }
        }

        public SharedFolder(SharedFolder source)
        {
            Guid = source.Guid;
            Path = source.Path;
            Name = source.Name;
        }

        public static SharedFolder GetLocalStorageFolder()
        {
            var folderPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "REACHit");
            // Creates the folder when absent and does nothing when it already exists.
            Directory.CreateDirectory(folderPath);
            var local = new SharedFolder { Guid = LocalStorageGuid, Path = folderPath, Name = "REACHit" };
            return local;
        }
    }
}
