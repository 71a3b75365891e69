/*
 * Shares message listing every shared folder with the folder blacklist; Broadcast sends it after
 * the individual ShareMessages.
 */
using System.Collections.Generic;
using WebAgent.Settings;

namespace WebAgent.Managers.Messages
{
  internal class SharesData
  {
    public IList<SharedFolder> Shares { get; set; }

    public IList<string> Blacklist { get; set; }
  }

  internal class SharesMessage : Message<SharesData>
  {
    public SharesMessage()
      : base(Commands.Shares)
    {

    }
  }
}
