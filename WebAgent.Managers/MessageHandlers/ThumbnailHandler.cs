/*
 * Streams a file's shell thumbnail to the client as PNG data over the socket. The requested
 * location is resolved to a local path, and on a pool thread the large shell thumbnail is rendered
 * into an in-memory PNG. After a ready response, the bytes are sent in packets of up to 2048
 * bytes. Acknowledgements control the flow: a semaphore starting at 25 permits caps unacknowledged
 * packets, and each matching Ack returns one permit. A closing zero-length packet marks the end,
 * and the outcome comes back as one success or error response.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Microsoft.WindowsAPICodePack.Shell;
using WebAgent.Managers.Messages;

namespace WebAgent.Managers.MessageHandlers
{
    public class ThumbnailHandler : IMessageHandler
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ThumbnailHandler));

        private readonly ISharedFolderResolver _resolver;

        public string Command => Commands.Thumbnail;
        public Type MessageType => typeof(EntryMessage);

        public ThumbnailHandler(ISharedFolderResolver resolver)
        {
            _resolver = resolver;
        }

        public async Task<IEnumerable<Message>> HandleAsync(Message request, IMessageSender socket, IProgress<bool> progress, CancellationToken cancellationToken)
        {
            Log.Debug($"Handle {Commands.Thumbnail} message");

            var message = (EntryMessage)request;
            var source = _resolver.ResolveSharedLocation(message.Data.Location);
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
                    // Declared outside the task so the closing empty packet continues the
                    // numbering. For example, a 5000-byte PNG goes out as packets 0, 1 and 2
                    // (2048, 2048 and 904 bytes), then the empty packet 3.
                    uint packetNumber = 0;
                    await Task.Run(() =>
                    { 
                        using (var thumbnailStream = new MemoryStream())
                        {
                            using (var shellFile = ShellFile.FromFilePath(source))
                            {
                                // Asks the shell for a real thumbnail, with no fallback to the
                                // file's icon.
                                shellFile.Thumbnail.FormatOption = ShellThumbnailFormatOption.ThumbnailOnly;
                                using (var bitmap = shellFile.Thumbnail.LargeBitmap)
                                {
                                    bitmap.Save(thumbnailStream, ImageFormat.Png);
                                }
                            }

                            // Rewinds after Save so the read loop starts at the first PNG byte;
                            // without it Read returns 0 and only the empty end packet would go
                            // out.
                            thumbnailStream.Seek(0, SeekOrigin.Begin);
                            var buffer = new byte[2048];
                            int bytesRead;

                            // At most 25 packets may be unacknowledged; the 26th Wait blocks until
                            // an Ack for this request arrives or the token is cancelled.
                            var ackLock = new SemaphoreSlim(25);
                            EventHandler<TextMessageEventArgs> ackHandler = (sender, args) => {
                                // Only Ack messages carrying this request's id release a permit,
                                // so acks for other transfers on the same socket are ignored.
                                if(args.Message.MessageId == request.MessageId && args.Message.Type == Commands.Ack)
                                {
                                    if (Log.IsDebugEnabled)
                                    {
                                        if (args.Message is AckMessage ackMessage)
                                        {
                                            Log.DebugFormat("Ack received for message {0} packet {1}", request.MessageId, ackMessage.Data.Packet);
                                        }
                                    }
                                    ackLock.Release();
                            }
                            };
                            // Subscribed before ReadyResponse is sent so no early ack is missed;
                            // the finally unsubscribes so a failed or cancelled transfer leaves no
                            // handler on the socket.
                            socket.MessageReceived += ackHandler;

                            // Progress reads true while packets are being sent and false
                            // afterwards, even when sending throws.
                            if (progress != null)
                            {
                                progress.Report(true);
                            }
                            try
                            {
                                socket.SendMessage(new ReadyResponse(request));
                                while ((bytesRead = thumbnailStream.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    // With the token passed in, Wait throws
                                    // OperationCanceledException on cancellation, ending the loop
                                    // and leading to the Canceled response.
                                    ackLock.Wait(cancellationToken);
                                    socket.SendData(request.MessageId, packetNumber++, buffer, bytesRead);
                                }
                            }
                            finally
                            {
                                if (progress != null)
                                {
                                    progress.Report(false);
                                }
                                socket.MessageReceived -= ackHandler;
                            }
                        }
                    }, cancellationToken);

                    // A cancellation that arrives after the last Wait does not throw, so it is
                    // checked here before the end packet is sent.
                    if(cancellationToken.IsCancellationRequested)
                    {
                        response = new ErrorResponse(request, Errors.Canceled);
                    }
                    else
                    {
                        // An empty packet with the next number tells the receiver the data is
                        // complete.
                        socket.SendData(request.MessageId, packetNumber, new byte[0], 0);
                        response = new SuccessResponse(request);
                    }
                }
                catch (FileNotFoundException ex)
                {
                    // FileNotFoundException maps to FileNotFound; the handlers below for a missing
                    // thumbnail or handler log only at debug level and answer
                    // UnsupportedOperation.
                    Log.WarnFormat("Failed to retrieve thumbnail for {0}", source);
                    Log.Warn("FileNotFoundException", ex);
                    response = new ErrorResponse(request, Errors.FileNotFound);
                }
                catch (InvalidOperationException ex)
                {
                    Log.DebugFormat("No thumbnail for {0}", source);
                    Log.Debug("InvalidOperationException", ex);
                    response = new ErrorResponse(request, Errors.UnsupportedOperation);
                }
                catch (NotSupportedException ex)
                {
                    Log.DebugFormat("No thumbnail handler for {0}", source);
                    Log.Debug("NotSupportedException", ex);
                    response = new ErrorResponse(request, Errors.UnsupportedOperation);
                }
                catch (OperationCanceledException)
                {
                    Log.Debug("Task canceled");
                    response = new ErrorResponse(request, Errors.Canceled);
                }
                catch (Exception ex)
                {
                    Log.WarnFormat("Unexpected error retrieving thumbnail for {0}", source);
                    Log.Warn("Exception", ex);
                    response = new ErrorResponse(request, Errors.UnexpectedError);
                }
            }

            return new List<Message> { response };
        }
    }
}
