/*
 * Streams a resolved shared file to the requester as 2048-byte data packets, with sending paced by
 * acknowledgements. HandleAsync resolves the location, then on a worker thread attaches a
 * temporary MessageReceived handler, sends a ready response and reads and sends packets. Each Ack
 * with this request's MessageId releases one semaphore slot; the first 25 packets go out without
 * waiting, and every later packet waits for a slot. After the data it sends an empty packet
 * numbered one past the last data packet. File and I/O exceptions are not propagated: each becomes
 * one error response.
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
    public class ReadHandler : IMessageHandler
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ReadHandler));

        private readonly ISharedFolderResolver _resolver;

        public string Command
        {
            get { return Messages.Commands.Read; }
        }

        public Type MessageType
        {
            get { return typeof(EntryMessage); }
        }

        public ReadHandler(ISharedFolderResolver resolver)
        {
            _resolver = resolver;
        }

        public async Task<IEnumerable<Message>> HandleAsync(Message request, IMessageSender socket, IProgress<bool> progress,
            CancellationToken cancellationToken)
        {
            Log.Debug("Handle READ message");
            var entryRequest = (EntryMessage) request;
            // A null or empty resolved path is reported as an invalid source, and no file access
            // is attempted.
            var source = _resolver.ResolveSharedLocation(entryRequest.Data.Location);
            Message response;
            if (string.IsNullOrEmpty(source))
            {
                Log.Warn("Source path did not resolve");
                response = new ErrorResponse(request, Errors.InvalidSource);
            }
            else
            {
                try
                {
                    // Declared outside the worker lambda so the empty packet sent afterwards
                    // continues the numbering. For example, a 5000-byte file goes out as packets
                    // 0, 1 and 2 (2048, 2048 and 904 bytes), and the empty packet is number 3.
                    uint packetNumber = 0;
                    await Task.Run(() =>
                    {
                        using (var sourceStream = File.OpenRead(source))
                        {
                            var buffer = new byte[2048];
                            // No maximum count is given, so each Ack adds a slot even if the count
                            // is already 25.
                            var ackLock = new SemaphoreSlim(25);
                            EventHandler<TextMessageEventArgs> messageHandler = (sender, args) =>
                            {
                                // Only Acks for this request count, and the packet number is
                                // ignored, so Acks free slots in whatever order they arrive.
                                if (args.Message.MessageId == request.MessageId && args.Message.Type == Commands.Ack)
                                {
                                    if (Log.IsDebugEnabled)
                                    {
                                        var ack = args.Message as AckMessage;
                                        if (ack != null)
                                        {
                                            Log.DebugFormat("Ack received for message {0} packet {1}", request.MessageId, ack.Data.Packet);
                                        }
                                    }
                                    ackLock.Release();
                                }
                            };
                            // Attached before anything is sent, so every Ack for this transfer
                            // reaches the handler.
                            socket.MessageReceived += messageHandler;
                            // False is reported in the finally block, so listeners see the end of
                            // the transfer even when reading or sending throws.
                            if (progress != null) { progress.Report(true); }
                            try
                            {
                                socket.SendMessage(new ReadyResponse(request));
                                int bytesRead;
                                while ((bytesRead = sourceStream.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    // Blocks the worker thread, not the caller. A cancellation
                                    // here throws OperationCanceledException, which the catch
                                    // below turns into a canceled response.
                                    ackLock.Wait(cancellationToken);
                                    // Sends only bytesRead bytes because the buffer is reused and
                                    // the last read is usually short.
                                    socket.SendData(request.MessageId, packetNumber++, buffer, bytesRead);
                                }
                            }
                            finally
                            {
                                if (progress != null) { progress.Report(false); }
                                // Detached in finally so the handler does not stay attached to the
                                // sender after this transfer ends.
                                socket.MessageReceived -= messageHandler;
                            }
                        }
                    }, cancellationToken);
                    // Checked again after the worker completes, because cancellation can come
                    // after the last packet. In that case the empty packet is not sent.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        response = new ErrorResponse(request, Errors.Canceled);
                    }
                    else
                    {
                        socket.SendData(request.MessageId, packetNumber, new byte[0], 0);
                        response = new SuccessResponse(request);
                    }
                }
                catch (OperationCanceledException)
                {
                    Log.Debug("Operation canceled");
                    response = new ErrorResponse(request, Errors.Canceled);
                }
                catch (UnauthorizedAccessException ex)
                {
                    Log.WarnFormat("Access denied to {0} for upload", source);
                    Log.Warn("UnauthorizedAccessException", ex);
                    response = new ErrorResponse(request, Errors.AccessDenied);
                }
                catch (DirectoryNotFoundException ex)
                {
                    Log.WarnFormat("{0} not found for upload", source);
                    Log.Warn("DirectoryNotFoundException", ex);
                    response = new ErrorResponse(request, Errors.FileNotFound);
                }
                catch (FileNotFoundException ex)
                {
                    Log.WarnFormat("{0} not found for upload", source);
                    Log.Warn("FileNotFoundException", ex);
                    response = new ErrorResponse(request, Errors.FileNotFound);
                }
                catch (PathTooLongException ex)
                {
                    Log.WarnFormat("{0} is an invalid path for upload", source);
                    Log.Warn("PathTooLongException", ex);
                    response = new ErrorResponse(request, Errors.InvalidSource);
                }
                catch (NotSupportedException ex)
                {
                    Log.WarnFormat("{0} is an invalid path for upload", source);
                    Log.Warn("NotSupportedException", ex);
                    response = new ErrorResponse(request, Errors.InvalidSource);
                }
                catch (IOException ex)
                {
                    Log.WarnFormat("General I/O exception at {0} for upload", source);
                    Log.Warn("IOException", ex);
                    // Any remaining I/O failure is reported as access denied, not as a missing
                    // file.
                    response = new ErrorResponse(request, Errors.AccessDenied);
                }
                catch (Exception ex)
                {
                    Log.WarnFormat("Failed to open {0} for upload", source);
                    Log.Warn("Exception", ex);
                    response = new ErrorResponse(request, Errors.UnexpectedError);
                }
            }
            return new List<Message> { response };
        }
    }
}
