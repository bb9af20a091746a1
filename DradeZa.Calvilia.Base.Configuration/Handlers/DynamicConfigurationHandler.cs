using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using DradeZa.Calvilia.Base.Configuration.Interface.Handlers;
using DradeZa.Calvilia.Base.Configuration.Interface.Models;
using DradeZa.Calvilia.Base.Configuration.Models;
using DradeZa.Calvilia.Base.Logging.Interface;
using System;
using System.Collections.Generic;

namespace DradeZa.Calvilia.Base.Configuration.Handlers
{
    /// <summary>
    /// Represents a handler which can be used to manage a custom configuration.
    /// </summary>
    /// <typeparam name="TOptions">The type of the custom configuration.</typeparam>
    public class DynamicConfigurationHandler<TOptions> : ConfigurationHandlerBase<TOptions>, IDynamicConfigurationHandler<TOptions>
        where TOptions : class
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DynamicConfigurationHandler{TOptions}"/> class.
        /// </summary>
        /// <param name="configurationManager">An instance of the <see cref="IConfigurationManager"/>.</param>
        /// <param name="loggingManager">A <see cref="ILoggingManager"/> instance.</param>
        /// <param name="currentProfileMonitor">The monitor of the current profile.</param>
        /// <param name="settingsMonitor">The monitor of the configuration settings.</param>
        /// <param name="tokenSources">The change token sources, whose names are used as profile names.</param>
        public DynamicConfigurationHandler(
            IConfigurationManager configurationManager,
            ILoggingManager loggingManager,
            IOptionsMonitor<ConfigurationProfile> currentProfileMonitor,
            IOptionsMonitor<StdkConfigurationSettings> settingsMonitor,
            IEnumerable<IOptionsChangeTokenSource<TOptions>> tokenSources)
            : base(configurationManager, loggingManager, currentProfileMonitor, settingsMonitor, tokenSources)
            => currentProfileMonitor.OnChange(configProfile => UpdateProfile(currentProfileMonitor.Get(ConfigurationType.Name).CurrentProfile));

        protected override bool UpdateProfile(string profile)
        {
            // A null profile is compared as an empty string, and the comparison ignores case, so
            // "Main" and "main" count as the same profile and raise no event.
            if ((profile ?? string.Empty).Equals(SelectedProfile, StringComparison.OrdinalIgnoreCase))
            {
                // Returning false here stops SetProfile from rewriting the profile file.
                LoggingManager.StdkFrameworkLoggingTraceHandler.Message($"The selected profile {profile} is the same as the current one.");
                return false;
            }

            // The previous value is captured before assignment so the event carries both the old
            // and the new name.
            var oldProfile = SelectedProfile;
            SelectedProfile = profile;

            this.LoggingManager.StdkFrameworkLoggingTraceHandler.Message($"The profile of configuration type {ConfigurationType.Name} is changed to '{profile}'.");
            RaiseProfileChanged(oldProfile, profile);
            return true;
        }

        /// <summary>
        /// Adds the name only in memory; no file exists for it until Save is first called with this
        /// profile.
        /// </summary>
        public void Create(string profile)
        {
            // Duplicate names are rejected case-insensitively, matching ProfileExists.
            if (ProfileExists(profile))
            {
                LoggingManager.StdkFrameworkLoggingApplicationHandler.Error($"No configuration file found for the profile '{profile}'.");
                // > Throw an exception since creating an existing profile should be prevented
                throw new InvalidOperationException("Saving a configuration for a non existing profile is not allowed.");
            }

            // The bag is shared by reference with GetAvailableProfiles, so the new name is visible
            // immediately to ProfileExists and Save.
            Profiles.Add(profile);
        }
    }
}
