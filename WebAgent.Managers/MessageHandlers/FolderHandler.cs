/*
 * Answers a folder request with names to browse. With no location it returns the machine's drive
 * names in one final packet. Otherwise it returns the names of the accepted subdirectories of that
 * location, split into reply messages by Packetizer. IOExceptions become InvalidSource, and any
 * other failure becomes UnexpectedError.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using WebAgent.Managers.Messages;

namespace WebAgent.Managers.MessageHandlers
{
    public class FolderHandler : IMessageHandler
    {
        public string Command
        {
            get { return Commands.Folder; }
        }

        public Type MessageType
        {
            get { return typeof (FolderMessage); }
        }

        public async Task<IEnumerable<Message>> HandleAsync(Message request, IMessageSender socket, IProgress<bool> progress,
            CancellationToken cancellationToken)
        {
            Log.Debug("Handle FOLDER message");
            var folderRequest = (FolderMessage) request;

            Message responseMessage;

            try
            {
                // Return a list of drives if no location specified
                if (String.IsNullOrEmpty(folderRequest.Data.Location))
                {
                    var driveInfo = DriveInfo.GetDrives();
                    // The drive list is sent as one message, numbered packet 1 and marked Final.
                    var response = new FolderResponseMessage(request) {Data = {Packet = 1, Final = true}};
                    foreach (var drive in driveInfo)
                    {
                        response.Data.Entries.Add(drive.Name);
                    }
                    responseMessage = response;
                }
                else
                {
                    // The location is used as given, without the shared-folder resolver that the
                    // create and delete handlers apply.
                    var dir = new DirectoryInfo(folderRequest.Data.Location);
                    var entries = new List<String>();
                    await Task.Run(() =>
                    {
                        // Only directories accepted by FileUtilities.ShouldShowDirectory are kept.
                        // A missing folder raises DirectoryNotFoundException, an IOException, so
                        // it becomes InvalidSource. A denied folder raises
                        // UnauthorizedAccessException and becomes UnexpectedError.
                        var dirs = dir.GetDirectories().Where(FileUtilities.ShouldShowDirectory);
                        entries.AddRange(dirs.Select(directoryInfo => directoryInfo.Name));
                    }, cancellationToken);

                    // Returning here skips the single-reply list below, so the batched messages
                    // are the whole answer.
                    var batch = Packetizer.BatchEntries<FolderResponseMessage, FolderResponseData, String>(request, entries);
                    return batch;
                }
                
            }
            catch (IOException e)
            {
                Log.WarnFormat("Error getting folders for {0}", folderRequest.Data.Location);
                Log.Warn("IOException", e);
                responseMessage = new ErrorResponse(request, Errors.InvalidSource);
            }
            catch (Exception e)
            {
                Log.WarnFormat("Unexpected error getting folders for {0}", folderRequest.Data.Location);
                Log.Warn("Exception", e);
                responseMessage = new ErrorResponse(request, Errors.UnexpectedError);
            }

            var responses = new List<Message> {responseMessage};
            return responses;
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof (FolderHandler));
    }
}
