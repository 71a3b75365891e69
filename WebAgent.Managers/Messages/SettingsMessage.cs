/*
 * Settings message carrying the shared folder list and a blacklist of folder path strings.
 */
using System.Collections.Generic;
using WebAgent.Settings;

namespace WebAgent.Managers.Messages
{
  internal class SettingsData
  {
    public SharedFolderList Shares { get; set; }

    public IList<string> Blacklist { get; set; }
  }

  internal class SettingsMessage: Message<SettingsData>
  {

  }
}
