/*
 * Builds, once, an XmlSchemaSet holding every embedded assembly resource whose name ends in .xsd,
 * and returns that same set to all later callers. The property guards the one-time load with a
 * lock, and LoadSchemas reads each matching resource stream as a schema and adds it to the set.
 */
using System;
using System.Resources;
using System.Xml.Schema;

namespace DradeZa.Calvilia.Base.Configuration.ClientLib.XmlSchema
{
    public static class Schemas
    {
        private static XmlSchemaSet _schemas;

        /// <summary>
        /// Access to all configuration schemas in this assembly.
        /// Can be used to validate configuration files.
        /// </summary>
        /// <remarks>
        /// Usage:
        /// var document = new XmlDocument { Schemas = Schemas.ConfigurationSchemas, XmlResolver = null };
        /// document.Load(filename);
        /// document.Validate(null);
        /// </remarks>
        public static XmlSchemaSet ConfigurationSchemas
        {
            get
            {
                // The outer check skips the lock once loaded, and the inner one stops a second
                // thread that also saw null from loading again. If LoadSchemas throws, the field
                // stays null and the next access retries.
                if (_schemas == null)
                {
                    lock (_lock)
                    {
                        if (_schemas == null)
                        {
                            _schemas = LoadSchemas();
                        }
                    }
                }
                return _schemas;
            }
        }

        private static XmlSchemaSet LoadSchemas()
        {
            var thisAssembly = typeof(Schemas).Assembly;
            var schemaSet = new XmlSchemaSet();
            foreach (var resourceName in thisAssembly.GetManifestResourceNames())
            {
                // Names are matched case-insensitively, so Foo.XSD counts too.
                if (resourceName.EndsWith(".xsd", StringComparison.OrdinalIgnoreCase))
                {
                    using (var xsd = thisAssembly.GetManifestResourceStream(resourceName))
                    {
                        if (xsd == null)
                        {
                            throw new FormatException($"Missing schema: XmlSchema.{resourceName}");
                        }
                        var schema = System.Xml.Schema.XmlSchema.Read(xsd, delegate
                        {
                            // ignore validation events, they should not exist but whatever
                        });
                        schemaSet.Add(schema);
                    }
                }
            }

            return schemaSet;
        }

        /// <summary>
        /// Static initializers run before the property first uses this, despite its position.
        /// </summary>
        private static readonly object _lock = new object();
    }
}
