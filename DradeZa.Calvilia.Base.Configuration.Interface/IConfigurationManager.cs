namespace DradeZa.Calvilia.Base.Configuration.Interface
{
	/// <summary>
	/// Config manager is a store for configuration settings from a certain <see cref="IConfigurationSchemaHandler"/>
	/// <br/>
	/// <br/>
	/// Note: The config manager cannot save anything on its own, as it "doesn't know" about IO, 
	/// therefore it does not have a Save function
	/// </summary>
	public interface IConfigurationManager
	{
		/// <summary>
		/// Access to the default environment schema used, from where
		/// setting items will be loaded
		/// </summary>
		IConfigurationSchemaHandler DefaultEnvironmentSchema { get; }
	}
}
