/*
 * Loads a JSON configuration file through an inner stock JSON provider and republishes its
 * flattened keys under an optional prefix. The file base class opens the file and calls Load,
 * which first parses into the inner provider and then copies that provider's data, with the prefix
 * added, into this provider's Data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;
using DradeZa.Calvilia.Base.Configuration.Sources;

namespace DradeZa.Calvilia.Base.Configuration.Providers
{
    public class CalviliaJsonConfigurationProvider : FileConfigurationProvider
    {
        readonly string _prefix;
        readonly InternalProvider _internalProvider;

        public CalviliaJsonConfigurationProvider(CalviliaJsonConfigurationSource source) : base(source)
        {
            if (!String.IsNullOrWhiteSpace(source.ConfigurationPrefix))
            {
                // With prefix "App", key "Logging:Level" becomes "App:Logging:Level"; when no
                // prefix is set this stays null and concatenation adds nothing.
                _prefix = source.ConfigurationPrefix + ":";
            }

            _internalProvider = new InternalProvider(source);
        }

        public override void Load(Stream stream)
        {
            _internalProvider.Load(stream);
            Data = _internalProvider.GetData(_prefix);
        }

        sealed class InternalProvider : JsonConfigurationProvider
        {
            public InternalProvider(JsonConfigurationSource source) : base(source)
            {
            }

            public IDictionary<string, string> GetData(string prefix)
            {
                // Builds a new case-insensitive dictionary on each call, so Data is a separate
                // copy of the inner provider's data.
                return Data
                    .Select(x => new {Key = prefix + x.Key, x.Value})
                    .ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);
            }
        }
    }
}
