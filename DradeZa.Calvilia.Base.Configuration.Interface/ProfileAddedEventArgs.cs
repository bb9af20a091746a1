using System;

namespace DradeZa.Calvilia.Base.Configuration.Interface
{
	/// <summary>
	/// Event args that are sent with the event that is raised by the IConfigurationSchemaHandler when a profile is added.
	/// </summary>
	public class ProfileAddedEventArgs : EventArgs
	{
		/// <summary>
		/// Name of the schema that the settings profile is added to.
		/// </summary>
		public string SchemaName { get; }

		/// <summary>
		/// Name of the profile that was added.
		/// </summary>
		public string ProfileName { get; }

		/// <summary>
		/// Constructor
		/// </summary>
		public ProfileAddedEventArgs(string schemaName, string profileName)
		{
			// Values are stored as given, without null checks, so handlers must tolerate a null
			// schema or profile name if the raiser passes one.
			SchemaName = schemaName;
			ProfileName = profileName;
		}
	}
}
