/*
 * Asks the interface sender to start a process for a file in a shared location, and refuses files
 * whose extension is on an executable list. The request's location is resolved and checked against
 * ExecutableExtensions. Only then is it checked for existence, and RequestProcessStart runs on a
 * thread-pool thread. Each path ends in a single success or error message.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using WebAgent.Managers.Messages;

namespace WebAgent.Managers.MessageHandlers
{
    public class OpenHandler : IMessageHandler
    {
        private readonly ISharedFolderResolver _resolver;
        private readonly IInterfaceSender _sender;
        private static readonly ILog Log = LogManager.GetLogger(typeof (OpenHandler));

        public OpenHandler(ISharedFolderResolver resolver, IInterfaceSender sender)
        {
            _resolver = resolver;
            _sender = sender;
        }
        public string Command { get { return Commands.Open; } }
        public async Task<IEnumerable<Message>> HandleAsync(Message request, IMessageSender socket, IProgress<bool> progress,
            CancellationToken cancellationToken)
        {
            Log.Debug("Handle OPEN message");

            var entryRequest = (EntryMessage) request;

            var source = _resolver.ResolveSharedLocation(entryRequest.Data.Location);

            Message response;
            if (string.IsNullOrEmpty(source))
            {
                Log.Warn("Source path did not resolve");
                response = new ErrorResponse(request, Errors.InvalidSource);
            }
            else
            {
                Log.DebugFormat("Opening {0}", source);

                try
                {
                    // The extension test comes before the existence check, so a blocked type is
                    // refused even when the file is missing. Path.GetExtension takes only the last
                    // suffix: "report.pdf.exe" yields ".exe" and is refused, while "notes.txt"
                    // yields ".txt" and proceeds. Lowercasing first makes ".EXE" match as well.
                    if (ExecutableExtensions.Contains(Path.GetExtension(source.ToLowerInvariant())))
                    {
                        Log.InfoFormat("Canceling OPEN of {0} due to extension", source);

                        response = new ErrorResponse(request, Errors.UnsupportedOperation);

                    }
                    else if (File.Exists(source))
                    {
                        // File.Exists is false for directories, so opening a folder is answered as
                        // file not found. A Win32Exception or FileNotFoundException escaping the
                        // start request is mapped by the catch blocks below: the first becomes an
                        // unexpected error, the second file not found.
                        await Task.Run(() => _sender.RequestProcessStart(source), cancellationToken);

                        response = new SuccessResponse(request);
                    }
                    else
                        response = new ErrorResponse(request, Errors.FileNotFound);
                }
                catch (Win32Exception e)
                {
                    Log.WarnFormat("Windows error opening {0}", source);
                    Log.Warn("Exception", e);
                    response = new ErrorResponse(request, Errors.UnexpectedError);
                }
                catch (FileNotFoundException e)
                {
                    Log.WarnFormat("Invalid PATH opening {0}", source);
                    Log.Warn("Exception", e);
                    response = new ErrorResponse(request, Errors.FileNotFound);
                }
                catch (System.Exception e)
                {
                    Log.WarnFormat("Unexpected error opening {0}", source);
                    Log.Warn("Exception", e);
                    response = new ErrorResponse(request, Errors.UnexpectedError);
                }
            }

            return new List<Message> { response };
        }

        public System.Type MessageType { get { return typeof (EntryMessage); } }

        /// <summary>
        /// Matched with a case-sensitive Contains, which works only because every entry is
        /// lowercase and the extension is lowercased before lookup. A new entry must be added in
        /// lowercase with its leading dot.
        /// </summary>
        private static readonly string[] ExecutableExtensions =
        {
            ".com", ".exe", ".bat", ".cmd", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".psc1", ".msc", ".pif", ".scr",
            ".hta", ".msi", ".msp", ".lnk", ".url", ".cpl", ".ps1", ".reg", ".scf", ".jar", ".inf", ".application", ".appref-ms"
        };

    }
}
