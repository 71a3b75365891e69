/*
 * Carry incoming messages to event handlers: a parsed message for text, or a numbered packet of
 * bytes tagged with a guid.
 */
using System;
using WebAgent.Managers.Messages;

namespace WebAgent.Managers
{
	public class TextMessageEventArgs : EventArgs
	{
		public Message Message { get; set; }
	}

	public class BinaryMessageEventArgs : EventArgs
	{
		public Guid Guid { get; set; }
		public UInt32 PacketNumber { get; set; }
		public byte[] Data { get; set; }
	}
}
