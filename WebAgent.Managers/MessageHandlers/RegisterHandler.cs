/*
 * Handles a device-registration request by starting the external program through IFusionUtilities,
 * then repeatedly calling its local opt-in endpoint until it answers 200 OK. That work runs on a
 * background thread, so the SuccessResponse is returned at once, before registration has finished
 * or even if it never does. When the program is not installed, the request is only logged and
 * still succeeds.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using WebAgent.Managers.Messages;
using WebAgent.Settings;

namespace WebAgent.Managers.MessageHandlers
{
    public class RegisterHandler : IMessageHandler
    {
        private readonly ISettingsProvider _settings;
        private readonly IRestClient _client;
        private readonly IFusionUtilities _fusion;

        public RegisterHandler(ISettingsProvider settings, IRestClient client, IFusionUtilities fusion)
        {
            _settings = settings;
            _client = client;
            _fusion = fusion;
        }

        public string Command
        {
            get { return Commands.Register; }
        }

        public Type MessageType
        {
            get { return typeof (RegisterMessage); }
        }

        public async Task<IEnumerable<Message>> HandleAsync(Message request, IMessageSender socket, IProgress<bool> progress,
            CancellationToken cancellationToken)
        {
            var responses = new List<Message>();

            Log.Debug("Handle DEVICEREGISTRATION message");
            if (_fusion.IsFusionInstalled())
            {
                var registerRequest = (RegisterMessage) request;

                // Launch Fusion & wait for it to start fully
                var t = new Thread(() =>
                {
                    _fusion.LaunchFusion();
                    var retryTimeout = new Timeout();

                    HttpStatusCode statusCode;
                    do
                    {
                        try
                        {
                            // The URL uses http, FusionCommandPort and UriBuilder's default host,
                            // localhost. It carries the device id, user id and user token as path
                            // segments, as in /fusion/opt-in/{device}/{user}/{token}.
                            var builder = new UriBuilder
                            {
                                Scheme = Uri.UriSchemeHttp,
                                Port = _fusion.FusionCommandPort,
                                Path = string.Format("/fusion/opt-in/{0}/{1}/{2}", _settings.DeviceId,
                                    registerRequest.Data.UserId, registerRequest.Data.UserToken)
                            };

                            var response = _client.Request(builder.Uri);
                            statusCode = response.StatusCode;

                            Log.DebugFormat("Registration response: {0}", response.StatusCode);
                        }
                        catch (Exception e)
                        {
                            Log.Warn("Exception while trying to register with Fusion", e);
                            // Any exception, such as nothing listening on the port yet, counts as
                            // a failed attempt and is retried like a non-OK status.
                            statusCode = HttpStatusCode.InternalServerError;
                        }

                        if (statusCode != HttpStatusCode.OK)
                        {
                            // The wait before each retry comes from retryTimeout.GetNext(). The
                            // loop ends only on 200 OK and never reads cancellationToken.
                            Thread.Sleep(retryTimeout.GetNext());
                        }
                    } while (statusCode != HttpStatusCode.OK);
                }) {IsBackground = true};

                t.Start();
            }
            else
            {
                Log.Warn("Device registration message received, but Fusion not installed");
            }

            responses.Add(new SuccessResponse(request));
            return responses;
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof (RegisterHandler));
    }
}
