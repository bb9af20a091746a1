using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using DradeZa.Calvilia.Base.Configuration.Interface;
using DradeZa.Calvilia.Base.Configuration.Model;
using DradeZa.Calvilia.Base.Configuration.Model.Mutation;
using DradeZa.Calvilia.Base.Configuration.Parser;
using DradeZa.Calvilia.Base.Logging.Interface;
using DradeZa.Calvilia.Base.Utility;

namespace DradeZa.Calvilia.Base.Configuration.Handler
{
    /// <summary>
    /// Handling of a single settings profile of a schema: a layer over the profile parser that
    /// loads or creates the profile, attaches the schema's definitions to its setting items,
    /// applies upgrades and values reloaded from the backing store, and writes value changes
    /// through the parser (at once with <see cref="DirectWrite"/>, otherwise on <see cref="Save"/>).
    /// </summary>
    public class ConfigurationSettingsProfileHandler : IConfigurationSettingsProfileHandler
    {
        private static readonly string LOG_MESSAGE_PREFIX = $"{typeof(ConfigurationSettingsProfileHandler).Namespace}: ConfigurationSettingsProfileHandler";

        private readonly Action<ConfigurationSettingsProfileHandler, SettingsProfileHeader, IEnumerable<LoadedSettingItem>> _upgradeCallback;

        /// <summary>
        /// Items whose events this handler listens to, so each is attached once.
        /// </summary>
        private readonly HashSet<SettingItem> _attachedItems = new HashSet<SettingItem>();

        private bool _directWrite;

        /// <summary>
        /// Raised once for each setting item whose value changed, whether set through this handler,
        /// on the item itself, or reloaded from the backing store.
        /// </summary>
        public event EventHandler<SettingItemChangedEventArgs> ValueChanged;

        /// <summary>
        /// Gets the name of the schema the profile belongs to.
        /// </summary>
        public string SchemaName { get; }

        /// <summary>
        /// Gets the name of the settings profile.
        /// </summary>
        public string SettingsProfileName { get; }

        private IConfigurationSettingsProfileParser SettingsProfileParser { get; }

        private ILoggingManager LoggingManager { get; }

        /// <summary>
        /// Gets the setting item with the given name.
        /// </summary>
        public SettingItem this[string settingItemName] => GetSettingItem(settingItemName);

        /// <summary>
        /// Gets or sets whether value changes are written to the backing store at once. The parser
        /// keeps this flag per schema, so it applies to all loaded profiles of the schema.
        /// </summary>
        public bool DirectWrite
        {
            get => _directWrite;
            set
            {
                _directWrite = value;
                SettingsProfileParser.SetDirectWrite(SchemaName, value);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationSettingsProfileHandler"/> class;
        /// <see cref="Initialize"/> loads the profile.
        /// </summary>
        /// <param name="schemaName">Name of the schema.</param>
        /// <param name="settingsProfileName">Name of the settings profile.</param>
        /// <param name="settingsProfileParser">The parser that stores the profile.</param>
        /// <param name="upgradeCallback">Called with the reloaded content whenever the backing store changed.</param>
        /// <param name="loggingManager">The logging manager.</param>
        public ConfigurationSettingsProfileHandler(string schemaName, string settingsProfileName, IConfigurationSettingsProfileParser settingsProfileParser, Action<ConfigurationSettingsProfileHandler, SettingsProfileHeader, IEnumerable<LoadedSettingItem>> upgradeCallback, ILoggingManager loggingManager)
        {
            Guard.ArgumentNotNullOrWhiteSpace(schemaName, nameof(schemaName));
            Guard.ArgumentNotNullOrWhiteSpace(settingsProfileName, nameof(settingsProfileName));
            Guard.ArgumentNotNull(settingsProfileParser, nameof(settingsProfileParser));
            Guard.ArgumentNotNull(upgradeCallback, nameof(upgradeCallback));
            Guard.ArgumentNotNull(loggingManager, nameof(loggingManager));

            SchemaName = schemaName;
            SettingsProfileName = settingsProfileName;
            SettingsProfileParser = settingsProfileParser;
            _upgradeCallback = upgradeCallback;
            LoggingManager = loggingManager;
        }

        /// <summary>
        /// Loads the profile, or creates it in memory, and starts listening to reloads of it.
        /// </summary>
        /// <param name="directWrite">Initial value of <see cref="DirectWrite"/>.</param>
        /// <returns>The profile as loaded, before any upgrade.</returns>
        public LoadedProfileData Initialize(bool directWrite)
        {
            Trace(nameof(Initialize));
            _directWrite = directWrite;
            var data = SettingsProfileParser.GetOrLoadOrCreateProfile(SchemaName, SettingsProfileName, directWrite);
            data.UpdateNotificationHandle.ProfileContentUpdated += UpdateNotificationHandleOnProfileContentUpdated;
            return data;
        }

        /// <summary>
        /// Gets a snapshot of all setting items of the profile.
        /// </summary>
        public IEnumerable<SettingItem> GetAllSettingItems()
        {
            return SettingsProfileParser.GetAllSettingItems(SchemaName, SettingsProfileName).ToList();
        }

        /// <summary>
        /// Gets the setting item with the given name.
        /// </summary>
        /// <exception cref="KeyNotFoundException">If the profile has no such item.</exception>
        public SettingItem GetSettingItem(string settingItemName)
        {
            Guard.ArgumentNotNullOrWhiteSpace(settingItemName, nameof(settingItemName));
            return SettingsProfileParser.GetSettingItem(SchemaName, SettingsProfileName, settingItemName);
        }

        ISettingItem IConfigurationSettingsProfileHandler.GetSettingItem(string settingItemName)
        {
            return GetSettingItem(settingItemName);
        }

        /// <summary>
        /// Gets the setting items that carry all of the given tags.
        /// </summary>
        public IEnumerable<SettingItem> GetSettingItemsByTags(IEnumerable<string> tags)
        {
            Guard.ArgumentNotNull(tags, nameof(tags));
            return SettingsProfileParser.GetSettingItemsByTags(SchemaName, SettingsProfileName, tags);
        }

        /// <summary>
        /// Gets the current value of a setting item.
        /// </summary>
        public string GetValue(string settingItemName)
        {
            return GetSettingItem(settingItemName).Value;
        }

        /// <summary>
        /// Sets a new value on a setting item; <see cref="ValueChanged"/> is raised when it differs.
        /// </summary>
        public void SetValue(string settingItemName, string newValue)
        {
            Trace(nameof(SetValue), new KeyValuePair<string, string>("settingItemName", settingItemName));
            GetSettingItem(settingItemName).Value = newValue;
        }

        /// <summary>
        /// Writes all values of the profile to the backing store.
        /// </summary>
        public void Save()
        {
            Trace(nameof(Save));
            SettingsProfileParser.Save(SchemaName, SettingsProfileName);
        }

        /// <summary>
        /// Drops unsaved changes: the values are reloaded from the backing store.
        /// </summary>
        public void Cancel()
        {
            Trace(nameof(Cancel));
            SettingsProfileParser.Cancel(SchemaName, SettingsProfileName);
        }

        /// <summary>
        /// Brings the profile in line with the schema: obsolete items are removed, missing ones
        /// added, each item gets its definition and the given value and comment, and the profile
        /// takes the schema version. A changed profile is written at once.
        /// </summary>
        /// <param name="schemaVersion">The current version of the schema.</param>
        /// <param name="header">The header of the loaded profile.</param>
        /// <param name="validatedSettingItems">The items as they are to be, each with its definition.</param>
        /// <param name="changed">Whether items were added or removed against the loaded ones.</param>
        /// <param name="isInitialUpgrade">Whether the profile has just been loaded or created.</param>
        internal void UpgradeFromPreloaded(string schemaVersion, SettingsProfileHeader header, IEnumerable<ValidatedLoadedSettingItem> validatedSettingItems, bool changed, bool isInitialUpgrade)
        {
            Trace(nameof(UpgradeFromPreloaded), new KeyValuePair<string, string>("isInitialUpgrade", isInitialUpgrade.ToString()));
            var validatedItems = validatedSettingItems.ToList();
            var currentItems = GetAllSettingItems();

            foreach (var obsoleteItem in currentItems.Where(oneItem => validatedItems.All(oneValidated => oneValidated.LoadedSettingItem.SettingItemName != oneItem.SettingItemName)))
            {
                DetachSettingItem(obsoleteItem);
                SettingsProfileParser.RemoveObsoleteSettingItem(SchemaName, SettingsProfileName, obsoleteItem.SettingItemName);
            }

            foreach (var validatedItem in validatedItems)
            {
                var loadedItem = validatedItem.LoadedSettingItem;
                var settingItem = currentItems.FirstOrDefault(oneItem => oneItem.SettingItemName == loadedItem.SettingItemName)
                                  ?? SettingsProfileParser.CreateMissingSettingItem(SchemaName, SettingsProfileName, loadedItem);
                settingItem.SettingItemDefinition = validatedItem.SettingItemDefinition;
                AttachSettingItem(settingItem);
                // Value first: its setter may clear a default comment, the loaded comment then wins,
                // so the item ends exactly as loaded.
                settingItem.Value = loadedItem.Value;
                settingItem.Comment = loadedItem.Comment;
            }

            header.ProfileVersion = schemaVersion;
            SettingsProfileParser.SetProfileHeader(header);

            if (changed)
            {
                Save();
            }
        }

        private void AttachSettingItem(SettingItem settingItem)
        {
            lock (_attachedItems)
            {
                if (_attachedItems.Add(settingItem))
                {
                    settingItem.PropertyChanged += SettingItemOnPropertyChanged;
                    settingItem.SerializedPropertyChanged += SettingItemOnSerializedPropertyChanged;
                }
            }
        }

        private void DetachSettingItem(SettingItem settingItem)
        {
            lock (_attachedItems)
            {
                if (_attachedItems.Remove(settingItem))
                {
                    settingItem.PropertyChanged -= SettingItemOnPropertyChanged;
                    settingItem.SerializedPropertyChanged -= SettingItemOnSerializedPropertyChanged;
                }
            }
        }

        private void SettingItemOnSerializedPropertyChanged(object sender, EventArgs e)
        {
            // The parser copies value and comment into the profile it writes, and plans the write
            // when direct write is on.
            SettingsProfileParser.SetSettingItem((SettingItem)sender);
        }

        private void SettingItemOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SettingItem.Value))
            {
                ValueChanged?.Invoke(this, new SettingItemChangedEventArgs((SettingItem)sender));
            }
        }

        private void UpdateNotificationHandleOnProfileContentUpdated(object sender, ProfileLoadedEventArgs e)
        {
            // The schema handler validates the reloaded items against its definitions and calls
            // UpgradeFromPreloaded with the result.
            _upgradeCallback(this, e.ProfileHeader, e.LoadedSettingItems.ToList());
        }

        private void Trace(string methodName, params KeyValuePair<string, string>[] values)
        {
            var logValues = new List<KeyValuePair<string, string>>
                            {
                                new KeyValuePair<string, string>("schemaName", SchemaName),
                                new KeyValuePair<string, string>("settingsProfileName", SettingsProfileName)
                            };
            logValues.AddRange(values);
            LoggingManager.CalviliaFrameworkLoggingTraceHandler.Message(logValues, "{0}.{1}", LOG_MESSAGE_PREFIX, methodName);
        }
    }
}
