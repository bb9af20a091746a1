using DradeZa.Calvilia.Base.Configuration.Model;
using DradeZa.Calvilia.Base.Configuration.Model.Mutation;
using DradeZa.Calvilia.Base.Utility;
using System.Collections.Generic;

namespace DradeZa.Calvilia.Base.Configuration.Parser
{
    /// <summary>
    /// Holds the result of a loaded and parsed profile
    /// </summary>
    public class LoadedProfileData
    {
        /// <summary>
        /// Gets all loaded setting items
        /// </summary>
        public IEnumerable<LoadedSettingItem> LoadedSettingItems { get; }

        /// <summary>
        /// Gets the profile header
        /// </summary>
        public SettingsProfileHeader ProfileHeader { get; }

        /// <summary>
        /// Gets the handle that notifies about profile updates
        /// </summary>
        public ProfileUpdateNotificationHandle UpdateNotificationHandle { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="LoadedProfileData"/> class
        /// </summary>
        /// <param name="profileHeader">The profile header</param>
        /// <param name="loadedSettingItems">The loaded setting items</param>
        /// <param name="updateNotificationHandle">The handle that notifies about profile updates</param>
        public LoadedProfileData(SettingsProfileHeader profileHeader, IEnumerable<LoadedSettingItem> loadedSettingItems, ProfileUpdateNotificationHandle updateNotificationHandle)
        {
            // All three arguments are required; a profile result without a header, items or
            // notification handle is rejected here rather than surfacing later as a null on first
            // use.
            Guard.ArgumentNotNull(profileHeader, nameof(profileHeader));
            Guard.ArgumentNotNull(loadedSettingItems, nameof(loadedSettingItems));
            Guard.ArgumentNotNull(updateNotificationHandle, nameof(updateNotificationHandle));

            // The sequence is stored as given, not copied, so a lazy query is enumerated again on
            // each read and the caller's collection stays shared.
            LoadedSettingItems = loadedSettingItems;
            ProfileHeader = profileHeader;
            UpdateNotificationHandle = updateNotificationHandle;
        }
    }
}
