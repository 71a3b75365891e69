/*
 * Serves a POST route that fetches a file's thumbnail from the server and saves it into the local
 * cache folder. The request body is bound to Model, and GetThumbnail posts the path and device id
 * to the server's thumbnail endpoint. The returned stream is written to Destination, which is
 * resolved inside the cache folder. An HttpStatusException becomes a response with the same status
 * code, and any other exception becomes a 500.
 */
using System.Threading.Tasks;
using System.Collections.Specialized;
using Nancy.ModelBinding;
using WebAgent.Settings;
using Nancy;
using System.IO;
using System;
using log4net;
using WebAgent.Managers;

namespace WebAgent.Command
{
	public class ThumbnailModule : BaseModule
	{
        /// <summary>
        /// Filled by Nancy model binding from the request; Destination is a file name resolved
        /// relative to the cache folder, not an absolute path.
        /// </summary>
        private class Model
        {
            public string Path { get; set; }
            public string ProviderId { get; set; }
            public string Destination { get; set; }
        }

        private readonly IRestClient _client;
        private readonly IAddressProvider _addresses;
        private static readonly ILog Log = LogManager.GetLogger(typeof(ThumbnailModule));

        public ThumbnailModule(IAuthenticationManager authentication, IRestClient client, IAddressProvider addresses)
            : base(authentication)
		{
            _addresses = addresses;
            _client = client;

			// The handler awaits GetThumbnail, so its 200, 400 or 500 responses pass straight
			// through. The catch blocks only handle exceptions that escape it.
			Post["/agent/thumbnail/{token}", true] = async (parameters, ct) =>
			{
                try
                {
                    var model = this.Bind<Model>();
                    Log.DebugFormat("Get thumbnail for {0} : {1}", model.ProviderId, model.Path);
                    return await GetThumbnail(model.Path, model.ProviderId, model.Destination);
                }
                catch (HttpStatusException e)
                {
                    Log.Warn("HTTP error getting thumbnail", e);
                    // The exception carries a System.Net status code; the numeric value is cast
                    // into Nancy's enum.
                    return new Response { StatusCode = (HttpStatusCode)e.StatusCode };
                }
                catch (Exception e)
                {
                    Log.Warn("Unhandled exception getting thumbnail", e);
                    return new Response { StatusCode = HttpStatusCode.InternalServerError };
                }
            };
		}

        /// <summary>
        /// Returns 200 only when the server answers OK with a stream and the destination stays
        /// inside the cache folder. A destination that escapes the folder gives 400, and every
        /// other outcome gives 500.
        /// </summary>
        private async Task<Response> GetThumbnail(string path, string providerId, string filename)
        {
            var uri = _addresses.GetServerUri("/api/ws/2/entryDsn/thumbnail");

            var parameters = new NameValueCollection();
            parameters.Add("fullPath", path);
            // The provider id gets a leading slash, so "abc" is sent as "/abc".
            parameters.Add("deviceId", "/" + providerId);

            var restResponse = await RequestAuthenticated(async () => await _client.PostRequestStreamTaskAsync(uri, parameters, Authentication.AccessToken));
            var streamResponse = restResponse as StreamRestResponse;

            // A response that is not a StreamRestResponse, or any status other than OK, falls
            // through to the 500 below.
            if ((streamResponse != null) && (restResponse.StatusCode == System.Net.HttpStatusCode.OK))
            {
                var cacheFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"EvritraAssistant\cache");
                // GetFullPath collapses ".." segments, so a filename like "..\..\x.png" resolves
                // outside the cache folder and is rejected by the check below.
                var target = Path.GetFullPath(Path.Combine(cacheFolder, filename));
                if (!IsInsideFolder(cacheFolder, target))
                {
                    Log.WarnFormat("Thumbnail destination outside cache folder: {0}", filename);
                    return new Response
                    {
                        StatusCode = HttpStatusCode.BadRequest
                    };
                }

                // Runs only after the check passes; it does nothing if the folder exists, and
                // File.Create would fail without it.
                Directory.CreateDirectory(cacheFolder);

                var source = streamResponse.Stream;
                // File.Create overwrites an existing file of the same name; the using block closes
                // it even if the copy throws.
                using (var destination = File.Create(target))
                {
                    await source.CopyToAsync(destination);
                }

                return new Response
                {
                    StatusCode = HttpStatusCode.OK
                };
            }

            Log.Warn("Error getting thumbnail stream");

            return new Response
            {
                StatusCode = HttpStatusCode.InternalServerError
            };
        }

        /// <summary>
        /// The trailing separator stops a sibling such as "...\cache2\x" from matching the prefix
        /// "...\cache". The comparison ignores case, so "Cache" and "cache" count as the same
        /// folder.
        /// </summary>
        private static bool IsInsideFolder(string folder, string fullPath)
        {
            var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

    }
}
