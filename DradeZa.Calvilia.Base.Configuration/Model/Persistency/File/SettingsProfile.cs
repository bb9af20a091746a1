using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace DradeZa.Calvilia.Base.Configuration.Model.Persistency.File
{
    /// <summary>
    /// Represents a Settings 'PROFILE'
    /// </summary>
    /// <remarks>
    /// Instances of this class are created when configuration files are loaded and parsed
    /// </remarks>
    [DataContract(Name = "configurationProfile", Namespace = "http://schemas.example/Configuration/ConfigurationProfile.xsd")]
    internal class SettingsProfile
    {
        /// <summary>
        /// Gets or sets the name of the application (or component) that this profile is targeting on
        /// </summary>
        [DataMember(Name = "applicationName", IsRequired = true)]
        public string ApplicationName { get; set; }

        /// <summary>
        /// Gets or sets the description of the profile
        /// </summary>
        [DataMember(Name = "description", IsRequired = true)]
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the name of the schema that this profile was validated against
        /// </summary>
        [DataMember(Name = "schemaName", IsRequired = true)]
        public string SchemaName { get; set; }

        /// <summary>
        /// Gets or sets the version of the schema that this profile was validated against
        /// </summary>
        [DataMember(Name = "version", IsRequired = true)]
        public string SchemaVersion { get; set; }

        /// <summary>
        /// Gets a collection of all available settings items
        /// </summary>
        [DataMember(Name = "settingItems", IsRequired = true)]
        public IEnumerable<FileSettingItem> SettingItems
        {
            get
            {
                // Returns a fresh list snapshot on every read, so changes to the returned list do
                // not reach the lookup; the order follows dictionary enumeration.
                return SettingItemsSource.Values.ToList();
            }
            private set
            {
                // Assigning replaces all earlier items instead of merging with them.
                SettingItemsSource.Clear();
                // Items are keyed by name through Add, so a duplicate name in the file throws, and
                // a null name throws as well.
                value.ForEach(oneItem => SettingItemsSource.Add(oneItem.SettingItemName, oneItem));
            }
        }

        /// <summary>
        /// Gets all loaded setting items in a lookup format
        /// </summary>
        public Dictionary<string, FileSettingItem> SettingItemsSource
        {
            get
            {
                // Created lazily because the data contract serializer does not run constructors,
                // so an initializer would leave this null after deserialization.
                return _settingItemsSource ?? (_settingItemsSource = new Dictionary<string, FileSettingItem>());
            }
        }
        private Dictionary<string, FileSettingItem> _settingItemsSource;

        /// <summary>
        /// Returns the settings profile name that this profiles metadata is built on
        /// </summary>
        public string SettingsProfileName { get; set; }
    }
}
