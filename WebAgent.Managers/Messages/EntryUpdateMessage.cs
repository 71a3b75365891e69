/*
 * Wraps EntryUpdateData as a message; its constructor passes no command string to the base.
 */
namespace WebAgent.Managers.Messages
{
	internal class EntryUpdateMessage : Message<EntryUpdateData>
	{
		public EntryUpdateMessage()
		{
		}
	}
}
