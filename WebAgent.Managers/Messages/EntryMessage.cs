/*
 * Request that names one shared location, as ReadHandler reads it.
 */
namespace WebAgent.Managers.Messages
{
    internal class EntryData
    {
        public SharedLocation Location { get; set; }
    }

    internal class EntryMessage : Message<EntryData>
    {
    }
}
