namespace WebAgent.Managers
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using log4net;
    using Messages;
    using Settings;

    /// <summary>
    ///     The Shared Folder Resolver, which is used to translate relative server paths to the actual paths on the client, and
    ///     vice versa.
    /// </summary>
    public class SharedFolderResolver : ISharedFolderResolver
    {
        /// <summary>
        ///     The logger
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(SharedFolderResolver));

        /// <summary>
        ///     The shared folder map
        /// </summary>
        private readonly Dictionary<Guid, string> _shareMap = new Dictionary<Guid, string>();

        /// <summary>
        ///     The settings
        /// </summary>
        private readonly ISettingsProvider _settings;

        /// <summary>
        ///     Initializes a new instance of the <see cref="SharedFolderResolver" /> class.
        /// </summary>
        /// <param name="settings">The settings.</param>
        public SharedFolderResolver(ISettingsProvider settings)
        {
            // RefreshMap reads the settings, so they must be assigned before it runs; the handler
            // is attached afterwards, so only later changes to SharedFolders rebuild the map.
            _settings = settings;

            // Read shared folders into hash and monitor for changes
            RefreshMap();
            _settings.PropertyChanged += (sender, args) =>
            {
                // Only a change to SharedFolders rebuilds the map; changes to other settings,
                // including FolderBlacklist, need no rebuild because the blacklist is read fresh
                // on every resolve.
                if (args.PropertyName == nameof(_settings.SharedFolders))
                {
                    RefreshMap();
                }
            };
        }

        /// <summary>
        ///     Resolves the shared location.
        /// </summary>
        /// <param name="location">The location.</param>
        /// <returns>An explicit path</returns>
        public string ResolveSharedLocation(SharedLocation location)
        {
            string resolvedPath = null;

            try
            {
                // Ensure that the location exists for the local storage share
                if (_shareMap.ContainsKey(location.Share))
                {
                    // A share whose Guid is not in the map falls through and the method returns
                    // null.
                    var share = _shareMap[location.Share];
                    if (location.Share == SharedFolder.LocalStorageGuid)
                    {
                        // Only the local storage share is created on demand; other share roots are
                        // used as they are.
                        Directory.CreateDirectory(share);
                    }

                    // Server locations use '/' as the separator, so they are converted to the
                    // local separator before being combined.
                    var relativePath = location.Location.Replace('/', Path.DirectorySeparatorChar);
                    // Path.Combine discards the share if the second part is rooted, so a leading
                    // separator must be stripped. For example "/folder1" becomes "\folder1" and
                    // then "folder1".
                    if (relativePath.StartsWith(Path.DirectorySeparatorChar.ToString(CultureInfo.InvariantCulture)))
                    {
                        // example "\folder1" to "folder1"
                        relativePath = relativePath.Substring(1);
                    }

                    // Combining can still step out of the share with "..", which is why the path
                    // is made full before the containment check.
                    resolvedPath = Path.Combine(share, relativePath);

                    // Resolve path before check to avoid "\\..\\" in fullPath
                    resolvedPath = Path.GetFullPath(resolvedPath);

                    // append back slash to match client computer separators
                    if (!share.EndsWith(Path.DirectorySeparatorChar.ToString(CultureInfo.InvariantCulture)))
                    {
                        // Without a trailing separator, a share "C:\Data" would count as the base
                        // of "C:\Database\x", so the separator is added before the Uri comparison.
                        share += Path.DirectorySeparatorChar;
                    }

                    // Ensure full path includes root share to avoid shenanigans
                    var shareUri = new Uri(share);

                    // Append back slash for checking if full path doesn't append a separator at the end
                    var resolvedUri = new Uri(resolvedPath + Path.DirectorySeparatorChar);
                    // The trailing separator on the resolved path lets the share root itself pass,
                    // since "C:\Data\" is a base of "C:\Data\".
                    if (!shareUri.IsBaseOf(resolvedUri))
                    {
                        Log.WarnFormat("Path not resolved because it is not a child of the share: {0}", resolvedPath);
                        // The blacklist check below still runs after this, but it can only keep
                        // the result null.
                        resolvedPath = null;
                    }

                    // Check the resolved path if it matches one of the blacklisted folders
                    var blacklisted = _settings.FolderBlacklist.Select(folder => new Uri(folder + Path.DirectorySeparatorChar)).Any(uri => uri.IsBaseOf(resolvedUri));

                    // Each blacklisted folder also gets a trailing separator, so a blacklisted
                    // "C:\Data\A" blocks "C:\Data\A\x" but not "C:\Data\AB".
                    if (blacklisted)
                    {
                        Log.WarnFormat("Attempted to resolve blacklisted path {0}", resolvedPath);
                        resolvedPath = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a malformed path or Uri, yields null instead of throwing,
                // so callers must treat null as "not resolvable".
                Log.Warn("Exception resolving location", ex);
                resolvedPath = null;
            }

            return resolvedPath;
        }

        /// <summary>
        ///     Generates the shared location.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>A location that can be given to the server</returns>
        public SharedLocation GenerateSharedLocation(string path)
        {
            // A relative or malformed path throws here; unlike ResolveSharedLocation, this method
            // does not catch exceptions.
            var pathUri = new Uri(path);
            // The first share that contains the path wins, so with nested shares the result
            // depends on dictionary order.
            foreach (var share in _shareMap)
            {
                // append back slash to match path separators on client
                var shareString = share.Value;
                if (!shareString.EndsWith(Path.DirectorySeparatorChar.ToString(CultureInfo.InvariantCulture)))
                {
                    shareString += Path.DirectorySeparatorChar;
                }

                var shareUri = new Uri(shareString);
                if (shareUri.IsBaseOf(pathUri))
                {
                    var relativeTo = shareUri.MakeRelativeUri(pathUri);
                    // Id is left empty; the location is the path relative to the share, written
                    // with '/' and a leading '/'.
                    var location = new SharedLocation { Id = string.Empty, Location = NormalizeUri(relativeTo), Share = share.Key };
                    return location;
                }
            }

            Log.WarnFormat("Shared location not found: {0}", path);
            return null;
        }

        /// <summary>
        ///     Normalizes the URI.
        /// </summary>
        /// <param name="uri">The URI.</param>
        /// <returns></returns>
        private static string NormalizeUri(Uri uri)
        {
            // MakeRelativeUri percent-escapes characters such as spaces, so the string is
            // unescaped to give back the literal folder names.
            var uriString = Uri.UnescapeDataString(uri.ToString()).Replace(Path.DirectorySeparatorChar, '/');
            // A relative result like "folder1/a.txt" becomes "/folder1/a.txt", matching the form
            // ResolveSharedLocation accepts.
            if (!uri.IsAbsoluteUri && !uriString.StartsWith("/"))
            {
                uriString = uriString.Insert(0, "/");
            }

            return uriString;
        }

        /// <summary>
        ///     Refreshes the map.
        /// </summary>
        private void RefreshMap()
        {
            // The map is rebuilt from scratch, so shares removed from the settings disappear.
            _shareMap.Clear();
            foreach (var share in _settings.SharedFolders)
            {
                try
                {
                    // A duplicate Guid makes Add throw; it is logged and skipped, so the first
                    // path for that Guid is kept.
                    _shareMap.Add(share.Guid, share.Path);
                }
                catch (Exception ex)
                {
                    Log.Error("Exception adding shared folder to map", ex);
                }
            }
        }
    }
}
