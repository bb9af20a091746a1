using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace DradeZa.Calvilia.Base.Configuration.Model.Persistency.File
{
    /// <summary>
    /// Represents a single value item in a <see cref="SettingsProfile"/> instance
    /// </summary>
    /// <remarks>
    /// Each instance of this class represents one <see cref="FileSettingItem"/> element
    /// in a 'CONFIGURATION' XML element
    /// </remarks>
    [DataContract(Name = "settingItem", Namespace = "http://schemas.example/Configuration/ConfigurationProfile.xsd")]
    internal class FileSettingItem
    {
        /// <summary>
        /// Gets or sets the comment that is stored within the 'CONFIGURATION' XML file
        /// </summary>
        [DataMember(Name = "comment")]
        public string Comment { get; set; }

        /// <summary>
        /// Gets or sets the name of the setting item
        /// </summary>
        /// <remarks>
        /// This value should correspond to a <see cref="FileSettingItemDefinition"/> instance
        /// that is contained by the related <see cref="Schema"/> instance
        /// </remarks>
        [DataMember(Name = "name", IsRequired = true)]
        public string SettingItemName { get; set; }

        /// <summary>
        /// Gets or sets the value of the setting itme
        /// </summary>
        [DataMember(Name = "value", IsRequired = true)]
        public string Value { get; set; }
    }
}
