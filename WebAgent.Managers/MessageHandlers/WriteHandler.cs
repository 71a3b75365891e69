/*
 * Receives a file upload for a WRITE request and stores it at a resolved shared location. It
 * writes to a uniquely named temporary file beside the destination, subscribes to the socket's
 * binary data events, and sends a ready response. Each matching packet is appended and
 * acknowledged, and an empty packet ends the transfer. The temporary file then replaces the
 * destination; a cancel or write failure deletes it instead.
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
    public class WriteHandler : IMessageHandler
    {
        private readonly ISharedFolderResolver _resolver;
        private static readonly ILog Log = LogManager.GetLogger(typeof (WriteHandler));

        public WriteHandler(ISharedFolderResolver resolver)
        {
            _resolver = resolver;
        }
        public string Command { get { return Commands.Write; } }
        public async Task<IEnumerable<Message>> HandleAsync(Message request, IMessageSender socket, IProgress<bool> progress,
            CancellationToken cancellationToken)
        {
            Log.Debug("Handle WRITE message");

            var entryRequest = (EntryMessage) request;

            var destination = _resolver.ResolveSharedLocation(entryRequest.Data.Location);

            Message response;
            if (string.IsNullOrEmpty(destination))
            {
                Log.Warn("Destination path did not resolve");
                response = new ErrorResponse(request, Errors.InvalidDestination);
            }
            else
                try
                {
                    // The task completes with true on the end-of-data packet, faults on a write
                    // error, or is canceled through the token registration below. Its final state
                    // decides between keeping and discarding the upload.
                    var tcs = new TaskCompletionSource<Boolean>(cancellationToken);

                    var fileInfo = new FileInfo(destination);
                    string tempFilePath;
                    // Random names are retried until one is unused. Placing the file in the
                    // destination's own directory keeps the final File.Move within that directory;
                    // the system temp path is used only when no directory name is available.
                    do
                        tempFilePath = Path.Combine(fileInfo.DirectoryName ?? Path.GetTempPath(),
                            Path.GetRandomFileName());
                    while (File.Exists(tempFilePath));

                    using (var fs = File.Create(tempFilePath))
                    {
                        EventHandler<BinaryMessageEventArgs> eventAction = (sender, args) =>
                        {
                            // The socket is shared, so packets for other requests are ignored by
                            // comparing their Guid with this request's message id.
                            if (args.Guid != request.MessageId) return;

                            if (args.Data.Length == 0)
                                tcs.TrySetResult(true);
                            else
                                try
                                {
                                    fs.Write(args.Data, 0, args.Data.Length);
                                }
                                catch (System.Exception e)
                                {
                                    Log.Warn("Exception during write", e);
                                    tcs.TrySetException(e);
                                }

                            // Every matching packet is acknowledged, including the empty end
                            // marker and a packet whose write failed.
                            socket.SendMessage(new AckMessage(request, args.PacketNumber));
                        };

                        socket.DataReceived += eventAction;
                        if (progress != null)
                            progress.Report(true);

                        try
                        {
                            // The handler is subscribed before the ready response goes out, so
                            // packets sent in reply reach it.
                            socket.SendMessage(new ReadyResponse(request));

                            cancellationToken.Register(() => tcs.TrySetCanceled());

                            await tcs.Task;
                        }
                        catch (Exception) when (tcs.Task.IsCanceled || tcs.Task.IsFaulted)
                        {
                            // A cancel or a failed write is answered below, after the temporary
                            // file is deleted.
                        }
                        finally
                        {
                            // Whatever the outcome, progress is cleared and the handler
                            // unsubscribed, so later packets no longer reach the disposed stream.
                            if (progress != null)
                                progress.Report(false);
                            socket.DataReceived -= eventAction;
                        }
                    }

                    // This runs after the using block has closed the stream, because the open
                    // handle would block deleting or moving the temporary file. A failed write is
                    // reported as canceled too.
                    if (tcs.Task.IsCanceled || tcs.Task.IsFaulted)
                    {
                        File.Delete(tempFilePath);
                        response = new ErrorResponse(request, Errors.Canceled);
                    }
                    else
                    {
                        // The existing destination is removed first because File.Move does not
                        // overwrite.
                        File.Delete(destination);
                        File.Move(tempFilePath, destination);

                        response = new SuccessResponse(request);
                    }
                }
                catch (IOException e)
                {
                    Log.WarnFormat("General I/O exception downloading to {0}", destination);
                    Log.Warn("IOException", e);
                    // Any IOException, such as a locked destination, is reported as access denied.
                    response = new ErrorResponse(request, Errors.AccessDenied);
                }
                catch (System.Exception e)
                {
                    Log.WarnFormat("Failed to download to {0}", destination);
                    Log.Warn("Exception", e);
                    response = new ErrorResponse(request, Errors.UnexpectedError);
                }

            return new List<Message> { response };
        }

        public System.Type MessageType { get { return typeof (EntryMessage); } }
    }
}
