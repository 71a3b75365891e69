/*
 * Zip request listing files and folders as shared locations, plus a single destination location.
 */
using System.Collections.Generic;

namespace WebAgent.Managers.Messages
{
  internal class ZipData
  {
    public IList<SharedLocation> Files { get; set; }

    public IList<SharedLocation> Folders { get; set; }

    public SharedLocation Destination { get;set;}
  }

  internal class ZipMessage : Message<ZipData>
  {

  }
}
