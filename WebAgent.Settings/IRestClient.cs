/*
 * Issues GET, POST and DELETE requests to URIs, most with an optional token, in blocking, callback
 * and task-returning forms. POST bodies are name-value pairs. The stream variants return a
 * StreamRestResponse instead of a RestResponse.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Specialized;

namespace WebAgent.Settings
{
    public interface IRestClient
    {
        RestResponse Request(Uri uri);
        RestResponse Request(Uri uri, string token);

        Task<RestResponse> RequestTaskAsync(Uri uri);
        Task<RestResponse> RequestTaskAsync(Uri uri, string token);
        Task<StreamRestResponse> RequestStreamTaskAsync(Uri uri, string token);

        /// <summary>
        /// The callback forms have no token overload and return nothing; the response arrives only
        /// through the action.
        /// </summary>
        void RequestAsync(Uri uri, Action<RestResponse> callback);

        RestResponse PostRequest(Uri uri, NameValueCollection data);
        RestResponse PostRequest(Uri url, NameValueCollection data, string token);

        void PostRequestAsync(Uri uri, NameValueCollection data, Action<RestResponse> callback);

        Task<RestResponse> PostRequestTaskAsync(Uri uri, NameValueCollection data);
        Task<RestResponse> PostRequestTaskAsync(Uri uri, NameValueCollection data, string token);
        Task<StreamRestResponse> PostRequestStreamTaskAsync(Uri uri, NameValueCollection data, string token);

        RestResponse DeleteRequest(Uri uri);
        RestResponse DeleteRequest(Uri uri, string token);
    }
}
