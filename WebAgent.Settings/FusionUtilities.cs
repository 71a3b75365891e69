/*
 * Checks whether a companion application is registered, reads its command port from the current
 * user's registry, starts it from this assembly's directory and asks it to stop over HTTP to
 * localhost. Every method catches and logs exceptions, returning false or zero instead of
 * throwing. StopFusion reads FusionCommandPort, so a missing port value produces a request to port
 * zero.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using log4net;
using Microsoft.Win32;

namespace WebAgent.Settings
{
	public class FusionUtilities : IFusionUtilities
	{
		private readonly IRestClient _client;
		private static readonly ILog Log = LogManager.GetLogger(typeof (FusionUtilities));

		public FusionUtilities(IRestClient client)
		{
			_client = client;
		}

		public bool IsFusionInstalled()
		{
			var result = false;

			try
			{
				using (var subKeyCore = Registry.ClassesRoot.OpenSubKey("lenovoreachit"))
				{
					result = !(subKeyCore == null);
				}
			}
			catch (Exception ex)
			{
				Log.Warn("Exception while checking Fusion registry key", ex);
			}
			
			return result;
		}

		public int FusionCommandPort
		{
			get
			{
				var result = 0;

				try
				{
					using (var subKey = Registry.CurrentUser.OpenSubKey(@"Software\Evritra\REACHit"))
					{
						if (subKey != null)
						{
							// The cast assumes a DWORD value; any other stored type throws, is
							// logged, and leaves the result at zero.
							result = (int) subKey.GetValue("FusionCommandPort", 0);
						}
						else
						{
							Log.Warn("Error opening settings registry key");
						}
					}
				}
				catch (Exception ex)
				{
					Log.Warn("Exception getting Fusion command port", ex);
				}

				return result;
			}
		}

		public void LaunchFusion()
		{
			try
			{
				var sInfo = new ProcessStartInfo
				{
					FileName = "fusion_ex1.exe",
					WorkingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty
				};

				Process.Start(sInfo);
			}
			catch (Exception ex)
			{
				Log.Warn("Exception starting Fusion Core", ex);
			}
		}

		public void StopFusion()
		{
			try
			{
				Log.Debug("Stopping Fusion");
				var builder = new UriBuilder
				{
					Scheme = Uri.UriSchemeHttp,
					Port = FusionCommandPort,
					Path = "/fusion/stop"
				};

				var response = _client.Request(builder.Uri);
				Log.DebugFormat("Fusion Stop result: {0}", response.StatusCode);
			}
			catch (Exception ex)
			{
				Log.Warn("Exception stopping Fusion Core", ex);
			}
		}
	}
}
