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

            // Only string keys are kept; values become strings via ToString, and a null value
            // stays null in the JSON.
            var allCustomProperties = logEvent.Properties
                .Where(oneEntry => oneEntry.Key is string)
                .ToDictionary(
                    oneEntry => oneEntry.Key as string,
                    oneEntry => oneEntry.Value as string ?? oneEntry.Value?.ToString());

            // These keys are left out of the output; Remove does nothing when one is absent.
            allCustomProperties.Remove("LogHandler");
            allCustomProperties.Remove("LogType");
            allCustomProperties.Remove("LogSubtype");

            builder.Append(JsonConvert.SerializeObject(allCustomProperties));
        }
    }
}
