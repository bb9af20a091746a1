/*
 * Renders an NLog layout token that writes a log event's properties as a single JSON object of
 * string keys and string values, leaving out three reserved keys.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using NLog;
using NLog.LayoutRenderers;
using DradeZa.Calvilia.Base.Utility;

namespace DradeZa.Calvilia.Base.Logging.Handler
{
    [LayoutRenderer("customproperties")]
    class CustomPropertiesLayoutRenderer : LayoutRenderer
    {
        protected override void Append(StringBuilder builder, LogEventInfo logEvent)
        {
            Guard.ArgumentNotNull(logEvent, "logEvent");
            Guard.ArgumentNotNull(builder, "builder");

            // Entries whose key is not a string are dropped. A non-string value becomes its
            // ToString text and a null value stays null, so an id of 7 renders as {"id":"7"}.
            var allCustomProperties = logEvent.Properties
                .Where(oneEntry => oneEntry.Key is string)
                .ToDictionary(
                    oneEntry => oneEntry.Key as string,
                    oneEntry => oneEntry.Value as string ?? oneEntry.Value?.ToString());

            // Remove does nothing when the key is absent, so events without these properties pass
            // through unchanged.
            allCustomProperties.Remove(StdkLogCustomProperyKeys.LOG_HANDLER_CUSTOM_PROPERTY_KEY);
            allCustomProperties.Remove(StdkLogCustomProperyKeys.LOG_TYPE_CUSTOM_PROPERTY_KEY);
            allCustomProperties.Remove(StdkLogCustomProperyKeys.LOG_SUBTYPE_CUSTOM_PROPERTY_KEY);

            builder.Append(JsonConvert.SerializeObject(allCustomProperties));
        }
    }
}
