using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

using DradeZa.Calvilia.Base.Configuration.Interface;
using DradeZa.Calvilia.Base.Configuration.Model.Persistency.File;
using DradeZa.Calvilia.Base.Utility;

namespace DradeZa.Calvilia.Base.Configuration.Model
{
    /// <summary>
    /// Represents a setting item. The current value item is contained in SettingItem part, the additional 
    /// information available for the user (comment, description and tags) is in the SettingItemDefinition.
    /// </summary>
    public class SettingItem : ISettingItem, INotifyPropertyChanged
    {
        /// <summary>
        /// The Value setter clears the comment only when it equals this exact text, so any change
        /// here also changes which comments get cleared.
        /// </summary>
        internal const string DEFAULT_VALUE_COMMENT = "Default value after creation.";
        private readonly object _serializedPropertiesLock = new object();
        private string _comment;
        private SettingItemDefinition _settingItemDefinition;
        private string _settingItemName;
        private string _value;

        public event PropertyChangedEventHandler PropertyChanged;

        internal event EventHandler SerializedPropertyChanged;

        internal SettingItem()
        {
        }

        /// <summary>
        /// Comment
        /// </summary>
        /// <remarks>Used for serializing only if the value has changed.</remarks>
        public string Comment
        {
            get => _comment;
            set
            {
                Guard.ArgumentNotNull(value, nameof(value));

                lock (_serializedPropertiesLock)
                {
                    // An unchanged comment raises no events, so assigning the same text triggers
                    // no serialization.
                    if (_comment != value)
                    {
                        _comment = value;
                        RaisePropertyChanged();
                        RaiseSerializedPropertyChanged();
                    }
                }
            }
        }

        /// <summary>
        /// Default value of this item.
        /// </summary>
        public string DefaultValue => SettingItemDefinition.DefaultValue;

        /// <summary>
        /// Description for helping the customer to understand the needed input.
        /// </summary>
        public string Description => SettingItemDefinition.Description;

        /// <summary>
        /// Name of the schema which defines the data and tag validation.
        /// </summary>
        public string SchemaName => SettingsProfile.SchemaName;

        /// <summary>
        /// DefaultValue, Description and Tags read through this definition, so they need it to be
        /// set.
        /// </summary>
        internal SettingItemDefinition SettingItemDefinition
        {
            get => _settingItemDefinition;
            set
            {
                // Detaching the old definition first stops it from forwarding its changes to this
                // item after being replaced.
                if (_settingItemDefinition != null)
                {
                    _settingItemDefinition.PropertyChanged -= SettingItemDefinition_OnPropertyChanged;
                }

                _settingItemDefinition = value;

                if (_settingItemDefinition != null)
                {
                    _settingItemDefinition.PropertyChanged += SettingItemDefinition_OnPropertyChanged;
                }
            }
        }

        /// <summary>
        /// Name of the setting item.
        /// </summary>
        public string SettingItemName
        {
            get => _settingItemName;
            internal set
            {
                // Unlike Comment and Value, this setter raises both events even when the name is
                // unchanged.
                lock (_serializedPropertiesLock)
                {
                    _settingItemName = value;
                    RaisePropertyChanged();
                    RaiseSerializedPropertyChanged();
                }
            }
        }

        /// <summary>
        /// SettingsProfile where this SettingItem is contained
        /// </summary>
        internal SettingsProfile SettingsProfile
        {
            get;
            set;
        }

        /// <summary>
        /// Profile name where this item is contained.
        /// </summary>
        public string SettingsProfileName => SettingsProfile.SettingsProfileName;

        /// <summary>
        /// Tags which classify a setting item.
        /// </summary>
        public IEnumerable<string> Tags => SettingItemDefinition.Tags;

        /// <summary>
        /// Current value of the settings item.
        /// </summary>
        public string Value
        {
            get => _value;
            set
            {
                Guard.ArgumentNotNull(value, nameof(value));

                lock (_serializedPropertiesLock)
                {
                    if (_value != value)
                    {
                        _value = value;
                        RaisePropertyChanged();
                        RaiseSerializedPropertyChanged();

                        // Runs after this item's Value notifications, so listeners see Value
                        // change before Comment. The nested Comment setter takes the same lock
                        // again, which Monitor allows, and raises its own two events.
                        if (Comment == DEFAULT_VALUE_COMMENT)
                        {
                            Comment = string.Empty;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Raises the PropertyChanged event for the given property.
        /// </summary>
        protected virtual void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Raised only by Comment, Value and SettingItemName. Changes coming from the definition
        /// never raise it.
        /// </summary>
        protected virtual void RaiseSerializedPropertyChanged()
        {
            SerializedPropertyChanged?.Invoke(this, EventArgs.Empty);
        }

        private void SettingItemDefinition_OnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // Only the three names this class also exposes are forwarded. A change to the
            // definition's Name is not forwarded.
            if (propertyChangedEventArgs.PropertyName == nameof(DefaultValue) || propertyChangedEventArgs.PropertyName == nameof(Tags)
                || propertyChangedEventArgs.PropertyName == nameof(Description))
            {
                // Re-raised with this item as sender, so listeners bound to the item see their own
                // property names.
                RaisePropertyChanged(propertyChangedEventArgs.PropertyName);
            }
        }
    }
}
