/*
 * Message carrying a device Guid. It has no constructor of its own, so its type string starts
 * empty.
 */
using System;

namespace WebAgent.Managers.Messages
{
    internal class AnnounceData
    {
        public Guid Device { get; set; }
    }

    internal class AnnounceMessage : Message<AnnounceData>
    {
    }
}
