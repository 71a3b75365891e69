/*
 * Holds the metadata of one file-system entry, plus the two type strings for directories and
 * files. Type is a plain string, so nothing here limits it to those two values.
 */
using System;

namespace WebAgent.Managers.Messages
{
    internal static class EntryDetailTypes
    {
        public static readonly string Directory = "wa.directory";
        public static readonly string File = "wa.file";
    }

    internal class EntryDetails
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public long Size { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime ModifyDate { get; set; }
        public DateTime AccessDate { get; set; }
    }
}
