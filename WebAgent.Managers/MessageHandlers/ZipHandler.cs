/*
 * Builds a new zip archive at a resolved destination from a request's lists of shared files and
 * folders. On a worker thread HandleAsync creates the archive and adds each file under its bare
 * name at the archive root. It then adds each folder recursively through AddDirectory, and every
 * location passes through ResolveAndVerify first. Any exception stops the build, deletes the
 * archive if this request created it, and becomes one error response. A null Files or Folders list
 * is treated as empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using WebAgent.Managers.Messages;

namespace WebAgent.Managers.MessageHandlers
{
    public class ZipHandler : IMessageHandler
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ZipHandler));

        private readonly ISharedFolderResolver _resolver;

        public string Command
        {
            get { return Messages.Commands.Zip; }
        }

        public Type MessageType
        {
            get { return typeof(ZipMessage); }
        }

        public ZipHandler(ISharedFolderResolver resolver)
        {
            _resolver = resolver;
        }

        public async Task<IEnumerable<Message>> HandleAsync(Message request, IMessageSender socket, IProgress<bool> progress,
            CancellationToken cancellationToken)
        {
            Log.Debug("Handle ZIP message");
            var zipRequest = (ZipMessage)request;
            var destination = _resolver.ResolveSharedLocation(zipRequest.Data.Destination);
            Message response;
            if (string.IsNullOrEmpty(destination))
            {
                Log.Warn("Destination path did not resolve");
                response = new ErrorResponse(request, Errors.InvalidDestination);
            }
            else
            {
                // Set only after ZipFile.Open succeeds. In Create mode Open throws if the
                // destination already exists, so such an existing file is never deleted.
                var created = false;
                try
                {
                    await Task.Run(() =>
                    {
                        using (var zip = ZipFile.Open(destination, ZipArchiveMode.Create))
                        {
                            created = true;
                            // All files are added before any folder.
                            foreach (var file in zipRequest.Data.Files ?? new List<SharedLocation>())
                            {
                                var path = ResolveAndVerify(file);
                                var info = new FileInfo(path);
                                // Entries use only the file name, so two selected files with the
                                // same name in different folders become two entries with the same
                                // name.
                                zip.CreateEntryFromFile(path, info.Name);
                            }
                            foreach (var folder in zipRequest.Data.Folders ?? new List<SharedLocation>())
                            {
                                var path = ResolveAndVerify(folder);
                                // The empty root prefix puts each selected folder's own name at
                                // the top level of the archive.
                                AddDirectory(zip, path, "");
                            }
                        }
                    }, cancellationToken);
                    response = new SuccessResponse(request);
                }
                catch (ArgumentException ex)
                {
                    Log.WarnFormat("Failed to create archive {0}", destination);
                    Log.Warn("ArgumentException", ex);
                    // Any failure deletes the partial archive that this request created, so no
                    // truncated zip is left behind.
                    if (created)
                        File.Delete(destination);
                    response = new ErrorResponse(request, Errors.InvalidSource);
                }
                catch (DirectoryNotFoundException ex)
                {
                    Log.WarnFormat("Failed to create archive {0}", destination);
                    Log.Warn("DirectoryNotFoundException", ex);
                    if (created)
                        File.Delete(destination);
                    response = new ErrorResponse(request, Errors.FileNotFound);
                }
                catch (UnauthorizedAccessException ex)
                {
                    Log.WarnFormat("Failed to create archive {0}", destination);
                    Log.Warn("UnauthorizedAccessException", ex);
                    if (created)
                        File.Delete(destination);
                    response = new ErrorResponse(request, Errors.AccessDenied);
                }
                catch (IOException ex)
                {
                    Log.WarnFormat("Failed to create archive {0}", destination);
                    Log.Warn("IOException", ex);
                    if (created)
                        File.Delete(destination);
                    response = new ErrorResponse(request, Errors.AccessDenied);
                }
                catch (Exception ex)
                {
                    Log.WarnFormat("Failed to create archive {0}", destination);
                    Log.Warn("Exception", ex);
                    if (created)
                        File.Delete(destination);
                    response = new ErrorResponse(request, Errors.UnexpectedError);
                }
            }
            return new List<Message> { response };
        }

        /// <summary>
        /// Throws instead of returning null, so one unresolvable location fails the whole archive
        /// rather than being skipped.
        /// </summary>
        private string ResolveAndVerify(SharedLocation sharedLocation)
        {
            var path = _resolver.ResolveSharedLocation(sharedLocation);
            if (string.IsNullOrEmpty(path))
            {
                Log.WarnFormat("Error resolving location {0}:{1}", sharedLocation.Share, sharedLocation.Location);
                throw new ArgumentException("Error resolving location");
            }
            return path;
        }

        /// <summary>
        /// Adds each file in path under rootPath plus the folder's name, then recurses into
        /// subfolders with that prefix. For example, folder Docs containing a.txt and Sub/b.txt
        /// gives the entries Docs/a.txt and Docs/Sub/b.txt. Empty folders produce no entry.
        /// </summary>
        private static void AddDirectory(ZipArchive zip, string path, string rootPath)
        {
            var source = new DirectoryInfo(path);
            foreach (var filePath in Directory.EnumerateFiles(path))
            {
                var file = new FileInfo(filePath);
                zip.CreateEntryFromFile(filePath, rootPath + source.Name + "/" + file.Name);
            }
            foreach (var nestedPath in Directory.EnumerateDirectories(path))
            {
                AddDirectory(zip, nestedPath, rootPath + source.Name + "/");
            }
        }
  }
}
