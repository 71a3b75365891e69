/*
 * Response carrying one entry's details. It copies the request's MessageId, so request must not be
 * null.
 */
namespace WebAgent.Managers.Messages
{
    internal class EntryResponseData
    {
        public EntryDetails Entry { get; set; }
    }

    internal class EntryResponseMessage : Message<EntryResponseData>
    {
        public EntryResponseMessage(Message request)
            : base(Commands.EntryResponse)
        {
            MessageId = request.MessageId;
        }
    }
}
