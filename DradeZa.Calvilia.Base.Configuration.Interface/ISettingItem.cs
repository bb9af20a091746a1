using System;
using System.Collections.Generic;

namespace DradeZa.Calvilia.Base.Configuration.Interface
{
	/// <summary>
	/// One value of one setting in one profile of one schema. DefaultValue, Description and Tags
	/// come from the schema's definition, so they are read-only here. Value reads fall back to
	/// DefaultValue until a value is assigned, and assigning may throw InvalidOperationException.
	/// </summary>
	public interface ISettingItem
	{
		/// <summary>
		/// Comment for this instance
		/// </summary>
		string Comment { get; set; }

		/// <summary>
		/// Default value if no value has been set so far. This is possible since each setting item corresponds
		/// to a named definition in the configuration manager instance the setting item is part of.
		/// </summary>
		string DefaultValue { get; }

		/// <summary>
		/// A verbose description of how the setting item is used.
		/// </summary>
		string Description { get; }

		/// <summary>
		/// Name of the schema that the <see cref="SettingItem"/> is part of
		/// </summary>
		string SchemaName { get; }

		/// <summary>
		/// Name of the setting item
		/// </summary>
		string SettingItemName { get; }

		/// <summary>
		/// Name of the settings profile that that the <see cref="SettingItem"/> is part of
		/// </summary>
		string SettingsProfileName { get; }

		/// <summary>
		/// Zero or more tags to make it easier to categorize the setting item
		/// </summary>
		IEnumerable<string> Tags { get; }

		/// <summary>
		/// Value if it is assigned. If there is no value assigned, then a property get operations on
		/// this property will return the default value. If however it is a setter operation then
		/// this will throw an exception.
		/// </summary>
		/// <exception cref="InvalidOperationException">
		/// If a value has been assigned to this instance previously, or if actemptive to change
		/// the default value of this instance of <see cref="SettingItem"/>
		/// </exception>
		string Value { get; set; }
	}
}
