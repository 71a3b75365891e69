/*
 * Pairs a shared location with the details of its entry.
 */
namespace WebAgent.Managers.Messages
{
    internal class EntryUpdateData
    {
        public SharedLocation Location { get; set; }
        public EntryDetails Entry { get; set; }
    }
}
