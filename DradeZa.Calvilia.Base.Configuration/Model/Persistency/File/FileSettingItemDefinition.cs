using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace DradeZa.Calvilia.Base.Configuration.Model.Persistency.File
{
    /// <summary>
    /// Represents a super set of all possible <see cref="FileSettingItem"/> instances that may occur in a <see cref="SettingsProfile"/> instance
    /// </summary>
    [DataContract(Name = "settingItemDefinition", Namespace = "http://schemas.example/Configuration/ConfigurationSchema.xsd")]
    [DebuggerDisplay("Name = {Name}; DefaultValue = {DefaultValue}; Tags = {Tags}")]
    internal class FileSettingItemDefinition
    {
        /// <summary>
        /// Gets or sets the default value that is used if no explicit value is specified
        /// for the corresponding <see cref="FileSettingItem"/> instance
        /// </summary>
        [DataMember(Name = "defaultValue", IsRequired = true)]
        public string DefaultValue { get; internal set; }

        /// <summary>
        /// Gets or sets the description of the setting item definition
        /// </summary>
        [DataMember(Name = "description", IsRequired = true)]
        public string Description { get; internal set; }

        /// <summary>
        /// Gets or sets the name of the setting item definition
        /// </summary>
        [DataMember(Name = "name", IsRequired = true)]
        public string Name { get; internal set; }

        /// <summary>
        /// Gets the tags that may be assigned to the corresponding <see cref="FileSettingItem.Value"/> instance
        /// </summary>
        public IEnumerable<string> Tags
        {
            // The tag set is exposed only as an enumerable so that callers outside the assembly
            // cannot add or remove tags.
            get
            {
                return tagsSource;
            }
        }

        /// <summary>
        /// Tags are serialized through this internal member; as a HashSet-based list, duplicate
        /// tags read from the file collapse to one entry.
        /// </summary>
        [DataMember(Name = "tags", IsRequired = true)]
        internal TagsList tagsSource { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="FileSettingItemDefinition"/> class
        /// </summary>
        public FileSettingItemDefinition()
        {
            // Starts with an empty set so Tags is never null for definitions built in code; the
            // serializer may replace it with the set read from the file.
            tagsSource = new TagsList();
        }
    }
}
