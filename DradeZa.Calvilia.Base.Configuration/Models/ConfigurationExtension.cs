/*
 * Enumerates configuration extension kinds: Json, XML and Custom.
 */
namespace DradeZa.Calvilia.Base.Configuration.Models
{
    public enum ConfigurationExtension
    {
        Json,
        XML,
        Custom
    }
}
