/*
 * Resolves the server's HTTP and websocket endpoints by requesting a metadata document from the
 * stored server address, then from the configured default server, and finally by building both
 * addresses from the default settings. A successful lookup writes the resolved HTTP endpoint back
 * into settings, and a complete failure clears the stored address. The websocket getter refreshes
 * on every read, while the HTTP getter refreshes only until an address is cached. GetServerUri
 * builds request URIs on top of the HTTP endpoint.
 */
using System;
using System.Net;
using log4net;
using Newtonsoft.Json;

namespace WebAgent.Settings
{
	public class AddressProvider : IAddressProvider
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof (AddressProvider));

		private readonly ISettingsProvider _settings;
		private readonly IRestClient _client;
		private Uri _websocketUri;
		private Uri _httpUri;

		private static readonly Uri ProductionUri = new Uri("https://production.example");

		private class MetaBox
		{
			public SiteInformation Data { get; set; }
		}

		private class SiteInformation
		{
			public string WebSocketEndpoint { get; set; }
			public string BrowserEndpoint { get; set; }
		}

		public AddressProvider(ISettingsProvider settings, IRestClient client)
		{
			_settings = settings;
			_client = client;
		}

		public Uri WebsocketEndpoint
		{
			get
			{
				// Each read triggers a refresh, so every access makes at least one network
				// request.
				RefreshAddresses();
				return _websocketUri;
			}
		}

		public Uri HttpEndpoint
		{
			get
			{
				// Once set, this value changes only when a read of WebsocketEndpoint triggers
				// another refresh.
				if (_httpUri == null) 
				{
					RefreshAddresses();
				}

				return _httpUri;
			}
		}

		public bool IsProduction
		{
			// Compares the default address built from settings, not the endpoint resolved from the
			// server.
			get { return ProductionUri == DefaultHttpAddress; }
		}

		public Uri GetServerUri(string path)
		{
			// Setting Path replaces any path the endpoint already carries.
			var builder = new UriBuilder(HttpEndpoint) { Path = path };
			return builder.Uri;
		}

		public Uri GetServerUri(string path, string query)
		{
			var builder = new UriBuilder(HttpEndpoint) { Path = path, Query = query };
			return builder.Uri;
		}

		private static Uri DefaultHttpAddress
		{
			get
			{
				var scheme = AgentSettings.Default.DefaultSecure ? Uri.UriSchemeHttps : Uri.UriSchemeHttp;
				return (new UriBuilder { Host = AgentSettings.Default.DefaultServer, Scheme = scheme }).Uri;
			}
		}

		private static Uri DefaultWebsocketAddress
		{
			get
			{
				var scheme = AgentSettings.Default.DefaultSecure ? "wss" : "ws";
				return (new UriBuilder { Host = AgentSettings.Default.DefaultServer, Scheme = scheme, Path = "/api/subscribe" }.Uri);
			}
		}

		private void RefreshAddresses()
		{
			var serverAddress = _settings.ServerAddress;
			if (string.IsNullOrEmpty(serverAddress))
			{
				serverAddress = DefaultHttpAddress.ToString();
			}

			var result = RequestAddresses(serverAddress);

			// try again with default address
			if (!result)
			{
				Log.Info("Refresh from first address failed. Trying default address.");
				result = RequestAddresses(DefaultHttpAddress.ToString());
			}

			// last resort: use defaults
			if (!result)
			{
				Log.Warn("Failed to get addresses from current or default server. Reverting to defaults");
				_httpUri = DefaultHttpAddress;
				_websocketUri = DefaultWebsocketAddress;
				// Clearing the stored address makes the next refresh start from the default
				// server.
				_settings.ServerAddress = null;
			}
		}

		private bool RequestAddresses(string serverAddress)
		{
			var success = false;

			try
			{
				// A malformed address throws here and is caught below, so it counts as a failed
				// attempt.
				UriBuilder builder = new UriBuilder(serverAddress) { Path = "/api/meta/" };
				var response = _client.Request(builder.Uri);
				if (response.StatusCode == HttpStatusCode.OK)
				{
					var meta = JsonConvert.DeserializeObject<MetaBox>(response.Data);

					// Missing fields fall back to the defaults, but a null Data or an invalid URI
					// string throws and counts as failure.
					_websocketUri = new Uri(meta.Data.WebSocketEndpoint ?? DefaultWebsocketAddress.ToString());
					_httpUri = new Uri(meta.Data.BrowserEndpoint ?? DefaultHttpAddress.ToString());
					_settings.ServerAddress = _httpUri.ToString();

					Log.DebugFormat("Websocket endpoint set to {0}", _websocketUri);
					Log.DebugFormat("HTTP endpoint set to {0}", _httpUri);
					success = true;
				}
				else
				{
					Log.WarnFormat("Failed to get addresses: {0}", response.StatusCode);
				}
			}
			catch (Exception ex)
			{
				Log.Warn("Exception getting addresses", ex);
			}

			return success;
		}
	}
}
