/*
 * Stores settings profiles as XML files below RootFolder, one folder per schema and one file per
 * profile, and keeps each loaded profile in memory as a ProfileInfo keyed by schema and profile
 * name. Edits through the public methods change the in-memory model and then either queue the
 * profile for a debounced write on a background thread or mark it as pending until Save. A
 * FileSystemWatcher reports outside changes: a changed file of a loaded profile is queued for a
 * debounced reload on a second thread, while new and deleted files raise NewProfileAdded and
 * ExistingProfileDeleted. Each saved file carries a metadata line with a payload hash, a write
 * time and the writing parser's GUID, which lets a reload recognise this instance's own writes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using DradeZa.Calvilia.Base.Configuration.Interface;
using DradeZa.Calvilia.Base.Configuration.Model;
using DradeZa.Calvilia.Base.Configuration.Model.Mutation;
using DradeZa.Calvilia.Base.Configuration.Model.Persistency.File;
using DradeZa.Calvilia.Base.ExceptionHandling.Interface;
using DradeZa.Calvilia.Base.Logging.Interface;
using DradeZa.Calvilia.Base.Utility;

namespace DradeZa.Calvilia.Base.Configuration.Parser
{
    /// <summary>
    /// Every public method except ValidateBackup, DeleteProfile and Dispose calls
    /// CheckDisposedState first. State is touched by calling threads, the writer and reader threads
    /// and watcher callbacks at the same time: LoadedProfileInfoItems is guarded by
    /// _profileListLock, the two queues and their request timestamps by locking the set objects,
    /// and SchemaIsDirectWrite by locking itself.
    /// </summary>
    internal class ConfigurationSettingsProfileFileParser: IConfigurationSettingsProfileParser, IDisposable
    {
        /// <summary>
        /// Passed as the first format argument of every log message written here.
        /// </summary>
        private static readonly string LOG_MESSAGE_PREFIX = $"{typeof(ConfigurationSettingsProfileFileParser).Namespace}: ConfigurationSettingsProfileFileParser";

        private const string EXPRESSION_GROUP_PROFILE_NAME = "profileName";
        private const string EXPRESSION_GROUP_SCHEMA_NAME = "schemaName";
        /// <summary>
        /// Suffix of every profile file, so profile "Default" is stored as "Default.Profile.xml".
        /// It feeds the watcher filter, the directory enumerations, the relative paths and the file
        /// name expression, so all of them change together with it.
        /// </summary>
        private const string PROFILE_FILE_NAME_EXTENSION = "Profile.xml";
        /// <summary>
        /// Layout of the metadata comment written ahead of the payload: hash, write time in
        /// round-trip format and writer GUID, each followed by a semicolon. MetadataRegex is built
        /// from the same format, so writing and reading stay in step.
        /// </summary>
        private const string PARSER_METADATA_FORMAT = "Parser Metadata:{0};{1};{2};";

        /// <summary>
        /// Used by both workers: a queued profile is processed once no new request has come for
        /// more than 100 ms, or at the latest once 500 ms have passed since the first request of
        /// the burst. Example: requests every 50 ms from t=0 never leave a 100 ms gap, so the
        /// profile is handled on the first worker pass after t=500 ms.
        /// </summary>
        private static readonly TimeSpan _profileWriteDebounceDelay = TimeSpan.FromMilliseconds(100);
        private static readonly TimeSpan _profileWriteMaxWithholdPeriod = TimeSpan.FromMilliseconds(500);

        /// <summary>
        /// 0 while the parser is live and 1 once Dispose has started. It is set only through
        /// Interlocked.CompareExchange and is read as the stop flag by the worker loops and the
        /// watcher handlers.
        /// </summary>
        private int _isDisposing;

        private readonly Thread _profileWriter;
        /// <summary>
        /// Profiles waiting for the writer thread. The set instance also serves as the lock for
        /// FirstWriteRequest and LastWriteRequest, and a profile is held in it at most once however
        /// many requests arrive.
        /// </summary>
        private readonly HashSet<ProfileInfo> _profilesToSave;

        /// <summary>
        /// Wakes the writer early when a save is queued or on Dispose. Several Set calls made
        /// before the next wait collapse into one wake-up, which is enough because each pass scans
        /// the whole set.
        /// </summary>
        private readonly AutoResetEvent _writerSignal;
        private Thread _profileReader;

        /// <summary>
        /// Per-profile state shared by callers, both workers and the watcher handlers.
        /// DateTime.MaxValue in the four request timestamps means nothing is pending; now minus
        /// MaxValue is negative, so such an entry never passes the workers' due checks. LastWritten
        /// holds the time this parser put into the file on its last save.
        /// </summary>
        private class ProfileInfo
        {
            /// <summary>
            ///   Gets or sets a flag indicating whether this instance is configured for DirectWrite usage.
            /// </summary>
            public bool DirectWrite { get; set; }

            /// <summary>
            ///   Gets or sets the settings profile header.
            /// </summary>
            public SettingsProfileHeader Header { get; set; }

            /// <summary>
            ///   Gets or sets the settings profile.
            /// </summary>
            public SettingsProfile Profile { get; set; }

            /// <summary>
            ///   Gets or sets the <see cref="ILoadedProfileData.SettingItems" /> parsed from the serialized file payload.
            /// </summary>
            public List<SettingItem> SettingItems { get; set; }

            /// <summary>
            /// Gets or sets the <see cref="ProfileUpdateNotificationHandle"/> used for this file.
            /// </summary>
            public ProfileUpdateNotificationHandle UpdateNotificationHandle { get; set; }


            /// <summary>
            ///   Gets or sets the time and date this profile was last written.
            /// </summary>
            public DateTime LastWritten { get; set; }

            /// <summary>
            ///   Gets or sets the time and date this profile was last save requested.
            /// </summary>
            public DateTime LastWriteRequest { get; set; }

            /// <summary>
            ///   Gets or sets the time and date this profile was save requested first during perpetual save requests.
            /// </summary>
            public DateTime FirstWriteRequest { get; set; }

            /// <summary>
            ///   Gets or sets the time and date this profile was last reload requested.
            /// </summary>
            public DateTime LastReadRequest { get; set; }

            /// <summary>
            ///   Gets or sets the time and date this profile was reload requested first during perpetual reload requests.
            /// </summary>
            public DateTime FirstReadRequest { get; set; }
        }

        /// <summary>
        /// Wakes the reader early when the watcher queues a reload or on Dispose.
        /// </summary>
        private readonly AutoResetEvent _readerSignal;
        /// <summary>
        /// Loaded profiles whose files changed on disk and wait for the reader thread; the set
        /// instance is also the lock for the read request timestamps.
        /// </summary>
        private readonly HashSet<ProfileInfo> _profilesToRead;
        /// <summary>
        /// Guards LoadedProfileInfoItems. Recursion is allowed because events are raised while the
        /// lock is held, for example ProfileHeaderInitialized from LoadOrCreateProfile under the
        /// write lock, and a handler that calls back into this class on the same thread enters the
        /// lock again.
        /// </summary>
        private readonly ReaderWriterLockSlim _profileListLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        /// <summary>
        /// A new GUID for each instance, written into every file it saves. DoLoadProfile compares
        /// it with the GUID read back to tell this instance's own writes apart from those of any
        /// other writer.
        /// </summary>
        private Guid ParserIdentifier { get; } = Guid.NewGuid();

        /// <summary>
        /// Has the same shape as the written metadata, with each placeholder replaced by a named
        /// group of non-semicolon characters. For example, "Parser Metadata:h;d;g;" yields hash h,
        /// date d and guid g.
        /// </summary>
        private Regex MetadataRegex { get; } = new Regex(string.Format(CultureInfo.InvariantCulture, PARSER_METADATA_FORMAT, @"(?<hash>[^;]+)", @"(?<date>[^;]+)", @"(?<guid>[^;]+)"));

        /// <summary>
        ///   Occurs when a new setting profile has been found in the filesystem, that was not known before.
        /// </summary>
        public event EventHandler<ProfileAddedEventArgs> NewProfileAdded = (_, __) =>
        {
        };

        /// <summary>
        ///   Occurs when a setting profile that was known before has been removed from the filesystem.
        /// </summary>
        public event EventHandler<ProfileDeletedEventArgs> ExistingProfileDeleted = (_, __) =>
        {
        };

        /// <summary>
        /// Raised synchronously whenever a header is built from profile content: on first load, on
        /// a restore into a loaded profile and on a reload that found foreign content. Unlike the
        /// two events above, it starts with no handler, hence the null-conditional invoke.
        /// </summary>
        public event EventHandler<SettingsProfileHeader> ProfileHeaderInitialized;

        /// <summary>
        /// Turns true as soon as Dispose starts, before the worker threads have been joined.
        /// </summary>
        public bool IsDisposed => _isDisposing != 0;

        private IExceptionHandler ExceptionHandler { get; }

        private ILoggingManager LoggingManager { get; }

        /// <summary>
        /// Direct-write flag per schema name. It is filled when a schema's first profile is loaded
        /// and changed afterwards only by SetDirectWrite.
        /// </summary>
        private Dictionary<string, bool> SchemaIsDirectWrite { get; }

        /// <summary>
        /// Loaded profiles keyed by BuildProfileKey; read and changed only under _profileListLock.
        /// </summary>
        private Dictionary<string, ProfileInfo> LoadedProfileInfoItems { get; }
        private Regex ProfileFileNameExpression { get; }

        private FileSystemWatcher ProfileFileWatcher { get; }

        /// <summary>
        /// Serializes SettingsProfile, with SettingItem and List&lt;string&gt; declared as known
        /// types for the objects inside it.
        /// </summary>
        private DataContractSerializer ProfileSerializer { get; }

        /// <summary>
        /// The root folder passed in, combined with the assembly name; every schema folder and
        /// profile file lives below it.
        /// </summary>
        private DirectoryInfo RootFolder { get; }

        /// <summary>Initializes a new instance of the <see cref="ConfigurationSettingsProfileFileParser"/> class."/></summary>
        /// <param name="rootFolder">The settings profile root folder.</param>
        /// <param name="loggingManager">The logging manager.</param>
        /// <param name="exceptionHandler">The exception handler.</param>
        public ConfigurationSettingsProfileFileParser(DirectoryInfo rootFolder, ILoggingManager loggingManager, IExceptionHandler exceptionHandler)
            : this(rootFolder, ExecutingAssemblyNameCache.ExecutingAssemblyName, loggingManager, exceptionHandler)
        {
        }

        /// <summary>Initializes a new instance of the <see cref="ConfigurationSettingsProfileFileParser"/> class.</summary>
        /// <param name="rootFolder">The settings profile root folder.</param>
        /// <param name="customAssemblyName">The custom name of the assembly to use for configuration profile storage location.</param>
        /// <param name="loggingManager">The logging manager.</param>
        /// <param name="exceptionHandler">The exception handler.</param>
        public ConfigurationSettingsProfileFileParser(DirectoryInfo rootFolder, string customAssemblyName, ILoggingManager loggingManager, IExceptionHandler exceptionHandler)
        {
            SchemaIsDirectWrite = new Dictionary<string, bool>();
            LoadedProfileInfoItems = new Dictionary<string, ProfileInfo>();
            Guard.ArgumentNotNull(customAssemblyName, "customAssemblyName");
            // Profiles are stored below rootFolder/customAssemblyName, so parsers given different
            // assembly names can share one root without sharing files.
            RootFolder = new DirectoryInfo(Path.Combine(rootFolder.FullName, customAssemblyName));
            Directory.CreateDirectory(RootFolder.FullName);

            _writerSignal = new AutoResetEvent(initialState: false);
            _readerSignal = new AutoResetEvent(initialState: false);

            _profilesToRead = new HashSet<ProfileInfo>();
            _profilesToSave = new HashSet<ProfileInfo>();

            // Both workers are created as foreground threads and loop until Dispose sets
            // _isDisposing. The queues and signals they use are assigned above, before they start.
            _profileWriter = new Thread(ProfileSaveWorker);
            _profileWriter.Start();

            _profileReader = new Thread(ProfileLoadWorker);
            _profileReader.Start();

            // Escaping keeps the separator literal inside the character classes and in the pattern
            // on every platform.
            string directorySeparatorExpression = Regex.Escape($@"{Path.DirectorySeparatorChar}");
            string schemaNameExpressionPart = @$"(?<{EXPRESSION_GROUP_SCHEMA_NAME}>[^{directorySeparatorExpression}:]+)";
            string profileNameExpressionPart = @$"(?<{EXPRESSION_GROUP_PROFILE_NAME}>[^{directorySeparatorExpression}]+)";
            // Matches the last two path segments: the schema folder, then the profile name before
            // the suffix. Example on Windows: a path ending in \App\Network\Default.Profile.xml
            // gives schema "Network" and profile "Default". The pattern is anchored only at the
            // end, so the same expression serves full file paths and relative zip entry names.
            ProfileFileNameExpression = new Regex(@$"{schemaNameExpressionPart}{directorySeparatorExpression}{profileNameExpressionPart}\.{PROFILE_FILE_NAME_EXTENSION}$", RegexOptions.Compiled);

            ExceptionHandler = exceptionHandler;
            LoggingManager = loggingManager;

            Directory.CreateDirectory(RootFolder.FullName);

            // Watches the whole tree below RootFolder for profile files. LastWrite reports content
            // changes, while FileName and DirectoryName report creations, deletions and renames.
            // Handlers run on thread-pool threads alongside callers and workers.
            ProfileFileWatcher = new FileSystemWatcher
            {
                Path = RootFolder.FullName,
                Filter = $"*.{PROFILE_FILE_NAME_EXTENSION}",
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.DirectoryName
            };

            ProfileSerializer = new DataContractSerializer(typeof(SettingsProfile), new[]
            {
                typeof(SettingItem),
                typeof(List<string>)
            });

            ProfileFileWatcher.Changed += UpdateProfileAfterFileChanged;
            ProfileFileWatcher.Created += HandleNewProfileFileCreated;
            ProfileFileWatcher.Deleted += HandleExistingProfileFileDeleted;
            ProfileFileWatcher.Renamed += HandleExistingProfileFileRenamed;
            // Raising events is switched on last, after every handler and field the handlers use
            // has been set.
            ProfileFileWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Changes the direct-write mode of a schema and of each of its profiles that is loaded;
        /// names found only on disk give null from GetProfile and are skipped. A schema with no
        /// profile loaded yet throws KeyNotFoundException. Setting the current value again does
        /// nothing. Profiles loaded later take the flag passed to GetOrLoadOrCreateProfile, not
        /// this stored one. Edits already pending are not queued by the switch.
        /// </summary>
        public void SetDirectWrite(string settingsSchemaName, bool directWrite)
        {
            CheckDisposedState();
            lock (SchemaIsDirectWrite)
            {
                if (SchemaIsDirectWrite.ContainsKey(settingsSchemaName))
                {
                    if (SchemaIsDirectWrite[settingsSchemaName] != directWrite)
                    {
                        foreach (string settingsProfileName in GetAllKnownProfileNames(settingsSchemaName))
                        {
                            ProfileInfo profile = GetProfile(settingsSchemaName, settingsProfileName);
                            if (profile != null)
                            {
                                profile.DirectWrite = directWrite;
                            }
                        }
                        SchemaIsDirectWrite[settingsSchemaName] = directWrite;
                    }
                }
                else
                {
                    throw new KeyNotFoundException("Schema with name " + settingsSchemaName + " was not found");
                }
            }
        }

        /// <summary>
        /// A write is pending while LastWriteRequest is set. That covers profiles queued for the
        /// writer as well as non-direct-write profiles whose edits wait for Save. The marker is
        /// cleared when a worker takes the profile off the queue and after each successful
        /// DoSaveProfile. An unknown profile throws KeyNotFoundException.
        /// </summary>
        public bool HasPendingWriteChanges(string settingsSchemaName, string settingsProfileName)
        {
            CheckDisposedState();
            ProfileInfo profile = GetProfileOrThrow(settingsSchemaName, settingsProfileName);
            return profile.LastWriteRequest != DateTime.MaxValue;
        }

        /// <summary>
        /// Returns true at the first loaded profile of the schema with a pending write; a schema
        /// with no loaded profile gives false.
        /// </summary>
        public bool HasPendingWriteChangesInAnyProfile(string settingsSchemaName)
        {
            CheckDisposedState();
            _profileListLock.EnterReaderLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
            try
            {
                foreach (var pi in LoadedProfileInfoItems.Values.Where(pi => pi.Profile.SchemaName == settingsSchemaName))
                {
                    if (pi.LastWriteRequest != DateTime.MaxValue)
                    {
                        return true;
                    }
                }
            }
            finally
            {
                _profileListLock.ExitReadLock();
            }

            return false;
        }

        /// <summary>
        /// Same check as above across all loaded profiles of every schema.
        /// </summary>
        public bool HasPendingWriteChangesInAnySchema()
        {
            CheckDisposedState();
            _profileListLock.EnterReaderLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
            try
            {
                foreach (ProfileInfo info in LoadedProfileInfoItems.Values)
                {
                    if (info.LastWriteRequest != DateTime.MaxValue)
                    {
                        return true;
                    }
                }
            }
            finally
            {
                _profileListLock.ExitReadLock();
            }

            return false;
        }

        /// <summary>
        ///   Backups the specified settings profile to the backup archive.
        /// </summary>
        /// <param name="settingsSchemaName">The settings schema name.</param>
        /// <param name="settingsProfileName">The settings profile name.</param>
        /// <param name="backupArchive">The backup archive name.</param>
        public void Backup(string settingsSchemaName, string settingsProfileName, ZipArchive backupArchive)
        {
            CheckDisposedState();
            Guard.ArgumentNotNull(backupArchive, "backupArchive");
            Guard.ArgumentNotNullOrWhiteSpace(settingsSchemaName, "settingsSchemaName");
            Guard.ArgumentNotNullOrWhiteSpace(settingsProfileName, "settingsProfileName");
            // The entry name is the schema folder plus the profile file name, the same relative
            // path that ValidateBackup and Restore look for.
            string profileFileRelativePath = GetProfileFileRelativePath(settingsSchemaName, settingsProfileName);
            ZipArchiveEntry entry = backupArchive.CreateEntry(profileFileRelativePath);

            _profileListLock.EnterReaderLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
            try
            {
                // if a save is queued, then save now
                string profileKey = BuildProfileKey(settingsSchemaName, settingsProfileName);
                // A profile still queued for the writer is written synchronously first, so the
                // archive holds its latest in-memory content. Removing it from the set under its
                // lock keeps the writer thread from picking it up at the same time. Pending edits
                // of a non-direct-write profile are not in the queue and so are not written before
                // the copy.
                if (LoadedProfileInfoItems.TryGetValue(profileKey, out ProfileInfo profileInfo))
                {
                    lock (_profilesToSave)
                    {
                        if (_profilesToSave.Remove(profileInfo))
                        {
                            profileInfo.LastWriteRequest = DateTime.MaxValue;
                            profileInfo.FirstWriteRequest = DateTime.MaxValue;
                            DoSaveProfile(profileInfo);
                        }
                    }
                }

                // The file bytes are copied unchanged, metadata line included, so a restored file
                // keeps the hash, time and writer GUID of the save it came from.
                using (var entryDataStream = entry.Open())
                using (FileStream profileFile = FileFaultHandler.OpenFileExclusive(GetProfileFilePath(settingsSchemaName, settingsProfileName), Constants.FILE_ACCESS_TIMEOUT, FileMode.Open, FileAccess.Read))
                {
                    profileFile.CopyTo(entryDataStream);
                }
            }
            finally
            {
                _profileListLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Only checks that an entry with the expected relative path exists, not what it contains.
        /// Unlike the other public methods it does not check the disposed state.
        /// </summary>
        public bool ValidateBackup(string settingsSchemaName, string settingsProfileName, ZipArchive backupArchive)
        {
            Guard.ArgumentNotNull(backupArchive, "backupArchive");
            string profileFileRelativePath = GetProfileFileRelativePath(settingsSchemaName, settingsProfileName);

            ReadOnlyCollection<ZipArchiveEntry> entries = backupArchive.Entries;
            if (entries == null)
            {
                return false;
            }

            return entries.Any(a => a.FullName == profileFileRelativePath);
        }

        /// <summary>
        ///   Backups all known settings profiles to the backup archive.
        /// </summary>
        /// <param name="settingsSchemaName">The settings schema name.</param>
        /// <param name="backupArchive">The backup archive name.</param>
        public void BackupAllProfiles(string settingsSchemaName, ZipArchive backupArchive)
        {
            // Queued saves of the schema are flushed first, under both locks. Then every profile
            // file on disk in the schema folder is archived, including profiles never loaded by
            // this parser. Nothing is archived when the folder does not exist.
            CheckDisposedState();
            Guard.ArgumentNotNull(backupArchive, "backupArchive");
            Guard.ArgumentNotNullOrWhiteSpace(settingsSchemaName, "settingsSchemaName");
            string schemaPath = GetSchemaProfilesFolder(settingsSchemaName);
            _profileListLock.EnterReaderLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
            try
            {
                // if a save is queued, then save now
                lock (_profilesToSave)
                {
                    foreach (KeyValuePair<string, ProfileInfo> oneProfileKvp in LoadedProfileInfoItems.Where(oneKvp => oneKvp.Value.Profile.SchemaName == settingsSchemaName))
                    {
                        ProfileInfo profileInfo = oneProfileKvp.Value;
                        if (_profilesToSave.Remove(profileInfo))
                        {
                            profileInfo.LastWriteRequest = DateTime.MaxValue;
                            profileInfo.FirstWriteRequest = DateTime.MaxValue;
                            DoSaveProfile(profileInfo);
                        }
                    }
                }
            }
            finally
            {
                _profileListLock.ExitReadLock();
            }

            if (Directory.Exists(schemaPath))
            {
                foreach (string path in Directory.EnumerateFiles(schemaPath, "*." + PROFILE_FILE_NAME_EXTENSION))
                {
                    // Files whose path does not fit the schema/profile pattern are skipped; the
                    // entry name is rebuilt from the requested schema and the matched profile
                    // name.
                    Match profileFileNameMatch = ProfileFileNameExpression.Match(path);
                    Group schemaNameMatchGroup = profileFileNameMatch.Groups[EXPRESSION_GROUP_SCHEMA_NAME];
                    Group profileNameMatchGroup = profileFileNameMatch.Groups[EXPRESSION_GROUP_PROFILE_NAME];
                    if (schemaNameMatchGroup.Success && profileNameMatchGroup.Success)
                    {
                        string profileFileRelativePath = GetProfileFileRelativePath(settingsSchemaName, profileNameMatchGroup.Value);
                        using (var entryDataStream = backupArchive.CreateEntry(profileFileRelativePath).Open())
                        using (FileStream profileFile = FileFaultHandler.OpenFileExclusive(GetProfileFilePath(settingsSchemaName, profileNameMatchGroup.Value), Constants.FILE_ACCESS_TIMEOUT, FileMode.Open, FileAccess.Read))
                        {
                            profileFile.CopyTo(entryDataStream);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds the item to both views of the profile: the file model that gets serialized and the
        /// SettingItem list handed to callers. The forced write is queued even when the profile is
        /// not direct-write. An unknown profile throws KeyNotFoundException before anything is
        /// added.
        /// </summary>
        public SettingItem CreateMissingSettingItem(string settingsSchemaName, string settingsProfileName, LoadedSettingItem loadedItem)
        {
            CheckDisposedState();
            Guard.ArgumentNotNull(loadedItem, "loadedItem");
            ProfileInfo profileInfo = GetProfileOrThrow(settingsSchemaName, settingsProfileName);
            profileInfo.Profile.SettingItemsSource.Add(loadedItem.SettingItemName, new FileSettingItem
            {
                Comment = loadedItem.Comment,
                Value = loadedItem.Value,
                SettingItemName = loadedItem.SettingItemName
            });
            var newSettingItem = new SettingItem
            {
                SettingItemName = loadedItem.SettingItemName,
                Value = loadedItem.Value,
                Comment = loadedItem.Comment,
                SettingsProfile = profileInfo.Profile
            };

            profileInfo.SettingItems.Add(newSettingItem);
            PlanSavingProfile(profileInfo.Profile, force: true);
            return newSettingItem;
        }

        /// <summary>
        /// Removes the named item from the file model and from the SettingItem list, then forces a
        /// queued write even if the name was not present.
        /// </summary>
        public void RemoveObsoleteSettingItem(string settingsSchemaName, string settingsProfileName, string settingItemName)
        {
            CheckDisposedState();

            ProfileInfo profileInfo = GetProfileOrThrow(settingsSchemaName, settingsProfileName);
            profileInfo.Profile.SettingItemsSource.Remove(settingItemName);
            SettingItem obsoleteItem = DoGetSettingItems(settingsSchemaName, settingsProfileName).FirstOrDefault(oneItem => oneItem.SettingItemName == settingItemName);
            profileInfo.SettingItems.Remove(obsoleteItem);
            PlanSavingProfile(profileInfo.Profile, force: true);
        }

        /// <summary>
        /// Merges the names of profile files on disk with the loaded profiles of the schema, disk
        /// names first and without duplicates. The in-memory snapshot is taken under the read lock,
        /// and the disk scan runs after the lock is released. When the schema folder does not exist
        /// the result is empty, even if profiles of the schema are loaded.
        /// </summary>
        public IEnumerable<string> GetAllKnownProfileNames(string schemaName)
        {
            CheckDisposedState();

            string schemaPath = GetSchemaProfilesFolder(schemaName);
            List<string> profilesKnownInMemory;

            _profileListLock.EnterReaderLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
            try
            {
                profilesKnownInMemory = LoadedProfileInfoItems.Where(oneKvp => oneKvp.Value.Profile.SchemaName == schemaName).Select(v => v.Value.Header.ProfileName).ToList();
            }
            finally
            {
                _profileListLock.ExitReadLock();
            }

            var ret = new List<string>();
            if (Directory.Exists(schemaPath))
            {
                foreach (string path in Directory.EnumerateFiles(schemaPath, "*." + PROFILE_FILE_NAME_EXTENSION))
                {
                    Match profileFileNameMatch = ProfileFileNameExpression.Match(path);
                    Group profileNameMatchGroup = profileFileNameMatch.Groups[EXPRESSION_GROUP_PROFILE_NAME];
                    if (profileNameMatchGroup.Success)
                    {
                        ret.Add(profileNameMatchGroup.Value);
                    }
                }

                foreach (string name in profilesKnownInMemory.Where(name => !ret.Contains(name)))
                {
                    ret.Add(name);
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns the profile's live SettingItems list rather than a copy, so later additions and
        /// removals show through it.
        /// </summary>
        public IEnumerable<SettingItem> GetAllSettingItems(string settingsSchemaName, string settingsProfileName)
        {
            CheckDisposedState();
            return DoGetSettingItems(settingsSchemaName, settingsProfileName);
        }

        /// <summary>
        /// Only one thread at a time can hold the upgradeable read lock, so the lookup and the add
        /// cannot interleave with another loader, and each key is loaded once. A malformed file
        /// makes LoadOrCreateProfile throw, and the exception leaves this method with nothing
        /// added. directWrite applies only when the profile is loaded here. The result copies each
        /// item's name, value and comment into LoadedSettingItem objects.
        /// </summary>
        public LoadedProfileData GetOrLoadOrCreateProfile(string schemaName, string profileName, bool directWrite)
        {
            CheckDisposedState();
            ProfileInfo profileInfo;
            string profileKey = BuildProfileKey(schemaName, profileName);
            _profileListLock.EnterUpgradeableReadLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
            try
            {
                if (!LoadedProfileInfoItems.TryGetValue(profileKey, out profileInfo))
                {
                    _profileListLock.EnterWriterLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
                    try
                    {
                        profileInfo = LoadOrCreateProfile(schemaName, profileName, directWrite);
                        LoadedProfileInfoItems.Add(profileKey, profileInfo);
                    }
                    finally
                    {
                        _profileListLock.ExitWriteLock();
                    }
                }
            }
            finally
            {
                _profileListLock.ExitUpgradeableReadLock();
            }

            return new LoadedProfileData(profileInfo.Header, profileInfo.SettingItems.Select(oneItem => new LoadedSettingItem(oneItem.SettingItemName, oneItem.Value, oneItem.Comment)), profileInfo.UpdateNotificationHandle);
        }

        /// <summary>
        /// Linear search by name over the loaded items; a missing profile or item throws
        /// KeyNotFoundException.
        /// </summary>
        public SettingItem GetSettingItem(string settingsSchemaName, string settingsProfileName, string settingItemName)
        {
            CheckDisposedState();
            SettingItem foundItem = DoGetSettingItems(settingsSchemaName, settingsProfileName).FirstOrDefault(oneItem => oneItem.SettingItemName == settingItemName);
            if (foundItem == null)
            {
                throw new KeyNotFoundException("Setting item with name " + settingItemName + " was not found in profile " + settingsProfileName + " of schema " + settingsSchemaName + ".");
            }

            return foundItem;
        }

        /// <summary>
        /// An item matches only if it carries every requested tag, so an empty tag list matches all
        /// items. The query is deferred and runs over the live list when it is enumerated.
        /// </summary>
        public IEnumerable<SettingItem> GetSettingItemsByTags(string settingsSchemaName, string settingsProfileName, IEnumerable<string> tags)
        {
            CheckDisposedState();
            IEnumerable<SettingItem> settingItems = DoGetSettingItems(settingsSchemaName, settingsProfileName);
            return settingItems.Where(oneItem => tags.All(oneTag => oneItem.Tags.Contains(oneTag)));
        }

        /// <summary>
        ///   Restores the specified settings profile from the backup archive.
        /// </summary>
        /// <param name="settingsSchemaName">The settings schema name.</param>
        /// <param name="settingsProfileName">The settings profile name.</param>
        /// <param name="sourceSettingsProfileName">The settings profile name, that the backup code was made for.</param>
        /// <param name="backupArchive">The backup archive name.</param>
        public void Restore(string settingsSchemaName, string settingsProfileName, string sourceSettingsProfileName, ZipArchive backupArchive)
        {
            CheckDisposedState();
            Guard.ArgumentNotNull(backupArchive, "backupArchive");
            Guard.ArgumentNotNullOrWhiteSpace(settingsProfileName, "settingsProfileName");
            Guard.ArgumentNotNullOrWhiteSpace(settingsProfileName, "settingsProfileName");
            Guard.ArgumentNotNullOrWhiteSpace(sourceSettingsProfileName, "sourceSettingsProfileName");
            // The entry is looked up under the source profile's name but restored under
            // settingsProfileName, so the backup of one profile can fill another profile of the
            // same schema. A missing entry throws InvalidDataException before anything changes.
            string profileFileRelativePath = GetProfileFileRelativePath(settingsSchemaName, sourceSettingsProfileName);
            ZipArchiveEntry entry = backupArchive.GetEntry(profileFileRelativePath);

            if (entry == null)
            {
                throw new InvalidDataException("The content of the backup file did not match expected content for a configuration profile backup");
            }

            Directory.CreateDirectory(GetSchemaProfilesFolder(settingsSchemaName));
            DoRestoreProfile(settingsSchemaName, settingsProfileName, entry);
        }

        /// <summary>
        ///   Restores all settings profiles from the backup archive.
        /// </summary>
        /// <param name="settingsSchemaName">The settings schema name.</param>
        /// <param name="backupArchive">The backup archive name.</param>
        public void RestoreAllProfiles(string settingsSchemaName, ZipArchive backupArchive)
        {
            CheckDisposedState();
            Guard.ArgumentNotNull(backupArchive, "backupArchive");
            // The schema folder is created even when the archive holds no matching entry.
            Directory.CreateDirectory(GetSchemaProfilesFolder(settingsSchemaName));
            foreach (ZipArchiveEntry oneEntry in backupArchive.Entries)
            {
                // Entry names are matched with the same expression used for file paths. Backup
                // builds them with Path.Combine, so the separator expected here is the platform's
                // own.
                Match profileFileNameMatch = ProfileFileNameExpression.Match(oneEntry.FullName);
                Group schemaNameGroup = profileFileNameMatch.Groups[EXPRESSION_GROUP_SCHEMA_NAME];
                Group profileNameMatchGroup = profileFileNameMatch.Groups[EXPRESSION_GROUP_PROFILE_NAME];
                // Only entries belonging to the requested schema are restored, and only a plain
                // file name, so the profile file stays inside the schema folder.
                if (schemaNameGroup.Success && profileNameMatchGroup.Success && (schemaNameGroup.Value == settingsSchemaName) && (Path.GetFileName(profileNameMatchGroup.Value) == profileNameMatchGroup.Value))
                {
                    DoRestoreProfile(settingsSchemaName, profileNameMatchGroup.Value, oneEntry);
                }
            }
        }

        /// <summary>
        /// Only the description and the schema version are copied from the header; its schema and
        /// profile name just select the profile. A change forces a queued write, and a header equal
        /// to the current values writes nothing.
        /// </summary>
        public void SetProfileHeader(SettingsProfileHeader header)
        {
            CheckDisposedState();
            Guard.ArgumentNotNull(header, "header");
            bool changed = false;
            SettingsProfile profile = GetProfileOrThrow(header.SchemaName, header.ProfileName).Profile;

            if (profile.Description != header.ProfileDescription)
            {
                profile.Description = header.ProfileDescription;
                changed = true;
            }

            if (profile.SchemaVersion != header.ProfileVersion)
            {
                profile.SchemaVersion = header.ProfileVersion;
                changed = true;
            }

            if (changed)
            {
                PlanSavingProfile(profile, true);
            }
        }

        /// <summary>
        /// Updates the matching entry of the file model only; an unknown item name throws
        /// KeyNotFoundException. Without force, the write is queued only for direct-write profiles;
        /// otherwise the profile is just marked as pending until Save.
        /// </summary>
        public void SetSettingItem(SettingItem settingItem)
        {
            CheckDisposedState();
            Guard.ArgumentNotNull(settingItem, "settingItem");
            ProfileInfo profileInfo = GetProfileOrThrow(settingItem.SchemaName, settingItem.SettingsProfileName);
            SettingsProfile settingsProfile = profileInfo.Profile;
            if (!settingsProfile.SettingItemsSource.TryGetValue(settingItem.SettingItemName, out FileSettingItem settingItemToChange))
            {
                throw new KeyNotFoundException("Setting item with name " + settingItem.SettingItemName + " does not exist in profile " + settingItem.SettingsProfileName + " of schema " + settingItem.SchemaName);
            }

            settingItemToChange.Value = settingItem.Value;
            settingItemToChange.Comment = settingItem.Comment;
            PlanSavingProfile(settingsProfile);
        }

        /// <summary>
        /// Writes synchronously on the calling thread. Write failures are passed to the exception
        /// handler inside DoSaveProfile and do not reach the caller.
        /// </summary>
        public void Save(string settingsSchemaName, string settingsProfileName)
        {
            CheckDisposedState();
            ProfileInfo profileInfo = GetProfileOrThrow(settingsSchemaName, settingsProfileName);
            // This write takes the place of a queued one, which the writer, or Dispose, would do
            // again later from memory.
            lock (_profilesToSave)
            {
                _profilesToSave.Remove(profileInfo);
            }
            DoSaveProfile(profileInfo);
        }

        /// <summary>
        /// Writes each profile of the schema synchronously. The names come from
        /// GetAllKnownProfileNames and so include every file in the schema folder. Each of those
        /// profiles must be loaded: for one that is not, GetProfileOrThrow throws
        /// KeyNotFoundException when the lazy sequence reaches it, after the earlier profiles have
        /// been written.
        /// </summary>
        public void SaveAllProfiles(string settingsSchemaName)
        {
            CheckDisposedState();
            IEnumerable<ProfileInfo> profilesToSave = GetAllKnownProfileNames(settingsSchemaName).Select(settingsProfileName => GetProfileOrThrow(settingsSchemaName, settingsProfileName));
            foreach (ProfileInfo profileInfo in profilesToSave)
            {
                lock (_profilesToSave)
                {
                    _profilesToSave.Remove(profileInfo);
                }
                DoSaveProfile(profileInfo);
            }
        }

        /// <summary>
        /// Rereads the file and reports its content through ProfileHeaderInitialized and the update
        /// handle, even when this parser wrote it. The in-memory Profile and SettingItems are not
        /// replaced by this call.
        /// </summary>
        public void Cancel(string settingsSchemaName, string settingsProfileName)
        {
            CheckDisposedState();
            ProfileInfo profileInfo = GetProfileOrThrow(settingsSchemaName, settingsProfileName);
            DoForceLoadProfile(profileInfo);
        }

        /// <summary>
        /// After Dispose this returns without doing anything instead of throwing. Otherwise an
        /// unknown profile throws KeyNotFoundException. The file is deleted, and the profile is
        /// then dropped from memory and from both queues even if the deletion failed; file errors
        /// go to the exception handler.
        /// </summary>
        public void DeleteProfile(string settingsSchemaName, string settingsProfileName)
        {
            if (_isDisposing == 0)
            {
                ProfileInfo profileInfo = GetProfileOrThrow(settingsSchemaName, settingsProfileName);
                SettingsProfile profile = profileInfo.Profile;
                string profilePath = GetProfileFilePath(profile.SchemaName, profile.SettingsProfileName);
                // A write still queued for the profile would create the file again.
                lock (_profilesToSave)
                {
                    _profilesToSave.Remove(profileInfo);
                }
                try
                {
                    File.Delete(profilePath);
                    LoggingManager.CalviliaFrameworkLoggingApplicationHandler.Info("{0}.{1}: Settings profile '{2}' of schema '{3}' saved into file '{4}'", LOG_MESSAGE_PREFIX, "DoSaveProfile", profile.SettingsProfileName, profile.SchemaName, profilePath);
                }
                catch (IOException exception)
                {
                    ExceptionHandler.CaptureAsError(exception, string.Format(CultureInfo.CurrentCulture, "The settings profile with name {0} of schema {1} could not be saved due to file access.", profile.SettingsProfileName, profile.SchemaName));
                }
                catch (Exception exception)
                {
                    ExceptionHandler.CaptureAsError(exception, string.Format(CultureInfo.CurrentCulture, "The settings profile with name {0} of schema {1} could not be saved to file.", profile.SettingsProfileName, profile.SchemaName));
                }

                _profileListLock.EnterWriterLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
                try
                {
                    string profileKey = BuildProfileKey(settingsSchemaName, settingsProfileName);
                    LoadedProfileInfoItems.Remove(profileKey);
                }
                finally
                {
                    _profileListLock.ExitWriteLock();
                }

                // A reload queued by the file's last changes would find the file gone.
                lock (_profilesToRead)
                {
                    _profilesToRead.Remove(profileInfo);
                }
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only the first call gets past the exchange; any later or concurrent call returns at
            // once.
            if (Interlocked.CompareExchange(ref _isDisposing, 1, 0) != 0)
            {
                return;
            }

            if (disposing)
            {
                // The watcher goes first so that no new file events arrive while the workers shut
                // down. The lock is left to the garbage collector: a watcher event already under
                // way, or a worker past its join time, may still take it.
                ProfileFileWatcher.Dispose();
                // The signals wake both workers at once, so they see _isDisposing and leave their
                // loops. The writer gets 500 ms to flush what is still queued and the reader 100
                // ms. A thread still running after its timeout is not stopped by Join.
                _writerSignal.Set();
                _readerSignal.Set();
                _profileWriter.Join(500);
                _profileReader.Join(100);
            }
        }

        /// <summary>
        /// Invoked synchronously on the thread that built the header: a caller, the reader thread
        /// or a restore, in some cases while _profileListLock is held.
        /// </summary>
        protected virtual void RaiseProfileHeaderInitialized(SettingsProfileHeader e)
        {
            ProfileHeaderInitialized?.Invoke(this, e);
        }

        /// <summary>
        /// Key for LoadedProfileInfoItems; schema "Network" and profile "Default" give
        /// "Network-Default".
        /// </summary>
        private static string BuildProfileKey(string schemaName, string profileName)
        {
            return schemaName + "-" + profileName;
        }

        /// <summary>
        /// Used both below RootFolder and as the zip entry name, for example
        /// Network/Default.Profile.xml written with the platform separator.
        /// </summary>
        private static string GetProfileFileRelativePath(string schemaName, string profileName)
        {
            return Path.Combine(schemaName, profileName + "." + PROFILE_FILE_NAME_EXTENSION);
        }

        private static bool ProfileFileExists(string profileFilePath)
        {
            return File.Exists(profileFilePath);
        }

        /// <summary>
        /// Records the flag only for a schema seen for the first time; a later load with another
        /// directWrite value leaves the stored flag unchanged.
        /// </summary>
        private void InitSchemaIsDirectWriteList(string schemaName, bool directWrite)
        {
            lock (SchemaIsDirectWrite)
            {
                if (!SchemaIsDirectWrite.ContainsKey(schemaName))
                {
                    SchemaIsDirectWrite.Add(schemaName, directWrite);
                }
            }
        }

        private void CheckDisposedState()
        {
            if (_isDisposing != 0)
            {
                throw new ObjectDisposedException(nameof(ConfigurationSettingsProfileFileParser));
            }
        }

        /// <summary>
        /// With direct write or force, the profile goes into the writer's queue. FirstWriteRequest
        /// keeps the time of the burst's first request while LastWriteRequest moves forward, and
        /// together they drive the debounce in ProfileSaveWorker. The signal only wakes the writer,
        /// which still waits until the profile is due. An unknown profile throws
        /// KeyNotFoundException.
        /// </summary>
        private void PlanSavingProfile(SettingsProfile profile, bool force = false)
        {
            ProfileInfo profileInfo = GetProfileOrThrow(profile.SchemaName, profile.SettingsProfileName);
            if (profileInfo.DirectWrite || force)
            {
                DateTime now = DateTime.UtcNow;
                lock (_profilesToSave)
                {
                    if (profileInfo.FirstWriteRequest == DateTime.MaxValue)
                    {
                        profileInfo.FirstWriteRequest = now;
                    }

                    profileInfo.LastWriteRequest = now;
                    _profilesToSave.Add(profileInfo);
                    _writerSignal.Set();
                }
            }
            else
            {
                // Held as pending until Save; nothing is queued for the writer.
                lock (_profilesToSave)
                {
                    profileInfo.LastWriteRequest = DateTime.UtcNow;
                }
            }
        }

        private IEnumerable<SettingItem> DoGetSettingItems(string settingsSchemaName, string settingsProfileName)
        {
            ProfileInfo profileInfo = GetProfileOrThrow(settingsSchemaName, settingsProfileName);
            return profileInfo.SettingItems;
        }

        /// <summary>
        /// For a loaded profile, the archive entry is parsed and reported through
        /// ProfileHeaderInitialized and the update handle, and the file on disk is left as it is.
        /// For a profile that is not loaded, the entry bytes replace the file. An entry that
        /// ReadProfile cannot parse throws out of this method.
        /// </summary>
        private void DoRestoreProfile(string settingsSchemaName, string settingsProfileName, ZipArchiveEntry entry)
        {
            using (Stream entryDataStream = entry.Open())
            {
                _profileListLock.EnterReaderLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);

                try
                {
                    string profileKey = BuildProfileKey(settingsSchemaName, settingsProfileName);
                    string profileFilePath = GetProfileFilePath(settingsSchemaName, settingsProfileName);
                    if (LoadedProfileInfoItems.TryGetValue(profileKey, out ProfileInfo profileInfo))
                    {
                        SettingsProfile profile = ReadProfile(entryDataStream, out DateTime _, out Guid _, out bool _);
                        if (profile == null)
                        {
                            throw new InvalidDataException(string.Format(CultureInfo.CurrentCulture, "Could not read configuration profile {0} of schema {1} from file after external modification, the modified file has been replaced by current configuration.", profileInfo.Header.SchemaName,
                                profileInfo.Header.ProfileName));
                        }

                        // The name stored in the backup is replaced by the target name, which
                        // differs from it when restoring another profile's backup.
                        profile.SettingsProfileName = settingsProfileName;

                        var profileHeader = new SettingsProfileHeader(profile.SchemaName, profile.SettingsProfileName, profile.SchemaVersion)
                        {
                            ProfileDescription = profile.Description
                        };

                        RaiseProfileHeaderInitialized(profileHeader);
                        profileInfo.UpdateNotificationHandle.RaiseProfileContentUpdated(profile.SettingItems.Select(oneItem => new LoadedSettingItem(oneItem.SettingItemName, oneItem.Value, oneItem.Comment)));
                    }
                    else
                    {
                        using (FileStream profileFile = FileFaultHandler.OpenFileExclusive(profileFilePath, Constants.FILE_ACCESS_TIMEOUT, FileMode.Create, FileAccess.Write))
                        {
                            entryDataStream.CopyTo(profileFile);
                        }
                    }

                    LoggingManager.CalviliaFrameworkLoggingApplicationHandler.Info("{0}.{1}: Settings profile '{2}' of schema '{3}' restored from backup into file '{4}'", LOG_MESSAGE_PREFIX, "DoRestoreProfile", settingsProfileName, settingsSchemaName, profileFilePath);
                }
                finally
                {
                    _profileListLock.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Each pass takes the due profiles out of _profilesToRead under its lock and resets their
        /// read timestamps. It then loads them outside the lock, so watcher events can keep queuing
        /// meanwhile. The wait is 100 ms while entries remain and 500 ms otherwise, shorter when
        /// signalled. Reloads still queued at Dispose are dropped.
        /// </summary>
        private void ProfileLoadWorker()
        {
            while (_isDisposing == 0)
            {
                DateTime now = DateTime.UtcNow;
                var profilesToLoad = new List<ProfileInfo>();
                lock (_profilesToRead)
                {
                    foreach (var oneProfileToLoad in _profilesToRead)
                    {
                        TimeSpan timeSinceLastReadRequest = now - oneProfileToLoad.LastReadRequest;
                        TimeSpan timeSinceFirstReadRequest = now - oneProfileToLoad.FirstReadRequest;
                        if ((timeSinceLastReadRequest > _profileWriteDebounceDelay) || timeSinceFirstReadRequest > _profileWriteMaxWithholdPeriod)
                        {
                            profilesToLoad.Add(oneProfileToLoad);
                        }
                    }

                    foreach (var oneProfileToPull in profilesToLoad)
                    {
                        _profilesToRead.Remove(oneProfileToPull);
                        oneProfileToPull.LastReadRequest = DateTime.MaxValue;
                        oneProfileToPull.FirstReadRequest = DateTime.MaxValue;
                    }
                }

                foreach (var oneProfileToLoad in profilesToLoad)
                {
                    DoLoadProfile(oneProfileToLoad);
                }

                _readerSignal.WaitOne(_profilesToRead.Count > 0
                    ? 100
                    : 500);
            }
        }

        /// <summary>
        /// Works like ProfileLoadWorker on _profilesToSave. A profile queued again while it is
        /// being written goes back into the set and is written on a later pass.
        /// </summary>
        private void ProfileSaveWorker()
        {
            while (_isDisposing == 0)
            {
                DateTime now = DateTime.UtcNow;
                var profilesToWrite = new List<ProfileInfo>();
                lock (_profilesToSave)
                {
                    foreach (var oneProfileToSave in _profilesToSave)
                    {
                        TimeSpan timeSinceLastWriteRequest = now - oneProfileToSave.LastWriteRequest;
                        TimeSpan timeSinceFirstWriteRequest = now - oneProfileToSave.FirstWriteRequest;
                        if ((timeSinceLastWriteRequest > _profileWriteDebounceDelay) || timeSinceFirstWriteRequest > _profileWriteMaxWithholdPeriod)
                        {
                            profilesToWrite.Add(oneProfileToSave);
                        }
                    }

                    foreach (var oneProfileToPull in profilesToWrite)
                    {
                        _profilesToSave.Remove(oneProfileToPull);
                        oneProfileToPull.LastWriteRequest = DateTime.MaxValue;
                        oneProfileToPull.FirstWriteRequest = DateTime.MaxValue;
                    }
                }

                foreach (var oneProfileToWrite in profilesToWrite)
                {
                    DoSaveProfile(oneProfileToWrite);
                }

                _writerSignal.WaitOne(_profilesToSave.Count > 0
                    ? 100
                    : 500);
            }

            // write all settings after service is un requested to exit
            foreach (var oneProfileToSave in _profilesToSave)
            {
                DoSaveProfile(oneProfileToSave);
            }
        }

        private void DoSaveProfile(ProfileInfo profileInfo)
        {
            SettingsProfile profile = profileInfo.Profile;
            string profileFilePath = GetProfileFilePath(profile.SchemaName, profile.SettingsProfileName);
            try
            {
                Directory.CreateDirectory(GetSchemaProfilesFolder(profile.SchemaName));
                string fileHashString;
                string stringData;

                // The payload is built in memory first, so the hash is computed over exactly the
                // bytes later written after the metadata line. Fragment conformance writes it
                // without an XML declaration.
                using (var textWriter = new StringWriter(CultureInfo.InvariantCulture))
                {
                    using (XmlWriter xmlWriter = XmlWriter.Create(textWriter, new XmlWriterSettings
                           {
                               Indent = true,
                               CloseOutput = false,
                               ConformanceLevel = ConformanceLevel.Fragment
                           }))
                    {
                        xmlWriter.WriteComment("With great power comes great responsibility: manual changes made to this file may break the entire configuration, so make" + Environment.NewLine +
                            " sure this remains valid xml and only change values and comments (not the list of items or their names themselves).");
                        ProfileSerializer.WriteObject(xmlWriter, profile);
                    }

                    stringData = textWriter.ToString();
                }

                // UTF-8 without a byte-order mark. ReadProfile hashes the text after the metadata
                // line with the same encoding, so the two must stay alike for hashValid to hold.
                byte[] byteData = new UTF8Encoding(false).GetBytes(stringData);
                using (MD5 md5Hash = MD5.Create())
                {
                    fileHashString = md5Hash.ComputeStringHash(byteData);
                }

                // Local time cut to whole milliseconds, so 10:15:30.1234567 becomes
                // 10:15:30.1230000. The same value goes into the file and into LastWritten, and
                // DoLoadProfile compares the two for equality.
                DateTime lastWritten = DateTime.Now;
                lastWritten = lastWritten.AddTicks(-(lastWritten.Ticks % TimeSpan.TicksPerMillisecond));

                // FileMode.Create truncates an existing file. The metadata comment, a line break
                // and the payload bytes are written in that order, and ReadProfile skips one line
                // and parses the next as metadata, so this layout and the reader must change
                // together.
                using (FileStream stream = FileFaultHandler.OpenFileExclusive(profileFilePath, Constants.FILE_ACCESS_TIMEOUT, FileMode.Create, FileAccess.ReadWrite))
                {
                    using (XmlWriter xmlWriter = XmlWriter.Create(stream, new XmlWriterSettings
                           {
                               Indent = true,
                               CloseOutput = false
                           }))
                    {
                        xmlWriter.WriteComment(string.Format(CultureInfo.InvariantCulture, PARSER_METADATA_FORMAT, fileHashString, lastWritten.ToString("O", CultureInfo.InvariantCulture), ParserIdentifier)); 
                    }

                    var lineBreak = Encoding.UTF8.GetBytes(Environment.NewLine);
                    stream.Write(lineBreak, 0, lineBreak.Length);

                    stream.Write(byteData, 0, byteData.Length);
                    // The pending markers are cleared only after the bytes are written; after a
                    // failed Save they keep their values and the profile still counts as pending.
                    profileInfo.LastWritten = lastWritten;
                    profileInfo.LastWriteRequest = DateTime.MaxValue;
                    profileInfo.FirstWriteRequest = DateTime.MaxValue;
                }

                LoggingManager.CalviliaFrameworkLoggingApplicationHandler.Info("{0}.{1}: Settings profile '{2}' of schema '{3}' saved into file '{4}'", LOG_MESSAGE_PREFIX, "DoSaveProfile", profile.SettingsProfileName, profile.SchemaName, profileFilePath);
            }
            catch (IOException exception)
            {
                ExceptionHandler.CaptureAsError(exception, string.Format(CultureInfo.CurrentCulture, "The settings profile with name {0} of schema {1} could not be saved due to file access.", profile.SettingsProfileName, profile.SchemaName));
            }
            catch (Exception exception)
            {
                ExceptionHandler.CaptureAsError(exception, string.Format(CultureInfo.CurrentCulture, "The settings profile with name {0} of schema {1} could not be saved to file.", profile.SettingsProfileName, profile.SchemaName));
            }

            // Raised after every attempt, including one whose error was captured above.
            profileInfo.UpdateNotificationHandle.RaiseProfileSaved();
        }

        /// <summary>
        /// Sets LastWritten to the untruncated current time, which sets it apart from the
        /// millisecond-truncated time stored in the file. The time comparison in DoLoadProfile then
        /// fails, and the content is reported even for a file this parser wrote.
        /// </summary>
        private void DoForceLoadProfile(ProfileInfo info)
        {
            info.LastWritten = DateTime.Now;
            DoLoadProfile(info);
        }

        private void DoLoadProfile(ProfileInfo info)
        {
            if (_isDisposing == 0)
            {
                var profileFilePath = GetProfileFilePath(info.Header.SchemaName, info.Header.ProfileName);

                try
                {
                    SettingsProfile profile = ReadProfile(profileFilePath, out DateTime lastWritten, out Guid writerGuid, out bool hashValid);

                    if (profile == null)
                    {
                        throw new InvalidDataException(string.Format(CultureInfo.CurrentCulture, "Could not read configuration profile {0} of schema {1} from file after external modification, the modified file has been replaced by current configuration.", info.Header.SchemaName,
                            info.Header.ProfileName));
                    }

                    profile.SettingsProfileName = info.Header.ProfileName;
                    // Content is reported only when the file is not exactly this instance's last
                    // write, that is on a hash mismatch, on a different write time or on another
                    // parser's GUID. A reload set off by this parser's own save passes all three
                    // checks and raises nothing.
                    if (!hashValid || (lastWritten != info.LastWritten) || (writerGuid != ParserIdentifier))
                    {
                        var profileHeader = new SettingsProfileHeader(profile.SchemaName, profile.SettingsProfileName, profile.SchemaVersion)
                        {
                            ProfileDescription = profile.Description
                        };

                        RaiseProfileHeaderInitialized(profileHeader);
                        info.UpdateNotificationHandle.RaiseProfileContentUpdated(profile.SettingItems.Select(oneItem => new LoadedSettingItem(oneItem.SettingItemName, oneItem.Value, oneItem.Comment)));
                        LoggingManager.CalviliaFrameworkLoggingApplicationHandler.Info("{0}.{1}: Settings profile '{2}' of schema '{3}' loaded from file '{4}'", LOG_MESSAGE_PREFIX, "DoLoadProfile", profile.SettingsProfileName, profile.SchemaName, profileFilePath);
                    }
                }
                catch (Exception exception)
                {
                    ExceptionHandler.CaptureAsError(exception, "An error has occurred while reading a file modified from outside the program." + "The file change has been ignored. File: " + profileFilePath);
                }
            }
        }


        private string GetProfileFilePath(string schemaName, string profileName)
        {
            return Path.Combine(RootFolder.FullName, GetProfileFileRelativePath(schemaName, profileName));
        }

        private ProfileInfo GetProfileOrThrow(string schemaName, string profileName)
        {
            var profileInfo = GetProfile(schemaName, profileName);
            if (profileInfo == null)
            {
                throw new KeyNotFoundException("Profile with name " + profileName + " was not found for schema " + schemaName);
            }

            return profileInfo;
        }

        /// <summary>
        /// Returns null for an unknown key. The read lock covers only the lookup, so the returned
        /// object may be removed from the map right afterwards.
        /// </summary>
        private ProfileInfo GetProfile(string schemaName, string profileName)
        {
            _profileListLock.EnterReaderLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
            try
            {
                string profileKey = BuildProfileKey(schemaName, profileName);
                if (!LoadedProfileInfoItems.TryGetValue(profileKey, out ProfileInfo profileInfo))
                {
                    return null;
                }

                return profileInfo;
            }
            finally
            {
                _profileListLock.ExitReadLock();
            }
        }


        private string GetSchemaProfilesFolder(string schemaName)
        {
            return Path.Combine(RootFolder.FullName, schemaName);
        }

        /// <summary>
        /// Reads the file if one exists, or else starts an empty profile for the schema. Only the
        /// schema folder is created; no file is written here. The requested profile name replaces
        /// the stored one, and each SettingItem keeps a reference to the same SettingsProfile.
        /// </summary>
        private ProfileInfo LoadOrCreateProfile(string schemaName, string profileName, bool directWrite)
        {
            var profileFilePath = GetProfileFilePath(schemaName, profileName);
            Directory.CreateDirectory(GetSchemaProfilesFolder(schemaName));
            SettingsProfile profile = ReadProfile(profileFilePath, out DateTime _, out Guid _, out bool _);

            if (profile == null)
            {
                profile = new SettingsProfile
                {
                    SchemaName = schemaName,
                    ApplicationName = ExecutingAssemblyNameCache.ExecutingAssemblyName
                };
            }

            profile.SettingsProfileName = profileName;
            var profileHeader = new SettingsProfileHeader(profile.SchemaName, profile.SettingsProfileName, profile.SchemaVersion)
            {
                ProfileDescription = profile.Description
            };

            RaiseProfileHeaderInitialized(profileHeader);
            var updateNotificationHandle = new ProfileUpdateNotificationHandle(profileHeader);
            List<SettingItem> settingItems = profile.SettingItems.Select(fileSettingItem => new SettingItem
            {
                Value = fileSettingItem.Value,
                Comment = fileSettingItem.Comment,
                SettingItemName = fileSettingItem.SettingItemName,
                SettingsProfile = profile
            }).ToList();

            // All request timestamps start at MaxValue, meaning nothing is pending. LastWritten
            // keeps its default value until the first save.
            var ret = new ProfileInfo
            {
                Profile = profile,
                Header = profileHeader,
                UpdateNotificationHandle = updateNotificationHandle,
                SettingItems = settingItems,
                DirectWrite = directWrite,
                LastWriteRequest = DateTime.MaxValue,
                FirstWriteRequest = DateTime.MaxValue,
                LastReadRequest = DateTime.MaxValue,
                FirstReadRequest = DateTime.MaxValue
            };

            InitSchemaIsDirectWriteList(profile.SchemaName, directWrite);

            return ret;
        }

        /// <summary>
        /// A missing file gives null with MinValue, Guid.Empty and hashValid false; an existing
        /// file is opened through FileFaultHandler and parsed by the stream overload.
        /// </summary>
        private SettingsProfile ReadProfile(string profileFilePath, out DateTime lastWritten, out Guid writerGuid, out bool hashValid)
        {
            SettingsProfile fileContent;
            if (ProfileFileExists(profileFilePath))
            {
                using (FileStream profileFile = FileFaultHandler.OpenFileExclusive(profileFilePath, Constants.FILE_ACCESS_TIMEOUT, FileMode.Open, FileAccess.Read))
                {
                    fileContent = ReadProfile(profileFile, out lastWritten, out writerGuid, out hashValid);
                }
            }
            else
            {
                lastWritten = DateTime.MinValue;
                writerGuid = Guid.Empty;
                hashValid = false;
                return null;
            }

            return fileContent;
        }

        private SettingsProfile ReadProfile(Stream profileStream, out DateTime lastWritten, out Guid writerGuid, out bool hashValid)
        {
            SettingsProfile fileContent;
            using (MemoryStream memoryStream = new MemoryStream())
            {
                // The content is copied into memory so it can be read twice: once as text for the
                // metadata and the hash, and once as XML for deserialization.
                profileStream.CopyTo(memoryStream);
                memoryStream.Position = 0;

                // The byte-order mark is detected and skipped, and leaveOpen keeps memoryStream
                // usable after the reader is disposed.
                using (StreamReader streamReader = new StreamReader(memoryStream, Encoding.UTF8, true, 1024, true))
                {
                    // A file with fewer than two lines, a second line that does not match
                    // MetadataRegex, or an unparsable date or GUID throws InvalidDataException.
                    _ = streamReader.ReadLine(); // discard first part of settings profile
                    var metadataLine = streamReader.ReadLine(); // read second part of settings profile

                    if (metadataLine == null)
                    {
                        throw new InvalidDataException("The settings profile file was not in the expected format.");
                    }

                    // parse and check hash
                    Match metadataMatch = MetadataRegex.Match(metadataLine);
                    if (!metadataMatch.Success || !DateTime.TryParse(metadataMatch.Groups["date"].Value, out lastWritten) || !Guid.TryParse(metadataMatch.Groups["guid"].Value, out writerGuid))
                    {
                        throw new InvalidDataException("The settings profile file was not in the expected format.");
                    }

                    string fileHashString = metadataMatch.Groups["hash"].Value;
                    // The hash covers everything after the metadata line, read as text and encoded
                    // back to UTF-8. A mismatch only sets hashValid to false and does not stop
                    // deserialization.
                    byte[] byteData = new UTF8Encoding(false).GetBytes(streamReader.ReadToEnd());
                    using (MD5 md5Hash = MD5.Create())
                    {
                        string hash = md5Hash.ComputeStringHash(byteData);
                        hashValid = (hash == fileHashString);
                    }
                }

                // Then deserialize
                memoryStream.Position = 0;
                // Reading restarts at the beginning of the buffered content. A root object of
                // another type gives null through the as cast.
                using (var xmlReader = XmlReader.Create(memoryStream, new XmlReaderSettings
                       {
                           ConformanceLevel = ConformanceLevel.Fragment,
                           CloseInput = false
                       }))
                {
                    fileContent = ProfileSerializer.ReadObject(xmlReader) as SettingsProfile;
                }
            }

            return fileContent;
        }

        /// <summary>
        /// For a loaded profile the change is only queued; the reader thread loads it after the
        /// debounce, so a burst of change events from one save yields one reload. This includes
        /// events caused by this parser's own writes, which DoLoadProfile then ignores. The file of
        /// a profile that is not loaded is reported as added once it can be opened for reading.
        /// </summary>
        private void UpdateProfileAfterFileChanged(object sender, FileSystemEventArgs args)
        {
            if (_isDisposing == 0)
            {
                string profileFilePath = args.FullPath;
                try
                {
                    Match profileFileNameMatch = ProfileFileNameExpression.Match(profileFilePath);
                    Group schemaNameGroup = profileFileNameMatch.Groups[EXPRESSION_GROUP_SCHEMA_NAME];
                    Group profileNameGroup = profileFileNameMatch.Groups[EXPRESSION_GROUP_PROFILE_NAME];
                    if (schemaNameGroup.Success && profileNameGroup.Success)
                    {
                        string schemaName = schemaNameGroup.Value;
                        string profileName = profileNameGroup.Value;
                        string profileKey = BuildProfileKey(schemaName, profileName);
                        ProfileInfo profile;
                        bool isKnownProfile;
                        _profileListLock.EnterReadLock();
                        try
                        {
                            isKnownProfile = LoadedProfileInfoItems.TryGetValue(profileKey, out profile);
                        }
                        finally
                        {
                            _profileListLock.ExitReadLock();
                        }

                        if (isKnownProfile)
                        {
                            DateTime now = DateTime.UtcNow;
                            lock (_profilesToRead)
                            {
                                if (profile.FirstReadRequest == DateTime.MaxValue)
                                {
                                    profile.FirstReadRequest = now;
                                }

                                profile.LastReadRequest = now;
                                _profilesToRead.Add(profile);
                                _readerSignal.Set();
                            }
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(schemaName) && !string.IsNullOrEmpty(profileName) && !string.IsNullOrEmpty(profileFilePath))
                            {
                                RaiseNewProfileAddedEvent(schemaName, profileName, profileFilePath);
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    ExceptionHandler.CaptureAsError(exception, $"An error has occurred while reading a file modified from outside the program. The file change has been ignored. File: {profileFilePath}");
                }
            }
        }

        /// <summary>
        /// Only files of profiles not in memory are reported, and only if FileIsReady can open
        /// them. For a file still held by its writer nothing is raised here, though its later
        /// change event can report it.
        /// </summary>
        private void HandleNewProfileFileCreated(object sender, FileSystemEventArgs args)
        {
            if (_isDisposing == 0)
            {
                string profileFilePath = args.FullPath;
                try
                {
                    Match profileFileNameMatch = ProfileFileNameExpression.Match(profileFilePath);
                    Group schemaNameGroup = profileFileNameMatch.Groups[EXPRESSION_GROUP_SCHEMA_NAME];
                    Group profileNameGroup = profileFileNameMatch.Groups[EXPRESSION_GROUP_PROFILE_NAME];
                    if (schemaNameGroup.Success && profileNameGroup.Success)
                    {
                        string schemaName = schemaNameGroup.Value;
                        string profileName = profileNameGroup.Value;
                        string profileKey = BuildProfileKey(schemaName, profileName);
                        bool isUnknownProfile = false;
                        _profileListLock.EnterReaderLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
                        try
                        {
                            isUnknownProfile = !LoadedProfileInfoItems.ContainsKey(profileKey);
                        }
                        finally
                        {
                            _profileListLock.ExitReadLock();
                        }

                        if (isUnknownProfile)
                        {
                            RaiseNewProfileAddedEvent(schemaName, profileName, profileFilePath);
                        }
                    }
                }
                catch (Exception exception)
                {
                    ExceptionHandler.CaptureAsError(exception, $"An error has occurred while handling the newly created file from outside the program. File: {profileFilePath}");
                }
            }
        }

        /// <summary>
        /// A loaded profile is removed from memory before ExistingProfileDeleted is raised, so its
        /// in-memory edits are dropped; deleting the file of a profile that is not loaded raises
        /// nothing.
        /// </summary>
        private void HandleExistingProfileFileDeleted(object sender, FileSystemEventArgs args)
        {
            if (_isDisposing == 0)
            {
                string profileFilePath = args.FullPath;
                try
                {
                    Match profileFileNameMatch = ProfileFileNameExpression.Match(profileFilePath);
                    Group schemaNameGroup = profileFileNameMatch.Groups[EXPRESSION_GROUP_SCHEMA_NAME];
                    Group profileNameGroup = profileFileNameMatch.Groups[EXPRESSION_GROUP_PROFILE_NAME];
                    if (schemaNameGroup.Success && profileNameGroup.Success)
                    {
                        string schemaName = schemaNameGroup.Value;
                        string profileName = profileNameGroup.Value;
                        string profileKey = BuildProfileKey(schemaName, profileName);
                        bool removedKnownProfile = false;
                        _profileListLock.EnterWriterLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
                        try
                        {
                            if (LoadedProfileInfoItems.TryGetValue(profileKey, out ProfileInfo _))
                            {
                                LoadedProfileInfoItems.Remove(profileKey);
                                removedKnownProfile = true;
                            }
                            else
                            {
                                removedKnownProfile = false;
                            }
                        }
                        finally
                        {
                            _profileListLock.ExitWriteLock();
                        }

                        if (removedKnownProfile)
                        {
                            RaiseExistingProfileDeletedEvent(schemaName, profileName);
                        }
                    }
                }
                catch (Exception exception)
                {
                    ExceptionHandler.CaptureAsError(exception, $"An error has occurred while handling the deletion of file from outside the program. File: {profileFilePath}");
                }
            }
        }

        private void HandleExistingProfileFileRenamed(object sender, RenamedEventArgs args)
        {
            // A rename is handled as a deletion of the old name followed by a change of the new
            // one: a file renamed onto a loaded profile (an editor replacing the file) reloads it,
            // any other is reported as added.
            var deleteArgs = new FileSystemEventArgs(WatcherChangeTypes.Deleted, Path.GetDirectoryName(args.OldFullPath), Path.GetFileName(args.OldFullPath));
            var changeArgs = new FileSystemEventArgs(WatcherChangeTypes.Changed, Path.GetDirectoryName(args.FullPath), Path.GetFileName(args.FullPath));
            // Both halves go through the file name expression, so a rename to or from a name
            // without the profile suffix is handled only on the side that still matches.
            HandleExistingProfileFileDeleted(sender, deleteArgs);
            UpdateProfileAfterFileChanged(sender, changeArgs);
        }

        /// <summary>
        /// Nothing is raised while the file cannot yet be opened for reading.
        /// </summary>
        private void RaiseNewProfileAddedEvent(string schemaName, string profileName, string filePath)
        {
            if (FileIsReady(filePath))
            {
                var e = new ProfileAddedEventArgs(schemaName, profileName);
                NewProfileAdded?.Invoke(this, e);
            }
        }

        private void RaiseExistingProfileDeletedEvent(string schemaName, string profileName)
        {
            var e = new ProfileDeletedEventArgs(schemaName, profileName);
            ExistingProfileDeleted?.Invoke(this, e);
        }

        /// <summary>
        /// Opening with FileShare.Read fails while another process holds the file for writing. Only
        /// IOException counts as not ready; other exceptions, such as UnauthorizedAccessException,
        /// pass to the calling handler's catch.
        /// </summary>
        private static bool FileIsReady(string path)
        {
            try
            {
                using FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }
    }
}
