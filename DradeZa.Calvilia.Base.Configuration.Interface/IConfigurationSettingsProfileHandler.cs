using System;

namespace DradeZa.Calvilia.Base.Configuration.Interface
{
	/// <summary>
	/// Profile handler is a handle to a "settings profile" in a certain configuration manager instance,
	/// enabling getting values from a profile
	/// <br/>
	/// Setting values in the profile can be enabled by optionally creating and passing in a
	/// <see cref="ISettingAccessChecker"/> that verifies that it is the consumers responsibility to set a certain
	/// setting item to a certain new value
	/// </summary>
	/// <seealso cref="ConfigurationManager"/>
	/// <seealso cref="ISettingAccessChecker"/>
	public interface IConfigurationSettingsProfileHandler
	{
		/// <summary>
		/// Flag to indicate that all <see cref="SettingItem"/>s related to this <see cref="ConfigurationSettingsProfileHandler"/>
		/// should directly write to the backing store on value changes.
		/// <br/>
		/// <br/>
		/// Use this functionality with caution, as it is a costly operation to write to the file system.
		/// <br/>
		/// <br/>
		/// This flag is by default taken from the <see cref="IConfigurationSchemaHandler"/> that is related
		/// to this <see cref="IConfigurationSettingsProfileHandler"/> instance, but can be changed individually.
		/// </summary>
		bool DirectWrite { get; set; }

		/// <summary>
		/// The name of the settings profile that belongs to the <see cref="ConfigurationSettingsProfileHandler"/>
		/// </summary>
		string SettingsProfileName { get; }

		/// <summary>
		/// Get a certain setting item object that is part of the settings profile
		/// </summary>
		/// <param name="settingItemName">The name of the setting item that is wanted</param>
		/// <returns>A <see cref="SettingItem"/> if the settings item exists in the settings profile, <value>null</value> 
		/// otherwise</returns>
		ISettingItem GetSettingItem(string settingItemName);

		/// <summary>
		/// Get the current value of a <see cref="SettingItem"/>, which is part of the settings profile
		/// </summary>
		/// <param name="settingItemName">The name of the setting item that is wanted</param>
		/// <returns>A string value if the errand setting item exists in the settings profile</returns>
		/// <exception cref="ArgumentException">If the settings item is unknown by the settings profile</exception>
		string GetValue(string settingItemName);

		/// <summary>
		/// Set a new value on a setting item part of the profile.
		/// <br/>
		/// Will throw exceptions if the setting item is unknown, or if the value that is to be set fails the 
		/// <see cref="ISettingAccessChecker"/>
		/// </summary>
		/// <param name="settingItemName">Name of the setting item</param>
		/// <param name="newValue">The new value to set on the setting item</param>
		/// <exception cref="ArgumentException"></exception>
		/// <exception cref="InvalidOperationException"></exception>
		void SetValue(string settingItemName, string newValue);

		/// <summary>
		/// Save all values held by the settings profile
		/// </summary>
		void Save();
		
		/// <summary>
		/// Cancel any pending changes and revert all <see cref="SettingItem"/> values to the 
		/// underlying backing store values
		/// </summary>
		void Cancel();

		/// <summary>
		/// Event raised whenever a value of a single settings item is changed, giving the consumers of the 
		/// profile and its single settings items a reason to react.
		/// </summary>
		event EventHandler<SettingItemChangedEventArgs> ValueChanged;
	}
}
