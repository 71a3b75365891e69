/*
 * Sends HTTP GET, POST and DELETE requests with HttpWebRequest and turns each outcome into a
 * RestResponse (status and body) or a StreamRestResponse (status and open response stream). Public
 * methods turn a non-empty token into a Bearer Authorization header and pass it to a private
 * static helper. They map anything that escapes to InternalServerError, so callers get a status
 * instead of an exception. The helpers build the request and read the reply through ParseResponse.
 * A WebException that carries a server reply is treated as a normal result with that reply's
 * status code. Three calling styles exist: blocking, Task-based, and callback-based, the last
 * routed through RequestWithCallback.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace WebAgent.Settings
{
    /// <summary>
    /// Holds no instance state; every method builds a fresh HttpWebRequest, and the only shared
    /// member is the static logger.
    /// </summary>
    public class RestClient : IRestClient
    {
        /// <summary>
        /// One logger for the type, used by the instance methods and the static helpers alike;
        /// debug lines record each URI, warnings record failures.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(RestClient));

        public RestResponse Request(Uri uri)
        {
            return this.Request(uri, null);
        }

        /// <summary>
        /// A null or empty token sends no Authorization header. HttpGet already converts error
        /// replies such as 404 into a RestResponse with that status, so this catch only sees other
        /// failures, for example a null uri or a URI scheme CreateHttp does not support.
        /// </summary>
        public RestResponse Request(Uri uri, string token)
        {
            try
            {
                string authHeader = null;
                if (!string.IsNullOrEmpty(token))
                {
                    authHeader = $"Bearer {token}";
                }

                return RestClient.HttpGet(uri, authHeader);
            }
            catch (Exception e)
            {
                Log.Warn($"Exception making REST request", e);
                return new RestResponse(HttpStatusCode.InternalServerError);
            }
        }

        public async Task<RestResponse> RequestTaskAsync(Uri uri)
        {
            return await this.RequestTaskAsync(uri, null);
        }

        /// <summary>
        /// Task-based counterpart of Request. HttpGetAsyncTask catches every WebException itself,
        /// so the catch here only receives other exception types, such as one from CreateHttp or
        /// from reading the body.
        /// </summary>
        public async Task<RestResponse> RequestTaskAsync(Uri uri, string token)
        {
            // Both the success path and the catch assign this before it is returned.
            var response = new RestResponse(HttpStatusCode.BadRequest);

            try
            {
                string authHeader = null;

                if (!string.IsNullOrEmpty(token))
                {
                    authHeader = $"Bearer {token}";
                }

                response = await HttpGetAsyncTask(uri, authHeader);
            }
            catch (Exception e)
            {
                Log.WarnFormat("Exception making REST request to {0}", uri);
                Log.Warn("Exception", e);
                response = new RestResponse(HttpStatusCode.InternalServerError);
            }

            return response;
        }

        /// <summary>
        /// Returns the live response stream rather than a parsed string; nothing here disposes that
        /// stream or its WebResponse, so that is left to the caller.
        /// </summary>
        public async Task<StreamRestResponse> RequestStreamTaskAsync(Uri uri, string token)
        {
            try
            {
                var req = WebRequest.CreateHttp(uri);

                if (!string.IsNullOrEmpty(token))
                {
                    req.Headers[HttpRequestHeader.Authorization] = $"Bearer {token}";
                }

                var response = await req.GetResponseAsync();
                // HttpWebRequest throws WebException for error statuses, so reaching this line
                // means a success reply; the status is fixed as OK rather than read from the
                // response, so a 204 is also reported as OK.
                return new StreamRestResponse(HttpStatusCode.OK, response.GetResponseStream(), response.ContentType);
            }
            catch (WebException webException)
            {
                Log.WarnFormat("WebException making stream REST request to {0}", uri);
                Log.Warn("WebException", webException);

                // A protocol error such as 401 carries a reply, whose status is returned with no
                // stream while the reply itself is disposed; a failure with no reply, such as a
                // timeout, becomes InternalServerError.
                if (webException.Response != null)
                {
                    using (var webResponse = (HttpWebResponse)webException.Response)
                    {
                        return new StreamRestResponse(webResponse.StatusCode, null, null);
                    }
                }
           
                return new StreamRestResponse(HttpStatusCode.InternalServerError, null, null);
            }
            catch (Exception e)
            {
                Log.WarnFormat("Exception making stream REST request to {0}", uri);
                Log.Warn("Exception", e);
                return new StreamRestResponse(HttpStatusCode.InternalServerError, null, null);
            }
        }

        /// <summary>
        /// Calls the given URI using GET and passes the response into the given callback.
        /// </summary>
        public void RequestAsync(Uri uri, Action<RestResponse> callback)
        {
            // Only failures thrown while starting the request land here, and the callback then
            // runs synchronously on the caller's thread; later outcomes reach it through
            // RequestWithCallback on another thread. This path sets no Authorization header.
            try
            {
                RestClient.HttpGetAsync(uri, callback);
            }
            catch (Exception e)
            {
                Log.WarnFormat("Exception making REST request to {0}", uri);
                Log.Warn("Exception", e);
                callback(new RestResponse(HttpStatusCode.InternalServerError));
            }
        }

        /// <summary>
        /// Synchronously POSTs to the given URI, passing the given parameters in the body as URL encoded content.
        /// </summary>
        public RestResponse PostRequest(Uri uri, NameValueCollection data)
        {
            return this.PostRequest(uri, data, null);
        }

        /// <summary>
        /// Synchronously POSTs to the given URI, passing the given parameters in the body as URL encoded content,, using the given token if not null or empty.
        /// </summary>
        public RestResponse PostRequest(Uri uri, NameValueCollection data, string token)
        {
            // HttpPost handles WebException itself, including connection failures while the body
            // is written, so this catch gets the other exceptions, such as those raised while
            // turning data into the body.
            try
            {
                string authHeader = null;
                if (!string.IsNullOrEmpty(token))
                {
                    authHeader = $"Bearer {token}";
                }

                return RestClient.HttpPost(uri, data, authHeader);
            }
            catch (Exception e)
            {
                Log.Warn($"Exception making synchronous POST request", e);
                return new RestResponse(HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Calls the given URI using POST and passes the response into the given callback.
        /// </summary>
        public void PostRequestAsync(Uri uri, NameValueCollection data, Action<RestResponse> callback)
        {
            // Unlike PostRequestTaskAsync, there is no token parameter and HttpPostAsync sends no
            // Authorization header. The body is built and written synchronously before the
            // callback path starts, so a failure there is caught here and reported to the callback
            // as InternalServerError.
            try
            {
                RestClient.HttpPostAsync(uri, data, callback);
            }
            catch (Exception e)
            {
                Log.WarnFormat("Exception making REST request to {0}", uri);
                Log.Warn("Exception", e);
                callback(new RestResponse(HttpStatusCode.InternalServerError));
            }
        }

        /// <summary>
        /// Calls the given URI using POST and returns the response.
        /// </summary>
        public async Task<RestResponse> PostRequestTaskAsync(Uri uri, NameValueCollection data)
        {
            return await this.PostRequestTaskAsync(uri, data, null);
        }

        /// <summary>
        /// Calls the given URI using POST and returns the response. Token added to the header as Bearer token.
        /// </summary>
        public async Task<RestResponse> PostRequestTaskAsync(Uri uri, NameValueCollection data, string token)
        {
            var response = new RestResponse(HttpStatusCode.BadRequest);

            try
            {
                string authHeader = null;

                if (!string.IsNullOrEmpty(token))
                {
                    authHeader = $"Bearer {token}";
                }

                // HttpPostAsyncTask does not catch WebException, so error replies such as 400 or
                // 401 are handled by the first catch below instead of inside the helper.
                response = await HttpPostAsyncTask(uri, data, authHeader);
            }
            catch (WebException webException)
            {
                Log.Info("WebException", webException);

                var webResponse = webException.Response as HttpWebResponse;

                if (webResponse != null)
                {
                    // The error body is read only for logging and only when Info logging is on; it
                    // is not passed on, and the caller's RestResponse holds just the status code.
                    if (Log.IsInfoEnabled)
                    {
                        using (var responseString = webResponse.GetResponseStream())
                        {
                            if (responseString != null)
                            {
                                using (var respStreamReader = new StreamReader(responseString))
                                {
                                    Log.Info(respStreamReader.ReadToEnd());
                                }
                            }
                        }
                    }
                    response = new RestResponse(webResponse.StatusCode);
                    // Closed explicitly because this response is not inside a using block.
                    webResponse.Close();
                }
                else
                {                    
                    // Timeouts, refused connections and name lookup failures raise a WebException
                    // without a reply.
                    Log.Warn("No response in WebException");
                    response = new RestResponse(HttpStatusCode.InternalServerError);
                }
            }
            catch (Exception e)
            {
                Log.WarnFormat("Exception making request to {0}", uri);
                Log.Warn("Exception", e);
                response = new RestResponse(HttpStatusCode.InternalServerError);
            }

            return response;
        }

        /// <summary>
        /// Creates a Http POST to the specified URI
        /// </summary>
        public async Task<StreamRestResponse> PostRequestStreamTaskAsync(Uri uri, NameValueCollection data, string token)
        {
            // Same shape as RequestStreamTaskAsync but with a form-encoded POST body;
            // BuildPostRequest writes the body synchronously before the await, and failures while
            // writing it fall into the same catches.
            try
            {
                string authHeader = null;
                if (!string.IsNullOrEmpty(token))
                {
                    authHeader = $"Bearer {token}";
                }

                var req = RestClient.BuildPostRequest(uri, data, authHeader);

                var response = await req.GetResponseAsync();
                // Status is fixed as OK as in RequestStreamTaskAsync; the returned stream stays
                // open for the caller.
                return new StreamRestResponse(HttpStatusCode.OK, response.GetResponseStream(), response.ContentType);
            }
            catch (WebException webException)
            {
                Log.WarnFormat("WebException making stream REST request to {0}", uri);
                Log.Warn("WebException", webException);

                if (webException.Response != null)
                {
                    using (var webResponse = (HttpWebResponse)webException.Response)
                    {
                        return new StreamRestResponse(webResponse.StatusCode, null, null);
                    }
                }

                return new StreamRestResponse(HttpStatusCode.InternalServerError, null, null);
            }
            catch (Exception e)
            {
                Log.WarnFormat("Exception making stream REST request to {0}", uri);
                Log.Warn("Exception", e);
                return new StreamRestResponse(HttpStatusCode.InternalServerError, null, null);
            }
        }

        /// <summary>
        /// Synchronously calls the given URI using DELETE.
        /// </summary>
        public RestResponse DeleteRequest(Uri uri)
        {
            return this.DeleteRequest(uri, null);
        }

        /// <summary>
        /// Synchronously calls the given URI using DELETE, using the given token if not null or empty.
        /// </summary>
        public RestResponse DeleteRequest(Uri uri, string token)
        {
            // Works like Request with HttpDelete doing the work; an error reply keeps its status
            // code and gets an empty body.
            try
            {
                string authHeader = null;
                if (!string.IsNullOrEmpty(token))
                {
                    authHeader = $"Bearer {token}";
                }

                return RestClient.HttpDelete(uri, authHeader);
            }
            catch (Exception e)
            {
                Log.Warn($"Exception making REST request", e);
                return new RestResponse(HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Callback-based GET with no Authorization header. When the request fails without a reply,
        /// ParseResponse receives null and yields InternalServerError for the callback.
        /// </summary>
        private static void HttpGetAsync(Uri uri, Action<RestResponse> callback)
        {
            HttpWebRequest request = WebRequest.CreateHttp(uri);

            RequestWithCallback(request, response =>
            {
                RestResponse restResponse = ParseResponse(response);
                callback(restResponse);
            });
        }

        /// <summary>
        /// Runs a request without blocking the caller and hands responseAction the HttpWebResponse,
        /// or null when the failure carries no reply. The BeginGetResponse call is wrapped in a
        /// delegate started with BeginInvoke, so its synchronous setup work runs on a pool thread
        /// instead of the caller's. responseAction may run from the response completion, from the
        /// BeginInvoke completion, or from the outer catch on the caller's thread.
        /// </summary>
        private static void RequestWithCallback(HttpWebRequest request, Action<HttpWebResponse> responseAction)
        {
            try
            {
                Action wrapperAction = () =>
                {
                    request.BeginGetResponse(new AsyncCallback((iar) =>
                    {
                        try
                        {
                            // AsyncState is the request passed as the state argument to
                            // BeginGetResponse; the using disposes the reply after responseAction
                            // has read it.
                            using (var response = (HttpWebResponse)((HttpWebRequest)iar.AsyncState).EndGetResponse(iar))
                            {
                                responseAction(response);
                            }
                        }
                        catch (WebException webException)
                        {
                            Log.Warn("WebException", webException);
                            // The reply is null for failures without one; using accepts null, and
                            // the callers' ParseResponse maps null to InternalServerError.
                            using (var response = webException.Response as HttpWebResponse)
                            {
                                responseAction(response);
                            }
                        }
                        catch (Exception e)
                        {
                            // Any other exception, such as one reading the body or one from
                            // responseAction, is only logged, so it does not end the process on
                            // the thread pool; the caller's callback is not invoked then.
                            Log.Error("Exception in response callback in RequestWithCallback", e);
                        }
                    }), request);
                };
                // The completion calls EndInvoke to surface any exception thrown by
                // BeginGetResponse inside the delegate; the delegate is passed as state so it can
                // be recovered here.
                wrapperAction.BeginInvoke(new AsyncCallback((iar) =>
                {
                    try
                    {
                        var action = (Action)iar.AsyncState;
                        action.EndInvoke(iar);
                    }
                    catch (WebException webException)
                    {
                        Log.Warn("WebException in BeginInvoke in RequestWithCallback", webException);
                        // Hands over the reply, or null, so the caller's callback still receives a
                        // result.
                        responseAction(webException.Response as HttpWebResponse);
                    }
                    catch (Exception e)
                    {
                        Log.Error("Exception in BeginInvoke in RequestWithCallback", e);
                    }
                }), wrapperAction);
            }
            catch (WebException webException)
            {
                Log.Warn("WebException in RequestWithCallback", webException);
                responseAction(webException.Response as HttpWebResponse);
            }
            catch (Exception e)
            {
                Log.Error("Exception in RequestWithCallback", e);
            }
        }

        /// <summary>
        /// Blocking GET. A reply with an error status arrives as a WebException whose Response is
        /// parsed like a success, so a 404 comes back as status 404 with an empty body; only a
        /// failure without a reply becomes InternalServerError.
        /// </summary>
        private static RestResponse HttpGet(Uri uri, string authHeader = null)
        {
            Log.DebugFormat("GETting {0}", uri);

            var request = WebRequest.CreateHttp(uri);
            if (!string.IsNullOrEmpty(authHeader))
            {
                request.Headers[HttpRequestHeader.Authorization] = authHeader;
            }

            try
            {
                using (var response = request.GetResponse())
                {
                    return ParseResponse(response);
                }
            }
            catch (WebException webException)
            {
                Log.Warn("WebException", webException);
                if (webException.Response != null)
                {
                    using (var response = webException.Response)
                    {
                        return RestClient.ParseResponse(response);
                    }
                }

                Log.Warn("WebException had no response");
                return new RestResponse(HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Awaitable copy of HttpGet with the same error mapping. CreateHttp sits outside the try,
        /// so its exceptions propagate to RequestTaskAsync.
        /// </summary>
        private static async Task<RestResponse> HttpGetAsyncTask(Uri uri, string authHeader = null)
        {
                Log.DebugFormat("GETting {0} task async", uri);

                var request = WebRequest.CreateHttp(uri);
                if (!string.IsNullOrEmpty(authHeader))
                {
                    request.Headers[HttpRequestHeader.Authorization] = authHeader;
                }


                try
                {
                    using (var response = await request.GetResponseAsync())
                    {
                        return ParseResponse(response);
                    }
                }
                catch (WebException webException)
                {
                    Log.Warn("WebException", webException);

                    if (webException.Response != null)
                    {
                        using (var response = webException.Response)
                        {
                            return RestClient.ParseResponse(response);
                        }
                    }

                    Log.Warn("WebException had no response");
                    return new RestResponse(HttpStatusCode.InternalServerError);
                }

        }

        /// <summary>
        /// Turns a WebResponse into a RestResponse. The body is read and trimmed only when the
        /// status is exactly OK, so "  {\"a\":1}\n" becomes "{\"a\":1}", while any other status,
        /// including 201 or 204, gets an empty string. A null response, as RequestWithCallback
        /// passes on failures without a reply, gives InternalServerError.
        /// </summary>
        private static RestResponse ParseResponse(WebResponse resp)
        {            
            if(resp != null)
            {
                // The cast holds for every caller here, since every request in this class is
                // created by WebRequest.CreateHttp.
                var restResponse = (HttpWebResponse)resp; 

                string respStr = string.Empty;

                if (restResponse.StatusCode == HttpStatusCode.OK)
                {
                    var responseStream = resp.GetResponseStream();

                    if (responseStream != null)
                    {
                        using (var respStreamReader = new StreamReader(responseStream))
                        {
                            respStr = respStreamReader.ReadToEnd().Trim();
                        }
                    }
                }

                return new RestResponse(restResponse.StatusCode, respStr);
            }

            Log.Warn("WebException had no response");
            return new RestResponse(HttpStatusCode.InternalServerError);
        }

        /// <summary>
        /// Blocking POST. Building the request is inside the try, so a connection failure while
        /// writing the body is mapped like any other WebException.
        /// </summary>
        private static RestResponse HttpPost(Uri uri, NameValueCollection parameters, string authHeader = null)
        {
            try
            {
                Log.DebugFormat("POSTing to {0}", uri);

                var request = RestClient.BuildPostRequest(uri, parameters, authHeader);

                using (var response = request.GetResponse())
                {
                    return ParseResponse(response);
                }
            }
            catch (WebException webException)
            {
                Log.Warn("WebException", webException);

                if (webException.Response != null)
                {
                    using (var response = webException.Response)
                    {
                        return RestClient.ParseResponse(response);
                    }
                }

                Log.Warn("WebException had no response");
                return new RestResponse(HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Callback-based POST. BuildPostRequest is called without an auth header and writes the
        /// body on the calling thread before RequestWithCallback takes over.
        /// </summary>
        private static void HttpPostAsync(Uri uri, NameValueCollection parameters, Action<RestResponse> callback)
        {
            Log.DebugFormat("POSTing to {0}", uri);

            var request = RestClient.BuildPostRequest(uri, parameters);

            RequestWithCallback(request, response =>
            {
                RestResponse restResponse = ParseResponse(response);
                callback(restResponse);
            });
        }

        /// <summary>
        /// Unlike HttpPost, no WebException is caught here. An error status thrown by
        /// GetResponseAsync, or a failure while writing the body, propagates to
        /// PostRequestTaskAsync, which maps it to a status.
        /// </summary>
        private static async Task<RestResponse> HttpPostAsyncTask(Uri uri, NameValueCollection parameters, string authHeader = null)
        {
                Log.DebugFormat("POSTing to {0}", uri);

                var request = RestClient.BuildPostRequest(uri, parameters, authHeader);

                using (var response = await request.GetResponseAsync())
                {
                    return RestClient.ParseResponse(response);
                }

        }

        /// <summary>
        /// Builds a ready-to-send form POST. Headers, content type, method and ContentLength are
        /// all set before GetRequestStream, because HttpWebRequest rejects such changes once the
        /// request stream is open. The body is fully written and the stream closed before
        /// returning, so callers only call GetResponse or GetResponseAsync.
        /// </summary>
        private static HttpWebRequest BuildPostRequest(Uri uri, NameValueCollection parameters, string authHeader = null)
        {

            var request  = WebRequest.CreateHttp(uri);

            if (!string.IsNullOrEmpty(authHeader))
            {
                request.Headers[HttpRequestHeader.Authorization] = authHeader;
            }

            request.ContentType = "application/x-www-form-urlencoded";

            request.Method = "POST";

            // ContentLength must be the UTF-8 byte count, not the character count; values are
            // percent-encoded but keys are not, so a non-ASCII key makes the two differ. For
            // "a=x+y", both are 5.
            byte[] bytes = Encoding.UTF8.GetBytes(ToQueryString(parameters));
            request.ContentLength = bytes.Length;
            using (var requestStream = request.GetRequestStream())
            {
                // Send the data.
                requestStream.Write(bytes, 0, bytes.Length);
            }

            return request;
        }

        /// <summary>
        /// Blocking DELETE with the same reply handling as HttpGet: an error reply keeps its
        /// status, and a failure without a reply becomes InternalServerError.
        /// </summary>
        private static RestResponse HttpDelete(Uri uri, string authHeader = null)
        {
            Log.DebugFormat("DELETEing {0}", uri);

            var request = WebRequest.CreateHttp(uri);
            if (!string.IsNullOrEmpty(authHeader))
            {
                request.Headers[HttpRequestHeader.Authorization] = authHeader;
            }

            request.Method = "DELETE";

            try
            {
                using (var response = request.GetResponse())
                {
                    return ParseResponse(response);
                }
            }
            catch (WebException webException)
            {
                Log.Warn("WebException", webException);
                if (webException.Response != null)
                {
                    using (var response = webException.Response)
                    {
                        return RestClient.ParseResponse(response);
                    }
                }

                Log.Warn("WebException had no response");
                return new RestResponse(HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Joins every key/value pair with '&amp;', repeating a key once per value. Only values are
        /// URL-encoded and keys are used as given. For example, a = ["x y", "z"] and b = ["1"] give
        /// "a=x+y&amp;a=z&amp;b=1", and an empty collection gives an empty string.
        /// </summary>
        private static string ToQueryString(NameValueCollection nvc)
        {
            IEnumerable<string> items =
                from key in nvc.AllKeys
                from value in nvc.GetValues(key)
                select string.Format("{0}={1}", key, WebUtility.UrlEncode(value));
      
            return string.Join("&", items);
        }
    }
}
