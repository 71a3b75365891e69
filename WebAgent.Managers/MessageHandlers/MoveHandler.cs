/*
 * Hands MOVE commands to the base CopyMoveHandler for OperationMessage requests, supplying
 * File.Move and Directory.Move as the file and directory actions it applies.
 */
using System;
using System.IO;
using log4net;
using WebAgent.Managers.Messages;

namespace WebAgent.Managers.MessageHandlers
{
    public class MoveHandler : CopyMoveHandler, IMessageHandler
    {
        public MoveHandler(ISharedFolderResolver resolver)
            : base(resolver)
        {
        }
        public string Command { get { return Commands.Move; } }

        public System.Type MessageType { get { return typeof (OperationMessage); } }

        protected override Action<string, string> FileAction { get { return File.Move; } }
        protected override Action<string, string> DirectoryAction { get { return Directory.Move; } }
    }
}
