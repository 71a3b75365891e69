/*
 * Message whose payload is one folder location; its constructor sets no command.
 */
namespace WebAgent.Managers.Messages
{
	internal class FolderData
	{
		public string Location { get; set; }
	}

	internal class FolderMessage : Message<FolderData>
	{
		public FolderMessage() { }
	}
}
