/*
 * Builds a per-provider status report as JSON for two routes by querying two server endpoints with
 * the caller's access token and merging the answers into one list. GetStatus runs the Reach pass
 * before the Fusion pass, in that order, over a shared StatusDataList, so Fusion data either fills
 * in FusionAuth on an entry Reach already made or adds a new Fusion-only entry. A failure in the
 * Reach pass ends the request with a 500 status, while a failure in the Fusion pass is only logged
 * and the Reach results are still returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using log4net;
using Nancy;
using Newtonsoft.Json;
using WebAgent.Managers;
using WebAgent.Settings;

namespace WebAgent.Command
{
    public class StatusModule : BaseModule
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(StatusModule));

        private readonly IAddressProvider _addresses;
        private readonly IRestClient _client;

        public StatusModule(IAuthenticationManager authentication, IAddressProvider addresses, IRestClient client)
            : base(authentication)
        {
            _addresses = addresses;
            _client = client;

            // The token segment is not read here; Guid.Empty tells both passes to skip provider
            // filtering.
            Get["/agent/status/{token}", true] = async (parameters, ct) =>
            {
                return await GetStatus(Guid.Empty);
            };
            Get["/agent/status/{token}/{providerId:guid}", true] = async (parameters, ct) =>
            {
                return await GetStatus(parameters.providerId);
            };
        }

        /// <summary>
        /// The order matters: Reach entries must exist first so the Fusion pass can merge into them
        /// instead of adding duplicates.
        /// </summary>
        private async Task<string> GetStatus(Guid providerId)
        {
            var data = new StatusDataList();
            await GetReachStatus(data, providerId);
            await GetFusionStatus(data, providerId);
            var output = new Status {Data = data};
            return JsonConvert.SerializeObject(output);
        }

        /// <summary>
        /// Each provider whose Auth is set costs one extra checkAuth request, made one after
        /// another inside the loop.
        /// </summary>
        private async Task GetReachStatus(StatusDataList data, Guid filterId)
        {
            var statusUri = _addresses.GetServerUri("/api/ws/2/");

            var statusResult = await RequestAuthenticated(async () => await _client.RequestTaskAsync(statusUri, Authentication.AccessToken));

            try
            {
                var boxOutput = JsonConvert.DeserializeObject<BoxData>(statusResult.Data);
                // Entries whose Id cannot be turned into a provider GUID report Guid.Empty and are
                // dropped here; a filterId of Guid.Empty keeps all the rest.
                foreach (var entry in boxOutput.Data.Where(entry => entry.ProviderId != Guid.Empty).Where(entry => filterId == Guid.Empty || entry.ProviderId == filterId))
                {
                    var serverStatusEntry = new StatusData {ProviderId = entry.ProviderId, Online = entry.Online};

                    if (entry.Auth != null)
                    {
                        var authUri = _addresses.GetServerUri($"/api/ws/2{entry.Id}/checkAuth");
                        var authResult = await RequestAuthenticated(() => _client.RequestTaskAsync(authUri, Authentication.AccessToken));
                        var authOutput = JsonConvert.DeserializeObject<AuthResults>(authResult.Data);
                        serverStatusEntry.ReachAuth = authOutput.AuthInfo.Valid;
                    }
                    else
                    {
                        // With no auth data to check, the provider counts as Reach-authorized.
                        serverStatusEntry.ReachAuth = true;
                    }

                    // The indexer returns null when no entry has this id, so each provider appears
                    // once even if the response lists it twice; a later duplicate overwrites the
                    // earlier values.
                    var existing = data[serverStatusEntry.ProviderId];
                    if (existing == null)
                    {
                        data.Add(serverStatusEntry);
                    }
                    else
                    {
                        existing.ReachAuth = serverStatusEntry.ReachAuth;
                        existing.Online = serverStatusEntry.Online;
                        // Clearing the flag lets Online and ReachAuth appear in the JSON for this
                        // entry.
                        existing.FusionOnly = false;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn("Exception processing Reach status", e);
                // The exception is logged and replaced, so the caller gets a 500 carrying the
                // status URI.
                throw new HttpStatusException(System.Net.HttpStatusCode.InternalServerError, statusUri);
            }
        }

        private async Task GetFusionStatus(StatusDataList data, Guid filterId)
        {
            var uri = _addresses.GetServerUri("api/ws/2/fusion/status");
            var result = await RequestAuthenticated(() => _client.RequestTaskAsync(uri, Authentication.AccessToken));

            try
            {
                var output = JsonConvert.DeserializeObject<FusionStatus>(result.Data);
                // Unlike the Reach pass, entries with an empty DeviceId are not skipped.
                foreach (var entry in output.Data.Where(entry => filterId == Guid.Empty || entry.DeviceId == filterId))
                {
                    // FusionOnly is true so that, if no Reach entry exists, the JSON for this
                    // provider leaves out Online and ReachAuth.
                    var serverStatusEntry = new StatusData {ProviderId = entry.DeviceId, FusionAuth = entry.Authorized, FusionOnly = true};
                    var existing = data[serverStatusEntry.ProviderId];
                    if (existing == null)
                    {
                        data.Add(serverStatusEntry);
                    }
                    else
                    {
                        existing.FusionAuth = serverStatusEntry.FusionAuth;
                    }
                }
            }
            catch (Exception e)
            {
                // Swallowed on purpose of flow: the response still goes out with whatever the
                // Reach pass collected.
                Log.Warn("Exception processing Fusion status", e);
            }
        }

        #region Reach Classes
        private class StatusData
        {
            /// <summary>
            /// Never written to the output; it only drives the two ShouldSerialize methods below,
            /// which Json.NET calls by naming convention.
            /// </summary>
            [JsonIgnore]
            public bool FusionOnly { get; set; }

            public Guid ProviderId { get; set; }

            public bool Online { get; set; }
            public bool ShouldSerializeOnline()
            {
                return !FusionOnly;
            }

            public bool FusionAuth { get; set; }

            public bool ReachAuth { get; set; }
            public bool ShouldSerializeReachAuth()
            {
                return !FusionOnly;
            }
        }

        private class StatusDataList : List<StatusData>
        {
            public StatusData this[Guid id]
            {
                // SingleOrDefault throws if two entries share an id, so callers must check before
                // adding, as both passes do.
                get { return this.SingleOrDefault(n => n.ProviderId == id); }
            }
        }

        private class Status
        {
            public StatusDataList Data { get; set; }
        }

        private class AuthResults
        {
            public AuthInfoData AuthInfo { get; set; }

            internal class AuthInfoData
            {
                public bool Valid { get; set; }
            }
        }
        #endregion

        #region Fusion classes

        private class FusionStatus
        {
            public IList<FusionStatusData> Data { get; set; }
        }

        private class FusionStatusData
        {
            public Guid DeviceId { get; set; }
            public bool Authorized { get; set; }
        }

        #endregion

        #region BOX Classes

        private class BoxData
        {
            public IList<ProviderData> Data { get; set; }

            internal class AuthData
            {
                public bool Valid { get; set; }
            }

            internal class ProviderData
            {
                /// <summary>
                /// Caches the parsed id; it stays null after a failed parse, so parsing is retried
                /// on each read.
                /// </summary>
                private Guid? _providerId;

                public bool Online { get; set; }

                public string Id { get; set; }

                public AuthData Auth { get; set; }

                public Guid ProviderId
                {
                    get
                    {
                        if (!_providerId.HasValue)
                        {
                            try
                            {
                                // Takes the text after the last slash, or the whole Id if it has
                                // none; e.g. an Id of "a/b/xyz" gives "xyz".
                                var hex = Id.Substring(Id.LastIndexOf("/", StringComparison.InvariantCulture) + 1);
                                // A null decode falls back to the empty GUID text, which parses to
                                // Guid.Empty.
                                var decoded = StringUtilities.Base32Decode(hex) ?? Guid.Empty.ToString();
                                _providerId = new Guid(decoded.Replace("/", ""));
                            }
                            catch (Exception)
                            {
                                // Any failure, including a null Id, makes the property report
                                // Guid.Empty.
                                _providerId = null;
                            }
                        }
                        return _providerId ?? Guid.Empty;
                    }
                }
            }
        }

        #endregion
    }
}
