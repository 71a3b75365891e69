/*
 * Carries out an operation from a source path to a destination path between shared locations; a
 * subclass supplies the actual file and directory operations through FileAction and
 * DirectoryAction. HandleAsync resolves the request's source and destination through the resolver.
 * It rejects unresolved paths and mismatched kinds (a directory onto an existing file, or a file
 * onto a directory), then dispatches to ManipulateFile or ManipulateDirectory. When the
 * destination already exists, the subclass action writes into a randomly named sibling, the old
 * destination is deleted, and the sibling is moved into its place. The result comes back as a
 * one-element list holding a SuccessResponse or an ErrorResponse.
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

    public abstract class CopyMoveHandler
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(CopyMoveHandler));

        /// <summary>
        /// Maps the shared-location strings in the request to local paths; a null or empty result
        /// is treated as "did not resolve".
        /// </summary>
        private readonly ISharedFolderResolver _resolver;

        /// <summary>
        /// Called as (source, target) for a single file. It must create the target from the source,
        /// because the replace path then moves that target over the old destination.
        /// </summary>
        protected abstract Action<string, string> FileAction { get; }

        /// <summary>
        /// Same contract as FileAction, applied to a whole directory tree.
        /// </summary>
        protected abstract Action<string, string> DirectoryAction { get; }

        protected CopyMoveHandler(ISharedFolderResolver resolver)
        {
            this._resolver = resolver;
        }

        public async Task<IEnumerable<Message>> HandleAsync(Message request, IMessageSender socket, IProgress<bool> progress, CancellationToken cancellationToken)
        {
            Message response = null;
            Log.DebugFormat("Handle {0} message", request.Type);
            // The cast and both resolutions run outside any try block. An InvalidCastException for
            // a request that is not an OperationMessage, or any exception from the resolver,
            // therefore reaches the caller instead of becoming an ErrorResponse.
            OperationMessage copyRequest = (OperationMessage)request;
            string source = _resolver.ResolveSharedLocation(copyRequest.Data.Source);
            string destination = _resolver.ResolveSharedLocation(copyRequest.Data.Destination);

            // Source is checked before destination, so when neither resolves the reply reports
            // InvalidSource.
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
                    // The source is classified as a directory first, then as a file; a source that
                    // is neither gets FileNotFound.
                    if (FileUtilities.IsDirectory(source))
                    {
                        // A directory may go onto an existing directory or onto a path that does
                        // not exist yet, but not onto an existing file.
                        if (File.Exists(destination) && !FileUtilities.IsDirectory(destination))
                        {
                            Log.WarnFormat("Unsupported operation - directory to file {0} {1} to {2}", request.Type, source, destination);
                            response = new ErrorResponse(request, Errors.UnsupportedOperation);
                        }
                        else
                        {
                            Log.DebugFormat("{0} directory to directory: {1} to {2}", request.Type, source, destination);
                            response = await ManipulateDirectory(request, source, destination);

                        }
                    }
                    else if (File.Exists(source))
                    {
                        // A file may replace an existing file or be created at a new path, but may
                        // not target a directory.
                        if (FileUtilities.IsDirectory(destination))
                        {
                            Log.WarnFormat("Unsupported operation - file to directory {0} {1} to {2}", request.Type, source, destination);
                            response = new ErrorResponse(request, Errors.UnsupportedOperation);
                        }
                        else
                        {
                            Log.DebugFormat("{0} file to file: {1} to {2}", request.Type, source, destination);
                            response = await ManipulateFile(request, source, destination);

                        }
                    }
                    else
                    {
                        Log.WarnFormat("Source not found {0} {1} to {2}", request.Type, source, destination);
                        response = new ErrorResponse(request, Errors.FileNotFound);
                    }

                }
                catch (FileNotFoundException ex)
                {
                    // Both manipulate methods turn their own exceptions into ErrorResponses, so
                    // these catches mainly cover the classification calls above.
                    Log.WarnFormat("File not found {0} {1} to {2}", request.Type, source, destination);
                    Log.Warn("FileNotFoundException", ex);
                    response = new ErrorResponse(request, Errors.FileNotFound);
                }
                catch (Exception ex)
                {
                    Log.WarnFormat("Unexpected error {0} {1} to {2}", request.Type, source, destination);
                    Log.Warn("Exception", ex);
                    response = new ErrorResponse(request, Errors.UnexpectedError);
                }
            }
            // Exactly one response is returned per request, whatever the outcome.
            return new List<Message> { response };
        }

        /// <summary>
        /// Applies FileAction and maps the outcome to a response. With no existing destination, the
        /// action runs synchronously on the caller's thread. Otherwise the replace sequence runs on
        /// the thread pool through Task.Run.
        /// </summary>
        private async Task<Message> ManipulateFile(Message request, string source, string destination)
        {
            try
            {
                if (File.Exists(destination))
                {
                    //used to enable detection of deletion operations
                    FileInfo destinationInfo = new FileInfo(destination);
                    string tempFile;
                    do
                    {
                        // The temporary file goes in the destination's own directory, so the final
                        // File.Move stays within one folder. GetTempPath is used only when
                        // DirectoryName is null, and the loop draws new random names until one is
                        // not taken by a file.
                        tempFile = Path.Combine(destinationInfo.DirectoryName ?? Path.GetTempPath(), Path.GetRandomFileName());
                    } while (File.Exists(tempFile));

                    await Task.Run(() =>
                    {
                        // The old destination is deleted only after the action has finished
                        // writing the temporary file, so a failing FileAction leaves the original
                        // destination untouched.
                        FileAction(source, tempFile);
                        File.Delete(destination);
                        File.Move(tempFile, destination);
                    });
                }
                else
                {
                    FileAction(source, destination);
                    return new SuccessResponse(request);
                }
            }
            catch (DirectoryNotFoundException ex)
            {
                // DirectoryNotFoundException, PathTooLongException and FileNotFoundException all
                // derive from IOException, so their catches must stay ahead of the IOException
                // catch to be reachable.
                Log.WarnFormat("Failed to {0} {1} to {2}", request.Type, source, destination);
                Log.Warn("DirectoryNotFoundException", ex);
                return new ErrorResponse(request, Errors.FileNotFound);
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.WarnFormat("Failed to {0} {1} to {2}", request.Type, source, destination);
                Log.Warn("UnauthorizedAccessException", ex);
                return new ErrorResponse(request, Errors.AccessDenied);
            }
            catch (PathTooLongException ex)
            {
                Log.WarnFormat("Failed to {0} {1} to {2}", request.Type, source, destination);
                Log.Warn("PathTooLongException", ex);
                return new ErrorResponse(request, Errors.InvalidDestination);
            }
            catch (FileNotFoundException ex)
            {
                Log.WarnFormat("Failed to {0} {1} to {2}", request.Type, source, destination);
                Log.Warn("FileNotFoundException", ex);
                return new ErrorResponse(request, Errors.FileNotFound);
            }
            catch (IOException ex)
            {
                Log.WarnFormat("Failed to {0} {1} to {2}", request.Type, source, destination);
                Log.Warn("IOException", ex);
                // Any other IOException, such as a sharing violation on a locked file, is reported
                // as AccessDenied.
                return new ErrorResponse(request, Errors.AccessDenied);
            }
            catch (Exception ex)
            {
                Log.WarnFormat("Failed to {0} {1} to {2}", request.Type, source, destination);
                Log.Warn("Exception", ex);
                return new ErrorResponse(request, Errors.UnexpectedError);
            }
            // Reached only when the replace sequence on the thread pool finished without throwing.
            return new SuccessResponse(request);
        }

        /// <summary>
        /// Directory counterpart of ManipulateFile, in the same order: build the tree into a
        /// temporary sibling, then delete the old destination and swap the new one in.
        /// </summary>
        private async Task<Message> ManipulateDirectory(Message request, string source, string destination)
        {
            try
            {
                if (Directory.Exists(destination))
                {
                    //used to enable detection of deletion operations
                    DirectoryInfo destinationInfo = new DirectoryInfo(destination);

                    //windows paths cannot exceed 260 characters so we use the same parent
                    //directory to try to reliably prevent a file not found or other issue when
                    //dealing with nested directories.
                    DirectoryInfo tempParent = destinationInfo.Parent;
                    string tempDirectory;
                    do
                    {
                        // Draws new random names until no directory has the chosen name. When the
                        // destination has no parent, as for a drive root, the system temp folder
                        // is used instead.
                        tempDirectory = Path.Combine(tempParent != null ? tempParent.FullName : Path.GetTempPath(), Path.GetRandomFileName());
                    }
                    while (Directory.Exists(tempDirectory));

                    await Task.Run(() =>
                    {
                        DirectoryAction(source, tempDirectory);
                        // The recursive delete removes the old tree before the new one takes its
                        // name; if the delete throws, the newly built tree stays under the
                        // temporary name.
                        Directory.Delete(destination, true);
                        Directory.Move(tempDirectory, destination);
                    });

                }
                else
                {
                    // Runs synchronously on the caller's thread, unlike the replace path.
                    DirectoryAction(source, destination);
                    return new SuccessResponse(request);
                }
            }
            catch (DirectoryNotFoundException ex)
            {
                Log.WarnFormat("Failed to {0} {1} to {2}", request.Type, source, destination);
                Log.Warn("DirectoryNotFoundException", ex);
                return new ErrorResponse(request, Errors.FileNotFound);
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.WarnFormat("Failed to {0} {1} to {2}", request.Type, source, destination);
                Log.Warn("UnauthorizedAccessException", ex);
                return new ErrorResponse(request, Errors.AccessDenied);
            }
            catch (PathTooLongException ex)
            {
                Log.WarnFormat("Failed to {0} {1} to {2}", request.Type, source, destination);
                Log.Warn("PathTooLongException", ex);
                return new ErrorResponse(request, Errors.InvalidDestination);
            }
            catch (IOException ex)
            {
                Log.WarnFormat("Failed to {0} {1} to {2}", request.Type, source, destination);
                Log.Warn("IOException", ex);
                // This method has no separate FileNotFoundException catch, so that exception lands
                // here along with any other IOException and is reported as FileExists.
                return new ErrorResponse(request, Errors.FileExists);
            }
            catch (Exception ex)
            {
                Log.WarnFormat("Failed to {0} {1} to {2}", request.Type, source, destination);
                Log.Warn("Exception", ex);
                return new ErrorResponse(request, Errors.UnexpectedError);
            }
            return new SuccessResponse(request);
        }
    }
}
