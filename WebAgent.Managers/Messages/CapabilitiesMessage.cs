/*
 * Capabilities message carrying two boolean feature flags. Its type is set to the Capabilities
 * command.
 */
namespace WebAgent.Managers.Messages
{
    internal class CapabilitiesData
    {
        public bool Shareit { get; set; }
        public bool Fusion { get; set; }
    }

    internal class CapabilitiesMessage : Message<CapabilitiesData>
    {
        public CapabilitiesMessage() : base(Commands.Capabilities) { }
    }
}
