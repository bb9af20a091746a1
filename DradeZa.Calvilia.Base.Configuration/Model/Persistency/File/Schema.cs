using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DradeZa.Calvilia.Base.Configuration.Model.Persistency.File
{
    /// <summary>
    /// Represents a Settings 'SCHEMA'
    /// </summary>
    /// <remarks>
    /// Instances of this class are created when configuration files are loaded and parsed
    /// </remarks>
    [DataContract(Name = "configurationSchema", Namespace = "http://schemas.example/Configuration/ConfigurationSchema.xsd")]
    internal class Schema
    {
        /// <summary>
        /// Gets or sets the name of the application (or component) that this schema was created for
        /// </summary>
        [DataMember(Name = "applicationName", IsRequired = true)]
        public string ApplicationName { get; set; }

        /// <summary>
        /// Gets or sets the name of the schema
        /// </summary>
        [DataMember(Name = "name", IsRequired = true)]
        public string SchemaName { get; set; }

        /// <summary>
        /// Gets or sets the version of the schema
        /// </summary>
        [DataMember(Name = "version", IsRequired = true)]
        public string SchemaVersion { get; set; }

        /// <summary>
        /// Gets a collection of all available settings definitions
        /// </summary>
        [DataMember(Name = "settingItemDefinition", IsRequired = true)]
        public List<FileSettingItemDefinition> SettingItemDefinitions { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Schema"/> class
        /// </summary>
        public Schema()
        {
            // Starts empty so code-built schemas can add definitions directly; the serializer
            // assigns the list read from the file through the private setter.
            SettingItemDefinitions = new List<FileSettingItemDefinition>();
        }
    }
}
