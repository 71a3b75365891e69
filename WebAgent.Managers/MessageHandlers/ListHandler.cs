/*
 * Answers a list request for one shared location with the files and folders directly inside it.
 * HandleAsync resolves the requested location to a local path through the resolver, and replies
 * with an InvalidSource error when the path is empty or is not a directory. Otherwise it gathers
 * visible files, then visible folders that are not blacklisted, on a pool thread. The collected
 * entries go to Packetizer to form the reply, and any unexpected exception becomes a single
 * UnexpectedError reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using WebAgent.Managers.Messages;
using WebAgent.Settings;

namespace WebAgent.Managers.MessageHandlers
{
  public class ListHandler : IMessageHandler
  {
    /// <summary>
    /// The command this handler answers to; HandleAsync casts every request to EntryMessage, so
    /// MessageType must stay EntryMessage.
    /// </summary>
    public string Command { get { return Messages.Commands.List; } }

    public Type MessageType { get { return typeof (EntryMessage); } }

    private static readonly ILog Log = LogManager.GetLogger(typeof (ListHandler));

    private readonly ISharedFolderResolver _resolver;
    private readonly ISettingsProvider _settings;

    public ListHandler(ISharedFolderResolver resolver, ISettingsProvider settings)
    {
      _resolver = resolver;
      _settings = settings;
    }

    public async Task<IEnumerable<Message>> HandleAsync(Message request, IMessageSender socket, IProgress<bool> progress,
      CancellationToken cancellationToken)
    {
      Log.Debug("Handle LIST message");

      // The cast sits outside the try, so a request of another type throws InvalidCastException to
      // the caller instead of producing an error reply.
      var entryMessage = (EntryMessage) request;
      var resolvedPath = _resolver.ResolveSharedLocation(entryMessage.Data.Location);

      // Both failure paths answer with InvalidSource, and ErrorResponse copies the request's
      // MessageId into the reply.
      if (string.IsNullOrEmpty(resolvedPath))
      {
        Log.Warn("Empty resolved path");
        var error = new ErrorResponse(request, Messages.Errors.InvalidSource);
        return new List<Message> { error };
      }
      if (!FileUtilities.IsDirectory(resolvedPath))
      {
        Log.WarnFormat("Resolver did not return a directory: {0}", resolvedPath);
        var error = new ErrorResponse(request, Messages.Errors.InvalidSource);
        return new List<Message> {error};
      }

      Log.DebugFormat("Listing files in {0}", resolvedPath);
      try
      {
        // Only the task below writes to this list, and it is read only after the await, so it
        // needs no locking.
        var entries = new List<EntryDetails>();
        var dir = new DirectoryInfo(resolvedPath);
        // The token only stops the task from starting, because the loops never check it; a token
        // that is already canceled makes the await throw, and the outer catch turns that into
        // UnexpectedError.
        await Task.Run(() =>
        {
          var files =
            dir.GetFiles().Where(FileUtilities.ShouldShowFile);
          foreach (var file in files)
          {
            // An unreadable file is logged and skipped rather than failing the listing; a failure
            // in GetFiles itself falls to the outer catch.
            try
            {
              entries.Add(new EntryDetails
              {
                Id = string.Empty,
                Name = file.Name,
                Type = EntryDetailTypes.File,
                Size = file.Length,
                CreateDate = file.CreationTimeUtc,
                ModifyDate = file.LastWriteTimeUtc,
                AccessDate = file.LastAccessTimeUtc
              });
            }
            catch (UnauthorizedAccessException e)
            {
              Log.Debug("Unable to access file", e);
            }
          }

          // Folders are also dropped when their full path appears in the settings blacklist.
          var directories =
            dir.GetDirectories()
              .Where(info => FileUtilities.ShouldShowDirectory(info) && NotBlacklisted(info));
          foreach (var directory in directories)
          {
            try
            {
              // Size for a folder is the number of files directly inside it; if GetFiles is
              // denied, the folder is logged and left out of the listing.
              entries.Add(new EntryDetails
              {
                Id = string.Empty,
                Name = directory.Name,
                Type = EntryDetailTypes.Directory,
                Size = directory.GetFiles().Length,
                CreateDate = directory.CreationTimeUtc,
                ModifyDate = directory.LastWriteTimeUtc,
                AccessDate = directory.LastAccessTimeUtc
              });
            }
            catch (UnauthorizedAccessException e)
            {
              Log.Debug("Unable to access directory", e);
            }
          }
        }, cancellationToken);
        // Entries reach Packetizer in order, files first and then folders.
        var responses = Packetizer.BatchEntries<ListResponseMessage, ListResponseData, EntryDetails>(request, entries);
        return responses;
      }
      catch (Exception e)
      {
        Log.Warn("Unexpected error listing files", e);
        var response = new ErrorResponse(request, Messages.Errors.UnexpectedError);
        return new List<Message>{ response };
      }
    }

    /// <summary>
    /// Matches on the directory's full path, so the blacklist must hold full paths written the same
    /// way.
    /// </summary>
    private bool NotBlacklisted(DirectoryInfo di)
    {
      return !_settings.FolderBlacklist.Contains(di.FullName);
    }
  }
}
