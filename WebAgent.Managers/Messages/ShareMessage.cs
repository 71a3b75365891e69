/*
 * Share message describing one shared folder by its path, display name and Guid;
 * SharedFolderManager fills the path with '/' separators.
 */
using System;

namespace WebAgent.Managers.Messages
{
  internal class ShareData
  {
    public string Path { get; set; }
    
    public string Name { get; set; }

    public Guid Share { get; set; }
  }

  internal class ShareMessage : Message<ShareData>
  {
    public ShareMessage() : base(Commands.Share)
    {

    }
  }
}
