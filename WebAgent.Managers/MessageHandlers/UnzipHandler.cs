/*
 * Extracts a zip archive from one resolved shared location into another. HandleAsync resolves both
 * paths first and answers with an invalid-source or invalid-destination error if either is null or
 * empty. Otherwise it runs the extraction on a worker thread. Every exception becomes one error
 * response, chosen by the type of the exception.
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
    public class UnzipHandler : IMessageHandler
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(UnzipHandler));

        private readonly ISharedFolderResolver _resolver;

        public string Command
        {
            get { return Messages.Commands.Unzip; }
        }

        public Type MessageType
        {
            get { return typeof(OperationMessage); }
        }

        public UnzipHandler(ISharedFolderResolver resolver)
        {
            _resolver = resolver;
        }

        public async Task<IEnumerable<Message>> HandleAsync(Message request, IMessageSender socket, IProgress<bool> progress,
            CancellationToken cancellationToken)
        {
            Log.Debug("Handle UNZIP message");
            var opRequest = (OperationMessage)request;
            var source = _resolver.ResolveSharedLocation(opRequest.Data.Source);
            var destination = _resolver.ResolveSharedLocation(opRequest.Data.Destination);
            Message response;
            if (string.IsNullOrEmpty(source))
            {
                Log.Warn("Source path did not resolve");
                response = new ErrorResponse(request, Errors.InvalidSource);
            }
            else if (string.IsNullOrEmpty(destination))
            {
                Log.Warn("Destination path did not resolve");
                response = new ErrorResponse(request, Errors.InvalidDestination);
            }
            else
            {
                try
                {
                    // The token is checked only before the task starts, because ExtractToDirectory
                    // takes no token and runs to completion or failure once started.
                    await Task.Run(() => ZipFile.ExtractToDirectory(source, destination), cancellationToken);
                    response = new SuccessResponse(request);
                }
                catch (DirectoryNotFoundException ex)
                {
                    Log.WarnFormat("Failed to unzip {0} to {1}", source, destination);
                    Log.Warn("DirectoryNotFoundException", ex);
                    response = new ErrorResponse(request, Errors.InvalidDestination);
                }
                catch (UnauthorizedAccessException ex)
                {
                    Log.WarnFormat("Failed to unzip {0} to {1}", source, destination);
                    Log.Warn("UnauthorizedAccessException", ex);
                    response = new ErrorResponse(request, Errors.AccessDenied);
                }
                catch (NotSupportedException ex)
                {
                    Log.WarnFormat("Failed to unzip {0} to {1}", source, destination);
                    Log.Warn("NotSupportedException", ex);
                    response = new ErrorResponse(request, Errors.UnsupportedOperation);
                }
                catch (FileNotFoundException ex)
                {
                    Log.WarnFormat("Failed to unzip {0} to {1}", source, destination);
                    Log.Warn("FileNotFoundException", ex);
                    response = new ErrorResponse(request, Errors.FileNotFound);
                }
                catch (InvalidDataException ex)
                {
                    // Thrown when the source is not a readable zip archive, so the error is
                    // reported against the source.
                    Log.WarnFormat("Failed to unzip {0} to {1}", source, destination);
                    Log.Warn("InvalidDataException", ex);
                    response = new ErrorResponse(request, Errors.InvalidSource);
                }
                catch (IOException ex)
                {
                    Log.WarnFormat("Failed to unzip {0} to {1}", source, destination);
                    Log.Warn("IOException", ex);
                    // ExtractToDirectory also throws IOException when a file it would extract
                    // already exists at the destination, so that case is reported as an invalid
                    // destination.
                    response = new ErrorResponse(request, Errors.InvalidDestination);
                }
                catch (Exception ex)
                {
                    Log.WarnFormat("Failed to unzip {0} to {1}", source, destination);
                    Log.Warn("Exception", ex);
                    response = new ErrorResponse(request, Errors.UnexpectedError);
                }
            }
            return new List<Message> { response };
        }
    }
}
