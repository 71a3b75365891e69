/*
 * Unshare message that names a removed share by its Guid alone.
 */
using System;

namespace WebAgent.Managers.Messages
{
  internal class UnshareData
  {
    public Guid Share { get; set; }
  }

  internal class UnshareMessage : Message<UnshareData>
  {
    public UnshareMessage() : base(Commands.Unshare)
    {

    }
  }
}
