/*
 * Gathers basic facts about the machine, namely UI language, OS version string, and the serial and
 * model numbers read through WMI. It sends them as a single device message each time Broadcast is
 * called. Each WMI lookup logs and swallows its own errors, so a missing value arrives as null
 * rather than stopping the broadcast.
 */
using System;
using System.Globalization;
using System.Management;
using log4net;
using WebAgent.Managers.Messages;

namespace WebAgent.Managers
{
    public class DeviceManager : IStateManager
    {
        private readonly IMessageSender _sender;
        private static readonly ILog Log = LogManager.GetLogger(typeof(DeviceManager));

        public DeviceManager(IMessageSender sender)
        {
            _sender = sender;
        }

        public void Broadcast()
        {
            // The nested initializer sets properties on the Data object that DeviceMessage already
            // holds; it does not create a new one.
            var message = new DeviceMessage
            {
                Data =
                {
                    Language = CultureInfo.CurrentUICulture.Name,
                    OperatingSystem = Environment.OSVersion.VersionString,
                    SerialNumber = GetSerialNumber(),
                    ModelNumber = GetModelNumber()
                }
            };
            _sender.SendMessage(message);
        }

        private static string GetModelNumber()
        {
            string value = null;
            try
            {
                using (var search = new ManagementObjectSearcher("SELECT Model FROM Win32_ComputerSystem"))
                {
                    var info = search.Get();
                    // If several objects or properties match, the last one read wins; with no
                    // match the method returns null.
                    foreach (var obj in info)
                    {
                        var mo = (ManagementObject)obj;
                        foreach (var prop in mo.Properties)
                        {
                            if (string.Compare(prop.Name, "Model", StringComparison.InvariantCultureIgnoreCase) == 0)
                            {
                                // A null property value makes ToString throw; the catch then
                                // returns whatever was set before, which is null unless an earlier
                                // object matched.
                                value = prop.Value.ToString();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Could not get the model number", ex);
            }
            return value;
        }

        private static string GetSerialNumber()
        {
            string value = null;
            try
            {
                // Same search pattern as GetModelNumber, with the same last-match-wins and
                // null-on-failure rules, applied to the enclosure's SerialNumber.
                using (var search = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_SystemEnclosure"))
                {
                    var info = search.Get();
                    foreach (var obj in info)
                    {
                        var mo = (ManagementObject)obj;
                        foreach (var prop in mo.Properties)
                        {
                            if (string.Compare(prop.Name, "SerialNumber", StringComparison.InvariantCultureIgnoreCase) == 0)
                            {
                                value = prop.Value.ToString();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Could not get the serial number", ex);
            }
            return value;
        }
    }
}
