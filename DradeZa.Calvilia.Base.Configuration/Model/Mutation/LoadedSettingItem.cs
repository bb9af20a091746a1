using DradeZa.Calvilia.Base.Utility;

namespace DradeZa.Calvilia.Base.Configuration.Model.Mutation
{
    /// <summary>
    /// Represents a loaded setting item that needs to be validated against
    /// the corresponding <see cref="SettingItemDefinition"/> instance that is
    /// found within a parsed <see cref="SchemaDefinition"/> instance.
    /// </summary>
    public class LoadedSettingItem
    {
        /// <summary>
        /// Gets the comment of the setting item 
        /// </summary>
        public string Comment { get; }

        /// <summary>
        /// Gets the name of the setting item, which is used to look-up the corresponding item
        /// within a parsed <see cref="SchemaDefinition"/> instance.
        /// </summary>
        public string SettingItemName { get; }

        /// <summary>
        /// Gets the value of the setting item
        /// </summary>
        public string Value { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="LoadedSettingItem"/> class
        /// </summary>
        /// <param name="settingItemName">The name of the setting item</param>
        /// <param name="value">The value of the setting item</param>
        /// <param name="comment">The comment (annotation) of the setting item</param>
        public LoadedSettingItem(string settingItemName, string value, string comment)
        {
            // Comment and value may be empty but not null; only the name has to hold visible text,
            // because it serves as the lookup key against the definitions.
            Guard.ArgumentNotNull(comment, nameof(comment));
            Guard.ArgumentNotNull(value, nameof(value));
            Guard.ArgumentNotNullOrWhiteSpace(settingItemName, nameof(settingItemName));

            // All three values are fixed after construction, so a changed value needs a new
            // instance.
            SettingItemName = settingItemName;
            Value = value;
            Comment = comment;
        }
    }
}
