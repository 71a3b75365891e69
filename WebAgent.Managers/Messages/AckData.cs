/*
 * Carries the number of the data packet that an acknowledgement refers to.
 */
namespace WebAgent.Managers.Messages
{
    internal class AckData
    {
        public uint Packet { get; set; }
    }
}
