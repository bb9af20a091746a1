using System;

namespace DradeZa.Calvilia.Base.Configuration.Interface
{
	/// <summary>
	/// Event args that are sent with the event that is raised by the IConfigurationSchemaHandler when a profile is deleted.
	/// </summary>
	public class ProfileDeletedEventArgs: EventArgs
	{
		/// <summary>
		/// Name of the schema that the settings profile is deleted from.
		/// </summary>
		public string SchemaName { get; }

		/// <summary>
		/// Name of the profile that was deleted.
		/// </summary>
		public string ProfileName { get; }

		/// <summary>
		/// Constructor
		/// </summary>
		public ProfileDeletedEventArgs(string schemaName, string profileName)
		{
			// Values are stored as given, without null checks; handlers see the same schema and
			// profile names the raiser passed in, null included.
			SchemaName = schemaName;
			ProfileName = profileName;
		}
	}
}
