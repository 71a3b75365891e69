/*
 * Starts a self-hosted Nancy HTTP server on the first port from 10500 upward that will bind, then
 * saves that port under the current-user registry value CommandPort. Stop and Dispose both release
 * the host and clear the field, so calling either again does nothing.
 */
using System;
using System.Net;
using log4net;
using Microsoft.Win32;
using Nancy.Hosting.Self;
using WebAgent.Managers;
using WebAgent.Settings;

namespace WebAgent.Command
{
    public class RestCommandHandler : ICommandHandler, IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof (RestCommandHandler));

        private NancyHost _host;

        public void Start()
        {
            // UriBuilder's default host is localhost, and only the port changes between attempts.
            var uriBuilder = new UriBuilder { Scheme = "http", Port = 10500 };
            // With RewriteLocalhost off, the server binds to localhost rather than to all host
            // names.
            var configuration = new HostConfiguration
            {
                RewriteLocalhost = false,
                UnhandledExceptionCallback = exception => Log.Error("Unhandled exception in Nancy", exception),
            };

            bool created = false;
            // A HttpListenerException makes the loop try the next port: if 10500 and 10501 fail,
            // the server runs on 10502. Any other exception leaves Start.
            do
            {
                try
                {
                    _host = new NancyHost(configuration, uriBuilder.Uri);
                    _host.Start();
                    created = true;
                }
                catch (HttpListenerException)
                {
                    uriBuilder.Port += 1;
                }
            } while (!created);

            Log.DebugFormat("HTTP server started on port {0}", uriBuilder.Port);
            // Registry errors are only logged as warnings, and the server keeps running.
            try
            {
                using (RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Evritra\\REACHit"))
                {
                    if (registryKey != null)
                    {
                        registryKey.SetValue("CommandPort", uriBuilder.Port);
                    }
                    else
                    {
                        Log.Warn("Unable to write HTTP port to registry. null key value");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Exception writing HTTP port to registry", ex);
            }
        }

        public void Stop()
        {
            if (_host != null)
            {
                _host.Stop();
                _host.Dispose();
                _host = null;
            }
        }

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Unlike Stop, this disposes the host without stopping it first.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && _host != null)
            {
                _host.Dispose();
                _host = null;
            }
        }

        #endregion
    }
}
