using System;
using System.Collections.Generic;

namespace DradeZa.Calvilia.Base.Configuration.Interface
{
	/// <summary>
	/// Handler for one named schema: it owns setting item definitions shared by all its profiles,
	/// creates, copies and deletes profiles, and raises profile added and deleted events. Callers
	/// should expect GetOrCreateSettingsProfileHandler to store a new profile, and so raise
	/// NewProfileAdded, when the name is unknown. The copy overloads also create the destination
	/// profile when it is missing, so a copy into a new name can raise NewProfileAdded as well.
	/// Known profile names may include profiles that are not yet loaded, so the loaded list can be
	/// shorter than the known list.
	/// </summary>
	public interface IConfigurationSchemaHandler
	{
		/// <summary>
		/// Name of the schema
		/// </summary>
		string SchemaName { get; }

		/// <summary>
		/// Flag to indicate that the <see cref="SettingItem"/>s should directly write to the backing store
		/// when their value is changed.
		/// <br/>
		/// <br/>
		/// Use this functionality with caution, as it is a costly operation to write to the file system.
		/// <br/>
		/// <br/>
		/// Use cases could be when the consumer always wants to persist the value of a certain <see cref="SettingItem"/>.
		/// <br/>
		/// <br/>
		/// Default value is <value>false</value>.
		/// </summary>
		bool DirectWrite { get; set; }
		
		/// <summary>
		/// Add or update the definition of a <see cref="SettingItem"/>.
		/// <para/>
		/// Setting the <see cref="IConfigurationSchemaHandler.DirectWrite"/> property to true can be a convenient 
		/// way to use this functionality for the situation where default values of setting item defintions change.
		/// </summary>
		/// <param name="settingItemName">Name of the setting item</param>
		/// <param name="defaultValue">Default value of the setting item</param>
		/// <param name="description">Description of how the setting is used</param>
		/// <param name="tags">Zero or more tags to make it easier to categorize the setting item (optional)</param>
		void CreateOrUpdateSettingItemDefinition(string settingItemName, string defaultValue, string description, 
			IEnumerable<string> tags = null);

		/// <summary>
		/// Get all known profile names in the schema
		/// </summary>
		IEnumerable<string> GetAllKnownProfileNames();

		/// <summary>
		/// Get the names of all profiles that has been loaded into memory
		/// </summary>
		IEnumerable<string> GetAllLoadedProfileNames();

		/// <summary>
		/// Get the handler for a certain settings profile.
		/// </summary>
		/// <param name="settingsProfileName">Name of the settings profile</param>
		/// <returns>A <see cref="IConfigurationSettingsProfileHandler"/> if possible. If the profile did not 
		/// already exist, then create a new one and store it first.
		/// </returns>
		IConfigurationSettingsProfileHandler GetOrCreateSettingsProfileHandler(string settingsProfileName);

		/// <summary>
		/// Delete a certain profile
		/// </summary>
		void DeleteProfile(string settingsProfileName);

		/// <summary>
		/// Copies all setting items from a source profile to a destination profile
		/// <br/>
		/// <br/>
		/// If the destination profile does not already exist, then a new settings profile will be created
		/// </summary>
		/// <param name="sourceProfileName">Name of the profile to copy setting items from</param>
		/// <param name="destinationProfileName">Name of the profile to copy setting items to</param>
		void CopySettingItems(string sourceProfileName, string destinationProfileName);

		/// <summary>
		/// Copies all setting items, with names that are part of a list of <see cref="SettingItem"/> names, from a 
		/// source profile to a destination profile
		/// <br/>
		/// <br/>
		/// If the destination profile does not already exist, then a new settings profile will be created
		/// </summary>
		/// <param name="sourceProfileName">Name of the profile to copy setting items from</param>
		/// <param name="destinationProfileName">Name of the profile to copy setting items to</param>
		/// <param name="settingItemsNames">Names of setting items to copy</param>
		void CopySettingItems(string sourceProfileName, string destinationProfileName, 
			IEnumerable<string> settingItemsNames);

		/// <summary>
		/// Copies all setting items, with a certain tag, from a source profile to a destination profile
		/// <br/>
		/// <br/>
		/// If the destination profile does not already exist, then a new settings profile will be created		
		/// </summary>
		/// <param name="sourceProfileName">Name of the profile to copy setting items from</param>
		/// <param name="destinationProfileName">Name of the profile to copy setting items to</param>
		/// <param name="settingItemTag">Tag to match in order to filter out what setting items to copy</param>
		void CopySettingItems(string sourceProfileName, string destinationProfileName, string settingItemTag);

		/// <summary>
		/// Event raised whenever a new named partition profile is added
		/// </summary>
		event EventHandler<ProfileAddedEventArgs> NewProfileAdded;

		/// <summary>
		/// Event raised whenever a named partition profile is deleted
		/// </summary>
		event EventHandler<ProfileDeletedEventArgs> ExistingProfileDeleted;
	}
}
