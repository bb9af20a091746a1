/*
 * Reads a standard XML configuration file with the stock XML reader and stores its keys under an
 * optional prefix.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Xml;
using DradeZa.Calvilia.Base.Configuration.Sources;

namespace DradeZa.Calvilia.Base.Configuration.Providers
{
    public class CalviliaXmlConfigurationProvider : FileConfigurationProvider
    {
        readonly string _prefix;

        public CalviliaXmlConfigurationProvider(CalviliaXmlConfigurationSource source) : base(source)
        {
            if (!String.IsNullOrWhiteSpace(source.ConfigurationPrefix))
            {
                _prefix = source.ConfigurationPrefix + ":";
            }
        }

        public override void Load(Stream stream)
        {
            // The stock reader flattens elements into colon-separated keys and decrypts encrypted
            // elements through the shared decryptor; each key then gets the prefix, and a null
            // prefix leaves it unchanged.
            Data = XmlStreamConfigurationProvider.Read(stream, XmlDocumentDecryptor.Instance)
                .Select(x => new { Key = _prefix+x.Key, x.Value })
                .ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);
        }
    }
}
