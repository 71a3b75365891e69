/*
 * Holds user settings: shared folders, server address and folder blacklist, plus a read-only
 * device id and first-run time, with a PropertyChanged event and a Save call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace WebAgent.Settings
{
    public interface ISettingsProvider
    {
        event PropertyChangedEventHandler PropertyChanged;
        SharedFolderList SharedFolders { get; set; }
        string ServerAddress { get; set; }
        Guid DeviceId { get; }
        DateTime FirstRun { get; }
        IEnumerable<string> FolderBlacklist { get; set; }
        void Save();
    }
}
