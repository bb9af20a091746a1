/*
 * Returns options objects by profile name, backed by files whose paths come from a serializer. The
 * serializer is built once in the constructor. Create checks whether that profile's file exists.
 * If it does not, Create logs this and returns a fresh default instance, and nothing is cached. If
 * it does, LoadProfile serves the cached object while the file's UTC last write time still
 * matches, and otherwise deserializes the file again and replaces the cache entry.
 */
using Microsoft.Extensions.Options;
using DradeZa.Calvilia.Base.Configuration.Interface.Options;
using DradeZa.Calvilia.Base.Configuration.Models;
using DradeZa.Calvilia.Base.Configuration.Services;
using DradeZa.Calvilia.Base.Logging.Interface;
using DradeZa.Calvilia.Base.Utility;
using System;
using System.Collections.Concurrent;
using System.IO;

namespace DradeZa.Calvilia.Base.Configuration.DynamicOptions
{
    /// <summary>
    /// <see cref="CalviliaDynamicOptionsFactory{TOptions}"/> creates <typeparamref name="TOptions"/> objects or loads them from a local file.
    /// Same named files are always cached in an in-memory dictionary structure (
    /// <see cref="ConcurrentDictionary{TKey,TValue}"/>) as soon as this is loaded once.
    /// The <see cref="CachedItem{T}"/> structure always knows if the data held in it is outdated or not. 
    /// </summary>
    public class CalviliaDynamicOptionsFactory<TOptions> : ICalviliaOptionsFactory<TOptions> where TOptions : class, new()
    {
        private readonly CalviliaConfigurationDefaultSerializer _serializer;
        private readonly ILoggingManager _loggingManager;
        private readonly ConcurrentDictionary<string, CachedItem<TOptions>> _cachedItems;

        public CalviliaDynamicOptionsFactory(IOptionsMonitor<CalviliaConfigurationSettings> calviliaSettingsMonitor, ILoggingManager loggingManager)
        {
            Guard.ArgumentNotNull(calviliaSettingsMonitor, nameof(calviliaSettingsMonitor));
            Guard.ArgumentNotNull(loggingManager, nameof(loggingManager));

            this._loggingManager = loggingManager;
            // Settings are read once, under the options type's simple name, so later changes to
            // the monitored settings do not reach this serializer.
            var calviliaSettings = calviliaSettingsMonitor.Get(typeof(TOptions).Name);
            this._serializer = new CalviliaConfigurationDefaultSerializer(calviliaSettings);
            this._cachedItems = new ConcurrentDictionary<string, CachedItem<TOptions>>();

        }

        public TOptions Create(string name)
        {
            if (!RequestedProfileExists(this._serializer.GetConfigurationFilePath<TOptions>(name)))
            {
                _loggingManager.CalviliaFrameworkLoggingApplicationHandler.Info(
                    $"Not existing configuration profile \"{name}\" for \"{typeof(TOptions).Name}\" requested. Profile gets created.");

                return this.CreateNewDefaultProfile();
            }

            return LoadProfile(name);
        }

        protected virtual TOptions LoadProfile(string profileName)
        {
            var fileDetails = new FileInfo(this._serializer.GetConfigurationFilePath<TOptions>(profileName));

            // A hit needs both the stored write time to equal the file's current one and a
            // non-null value. Rewriting the file changes LastWriteTimeUtc and forces a reload.
            if (this._cachedItems.TryGetValue(profileName, out var cachedItem) && cachedItem.LastEdit == fileDetails.LastWriteTimeUtc && cachedItem.CachedValue != null)
            {
                return cachedItem.CachedValue;
            }

            var profileObject = this._serializer.LoadObject<TOptions>(profileName);

            // The timestamp is taken from the FileInfo created before deserializing, not re-read
            // afterwards.
            var valueToAdd = new CachedItem<TOptions>(fileDetails.LastWriteTimeUtc, profileObject);

            // This overwrites any existing entry. If two callers reload the same profile at once,
            // both deserialize and the last write wins.
            this._cachedItems.AddOrUpdate(profileName, valueToAdd, (key, _) => valueToAdd);

            return profileObject;
        }

        /// <summary>
        /// Virtual hook for derived factories. The base version relies on the new() constraint.
        /// </summary>
        protected virtual TOptions CreateNewDefaultProfile()
        {
            return new TOptions();
        }

        private static bool RequestedProfileExists(string profilePath)
        {
            return File.Exists(profilePath);
        }

        private record struct CachedItem<T>(DateTime LastEdit, T CachedValue) where T : class, new();

    }
}
