using DradeZa.Calvilia.Base.Utility;

namespace DradeZa.Calvilia.Base.Configuration.Model.Mutation
{
    /// <summary>
    /// Describes a loaded setting item that has been successfully validated against
    /// the corresponding definition seen as <see cref="SettingItemDefinition"/>
    /// </summary>
    internal class ValidatedLoadedSettingItem
    {
        /// <summary>
        /// Gets the loaded setting item that has been validated against the corresponding definition
        /// </summary>
        public LoadedSettingItem LoadedSettingItem { get;}

        /// <summary>
        /// Gets the definition that has succeeded its validation
        /// </summary>
        public SettingItemDefinition SettingItemDefinition { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ValidatedLoadedSettingItem"/> class
        /// </summary>
        /// <param name="settingItemDefinition">The definition that was used to validate the corresponding loaded setting item</param>
        /// <param name="loadedSettingItem">The loaded instance that had been successfully validated by the corresponding <see cref="SettingItemDefinition"/></param>
        public ValidatedLoadedSettingItem(SettingItemDefinition settingItemDefinition, LoadedSettingItem loadedSettingItem)
        {
            // No null checks are made here, unlike the public model types; callers must pass the
            // matching definition and item pair.
            SettingItemDefinition = settingItemDefinition;
            LoadedSettingItem = loadedSettingItem;
        }


    }
}
