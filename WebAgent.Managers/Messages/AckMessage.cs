/*
 * Builds Ack messages. The request-based constructor copies the request's MessageId, keeping the
 * new id when request is null, and records the packet number.
 */
namespace WebAgent.Managers.Messages
{
    internal class AckMessage : Message<AckData>
    {
        public AckMessage()
            : base(Commands.Ack)
        {
        }

        public AckMessage(Message request, uint packet)
            : base(Commands.Ack)
        {
            if (request != null)
            {
                MessageId = request.MessageId;
            }
            Data = new AckData
            {
                Packet = packet
            };
        }
    }
}
