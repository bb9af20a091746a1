/*
 * Reads a legacy-format configuration file into the configuration system, leaving all parsing and
 * key prefixing to CalviliaLegacyConfigurationFileParser.
 */
using System;
using System.IO;
using Microsoft.Extensions.Configuration;
using DradeZa.Calvilia.Base.Configuration.Parsers;
using DradeZa.Calvilia.Base.Configuration.Sources;

namespace DradeZa.Calvilia.Base.Configuration.Providers
{
    public class CalviliaLegacyConfigurationProvider : FileConfigurationProvider
    {
        readonly string _prefix;

        public CalviliaLegacyConfigurationProvider(CalviliaLegacyConfigurationSource source) : base(source)
        {
            if (!String.IsNullOrWhiteSpace(source.ConfigurationPrefix))
            {
                // Keeps the trailing colon so the parser can prepend it directly; stays null when
                // no prefix is set.
                _prefix = source.ConfigurationPrefix + ":";
            }
        }

        public override void Load(Stream stream)
        {
            var parser = new CalviliaLegacyConfigurationFileParser();
            Data = parser.Parse(stream, _prefix);
        }
    }
}
