/*
 * Keeps the agent's settings in one JSON file under the user's local application data folder, with
 * a backup copy, and mirrors the device id to a per-user registry value. The constructor builds
 * the paths and migrates an older XML user.config when no JSON file exists yet. It then loads the
 * main file, falls back to the backup, or creates defaults. Each property setter, and each getter
 * that repairs a missing share or id, calls Save, which moves the current file to the backup
 * before writing. The private Settings object is the one in-memory copy that all members read and
 * change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace WebAgent.Settings
{
    public class JsonSettingsProvider : ISettingsProvider
    {
        /// <summary>
        /// Shape serialized to and from settings.json; fields a file lacks keep their defaults, so
        /// after a load FolderBlacklist and ServerAddress can be null and DeviceId can be
        /// Guid.Empty.
        /// </summary>
        private class Settings
        {
            public Guid DeviceId;
            public SharedFolderList SharedFolders;
            public DateTime FirstRun;
            public List<string> FolderBlacklist;
            public string ServerAddress;
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(JsonSettingsProvider));

        /// <summary>
        /// Folder under the fixed company folder that holds the older XML settings, one subfolder
        /// per version; only MigrateDotNetSettings reads it.
        /// </summary>
        private const string OldSettingsDir = "webAgent.exe_StrongName_vssbcwaij3amlqm0vn2eohje1m4hdelm";
        private const string SettingsFileName = "settings.json";
        /// <summary>
        /// Save moves the last non-empty settings.json to this name before writing a new one, and
        /// the constructor falls back to it when the main file fails to load.
        /// </summary>
        private const string BackupSettingsFileName = "settings.bak";

        private const string DeviceIdRegistryValue = "DeviceId";
        private const string SettingsRegistryKey = @"Software\Evritra\REACHit";

        public event PropertyChangedEventHandler PropertyChanged;

        private Settings _settings;
        /// <summary>
        /// Only Save takes this lock, so two saves cannot interleave the move and the write; reads
        /// and changes of _settings elsewhere are not locked.
        /// </summary>
        private readonly object _lockObj = new object();

        private readonly string _settingsPath;
        private readonly string _settingsFolder;
        private readonly string _backupPath;

        public JsonSettingsProvider()
        {
            // The folder is LocalApplicationData, then CompanyName, then ProductName, both read
            // from this assembly's file version resource.
            var fileVersionInfo = FileVersionInfo.GetVersionInfo(typeof(JsonSettingsProvider).Assembly.Location);
            var companyName = fileVersionInfo.CompanyName;
            var productName = fileVersionInfo.ProductName;

            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var companyFolder = Path.Combine(localAppData, companyName);
            _settingsFolder = Path.Combine(companyFolder, productName);
            _settingsPath = Path.Combine(_settingsFolder, SettingsFileName);
            _backupPath = Path.Combine(_settingsFolder, BackupSettingsFileName);

            Log.DebugFormat("Settings file: {0}", _settingsPath);

            //Did we already load a .NET configuration? See if we need to migrate
            if (!File.Exists(_settingsPath))
						{
                //Try migrating old settings
                MigrateDotNetSettings();
            }

            // After a successful migration this file now exists, so migrated settings are loaded
            // back through the normal path below; a backup alone, left by a save that stopped
            // before the new file was written, is loaded the same way.
            if (File.Exists(_settingsPath) || File.Exists(_backupPath))
            {
                // TryLoadSettings changes _settings only on success or a null result; if both
                // files fail, InitializeSettings rebuilds defaults, reusing a device id already
                // mirrored in the registry.
                if (!TryLoadSettings(_settingsPath))
                {
                    Log.Warn("Initial settings load failed, trying backup");
                    if (!TryLoadSettings(_backupPath))
                    {
                        Log.Warn("Settings load failed, reinitializing");
                        InitializeSettings();
                    }
                    else
                    {
                        Log.Debug("Settings loaded from backup");
                        // Because Save first moves a non-empty settings.json to settings.bak, the
                        // unreadable main file takes the backup's place and the recovered values
                        // become the main file.
                        Save(); //Save backup settings to the proper file
                    }
                }
            }
            else
            {
                InitializeSettings();
            }

            // Remove any duplicate share folders
            _settings.SharedFolders = RemoveDuplicateShares(_settings.SharedFolders);
        }

        /// <summary>
        /// Deserializes one file into _settings and reports whether a non-null object came back. A
        /// missing file or malformed JSON throws inside the try and is only logged, leaving
        /// _settings as it was; a file holding the JSON literal null sets _settings to null and
        /// returns false.
        /// </summary>
        protected bool TryLoadSettings(string file)
        {
            var loaded = false;
            try
            {
                _settings = JsonConvert.DeserializeObject<Settings>(File.ReadAllText(file));
                loaded = _settings != null;
            }
            catch (Exception ex)
            {
                Log.WarnFormat("Error reading settings from {0}", file);
                Log.Warn("Exception", ex);
            }

            return loaded;
        }

        /// <summary>
        /// The getter appends and saves the local storage folder when no entry has
        /// SharedFolder.LocalStorageGuid, so callers always see it. The setter keeps one folder per
        /// Guid, then saves and raises PropertyChanged.
        /// </summary>
        public SharedFolderList SharedFolders
        {
            get
            {
                //Add local storage shared folder if necessary
                if (!_settings.SharedFolders.ContainsGuid(SharedFolder.LocalStorageGuid))
								{
                    Log.Warn("SharedFolders did not contain Local Storage folder");
                    _settings.SharedFolders.Add(SharedFolder.GetLocalStorageFolder());
                    Save();
                }

                return _settings.SharedFolders;
            }
            set
						{
                //Filter any duplicate folders added
                _settings.SharedFolders = RemoveDuplicateShares(value);
                Save();
                RaisePropertyChanged("SharedFolders");
            }
        }

        /// <summary>
        /// Setting saves at once but raises no PropertyChanged, unlike SharedFolders and
        /// FolderBlacklist.
        /// </summary>
        public string ServerAddress
        {
            get { return _settings.ServerAddress; }
            set
						{
                _settings.ServerAddress = value;
                Save();
            }
        }

        /// <summary>
        /// An empty id, as from a file without DeviceId or a failed GenerateDeviceId, is replaced
        /// and saved on first read; an id already in the registry is reused rather than a fresh
        /// Guid.
        /// </summary>
        public Guid DeviceId
        {
            get
            {
                //Automatically generate a new device id if missing
                if (_settings.DeviceId == Guid.Empty)
								{
                    Log.Warn("Device Id was empty");
                    _settings.DeviceId = GenerateDeviceId();
                    Save();
                }

                return _settings.DeviceId;
            }
        }

        /// <summary>
        /// Returns the id stored under the per-user registry key, creating and storing a new Guid
        /// only when the value is missing. SetValue stores the Guid in string form, which the
        /// string cast reads back next time. A registry error is logged; if it comes before the
        /// read, Guid.Empty is returned and the DeviceId getter tries again on its next read.
        /// </summary>
        private static Guid GenerateDeviceId()
        {
            var guid = new Guid();
            try
            {
                using (var registryKey = Registry.CurrentUser.CreateSubKey(SettingsRegistryKey))
                {
                    if (registryKey != null)
                    {
                        guid = new Guid((string) registryKey.GetValue(DeviceIdRegistryValue, Guid.NewGuid().ToString()));
                        registryKey.SetValue(DeviceIdRegistryValue, guid);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Exception generating device id", ex);
                //Me not much care if we can't write to registry, now do I
            }

            return guid;
        }

        /// <summary>
        /// Set only when defaults are created (local time) or from the migrated config; nothing in
        /// this class changes it afterwards.
        /// </summary>
        public DateTime FirstRun
        {
            get { return _settings.FirstRun; }
        }

        /// <summary>
        /// The getter creates and keeps an empty list when the field is null, without saving. The
        /// setter copies value into a new list, so later changes to the caller's sequence do not
        /// reach the settings.
        /// </summary>
        public IEnumerable<string> FolderBlacklist
        {
            get { return _settings.FolderBlacklist ?? (_settings.FolderBlacklist = new List<string>()); }
            set
            {
                _settings.FolderBlacklist = value.ToList();
                Save();
                RaisePropertyChanged("FolderBlacklist");
            }
        }

        /// <summary>
        /// Writes _settings to settings.json, keeping the prior file as settings.bak. A zero-length
        /// main file is not moved, so an empty file left by a failed write cannot replace a good
        /// backup. Errors are logged and swallowed, and the in-memory values stay changed even when
        /// nothing reached disk.
        /// </summary>
        public void Save()
        {
            Log.Debug("Writing settings to file");

            lock (_lockObj)
            {
                try
                {
                    Directory.CreateDirectory(_settingsFolder);

                    //Move the old file if it exists
                    var existing = new FileInfo(_settingsPath);
                    if (existing.Exists && existing.Length > 0)
                    {
                        // File.Delete does not throw when the backup is absent, and MoveTo fails
                        // when its target exists, so the old backup must go first.
                        File.Delete(_backupPath);
                        existing.MoveTo(_backupPath);
                    }

                    //Create the file and write the serialized json
                    using (var file = File.CreateText(_settingsPath))
                    {
                        // Default serializer settings, the same defaults JsonConvert uses when
                        // TryLoadSettings reads the file back.
                        var serializer = new JsonSerializer();
                        serializer.Serialize(file, _settings);
                    }

                    //Save device id value to registry
                    using (var registryKey = Registry.CurrentUser.CreateSubKey(SettingsRegistryKey))
                    {
                        if (registryKey != null && _settings.DeviceId != Guid.Empty)
                        {
                            // Mirrors the id to the registry on every save, keeping
                            // GenerateDeviceId's lookup in step with the file; an empty id is
                            // not mirrored, or GenerateDeviceId would read it back.
                            registryKey.SetValue(DeviceIdRegistryValue, _settings.DeviceId);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("Unable to write settings", ex);
                }
            }
        }

        /// <summary>
        /// Keeps the first folder for each Guid, in first-seen order: for A(g1), B(g2), C(g1) the
        /// result is A, B. The query runs inside AddRange, so a lazy input such as the migration's
        /// projection is enumerated here, and any error it throws surfaces here.
        /// </summary>
        private static SharedFolderList RemoveDuplicateShares(IEnumerable<SharedFolder> original)
        {
            var newFolders = original
                .GroupBy(x => x.Guid) //Find multiple folders with same guid
                .Select(group => group.First()); //Grab the first one

            var result = new SharedFolderList();
            result.AddRange(newFolders);
            return result;
        }

        /// <summary>
        /// Copies the delegate to a local before the null check, so a handler removed on another
        /// thread between the check and the call cannot cause a null invocation.
        /// </summary>
        private void RaisePropertyChanged(string name)
        {
            Log.DebugFormat("{0} property changed", name);
            var handler = PropertyChanged;
            if (handler != null)
            {
                var args = new PropertyChangedEventArgs(name);
                handler(this, args);
            }
        }

        /// <summary>
        /// Imports shares, device id and first-run date from the newest versioned user.config,
        /// saves them as JSON, then deletes the old folder. Subfolder names are parsed as Version,
        /// so a name that is not a version throws. That, a missing file, or a missing DeviceId or
        /// FirstRun setting ends in the catch before the delete. The old folder then stays, no JSON
        /// is written, and the constructor creates defaults.
        /// </summary>
        private void MigrateDotNetSettings()
        {
            try
            {
                var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var evritraPath = Path.Combine(localAppData, "Evritra");
                var originalSettingsRoot = Path.Combine(evritraPath, OldSettingsDir);

                if (Directory.Exists(originalSettingsRoot))
                {
                    var di = new DirectoryInfo(originalSettingsRoot);

                    var settingsDir = di
                        .EnumerateDirectories()
                        .OrderByDescending(i => new Version(i.Name)) //Latest version first
                        .FirstOrDefault();

                    if (settingsDir != null)
                    {
                        Log.DebugFormat("Loading configuration from {0}", settingsDir.FullName);

                        var settingsFilePath = Path.Combine(settingsDir.FullName, "user.config");

                        // DTDs are rejected and no resolver is set, so loading the file fetches no
                        // external entities or documents.
                        var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                        XElement xElement;
                        using (var reader = XmlReader.Create(settingsFilePath, readerSettings))
                        {
                            xElement = XElement.Load(reader);
                        }
                        var folders = from folder in xElement.Descendants("SharedFolder") select folder;

                        // Lazy projection: a missing or malformed Guid child throws only when
                        // RemoveDuplicateShares enumerates it.
                        var shared = folders.Select(folder => new SharedFolder
                        {
                            Guid = new Guid((string)folder.Element("Guid")),
                            Path = (string)folder.Element("Path"),
                            Name = (string) folder.Element("Name")
                        });

                        // Create settings
                        _settings = new Settings {SharedFolders = new SharedFolderList()};
                        _settings.SharedFolders = RemoveDuplicateShares(shared);

                        // Takes the value of the first setting element whose name attribute
                        // matches; First throws when none does, and DateTime.Parse below uses the
                        // current culture.
                        _settings.DeviceId = new Guid((string) xElement.Descendants("setting")
                            .First(element => (string) element.Attribute("name") == DeviceIdRegistryValue)
                            .Element("value"));

                        _settings.FirstRun = DateTime.Parse((string) xElement.Descendants("setting")
                            .First(element => (string) element.Attribute("name") == "FirstRun")
                            .Element("value"));
                        Save();
                    }

                    //Delete the old config directory
                    Directory.Delete(originalSettingsRoot, true);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Exception migrating .NET agent settings", ex);
            }
        }

        /// <summary>
        /// Builds fresh defaults: the Personal, MyMusic, MyVideos and MyPictures folders plus local
        /// storage, FirstRun as local now, and an id from GenerateDeviceId. It saves at once so the
        /// next start loads these from disk.
        /// </summary>
        private void InitializeSettings()
        {
            Log.Debug("Initializing settings");
            _settings = new Settings
            {
                DeviceId = GenerateDeviceId(),
                FirstRun = DateTime.Now,
                SharedFolders = new SharedFolderList
                {
                    new SharedFolder(Environment.GetFolderPath(Environment.SpecialFolder.Personal)),
                    new SharedFolder(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)),
                    new SharedFolder(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)),
                    new SharedFolder(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)),
                    SharedFolder.GetLocalStorageFolder()
                }
            };

            Save();
        }
    }
}
