using DradeZa.Calvilia.Base.Utility;

namespace DradeZa.Calvilia.Base.Configuration.Model
{
    /// <summary>
    /// Meta information of a Settings 'DEFINITION' that has been used to load and valide profiles
    /// </summary>
    public class SchemaHeader
    {
        /// <summary>
        /// Gets the name of the schema
        /// </summary>
        public string SchemaName { get; private set; }

        /// <summary>
        /// Gets the version of the schema
        /// </summary>
        public string SchemaVersion { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SchemaHeader"/> class
        /// </summary>
        /// <param name="schemaName">The name of the schema</param>
        /// <param name="schemaVersion">The version of the schema</param>
        public SchemaHeader(string schemaName, string schemaVersion)
        {
            // The name must hold visible text, while the version only has to be non-null, so an
            // empty or blank version string is accepted.
            Guard.ArgumentNotNullOrWhiteSpace(schemaName, nameof(schemaName));
            Guard.ArgumentNotNull(schemaVersion, nameof(schemaVersion));

            SchemaName = schemaName;
            SchemaVersion = schemaVersion;
        }
    }
}
