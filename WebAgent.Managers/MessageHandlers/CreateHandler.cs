/*
 * Handles a create request by resolving the requested location through the shared-folder resolver
 * and creating a directory there. Every outcome becomes exactly one reply. An unresolved location
 * or an existing directory gives an ErrorResponse, success gives a SuccessResponse, and
 * file-system exceptions are mapped to error codes. The creation runs on a thread-pool task, so
 * the caller awaits it rather than doing the disk work inline.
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
    public class CreateHandler : IMessageHandler
    {
        private readonly ISharedFolderResolver _resolver;

        public CreateHandler(ISharedFolderResolver resolver)
        {
            _resolver = resolver;
        }

        public string Command
        {
            get { return Commands.Create; }
        }

        public Type MessageType
        {
            get { return typeof (EntryMessage); }
        }

        public async Task<IEnumerable<Message>> HandleAsync(Message request, IMessageSender socket, IProgress<bool> progress,
            CancellationToken cancellationToken)
        {
            Log.Debug("Handle CREATE message");
            var createRequest = (EntryMessage) request;

            var target = _resolver.ResolveSharedLocation(createRequest.Data.Location);

            Message responseMessage;
            // A null or empty resolved path is answered with InvalidSource without touching the
            // disk.
            if (string.IsNullOrEmpty(target))
            {
                Log.Warn("Source path did not resolve");
                responseMessage = new ErrorResponse(request, Errors.InvalidSource);
            }
            else
            {
                try
                {
                    // Only an existing directory is reported as FileExists. If a file already has
                    // that name, CreateDirectory throws IOException, which is answered as
                    // AccessDenied.
                    if (Directory.Exists(target))
                    {
                        responseMessage = new ErrorResponse(request, Errors.FileExists);
                    }
                    else
                    {
                        // CreateDirectory also creates missing parent folders, and it succeeds
                        // silently if the directory appears between the check and this call. A
                        // token that is already cancelled makes the await throw, which lands in
                        // the final catch as UnexpectedError.
                        await Task.Run(() => Directory.CreateDirectory(target), cancellationToken);
                        responseMessage = new SuccessResponse(request);
                    }
                }
                catch (DirectoryNotFoundException e)
                {
                    Log.WarnFormat("Failed to create {0}", target);
                    Log.Warn("DirectoryNotFoundException", e);
                    responseMessage = new ErrorResponse(request, Errors.FileNotFound);
                }
                catch (UnauthorizedAccessException e)
                {
                    Log.WarnFormat("Failed to create {0}", target);
                    Log.Warn("UnauthorizedAccessException", e);
                    responseMessage = new ErrorResponse(request, Errors.AccessDenied);
                }
                catch (PathTooLongException e)
                {
                    Log.WarnFormat("Failed to create {0}", target);
                    Log.Warn("PathTooLongException", e);
                    responseMessage = new ErrorResponse(request, Errors.InvalidSource);
                }
                catch (IOException e)
                {
                    Log.WarnFormat("Failed to create {0}", target);
                    Log.Warn("IOException", e);
                    responseMessage = new ErrorResponse(request, Errors.AccessDenied);
                }
                catch (Exception e)
                {
                    Log.WarnFormat("Unexpected error creating {0}", target);
                    Log.Warn("Exception", e);
                    responseMessage = new ErrorResponse(request, Errors.UnexpectedError);
                }
            }

            var responses = new List<Message> {responseMessage};
            return responses;
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof (CreateHandler));
    }
}
