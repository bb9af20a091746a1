using DradeZa.Calvilia.Base.Configuration.Model;
using DradeZa.Calvilia.Base.Configuration.Model.Mutation;
using DradeZa.Calvilia.Base.Utility;
using System;
using System.Collections.Generic;

namespace DradeZa.Calvilia.Base.Configuration.Parser
{
    /// <summary>
    /// Is fired when a profile was loaded and parsed
    /// </summary>
    public class ProfileLoadedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets all loaded setting items
        /// </summary>
        public IEnumerable<LoadedSettingItem> LoadedSettingItems { get; private set; }

        /// <summary>
        /// Gets the profile header
        /// </summary>
        public SettingsProfileHeader ProfileHeader { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProfileLoadedEventArgs"/> class
        /// </summary>
        /// <param name="profileHeader">The profile header</param>
        /// <param name="loadedSettingItems">The loaded setting items</param>
        public ProfileLoadedEventArgs(SettingsProfileHeader profileHeader, IEnumerable<LoadedSettingItem> loadedSettingItems)
        {
            // Both values are required so that event handlers can read the header and the items
            // without null checks.
            Guard.ArgumentNotNull(profileHeader, nameof(profileHeader));
            Guard.ArgumentNotNull(loadedSettingItems, nameof(loadedSettingItems));

            // The items are kept by reference; handlers see whatever the sequence yields when they
            // enumerate it.
            LoadedSettingItems = loadedSettingItems;
            ProfileHeader = profileHeader;
        }
    }
}
