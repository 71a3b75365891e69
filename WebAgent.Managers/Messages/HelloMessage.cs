/*
 * Builds the greeting payload sent as wa.hello, which describes this machine. The constructor
 * fills in the name, hardware class, agent version and protocol version, and leaves Device and
 * Token for the caller. The hardware class comes from a WMI query of Win32_ComputerSystem and
 * falls back to Desktop on any error.
 */
using System;
using System.Management;
using log4net;

namespace WebAgent.Managers.Messages
{
	internal class HelloData
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof (HelloData));

		public Guid Device { get; set; }
		public string Token { get; set; }

		public string Name { get; set; }
		public SystemType SystemType { get; set; }
		public string Platform { get; set; }
		public string Version { get; set; }
		public string ProtocolVersion { get; set; }

		public HelloData()
		{
			Name = Environment.MachineName;
			SystemType = DetermineSystemType();
			// Uses the installer's version when one is set, and otherwise the executing assembly's
			// version.
			Version = (Settings.VersionInformation.InstallerVersion ?? System.Reflection.Assembly.GetExecutingAssembly().GetName().Version).ToString();
			ProtocolVersion = "2.1";
		}

		private static SystemType DetermineSystemType()
		{
			SystemType systemType = SystemType.Desktop;

			try
			{
				using (
					var objSearcher = new ManagementObjectSearcher(@"root\CIMV2",
						"SELECT * FROM Win32_ComputerSystem"))
				{
					ushort typeEx = 0;
					ushort type = 0;
					foreach (var manObj in objSearcher.Get())
					{
						try
						{
							// A property that can't be read is recorded as 0, which the checks
							// below treat as absent.
							typeEx = (ushort) manObj["PCSystemTypeEx"];
						}
						catch (ManagementException)
						{
							typeEx = 0;
						}
						try
						{
							type = (ushort) manObj["PCSystemType"];
						}
						catch (ManagementException)
						{
							type = 0;
						}
					}

					// The extended type wins when it is present; for example, typeEx 8 with type 2
					// yields Tablet, while typeEx 0 keeps type 2 and yields Laptop.
					if (typeEx != 0)
						type = typeEx;

					systemType = ToSystemType(type);

					Log.DebugFormat("System type detected as {0}", systemType);
				}
			}
			catch (ManagementException mex)
			{
				Log.Warn("An error occurred while querying for WMI data", mex);
			}

			// If something goes wrong, we just return desktop
			catch (Exception ex)
			{
				Log.Warn("Unexpected error while detecting system type", ex);
			}

			return systemType;
		}

		private static SystemType ToSystemType(ushort type)
		{
			
			switch (type)
			{
				case 2:
					return SystemType.Laptop;
				case 8:
					return SystemType.Tablet;
				default:
					return SystemType.Desktop;
			}
		}
	}

	internal class HelloMessage : Message<HelloData>
	{
		public HelloMessage()
			: base(Commands.Hello)
		{ }
	}
}
