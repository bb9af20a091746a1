using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using DradeZa.Calvilia.Base.Configuration.Extensions;
using DradeZa.Calvilia.Base.Configuration.Interface.Handlers;
using DradeZa.Calvilia.Base.Configuration.Interface.Models;
using DradeZa.Calvilia.Base.Configuration.Models;
using DradeZa.Calvilia.Base.Configuration.Services;
using DradeZa.Calvilia.Base.Logging.Interface;
using DradeZa.Calvilia.Base.Utility;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DradeZa.Calvilia.Base.Configuration.Handlers
{
    /// <summary>
    /// Represents a handler which can be used to manage a custom configuration.
    /// </summary>
    /// <typeparam name="TOptions">The type of the custom configuration.</typeparam>
    public abstract class ConfigurationHandlerBase<TOptions> : IConfigurationHandler<TOptions> where TOptions : class
    {
        #region [ Fields ]

        /// <summary>
        /// An instance of the <see cref="IConfigurationManager"/>.
        /// </summary>
        private readonly IConfigurationManager _configurationManager;

        #endregion

        #region [ Properties - Public ]

        /// <summary>
        /// Gets the available profiles.
        /// </summary>
        public virtual IEnumerable<string> AvailableProfiles => GetAvailableProfiles();

        /// <summary>
        /// Gets the file path of the current configuration profile.
        /// </summary>
        public string CurrentProfileFilePath => stdkConfigurationSerializer.GetCurrentProfileFilePath<TOptions>();

        /// <summary>
        /// Gets the current profile.
        /// </summary>
        public string CurrentProfile => GetCurrentProfile();

        /// <summary>
        /// Gets the custom configuration type.
        /// </summary>
        public Type ConfigurationType { get; protected set; }

        #endregion

        #region [ Properties - Protected ]

        /// <summary>
        /// Gets a collection that contains the profile names.
        /// </summary>
        protected ConcurrentBag<string> Profiles { get; }

        /// <summary>
        /// Gets the selected profile.
        /// </summary>
        protected string SelectedProfile { get; set; }

        /// <summary>
        /// Gets the configuration settings.
        /// </summary>
        protected StdkConfigurationSettings ConfigurationSettings { get; }

        /// <summary>
        /// Gets the logging manager.
        /// </summary>
        protected ILoggingManager LoggingManager { get; }

        #endregion

        #region [ Properties - Internals ]

        /// <summary>
        /// Gets the default serializer component.
        /// </summary>
        internal StdkConfigurationDefaultSerializer stdkConfigurationSerializer { get; }

        #endregion

        #region [ Events ]

        /// <summary>
        /// Event to notify that a profile has been changed.
        /// </summary>
        public event EventHandler<ProfileChangedEventArgs> ProfileChanged;

        #endregion

        #region [ Constructor ]

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationHandlerBase{TOptions}"/> class.
        /// </summary>
        /// <param name="configurationManager">An instance of the <see cref="IConfigurationManager"/>.</param>
        /// <param name="loggingManager">A <see cref="ILoggingManager"/> instance.</param>
        /// <param name="currentProfileMonitor">The monitor of the current profile.</param>
        /// <param name="settingsMonitor">The monitor of the configuration settings.</param>
        /// <param name="tokenSources">The change token sources, whose names are used as profile names.</param>
        protected ConfigurationHandlerBase(
            IConfigurationManager configurationManager,
            ILoggingManager loggingManager, 
            IOptionsMonitor<ConfigurationProfile> currentProfileMonitor,
            IOptionsMonitor<StdkConfigurationSettings> settingsMonitor,
            IEnumerable<IOptionsChangeTokenSource<TOptions>> tokenSources)
        {
            // Every dependency is checked before any field is set, so a half-built handler is
            // never left behind by a null argument.
            Guard.ArgumentNotNull(configurationManager, nameof(configurationManager));
            Guard.ArgumentNotNull(loggingManager, nameof(loggingManager));
            Guard.ArgumentNotNull(currentProfileMonitor, nameof(currentProfileMonitor));
            Guard.ArgumentNotNull(settingsMonitor, nameof(settingsMonitor));
            Guard.ArgumentNotNull(tokenSources, nameof(tokenSources));

            // > Initialization
            ConfigurationType = typeof(TOptions);
            _configurationManager = configurationManager;
            LoggingManager = loggingManager;
            // Settings and the current profile are both looked up by the short type name, so two
            // options types sharing a name in different namespaces would read the same named
            // entries.
            ConfigurationSettings = settingsMonitor.Get(ConfigurationType.Name);
            // The serializer is built from the settings snapshot taken here; later changes to the
            // settings monitor are not seen by this handler.
            stdkConfigurationSerializer = new StdkConfigurationDefaultSerializer(ConfigurationSettings);
            // Read once at construction; only a subclass can move it afterwards, for example
            // through UpdateProfile.
            SelectedProfile = currentProfileMonitor.Get(ConfigurationType.Name).CurrentProfile;

            // > Define the profiles by using the configuration source names, since the profile name is used as the configuration source name
            ConcurrentBag<string> profileBag = new ConcurrentBag<string>();
            // > Retrieve the unique source names
            string[] uniqueSourceNames = tokenSources.Select(source => source.Name).Distinct().ToArray();
            // > Add the unique source names in the profile bag
            uniqueSourceNames.ForEach(sourceName => profileBag.Add(sourceName));

            // Several token sources can carry the same name, so only distinct names become
            // profiles. For example, sources named "A", "A", "B" give the profiles "A" and "B".
            // Distinct compares case-sensitively here, even though ProfileExists ignores case.
            Profiles = profileBag;
        }

        #endregion

        #region [ Methods - Public ]

        /// <summary>
        /// Sets the current profile.
        /// </summary>
        /// <param name="profile">The profile that needs to be activated.</param>
        public virtual void SetProfile(string profile)
        {
            // The file-level switch runs only when UpdateProfile reports a real change, so
            // selecting the already active profile does not rewrite the stored current profile.
            if (UpdateProfile(profile))
            {
                stdkConfigurationSerializer.SetProfile<TOptions>(profile);
            }
        }

        /// <summary>
        /// Saves the configuration item as a file.
        /// </summary>
        /// <param name="profile">The profile for which the item needs to be saved.</param>
        /// <param name="configurationItem">The configuration item that needs to be saved.</param>
        public virtual void Save(string profile, TOptions configurationItem)
        {
            // > Check whether the profile exists
            // > Should never occur but just in case
            if (!ProfileExists(profile))
            {
                // Logged before throwing so the failure is recorded even if a caller swallows the
                // exception.
                LoggingManager.StdkFrameworkLoggingApplicationHandler.Error($"No configuration file found for the profile '{profile}'.");
                // > Throw an exception since saving should be prevented
                throw new InvalidOperationException("Saving a configuration for a non existing profile is not allowed.");
            }
            // > Retrieve the configuration file path (could be null or empty)
            string configurationFilePath = stdkConfigurationSerializer.GetConfigurationFilePath<TOptions>(profile);

            // An empty path means nothing can be written; this returns quietly after logging
            // instead of throwing, unlike the missing-profile case above.
            if (string.IsNullOrWhiteSpace(configurationFilePath))
            {
                LoggingManager.StdkFrameworkLoggingApplicationHandler.Error("The configuration file path could not be deduced.");
                return;
            }

            // > Boolean indicating whether the serializer should create the file if it does not exist
            bool createNewFile = !File.Exists(configurationFilePath);
            // > In case the file does not exist yet, give a warning about unwanted behavior
            if (createNewFile && ConfigurationSettings.DefaultExtension != ConfigurationExtension.Custom)
            {
                // A missing file is expected for custom sources, so the warning is skipped for
                // them.
                LoggingManager.StdkFrameworkLoggingApplicationHandler.Warn($"The configuration file '{configurationFilePath}' does not exist.");
            }

            // > Update the configuration items into the configured file
            bool saveResult = stdkConfigurationSerializer.SaveObject(profile, configurationItem);

            // The file must be checked for existence before SaveObject runs, because saving
            // creates it; checking afterwards would never see a new file.
            if (saveResult)
            {
                // > Log a message about the file save
                LoggingManager.StdkFrameworkLoggingTraceHandler.Message("The configuration was saved to the file " + configurationFilePath);
                
                // > In case it is a new configuration file add the file into the configuration manager (the file will be already updated)
                if (createNewFile)
                {
                    // Registering the new file lets the configuration system start loading and
                    // watching it. Files that already existed were registered at startup and are
                    // not added a second time.
                    _configurationManager.AddConfigurationFile<TOptions>(configurationFilePath, profile);
                }
            }
            else
            {
                // > Log a message about the file save failure
                LoggingManager.StdkFrameworkLoggingTraceHandler.Message("The configuration was not saved to the file " + configurationFilePath);
            }
        }

        /// <summary>
        /// Retrieves the full configuration file path of each available profile.
        /// </summary>
        /// <returns>An <see cref="IEnumerable{String}"/> that contains the full path to the configuration files.</returns>
        public virtual IEnumerable<string> GetFiles()
        {
            // The sequence is lazy: paths are resolved one at a time as the caller enumerates, and
            // again on every enumeration.
            foreach (string availableProfile in GetAvailableProfiles())
            {
                yield return stdkConfigurationSerializer.GetConfigurationFilePath<TOptions>(availableProfile);
            }
        }

        /// <summary>
        /// Indicates if the given profile exists.
        /// </summary>
        /// <param name="profile">The profile (without case sensitivity).</param>
        /// <returns>True if the profile exists, otherwise false.</returns>
        public bool ProfileExists(string profile) => GetAvailableProfiles().Any(x => x.Equals(profile, StringComparison.OrdinalIgnoreCase));

        #endregion

        #region [ Methods - Protected ]

        /// <summary>
        /// Returns true only when the selected profile actually changed; SetProfile relies on this
        /// to decide whether to persist the switch.
        /// </summary>
        protected abstract bool UpdateProfile(string profile);

        /// <summary>
        /// Returns the live bag itself, so profiles added later by Create show up to callers that
        /// enumerate again.
        /// </summary>
        protected virtual IEnumerable<string> GetAvailableProfiles() => Profiles;

        /// <summary>
        /// Fallback order: the explicitly selected profile, then any known profile, then the
        /// options default name. A ConcurrentBag has no defined order, so which profile First
        /// returns is not fixed.
        /// </summary>
        protected virtual string GetCurrentProfile()
        {
            // A whitespace-only selection counts as unset.
            if (!string.IsNullOrWhiteSpace(SelectedProfile)) return SelectedProfile;
            if (!Profiles.IsEmpty) return Profiles.First();
            return Options.DefaultName;
        }

        /// <summary>
        /// Subscribers run synchronously on the thread that changed the profile.
        /// </summary>
        protected void RaiseProfileChanged(string oldProfile, string newProfile)
            => ProfileChanged?.Invoke(this, new ProfileChangedEventArgs(oldProfile, newProfile));

        #endregion
    }
}
