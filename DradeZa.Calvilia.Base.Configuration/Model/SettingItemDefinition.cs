using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DradeZa.Calvilia.Base.Configuration.Model
{
    /// <summary>
    /// Containing the static definition of a setting item contained in a definition file.
    /// </summary>
    public class SettingItemDefinition : INotifyPropertyChanged
    {
        /// <summary>
        /// One lock guards all properties. Events are raised while it is held, so handlers run
        /// under the lock.
        /// </summary>
        private readonly object _propertiesLock = new object();
        private string _defaultValue;
        private string _description;
        private string _name;
        private HashSet<string> _tagsSource;

        public event PropertyChangedEventHandler PropertyChanged;

        public SettingItemDefinition()
        {
            // Starts empty, so a new definition enumerates no tags rather than null.
            _tagsSource = new HashSet<string>();
        }

        /// <summary>
        /// Default value of this item.
        /// </summary>
        public string DefaultValue
        {
            get => _defaultValue;
            internal set
            {
                lock (_propertiesLock)
                {
                    // Assigning an equal string raises no event. The comparison is ordinal.
                    if (_defaultValue != value)
                    {
                        _defaultValue = value;
                        RaisePropertyChanged();
                    }
                }
            }
        }

        /// <summary>
        /// Description for helping the customer to understand the needed input.
        /// </summary>
        public string Description
        {
            get => _description;
            internal set
            {
                lock (_propertiesLock)
                {
                    if (_description != value)
                    {
                        _description = value;
                        RaisePropertyChanged();
                    }
                }
            }
        }

        /// <summary>
        /// Name of the setting item that serves as a key in name/value pair.
        /// </summary>
        public string Name
        {
            get => _name;
            internal set
            {
                lock (_propertiesLock)
                {
                    if (_name != value)
                    {
                        _name = value;
                        RaisePropertyChanged();
                    }
                }
            }
        }

        /// <summary>
        /// Tags for making difference between different item types or categories.
        /// </summary>
        public IEnumerable<string> Tags => tagsSource;

        /// <summary>
        /// Change detection compares set references, not contents. Adding to or removing from the
        /// current set raises nothing. Only assigning a different set reports a change.
        /// </summary>
        internal HashSet<string> tagsSource
        {
            get => _tagsSource;
            set
            {
                lock (_propertiesLock)
                {
                    if (_tagsSource != value)
                    {
                        _tagsSource = value;
                        // Reported as Tags rather than tagsSource because SettingItem forwards
                        // only that name.
                        RaisePropertyChanged(nameof(Tags));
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
    }
}
