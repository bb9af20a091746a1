using System;
using DradeZa.Calvilia.Base.Utility;

namespace DradeZa.Calvilia.Base.Configuration.Model
{
    /// <summary>
    /// Meta information of a Settings 'PROFILE' that corresponds to a specified 'DEFINITION'
    /// </summary>
    public class SettingsProfileHeader : EventArgs
    {
        /// <summary>
        /// Gets the profile description that was specified when the profile was created
        /// </summary>
        public string ProfileDescription { get; internal set; }

        /// <summary>
        /// Gets the name of the profile
        /// </summary>
        public string ProfileName { get; }

        /// <summary>
        /// Gets the version of the applied profile
        /// </summary>
        public string ProfileVersion { get; internal set; }

        /// <summary>
        /// Gets the name of the schema that the profile depends on
        /// </summary>
        public string SchemaName { get; }

        /// <summary>
        /// Gets the version of the schema that the profile depends on
        /// </summary>
        public string SchemaVersion { get; internal set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SettingsProfileHeader"/> class
        /// </summary>
        /// <param name="schemaName">The name of the schema that the profile depends on</param>
        /// <param name="profileName">The name of the profile</param>
        /// <param name="profileVersion">The version of the applied profile</param>
        public SettingsProfileHeader(string schemaName, string profileName, string profileVersion)
        {
            // Schema and profile names must hold visible text; the version is not checked and may
            // be null.
            Guard.ArgumentNotNullOrWhiteSpace(schemaName, nameof(schemaName));
            Guard.ArgumentNotNullOrWhiteSpace(profileName, nameof(profileName));

            SchemaName = schemaName;
            ProfileName = profileName;
            // Description and schema version are not set here; they stay null until
            // assembly-internal code assigns them through their internal setters.
            ProfileVersion = profileVersion;
        }
    }
}
