/*
 * Reply to a list request, sent as wa.listresponse in packets of EntryDetails; the request
 * overload copies the request's MessageId so the reply can be paired with it.
 */
namespace WebAgent.Managers.Messages
{
	internal class ListResponseData : PacketResponseData<EntryDetails> { }

	internal class ListResponseMessage : Message<ListResponseData>
	{
		public ListResponseMessage()
			: base(Commands.ListResponse)
		{ }

		public ListResponseMessage(Message request)
			: base(Commands.ListResponse)
		{
			MessageId = request.MessageId;
		}
	}
}
