using System;

namespace DradeZa.Calvilia.Base.Configuration.Interface
{
	/// <summary>
	/// Event args that are sent with the event that is raised by the IConfigurationSettingsProfileHandle when one
	/// of the setting item values is changed.
	/// </summary>
	public class SettingItemChangedEventArgs : EventArgs
	{
		/// <summary>
		/// The setting item that has changed value
		/// </summary>
		public ISettingItem SettingItem { get; }

		/// <summary>
		/// Name of the setting item that has changed value
		/// </summary>
		public string SettingItemName => SettingItem.SettingItemName;

		/// <summary>
		/// Name of the settings profile that has changed value
		/// </summary>
		public string SettingsProfileName => SettingItem.SettingsProfileName;

		/// <summary>
		/// Name of the schema that the settings profile is part of
		/// </summary>
		public string SettingsSchemaName => SettingItem.SchemaName;

		/// <summary>
		/// Constructor
		/// </summary>
		public SettingItemChangedEventArgs(ISettingItem settingItem)
		{
			// Only the item is stored; the three name properties read through it on every access,
			// so a null item makes each of them throw NullReferenceException.
			SettingItem = settingItem;
		}
	}
}
