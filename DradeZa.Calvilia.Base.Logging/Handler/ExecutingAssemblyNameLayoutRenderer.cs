/*
 * Renders an NLog layout token with the cached executing assembly name; the event itself is not
 * read, so only the builder is checked.
 */
using System.Text;
using NLog;
using NLog.LayoutRenderers;
using DradeZa.Calvilia.Base.Utility;

namespace DradeZa.Calvilia.Base.Logging.Handler
{
    [LayoutRenderer("executingassemblyname")]
    class ExecutingAssemblyNameLayoutRenderer : LayoutRenderer
    {
        protected override void Append(StringBuilder builder, LogEventInfo logEvent)
        {
            Guard.ArgumentNotNull(builder, "builder");

            builder.Append(ExecutingAssemblyNameCache.ExecutingAssemblyName);
        }
    }
}
