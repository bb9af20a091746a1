using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using DradeZa.Calvilia.Base.Configuration.Helpers;
using DradeZa.Calvilia.Base.Configuration.Models;
using DradeZa.Calvilia.Base.Configuration.Sources;
using DradeZa.Calvilia.Base.Utility;
using System;

namespace DradeZa.Calvilia.Base.Configuration.Extensions
{
    /// <summary>
    /// Represents the configuration extensions, which can be used for registering the STDK configuration providers.
    /// </summary>
    public static class ConfigurationExtensions
    {
        /// <summary>
        /// Adds a configuration file to the configuration builder, according to its extension.
        /// </summary>
        /// <typeparam name="TOptions">The custom configuration class.</typeparam>
        /// <param name="builder">A <see cref="IConfigurationBuilder"/> instance.</param>
        /// <param name="path">The file path (could contain the file name and extension too if not use framework serializer).</param>
        /// <param name="profile">The profile name.</param>
        public static void AddConfigurationFile<TOptions>(this IConfigurationBuilder builder, string path, string profile)
        {
            // The file type is chosen from the path's extension. Any other extension falls through
            // the switch and no source is added, without an error.
            switch (FileHelpers.GetExtension(path))
            {
                case ConfigurationExtension.Json:
                    builder.AddStdkJsonFile<TOptions>(path, profile);
                    break;
                case ConfigurationExtension.XML:
                    // > Check whether XML formatting is the legacy one
                    if (FileHelpers.XmlInLegacyFormat(path))
                    {
                        // Legacy XML is detected from the file content, so the file has to be
                        // readable at registration time for the right source to be chosen.
                        builder.AddStdkLegacyFile<TOptions>(path, profile);
                    }
                    else
                    {
                        builder.AddStdkXmlFile<TOptions>(path, profile);
                    }
                    break;
            }
        }

        #region [ Methods -Public JSON ]

        /// <summary>
        /// Adds the JSON configuration provider at <paramref name="path"/> to <paramref name="builder"/>.
        /// The JSON format is the one used for the Application Profiles.
        /// </summary>
        /// <param name="builder">The <see cref="IConfigurationBuilder"/> to add to.</param>
        /// <param name="path">Path relative to the base path stored in
        /// <see cref="IConfigurationBuilder.Properties"/> of <paramref name="builder"/>.</param>
        /// <param name="reloadOnChange">Whether the configuration should be reloaded if the file changes.</param>
        /// <returns>The <see cref="IConfigurationBuilder"/>.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="path"/> is null.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="builder"/> is null.</exception>
        /// <exception cref="ArgumentException"><paramref name="path"/> is empty.</exception>
        public static IConfigurationBuilder AddStdkProfileFile<TOptions>(this IConfigurationBuilder builder, string path, bool reloadOnChange)
        {
            // The profile file is stored under the fixed current-profile key instead of a profile
            // name, and no file provider is passed, so the provider is resolved from the path.
            return builder.AddStdkJsonFile<TOptions>(null, path, StdkConfigurationSettings.CurrentProfileKey, true, reloadOnChange);
        }

        /// <summary>
        /// Adds the JSON configuration provider at <paramref name="path"/> to <paramref name="builder"/>.
        /// The JSON format is the one used for the Application Profiles.
        /// </summary>
        /// <param name="builder">The <see cref="IConfigurationBuilder"/> to add to.</param>
        /// <param name="path">Path relative to the base path stored in <see cref="IConfigurationBuilder.Properties"/> of <paramref name="builder"/>.</param>
        /// <param name="profile">The profile to use for the configuration source.</param>
        /// <returns>The <see cref="IConfigurationBuilder"/>.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="path"/> is null.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="builder"/> is null.</exception>
        /// <exception cref="ArgumentException"><paramref name="path"/> is empty.</exception>
        public static IConfigurationBuilder AddStdkJsonFile<TOptions>(this IConfigurationBuilder builder, string path, string profile)
        {
            // Profile files added this way are optional and reload on change, so a missing file
            // does not fail startup and later edits are picked up.
            return builder.AddStdkJsonFile<TOptions>(null, path, profile, true, true);
        }

        /// <summary>
        /// Adds a JSON configuration source to <paramref name="builder"/>.
        /// The JSON format is the one used for the Application Profiles.
        /// </summary>
        /// <param name="builder">The <see cref="IConfigurationBuilder"/> to add to.</param>
        /// <param name="provider">
        /// The <see cref="IFileProvider"/> to use to access the file.
        /// If no file provider is specified, it will be derived from the base path returned by 
        /// <see cref="IConfigurationBuilder.Properties"/>, using <see cref="PhysicalFileProvider"/> as default.
        /// </param>
        /// <param name="path">Path relative to the base path stored in 
        /// <see cref="IConfigurationBuilder.Properties"/> of <paramref name="builder"/>.</param>
        /// <param name="profile">The profile to use for the configuration source.</param>
        /// <param name="optional">Whether the file is optional.</param>
        /// <param name="reloadOnChange">Whether the configuration should be reloaded if the file changes.</param>
        /// <returns>The <see cref="IConfigurationBuilder"/>.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="path"/> is null.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="builder"/> is null.</exception>
        /// <exception cref="ArgumentException"><paramref name="path"/> is empty.</exception>
        public static IConfigurationBuilder AddStdkJsonFile<TOptions>(this IConfigurationBuilder builder, IFileProvider provider, string path, string profile, bool optional, bool reloadOnChange)
        {
            Guard.ArgumentNotNull(builder, nameof(builder));
            Guard.ArgumentNotNullOrWhiteSpace(path, nameof(path));
            // Only the JSON overload rejects a blank profile; the XML and legacy overloads accept
            // it and would build a prefix ending in ":".
            Guard.ArgumentNotNullOrWhiteSpace(profile, nameof(profile));

            return builder.AddStdkJsonFile(s =>
            {
                // Keys are nested under "TypeName:profile", so each profile of each options type
                // lands in its own configuration section and profiles cannot overwrite each
                // other's keys.
                s.ConfigurationPrefix = typeof(TOptions).Name + ":" + profile;
                s.FileProvider = provider;
                s.Path = path;
                s.Optional = optional;
                s.ReloadOnChange = reloadOnChange;
                // Must run after Path is set, since it derives the file provider from the path
                // when none was given.
                s.ResolveFileProvider();
            });
        }

        /// <summary>
        /// Adds a JSON configuration source to <paramref name="builder"/>.
        /// The JSON format is the one used for the Application Profiles.
        /// </summary>
        /// <param name="builder">The <see cref="IConfigurationBuilder"/> to add to.</param>
        /// <param name="configureSource">Configures the source.</param>
        /// <returns>The <see cref="IConfigurationBuilder"/>.</returns>
        public static IConfigurationBuilder AddStdkJsonFile(this IConfigurationBuilder builder, Action<StdkJsonConfigurationSource> configureSource)
            => builder.Add(configureSource);

        #endregion

        #region [ Methods - Public XML ]

        /// <summary>
        /// Adds the XML configuration provider at <paramref name="path"/> to <paramref name="builder"/>.
        /// The XML format is the new format used for every profile using a mergeable structure.
        /// </summary>
        /// <param name="builder">The <see cref="IConfigurationBuilder"/> to add to.</param>
        /// <param name="path">Path relative to the base path stored in
        /// <see cref="IConfigurationBuilder.Properties"/> of <paramref name="builder"/>.</param>
        /// <param name="profile">The profile to use for the configuration source.</param>
        /// <returns>The <see cref="IConfigurationBuilder"/>.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="path"/> is null.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="builder"/> is null.</exception>
        /// <exception cref="ArgumentException"><paramref name="path"/> is empty.</exception>
        public static IConfigurationBuilder AddStdkXmlFile<TOptions>(this IConfigurationBuilder builder, string path, string profile)
        {
            // Same defaults as JSON: optional and reloaded on change.
            return builder.AddStdkXmlFile<TOptions>(null, path, profile, true, true);
        }

        /// <summary>
        /// Adds a XML configuration source to <paramref name="builder"/>.
        /// The XML format is the new format used for every profile using a mergeable structure.
        /// </summary>
        /// <param name="builder">The <see cref="IConfigurationBuilder"/> to add to.</param>
        /// <param name="provider">
        /// The <see cref="IFileProvider"/> to use to access the file.
        /// If no file provider is specified, it will be derived from the base path returned by <see cref="IConfigurationBuilder.Properties"/>,
        /// using <see cref="PhysicalFileProvider"/> as default.
        /// </param>
        /// <param name="path">Path relative to the base path stored in <see cref="IConfigurationBuilder.Properties"/> of <paramref name="builder"/>.</param>
        /// <param name="profile">The profile to use for the configuration source.</param>
        /// <param name="optional">Whether the file is optional.</param>
        /// <param name="reloadOnChange">Whether the configuration should be reloaded if the file changes.</param>
        /// <returns>The <see cref="IConfigurationBuilder"/>.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="path"/> is null.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="builder"/> is null.</exception>
        /// <exception cref="ArgumentException"><paramref name="path"/> is empty.</exception>
        public static IConfigurationBuilder AddStdkXmlFile<TOptions>(this IConfigurationBuilder builder, IFileProvider provider, string path, string profile, bool optional, bool reloadOnChange)
        {
            Guard.ArgumentNotNull(builder, nameof(builder));
            Guard.ArgumentNotNullOrWhiteSpace(path, nameof(path));
            // Unlike the JSON overload, the profile is not validated here, so a null profile
            // yields the prefix "TypeName:".
            return builder.AddStdkXmlFile(s =>
            {
                s.ConfigurationPrefix = typeof(TOptions).Name + ":" + profile;
                s.FileProvider = provider;
                s.Path = path;
                s.Optional = optional;
                s.ReloadOnChange = reloadOnChange;
                // Must come after Path and FileProvider are assigned, for the same reason as in
                // the JSON overload.
                s.ResolveFileProvider();
            });
        }

        /// <summary>
        /// Adds a XML configuration source to <paramref name="builder"/>.
        /// The XML format is the new format used for every profile using a mergeable structure.
        /// </summary>
        /// <param name="builder">The <see cref="IConfigurationBuilder"/> to add to.</param>
        /// <param name="configureSource">Configures the source.</param>
        /// <returns>The <see cref="IConfigurationBuilder"/>.</returns>
        public static IConfigurationBuilder AddStdkXmlFile(this IConfigurationBuilder builder, Action<StdkXmlConfigurationSource> configureSource)
            => builder.Add(configureSource);

        #endregion

        #region [ Methods - Public LEGACY ]

        /// <summary>
        /// Adds the XML configuration provider at <paramref name="path"/> to <paramref name="builder"/>.
        /// The legacy XML format is the one used for storing profiles previously through the old stdk framework.
        /// </summary>
        /// <param name="builder">The <see cref="IConfigurationBuilder"/> to add to.</param>
        /// <param name="path">Path relative to the base path stored in
        /// <see cref="IConfigurationBuilder.Properties"/> of <paramref name="builder"/>.</param>
        /// <param name="profile">The profile to use for the configuration source.</param>
        /// <returns>The <see cref="IConfigurationBuilder"/>.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="path"/> is null.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="builder"/> is null.</exception>
        /// <exception cref="ArgumentException"><paramref name="path"/> is empty.</exception>
        public static IConfigurationBuilder AddStdkLegacyFile<TOptions>(this IConfigurationBuilder builder, string path, string profile)
        {
            // Same optional and reload defaults as the other formats.
            return builder.AddStdkLegacyFile<TOptions>(null, path, profile, true, true);
        }

        /// <summary>
        /// Adds a LEGACY XML configuration source to <paramref name="builder"/>.
        /// The LEGACY XML format is the one used for storing profiles previously through the old stdk framework.
        /// </summary>
        /// <param name="builder">The <see cref="IConfigurationBuilder"/> to add to.</param>
        /// <param name="provider">
        /// The <see cref="IFileProvider"/> to use to access the file.
        /// If no file provider is specified, it will be derived from the base path returned by 
        /// <see cref="IConfigurationBuilder.Properties"/>, using <see cref="PhysicalFileProvider"/> as default.
        /// </param>
        /// <param name="path">Path relative to the base path stored in 
        /// <see cref="IConfigurationBuilder.Properties"/> of <paramref name="builder"/>.</param>
        /// <param name="profile">The profile to use for the configuration source.</param>
        /// <param name="optional">Whether the file is optional.</param>
        /// <param name="reloadOnChange">Whether the configuration should be reloaded if the file changes.</param>
        /// <returns>The <see cref="IConfigurationBuilder"/>.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="path"/> is null.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="builder"/> is null.</exception>
        /// <exception cref="ArgumentException"><paramref name="path"/> is empty.</exception>
        public static IConfigurationBuilder AddStdkLegacyFile<TOptions>(this IConfigurationBuilder builder, IFileProvider provider, string path, string profile, bool optional, bool reloadOnChange)
        {
            Guard.ArgumentNotNull(builder, nameof(builder));
            Guard.ArgumentNotNullOrWhiteSpace(path, nameof(path));

            // The profile is not validated here either, matching the XML overload.
            return builder.AddStdkLegacyFile(s =>
            {
                // Uses the same "TypeName:profile" prefix as the other formats, so a legacy file
                // binds to the same options section as a JSON or XML file would.
                s.ConfigurationPrefix = typeof(TOptions).Name + ":" + profile;
                s.FileProvider = provider;
                s.Path = path;
                s.Optional = optional;
                s.ReloadOnChange = reloadOnChange;
                s.ResolveFileProvider(); 
            });
        }

        /// <summary>
        /// Adds a LEGACY XML configuration source to <paramref name="builder"/>.
        /// The LEGACY XML format is the one used for storing profiles previously through the old stdk framework.
        /// </summary>
        /// <param name="builder">The <see cref="IConfigurationBuilder"/> to add to.</param>
        /// <param name="configureSource">Configures the source.</param>
        /// <returns>The <see cref="IConfigurationBuilder"/>.</returns>
        public static IConfigurationBuilder AddStdkLegacyFile(this IConfigurationBuilder builder, Action<StdkLegacyConfigurationSource> configureSource)
            => builder.Add(configureSource);

        #endregion
    }
}
