/*
 * Registers a prefixed JSON configuration file: Build fills unset file defaults from the builder
 * and hands this source, with its prefix, to the matching provider.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;
using DradeZa.Calvilia.Base.Configuration.Providers;

namespace DradeZa.Calvilia.Base.Configuration.Sources
{
    public class CalviliaJsonConfigurationSource : JsonConfigurationSource
    {
        public string ConfigurationPrefix { get; set; }

        public override IConfigurationProvider Build(IConfigurationBuilder builder)
        {
            EnsureDefaults(builder);
            return new CalviliaJsonConfigurationProvider(this);
        }
    }
}
