/*
 * Device message carrying the language, operating system, serial number and model number as
 * strings. Its type is set to the Device command.
 */
namespace WebAgent.Managers.Messages
{
    internal class DeviceData
    {
        public string Language { get; set; }
        public string OperatingSystem { get; set; }
        public string SerialNumber { get; set; }
        public string ModelNumber { get; set; }
    }

    internal class DeviceMessage : Message<DeviceData>
    {
        public DeviceMessage() : base(Commands.Device) { }
    }
}
