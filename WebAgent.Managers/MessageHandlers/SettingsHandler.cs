/*
 * Applies a SETTINGS request by replacing the provider's folder blacklist and shared folders with
 * the lists sent, then returns one success or error message.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using WebAgent.Managers.Messages;
using WebAgent.Settings;

namespace WebAgent.Managers.MessageHandlers
{
    public class SettingsHandler : IMessageHandler
    {
        private readonly ISettingsProvider _settings;
        private static readonly ILog Log = LogManager.GetLogger(typeof (SettingsHandler));

        public SettingsHandler(ISettingsProvider settings)
        {
            _settings = settings;
        }
        public string Command { get { return Commands.Settings; } }
        public async Task<IEnumerable<Message>> HandleAsync(Message request, IMessageSender socket, IProgress<bool> progress,
            CancellationToken cancellationToken)
        {
            Log.Debug("Handle SETTINGS message");

            var settingsRequest = (SettingsMessage) request;

            // Starts as null because it is assigned inside the lambda. A success response is set
            // only after both assignments finish.
            Message response = null;
            try
            {
                await Task.Run(() =>
                {
                    // The blacklist is written before the shares, so if setting SharedFolders
                    // throws, the new blacklist stays applied while the old shares remain.
                    _settings.FolderBlacklist = settingsRequest.Data.Blacklist;
                    _settings.SharedFolders = settingsRequest.Data.Shares;
                    response = new SuccessResponse(request);
                }, cancellationToken);
            }
            catch (System.Exception e)
            {
                // A failure in either assignment, or cancellation before the work starts, lands
                // here and becomes an unexpected error.
                Log.Warn("Unexpected error handling settings", e);
                response = new ErrorResponse(request, Errors.UnexpectedError);
            }

            return new List<Message> {response};
        }

        public System.Type MessageType { get { return typeof (SettingsMessage); } }
    }
}
