/*
 * A serializable list of shared folders with lookup by path or Guid and a deep copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WebAgent.Settings
{
    [Serializable]
    public class SharedFolderList : List<SharedFolder>
    {
        public bool ContainsPath(string path)
        {
            return this.Any(sharedFolder => sharedFolder.Path == path);
        }

        public bool ContainsGuid(Guid guid)
        {
            return this.Any(sharedFolder => sharedFolder.Guid == guid);
        }

        public SharedFolderList Copy()
        {
            var newlist = new SharedFolderList();
            // Each entry is rebuilt by the copy constructor, so Guids are kept but the copies are
            // separate objects.
            newlist.AddRange(this.Select(share => new SharedFolder(share)));
            return newlist;
        }

        public SharedFolder Find(string path)
        {
            // Path match is exact and case-sensitive; returns the first match or null.
            return Find(sharedFolder => sharedFolder.Path == path);
        }
    }
}
