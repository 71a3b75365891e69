/*
 * Sends a resolved shared-folder path to another desktop process and reports the outcome. The
 * request's location is first resolved to a local path. Off the calling thread, the handler then
 * finds the receiving window's handle and waits up to ten seconds for a named system semaphore to
 * exist. While holding that semaphore, it passes the path to the window as a WM_COPYDATA message.
 * Failures inside the send, including cancellation, become error codes in one response instead of
 * escaping as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using WebAgent.Managers.Messages;

namespace WebAgent.Managers.MessageHandlers
{
    public class SendHandler : IMessageHandler
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(SendHandler));

        private readonly ISharedFolderResolver _resolver;
        /// <summary>
        /// Upper bound for the polling loop that waits for the other process's semaphore to exist;
        /// once it passes, the loop gives up.
        /// </summary>
        private static readonly TimeSpan SemaphoreWaitTimeout = TimeSpan.FromSeconds(10);

        public string Command => Commands.Send;
        public Type MessageType => typeof(EntryMessage);

        public SendHandler(ISharedFolderResolver resolver)
        {
            _resolver = resolver;
        }

        /// <summary>
        /// The cast relies on the dispatcher routing only messages whose type matches MessageType
        /// to this handler.
        /// </summary>
        public async Task<IEnumerable<Message>> HandleAsync(Message request, IMessageSender socket, IProgress<bool> progress, CancellationToken cancellationToken)
        {
            Log.Debug($"Handle {Commands.Send} message");

            var message = (EntryMessage)request;
            var source = _resolver.ResolveSharedLocation(message.Data.Location);
            Message response;

            // An unresolved location short-circuits to InvalidSource before any window lookup or
            // semaphore wait.
            if (string.IsNullOrEmpty(source))
            {
                Log.Warn("Source path did not resolve");
                response = new ErrorResponse(request, Errors.InvalidSource);
            }
            else
            {
                try
                {
                    var shareit = await Task.Run(() => ShareitUtilities.GetHandle(), cancellationToken);
                    // A zero handle means the receiving window was not found, which is reported as
                    // UnsupportedOperation.
                    if (shareit != IntPtr.Zero)
                    {
                        Func<Message> sendRequest;
                        // Polls TryOpenExisting until the semaphore exists or ten seconds pass.
                        // TryOpenExisting leaves the out value null on failure, so after a timeout
                        // the task returns null and the else branch below answers UnexpectedError.
                        var semaphore = await Task.Run(() =>
                        {
                            Semaphore openedSemaphore;
                            var startTime = DateTime.Now;
                            while (!Semaphore.TryOpenExisting("SHAREitApp", out openedSemaphore) && DateTime.Now - startTime < SemaphoreWaitTimeout);
                            return openedSemaphore;
                        }, cancellationToken);

                        if (semaphore != null)
                        {
                            // If the token is cancelled during this one-second pause, Task.Delay
                            // throws and the request ends as Canceled.
                            await Task.Delay(1000, cancellationToken);

                            sendRequest = () =>
                            {
                                // Waits up to three seconds for the cross-process semaphore so
                                // only one holder sends at a time; on timeout nothing is sent and
                                // UnexpectedError is returned.
                                if (semaphore.WaitOne(3000))
                                {
                                    try
                                    {
                                        // cbData counts UTF-16 bytes including the trailing null
                                        // that StringToHGlobalUni writes. For example, a
                                        // 10-character path gives an 11-character payload and (11
                                        // + 1) * 2 = 24 bytes.
                                        var payload = source + "|";
                                        var copyData = new NativeMethods.CopyDataStruct
                                        {
                                            dwData = (IntPtr)1,
                                            cbData = (payload.Length + 1) * 2,
                                            lpData = Marshal.StringToHGlobalUni(payload)
                                        };
                                        // WM_COPYDATA takes a pointer to the struct in lParam, so
                                        // the struct itself is also copied into unmanaged memory.
                                        var ptrCD = Marshal.AllocHGlobal(Marshal.SizeOf(copyData));
                                        Marshal.StructureToPtr(copyData, ptrCD, true);

                                        try
                                        {
                                            // SendMessage returns only after the window has
                                            // processed the message, so both unmanaged blocks can
                                            // be freed right after it, and the finally frees them
                                            // even if it throws.
                                            NativeMethods.SendMessage(shareit, NativeMethods.WmCopyData, IntPtr.Zero, ptrCD);
                                        }
                                        finally
                                        {
                                            Marshal.FreeHGlobal(copyData.lpData);
                                            Marshal.FreeHGlobal(ptrCD);
                                        }

                                        return new SuccessResponse(request);
                                    }
                                    finally
                                    {
                                        // Released in finally so the other process can take the
                                        // semaphore again even if marshaling or sending throws.
                                        semaphore.Release();
                                    }
                                }
                                else
                                {
                                    Log.Warn("Unable to lock SHAREit semaphore");
                                    return new ErrorResponse(request, Errors.UnexpectedError);
                                }
                            };

                            // Runs on a pool thread because WaitOne and SendMessage both block;
                            // the semaphore handle is disposed once the response exists.
                            response = await Task.Run(sendRequest, cancellationToken);
                            semaphore.Dispose();
                        }
                        else
                        {
                            Log.Warn("Unable to get SHAREit semaphore");
                            response = new ErrorResponse(request, Errors.UnexpectedError);
                        }
                    }
                    else
                    {
                        Log.Warn("Unable to find SHAREit window");
                        response = new ErrorResponse(request, Errors.UnsupportedOperation);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Raised by Task.Run or Task.Delay when the token is cancelled, and mapped to
                    // Canceled instead of a generic failure.
                    Log.Debug("Send canceled");
                    response = new ErrorResponse(request, Errors.Canceled);
                }
                catch (Exception ex)
                {
                    Log.WarnFormat("Unexpected error sending file {0}", source);
                    Log.Warn("Exception", ex);
                    response = new ErrorResponse(request, Errors.UnexpectedError);
                }
            }

            // The handler always answers with exactly one message.
            return new List<Message> { response };
        }
    }
}
