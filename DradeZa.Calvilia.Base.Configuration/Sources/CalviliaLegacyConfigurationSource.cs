/*
 * Registers a legacy-format configuration file; Build fills unset file defaults from the builder
 * and hands this source, with its prefix, to the legacy provider.
 */
using Microsoft.Extensions.Configuration;
using DradeZa.Calvilia.Base.Configuration.Providers;

namespace DradeZa.Calvilia.Base.Configuration.Sources
{
    public class CalviliaLegacyConfigurationSource : FileConfigurationSource
    {
        public string ConfigurationPrefix { get; set; }

        public override IConfigurationProvider Build(IConfigurationBuilder builder)
        {
            EnsureDefaults(builder);
            return new CalviliaLegacyConfigurationProvider(this);
        }
    }
}
