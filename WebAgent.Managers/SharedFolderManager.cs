/*
 * Keeps one file system watcher per shared folder and pushes share and entry changes through the
 * message sender. The constructor snapshots the configured folders and subscribes to settings
 * changes. Initialize then starts watchers without announcing them, and Broadcast announces the
 * current snapshot. When the SharedFolders setting changes, the handler diffs it against the
 * snapshot to unshare, share or rename folders, and then replaces the snapshot. Watcher events
 * become item or item-delete messages, and items that fail the visibility checks are reported as
 * deleted. Dispose unsubscribes from the settings and releases the watchers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using log4net;
using WebAgent.Managers.Messages;
using WebAgent.Settings;

namespace WebAgent.Managers
{
  public class SharedFolderManager : IDisposable, IStateManager
  {
    private static readonly ILog Log = LogManager.GetLogger(typeof(SharedFolderManager));

    private readonly ISettingsProvider _settings;

    /// <summary>
    /// Watchers keyed by the shared folder's Guid; a folder whose watcher failed to start has no
    /// entry here.
    /// </summary>
    private readonly IDictionary<Guid, FileSystemWatcher> _watchers;

    /// <summary>
    /// Folders as last seen. It is diffed against the settings on each change, and ShouldShow uses
    /// it to know where to stop climbing. It is replaced as a whole rather than edited.
    /// </summary>
    private SharedFolderList _sharedFolders; 

    private readonly IMessageSender _messageSender;
    private readonly ISharedFolderResolver _resolver;

    public SharedFolderManager(ISettingsProvider settings, IMessageSender sender, ISharedFolderResolver resolver)
    {
      _resolver = resolver;
      _messageSender = sender;
      _settings = settings;
      // This snapshot is the baseline that the first SharedFolders change is diffed against.
      _sharedFolders = _settings.SharedFolders.Copy();
      _watchers = new Dictionary<Guid, FileSystemWatcher>();
      _settings.PropertyChanged += OnPropertyChanged;
    }

    /// <summary>
    /// Starts watchers without sending ShareMessages. A second call would repeat Guids already in
    /// the watcher map, so each folder would only log an error.
    /// </summary>
    public void Initialize()
    {
      foreach (var sharedFolder in _settings.SharedFolders)
      {
        AddSharedFolder(sharedFolder);
      }
    }

    /// <summary>
    /// Sends one ShareMessage per folder in the snapshot, then a single SharesMessage listing all
    /// of them together with the folder blacklist.
    /// </summary>
    public void Broadcast()
    {
      var sharesMessage = new SharesMessage
      {
        Data = new SharesData
        {
          Shares = new List<SharedFolder>(),
          Blacklist = _settings.FolderBlacklist.ToList()
        }
      };
      foreach (var sharedFolder in _sharedFolders)
      {
        var sharedFolderMessage = new ShareMessage { Data = BuildShareData(sharedFolder) };
        _messageSender.SendMessage(sharedFolderMessage);

        sharesMessage.Data.Shares.Add(sharedFolder);
      }
      _messageSender.SendMessage(sharesMessage);
    }

    private void OnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
    {
      // Only the shared folder list matters here; changes to other settings are ignored.
      if (propertyChangedEventArgs.PropertyName != "SharedFolders")
      {
        return;
      }

        var folderList = _settings.SharedFolders;

        // handle removals
        var removed = _sharedFolders.Where(entry => !folderList.ContainsPath(entry.Path));
        // Removals and additions match by path, so a folder whose path changed but whose Guid
        // stayed the same is unshared here and shared again as an addition below.
        foreach (var sharedFolder in removed)
        {
            DeleteSharedFolder(sharedFolder);
        }

        // handle additions
        var added = folderList.Where(entry => !_sharedFolders.ContainsPath(entry.Path));
        foreach (var sharedFolder in added)
        {
            // Unlike folders started by Initialize, folders added here are announced.
            AddSharedFolder(sharedFolder, sendNotification: true);
        }

        // find updated
        var updated = _sharedFolders.SelectMany(originalFolder => folderList, (originalFolder, updatedFolder) => new { originalFolder, updatedFolder }).Where(a => a.originalFolder.Guid == a.updatedFolder.Guid && a.originalFolder.Name != a.updatedFolder.Name).Select(a => a.updatedFolder);
        // A rename is a Guid found in both lists with a different Name; for example, Guid G named
        // "Docs" before and "Papers" now sends one ShareMessage carrying "Papers". All three
        // queries read the old snapshot lazily, so the snapshot may only be replaced after this
        // loop.
        foreach (var sharedFolder in updated)
        {
            RenameSharedFolder(sharedFolder);
        }

        // update the monitored folders
        _sharedFolders = folderList.Copy();
    }

    private void RenameSharedFolder(SharedFolder sharedFolder)
    {
        var sharedFolderMessage = new ShareMessage { Type = Commands.Share, Data = BuildShareData(sharedFolder) };
        _messageSender.SendMessage(sharedFolderMessage);
    }

    /// <summary>
    /// Watches the folder recursively with a broad notify filter. Failures, such as a path that
    /// does not exist or a Guid already in the map, are logged and leave the folder unwatched.
    /// </summary>
    private void AddSharedFolder(SharedFolder sharedFolder, bool sendNotification = false)
    {
      try
      {
        var watcher = new FileSystemWatcher(sharedFolder.Path)
        {
          IncludeSubdirectories = true,
          NotifyFilter = NotifyFilters.FileName |
                  NotifyFilters.DirectoryName |
                  NotifyFilters.Attributes |
                  NotifyFilters.Size |
                  NotifyFilters.LastWrite |
                  NotifyFilters.LastAccess |
                  NotifyFilters.CreationTime |
                  NotifyFilters.Security
        };
        watcher.Created += WatcherOnCreated;
        watcher.Changed += WatcherOnChanged;
        watcher.Deleted += WatcherOnDeleted;
        watcher.Renamed += WatcherOnRenamed;

        _watchers.Add(sharedFolder.Guid, watcher);

        if (sendNotification)
        {
          var message = new ShareMessage { Data = BuildShareData(sharedFolder) };

          _messageSender.SendMessage(message);
        }

        // Events start only after the watcher is stored and the share announced, so no item
        // message for this folder comes before its ShareMessage.
        watcher.EnableRaisingEvents = true;
      }
      catch (Exception e)
      {
        Log.ErrorFormat("Unable to start file watcher for {0}", sharedFolder.Path);
        Log.Error("Exception", e);
      }
    }

    /// <summary>
    /// A rename goes out as a delete of the old path, then an item for the new path; if the new
    /// path is hidden, SendItemMessage turns that item into a second delete.
    /// </summary>
    private void WatcherOnRenamed(object sender, RenamedEventArgs renamedEventArgs)
    {
      try
      {
        SendDeleteMessage(EventPath(renamedEventArgs.OldName, renamedEventArgs.OldFullPath));
        SendItemMessage(EventPath(renamedEventArgs.Name, renamedEventArgs.FullPath));
      }
      catch (Exception e)
      {
        Log.Warn("Error collecting data for renamed file", e);
      }
    }

    private void WatcherOnDeleted(object sender, FileSystemEventArgs fileSystemEventArgs)
    {
      try
      {
        SendDeleteMessage(EventPath(fileSystemEventArgs.Name, fileSystemEventArgs.FullPath));
      }
      catch (Exception e)
      {
        Log.Warn("Error collecting data for deleted file", e);
      }
    }

    private void WatcherOnChanged(object sender, FileSystemEventArgs fileSystemEventArgs)
    {
      try
      {
        SendItemMessage(EventPath(fileSystemEventArgs.Name, fileSystemEventArgs.FullPath));
      }
      catch (Exception e)
      {
        Log.Warn("Error collecting data for updated file", e);
      }
    }

    /// <summary>
    /// Watcher events run on pool threads, so each handler catches and logs its own exceptions
    /// rather than letting them escape that thread.
    /// </summary>
    private void WatcherOnCreated(object sender, FileSystemEventArgs fileSystemEventArgs)
    {
      try
      {
        SendItemMessage(EventPath(fileSystemEventArgs.Name, fileSystemEventArgs.FullPath));
      }
      catch (Exception e)
      {
        Log.Warn("Error collecting data for created file", e);
      }
    }

    /// <summary>
    /// Mono's polling watcher names the file by its full path, which FullPath then repeats.
    /// </summary>
    private static string EventPath(string name, string fullPath)
    {
      return Path.IsPathRooted(name) ? name : fullPath;
    }

    /// <summary>
    /// Sends current metadata only for a path that passes ShouldShow; a path that fails it, or
    /// makes it throw, is sent as a delete instead.
    /// </summary>
    private void SendItemMessage(string path)
    {
      if (ShouldShow(path))
      {
        var fileInfo = new FileInfo(path);
        var message = new EntryUpdateMessage
        {
          Type = Commands.Item,
          Data = new EntryUpdateData
          {
            Location = _resolver.GenerateSharedLocation(path),
            Entry = CreateEntryDetails(fileInfo)
          }
        };

        _messageSender.SendMessage(message);
      }
      else
      {
        SendDeleteMessage(path);
      }
    }

    /// <summary>
    /// The delete carries only the shared location, with no entry details.
    /// </summary>
    private void SendDeleteMessage(string path)
    {
      var message = new EntryMessage
      {
        Type = Commands.ItemDelete,
        Data = new EntryData
        {
            Location = _resolver.GenerateSharedLocation(path)
        }
      };

      _messageSender.SendMessage(message);
    }

    /// <summary>
    /// True only if the file is shown and each parent folder up to its shared folder, and not above
    /// it or at the root, is shown too.
    /// </summary>
    private bool ShouldShow(string path)
    {
      try
      {
        if (FileUtilities.ShouldShow(path))
        {
          var fileInfo = new FileInfo(path);
          var directory = fileInfo.Directory;
          var shown = false;
          do
          {
            shown = FileUtilities.ShouldShowDirectory(directory);
            if (directory != null)
            {
              // Example: for share /s and file /s/a/b.txt, /s/a is checked first, then /s; because
              // /s is in the snapshot, directory becomes null and the loop ends with the share's
              // own result.
              directory = _sharedFolders.ContainsPath(directory.FullName) ? null : directory.Parent;
            }
          } while (shown && (directory != null && directory.Parent != null)); // Don't go above the shared directory level
          return shown;
        }
      }
      catch (Exception e)
      {
        // Any exception during the check counts as hidden.
        Log.Warn("Exception", e);
      }
      return false;
    }

    private static ShareData BuildShareData(SharedFolder sharedFolder)
    {
      // Separators are normalised to '/', so C:\Data\Docs is sent as C:/Data/Docs on Windows.
      return new ShareData
      {
        Path = sharedFolder.Path.Replace(Path.DirectorySeparatorChar, '/'),
        Name = sharedFolder.Name,
        Share = sharedFolder.Guid
      };
    }
    /// <summary>
    /// Handles folders as well as files: a folder's Size is the number of files directly inside it,
    /// and a file's Size is its length in bytes.
    /// </summary>
    private static EntryDetails CreateEntryDetails(FileInfo fileInfo)
    {
      return new EntryDetails
      {
        Id = string.Empty,
        Name = fileInfo.Name,
        Type = FileUtilities.IsDirectory(fileInfo)
          ? EntryDetailTypes.Directory
          : EntryDetailTypes.File,
        Size = FileUtilities.IsDirectory(fileInfo)
          ? Directory.GetFiles(fileInfo.FullName).Length
          : fileInfo.Length,
        CreateDate = fileInfo.CreationTimeUtc,
        ModifyDate = fileInfo.LastWriteTimeUtc,
        AccessDate = fileInfo.LastAccessTimeUtc
      };
    }

    /// <summary>
    /// Disposes and drops the watcher if one exists, then sends an UnshareMessage for the Guid even
    /// when no watcher was running.
    /// </summary>
    private void DeleteSharedFolder(SharedFolder sharedFolder)
    {
      if (_watchers.ContainsKey(sharedFolder.Guid))
      {
        var watcher = _watchers[sharedFolder.Guid];
        watcher.Dispose();
        _watchers.Remove(sharedFolder.Guid);
      }

      var message = new UnshareMessage
      {
        Data = new UnshareData
        {
          Share = sharedFolder.Guid
        }
      };

      _messageSender.SendMessage(message);
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Unsubscribing first stops the settings from calling into this manager once its watchers are
    /// gone; with disposing false nothing is released.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (disposing)
      {
        _settings.PropertyChanged -= OnPropertyChanged;
        foreach (var watcher in _watchers.Values)
        {
          watcher.Dispose();
        }
        
        _watchers.Clear();
      }
    }
  }
}
