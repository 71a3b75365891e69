/*
 * Defines a packet of reply entries and a folder reply whose entries are strings.
 */
using System.Collections.Generic;

namespace WebAgent.Managers.Messages
{
	public class PacketResponseData<T>
	{
		public int Packet { get; set; }
		public bool Final { get; set; }
		public IList<T> Entries;

		public PacketResponseData()
		{
			// Entries starts empty, so senders can add without a null check.
			Entries = new List<T>();
		}
	}


	internal class FolderResponseData : PacketResponseData<string> { }
	
	internal class FolderResponseMessage : Message<FolderResponseData>
	{
		public FolderResponseMessage()
			: base(Commands.FolderResponse)
		{ }

		public FolderResponseMessage(Message request)
			: base(Commands.FolderResponse)
		{
			// Copying the request's id lets the receiver pair this reply with its request.
			MessageId = request.MessageId;
		}
	}
}
