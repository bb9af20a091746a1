using DradeZa.Calvilia.Base.Configuration.Model;
using DradeZa.Calvilia.Base.Configuration.Model.Mutation;
using DradeZa.Calvilia.Base.Utility;
using System;
using System.Collections.Generic;

namespace DradeZa.Calvilia.Base.Configuration.Parser
{
    /// <summary>
    /// Provides possibilities to notify for profile load and profile save events
    /// </summary>
    public class ProfileUpdateNotificationHandle
    {
        /// <summary>
        /// Fires if profile content was de-serialized from XML document
        /// </summary>
        /// <remarks>
        /// The coressponding delegate is of type <see cref="EventHandler{ProfileLoadedEventArgs}"/>
        /// </remarks>
        public event EventHandler<ProfileLoadedEventArgs> ProfileContentUpdated;

        /// <summary>
        /// Fires if profile content was successfully written to XML file
        /// </summary>
        /// <remarks>
        /// The coressponding delegate is of type <see cref="EventHandler"/>
        /// </remarks>
        public event EventHandler ProfileSaved;

        /// <summary>
        /// Gets the profile header
        /// </summary>
        public SettingsProfileHeader ProfileHeader { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProfileUpdateNotificationHandle"/> class
        /// </summary>
        /// <param name="profileHeader">The profile header</param>
        public ProfileUpdateNotificationHandle(SettingsProfileHeader profileHeader)
        {
            // Every event raised by this handle carries this header, so it must be present from
            // construction on.
            Guard.ArgumentNotNull(profileHeader, nameof(profileHeader));

            ProfileHeader = profileHeader;
        }

        /// <summary>
        /// Performes the <see cref="ProfileContentUpdated"/> event invocation
        /// </summary>
        /// <param name="settingItems">The loaded setting items</param>
        public virtual void RaiseProfileContentUpdated(IEnumerable<LoadedSettingItem> settingItems)
        {
            // A null item sequence is rejected even when no handler is attached, so callers get
            // the same failure either way.
            Guard.ArgumentNotNull(settingItems, nameof(settingItems));

            // The null-conditional invoke reads the delegate once, so raising with no subscribers
            // is a no-op and a handler removed concurrently cannot cause a null call.
            ProfileContentUpdated?.Invoke(this,
                new ProfileLoadedEventArgs(ProfileHeader, settingItems));
        }

        /// <summary>
        /// Performes the <see cref="ProfileSaved"/> event invocation
        /// </summary>
        public virtual void RaiseProfileSaved()
        {
            // The saved event carries no data; subscribers identify the profile through the
            // sender's ProfileHeader.
            ProfileSaved?.Invoke(this, System.EventArgs.Empty);
        }
    }
}
