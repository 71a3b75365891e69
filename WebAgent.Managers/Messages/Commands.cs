/*
 * Names the command strings exchanged with the remote side, each with the wa. prefix.
 * MessageHandlerFactory matches handlers by these strings, and message classes pass them to their
 * base constructor to stamp their command.
 */
namespace WebAgent.Managers.Messages
{
	/// <summary>
	/// The fields are static readonly rather than const, so other assemblies read each value at run
	/// time instead of copying it in when they compile.
	/// </summary>
	public static class Commands
	{
		// General commands
		public static readonly string Share = "wa.share";
		public static readonly string Unshare = "wa.unshare";
		public static readonly string List = "wa.list";
		/// <summary>
		/// Sent by ListResponseMessage in reply to a List request, carrying numbered packets with a
		/// Final flag.
		/// </summary>
		public static readonly string ListResponse = "wa.listresponse";
		public static readonly string Read = "wa.read";
		public static readonly string Write = "wa.write";
		public static readonly string Copy = "wa.copy";
		public static readonly string Move = "wa.move";
		public static readonly string Delete = "wa.delete";
		public static readonly string Zip = "wa.zip";
		public static readonly string Unzip = "wa.unzip";
		public static readonly string Open = "wa.open";
		public static readonly string Thumbnail = "wa.thumbnail";
		public static readonly string Create = "wa.create";

		// Protocol commands
		public static readonly string Hello = "wa.hello";
		public static readonly string Error = "wa.error";
		public static readonly string Goodbye = "wa.goodbye";
		public static readonly string Item = "wa.item";
		public static readonly string ItemDelete = "wa.itemdelete";
		public static readonly string Entry = "wa.entry";
		public static readonly string EntryResponse = "wa.entryresponse";
		public static readonly string Success = "wa.success";
		public static readonly string Send = "wa.send";
		public static readonly string Ready = "wa.ready";
		public static readonly string Cancel = "wa.cancel";
		public static readonly string Capabilities = "wa.capabilities";
		public static readonly string Ping = "wa.ping";
		public static readonly string Ack = "wa.ack";
		public static readonly string Folder = "wa.folder";
		/// <summary>
		/// Reply command of FolderResponseMessage, which copies the request's MessageId so the two
		/// can be paired.
		/// </summary>
		public static readonly string FolderResponse = "wa.folderresponse";
		public static readonly string Settings = "wa.settings";
		public static readonly string Device = "wa.device";
		public static readonly string Shares = "wa.shares";

		/// <summary>
		/// The field name differs from its string value: code that uses Register sends
		/// wa.deviceregistration.
		/// </summary>
		public static readonly string Register = "wa.deviceregistration";

	}
}
