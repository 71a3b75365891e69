/*
 * Answers an ENTRY request with metadata about one file or directory in a shared location.
 * HandleAsync resolves the requested location through the shared-folder resolver and checks that
 * something exists there. It then builds the details on a thread-pool thread through
 * CreateEntryDetails. Every outcome becomes exactly one message in the returned list, either an
 * entry response or an error response.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using WebAgent.Managers.Messages;

namespace WebAgent.Managers.MessageHandlers
{
    public class EntryHandler : IMessageHandler
    {
        private readonly ISharedFolderResolver _resolver;
        private static readonly ILog Log = LogManager.GetLogger(typeof (EntryHandler));

        public EntryHandler(ISharedFolderResolver resolver)
        {
            _resolver = resolver;
        }
        public string Command { get { return Commands.Entry; } }
        public async Task<IEnumerable<Message>> HandleAsync(Message request, IMessageSender socket, IProgress<bool> progress,
            CancellationToken cancellationToken)
        {
            Log.Debug("Handler ENTRY message");

            // The cast sits outside the try block, so a request that is not an EntryMessage throws
            // out of HandleAsync instead of becoming an error response.
            var entryRequest = (EntryMessage) request;


            var source = _resolver.ResolveSharedLocation(entryRequest.Data.Location);

            Message response;
            // A null or empty resolved path is answered as an invalid source without touching the
            // disk.
            if (string.IsNullOrEmpty(source))
            {
                Log.Warn("Empty resolved path");

                response = new ErrorResponse(request, Errors.InvalidSource);
            }
            else
            {
                Log.DebugFormat("Getting details for {0}", source);

                try
                {
                    var fileInfo = new FileInfo(source);
                    //allow for directories; they're frequently symbolic links
                    if (fileInfo.Exists || (FileUtilities.IsDirectory(fileInfo) && Directory.Exists(source)))
                    {
                        var responseData = new EntryResponseMessage(request);

                        var data = new EntryResponseData();

                        // Reading file-system metadata is moved off the caller's thread. The token
                        // only stops the work from starting, and a cancellation then surfaces as
                        // an exception that the catch below reports as an unexpected error.
                        var entryInfo = await Task.Run(() => CreateEntryDetails(fileInfo), cancellationToken);

                        data.Entry = entryInfo;
                        responseData.Data = data;

                        response = responseData;
                    }
                    else
                        response = new ErrorResponse(request, Errors.FileNotFound);
                }
                catch (System.Exception e)
                {
                    Log.WarnFormat("Unexpected error retrieving information for {0}", source);
                    Log.Warn("Exception", e);
                    response = new ErrorResponse(request, Errors.UnexpectedError);
                }
            }

            return new List<Message> { response };
        }

        /// <summary>
        /// For a directory, Size holds the count of files directly inside it rather than a byte
        /// length; subfolders and nested files are not counted, so a folder with three files and
        /// one subfolder reports 3.
        /// </summary>
        private static EntryDetails CreateEntryDetails(FileInfo fileInfo)
        {
            return new EntryDetails
                {
                    Id = string.Empty,
                    Name = fileInfo.Name,
                    Type = FileUtilities.IsDirectory(fileInfo) ? EntryDetailTypes.Directory : EntryDetailTypes.File,
                    Size = (FileUtilities.IsDirectory(fileInfo)
                        ? Directory.GetFiles(fileInfo.FullName).Length
                        : fileInfo.Length),
                    CreateDate = fileInfo.CreationTimeUtc,
                    ModifyDate = fileInfo.LastWriteTimeUtc,
                    AccessDate = fileInfo.LastAccessTimeUtc
                };
        }

        public System.Type MessageType { get { return typeof (EntryMessage); } }
    }
}
