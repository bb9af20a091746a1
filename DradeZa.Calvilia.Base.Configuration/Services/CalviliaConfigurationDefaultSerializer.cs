/*
 * Saves and loads configuration objects as files, one directory per configuration type and one
 * file per profile, and records the selected profile of each type in a separate JSON file. Save,
 * load and profile-setting methods resolve a path, then dispatch on its extension to FileHelpers
 * routines for JSON, standard XML or read-only legacy XML. The single static lock is handed to
 * every file read and write, so all instances and all configuration types share it. An
 * unrecognised extension makes the save methods return false and LoadObject return null.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using DradeZa.Calvilia.Base.Configuration.Helpers;
using DradeZa.Calvilia.Base.Configuration.Interface.Models;
using DradeZa.Calvilia.Base.Configuration.Models;
using DradeZa.Calvilia.Base.Utility;

namespace DradeZa.Calvilia.Base.Configuration.Services
{
    internal class CalviliaConfigurationDefaultSerializer
    {
        private readonly CalviliaConfigurationSettings _settings;
        /// <summary>
        /// A ReaderWriterLock admits many readers at once but only one writer; being static, it
        /// serialises file access across every instance.
        /// </summary>
        private static readonly ReaderWriterLock _locker = new ReaderWriterLock();

        public CalviliaConfigurationDefaultSerializer(CalviliaConfigurationSettings calviliaConfigurationSettings)
        {
            Guard.ArgumentNotNull(calviliaConfigurationSettings, "calviliaConfigurationSettings");
            _settings = calviliaConfigurationSettings;
        }

        #region Internal Methods

        /// <summary>
        /// Saves a ConfigurationObject on the file system.
        /// </summary>
        /// <typeparam name="TOptions">Configuration Type</typeparam>
        /// <param name="profile"></param>
        /// <param name="configurationObject"></param>
        /// <returns>Indicates whether the object got saved successfully.</returns>
        public virtual bool SaveObject<TOptions>(string profile, TOptions configurationObject)
        {
            // The path is built from the type name and profile, and an existing file in a
            // non-default format is preferred; see GetFilePath.
            var filePath = FileHelpers.GetRealPath(GetConfigurationFilePath<TOptions>(profile));
            switch (FileHelpers.GetExtension(filePath))
            {
                case ConfigurationExtension.Json:
                    FileHelpers.SerializeJsonObject(configurationObject, filePath, _locker);
                    break;
                case ConfigurationExtension.XML:
                    // Legacy XML files are read only: saving over one throws instead of rewriting
                    // it in the standard layout.
                    if (FileHelpers.XmlInLegacyFormat(filePath))
                    {
                        throw new InvalidOperationException(
                            @"The Legacy format is provided as read only option, you can only save the configuration model as a json or standard xml format.");
                    }
                    // Standard XML is written wrapped in a root element named configuration.
                    FileHelpers.WrapXmlObject(configurationObject, filePath, _locker, "configuration");
                    break;
                default:
                    // Any other extension, such as Custom, writes nothing.
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Loads a ConfigurationObject from the File System.
        /// </summary>
        /// <typeparam name="TOptions">Configuration Type</typeparam>
        /// <param name="profile"></param>
        /// <returns>The loaded Configuration Object</returns>
        public virtual TOptions LoadObject<TOptions>(string profile) where TOptions : class, new()
        {
            var filePath = FileHelpers.GetRealPath(GetConfigurationFilePath<TOptions>(profile));

            switch (FileHelpers.GetExtension(filePath))
            {
                case ConfigurationExtension.Json:
                    return FileHelpers.DeserializeJsonObject<TOptions>(filePath, _locker);
                case ConfigurationExtension.XML:
                    // Both XML layouts share the .xml extension, so the layout is detected per
                    // file before choosing the reader.
                    if (FileHelpers.XmlInLegacyFormat(filePath))
                    {
                        return FileHelpers.ReadLegacyXmlFormat<TOptions>(filePath,_locker);
                    }
                    return FileHelpers.ReadNewXmlFormat<TOptions>(filePath, _locker);
                default:
                    // Because TOptions is constrained to class, this returns null.
                    return default(TOptions);
            }
        }

        public virtual bool SetProfile<TOptions>(string profile)
        {
            var currentProfile = new ConfigurationProfile
            {
                CurrentProfile = profile
            };
            
            // The profile file is named after the type with a fixed .json extension, so SetProfile
            // and GetCurrentProfile resolve the same path.
            var filePath = GetCurrentProfileFilePath<TOptions>();

            switch (FileHelpers.GetExtension(filePath))
            {
                case ConfigurationExtension.Json:
                    FileHelpers.SerializeJsonObject(currentProfile, filePath, _locker);
                    break;
                case ConfigurationExtension.XML:
                    FileHelpers.WrapXmlObject(currentProfile, filePath, _locker, "configuration", typeof(TOptions).Name,
                        CalviliaConfigurationSettings.CurrentProfileKey);
                    break;
                default:
                    return false;
            }
            return true;
        }

        public virtual ConfigurationProfile GetCurrentProfile<TOptions>()
        {
            var filePath = GetCurrentProfileFilePath<TOptions>();
            if (!File.Exists(filePath))
            {
                // Null means no profile has been set for this type yet.
                return null;
            }
            // Read as JSON, matching the .json name the path always has, under the lock that
            // SetProfile hands to its writer.
            _locker.AcquireReaderLock(Timeout.Infinite);
            try
            {
                return JsonSerializer.Deserialize<ConfigurationProfile>(File.ReadAllText(filePath));
            }
            finally
            {
                _locker.ReleaseReaderLock();
            }
        }

        #endregion

        #region Internal Helper Methods

        internal static string SanitizeProfileValue(string value)
        {
            // Null becomes an empty string; "dev" becomes "DEV".
            return (value ?? string.Empty).ToUpperInvariant();
        }

        public string GetConfigurationDirectoryPath<T>()
        {
            // Uses the type's short Name, without its namespace, as the directory name.
            return Path.Combine(_settings.ConfigurationDirectory, typeof(T).Name);
        }

        /// <summary>
        /// Returns the full path to the calvilia config file, based on the type
        /// and the profile.
        /// </summary>
        /// <typeparam name="T">Configuration Type</typeparam>
        /// <param name="profile">The profile string</param>
        /// <returns>the full path to the configuration file</returns>
        public string GetConfigurationFilePath<T>(string profile)
        {
            // For ConfigurationDirectory C:\cfg, type AppOptions and profile Dev, this gives
            // C:\cfg\AppOptions\Dev.Profile before GetFilePath appends the extension.
            var filePath = Path.Combine(GetConfigurationDirectoryPath<T>(), profile + ".Profile");
            return GetFilePath(filePath);
        }

        public string GetCurrentProfileFilePath<T>()
        {
            return FileHelpers.GetRealPath(Path.Combine(_settings.CurrentProfilesDirectory, typeof(T).Name + ".json"));
        }

        /// <summary>
        /// Return the full path to an existing file with a non-default extension,
        /// otherwise the path with the default extension,
        /// or Null when the default extension is Custom.
        /// </summary>
        /// <param name="pathWithoutExtension"></param>
        /// <returns></returns>
        private string GetFilePath(string pathWithoutExtension)
        {
            // Probes the non-default extensions in enum order and returns the first file that
            // exists, so with Json as the default an existing Dev.Profile.xml wins even when
            // Dev.Profile.json also exists.
            foreach (var value in Enum.GetValues(typeof(ConfigurationExtension)).Cast<ConfigurationExtension>().Where(ext => ext != _settings.DefaultExtension))
            {
                var filePath = FileHelpers.GetRealPath(pathWithoutExtension + "." + value.ToString().ToLowerInvariant());
                if (File.Exists(filePath))
                {
                    return filePath;
                }
            }
            // Extensions come from the enum names in lower case, so Json yields .json and XML
            // yields .xml.
            return _settings.DefaultExtension == ConfigurationExtension.Custom ? null : FileHelpers.GetRealPath(pathWithoutExtension + "." + _settings.DefaultExtension.ToString().ToLowerInvariant());
        }

        #endregion
    }
}
