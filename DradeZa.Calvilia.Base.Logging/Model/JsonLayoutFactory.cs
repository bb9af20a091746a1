/*
 * Builds the NLog JSON layout that renders each log event as one JSON object with eleven
 * attributes: time stamp, message, host, process and thread ids, executing assembly, the
 * LogHandler, LogType and LogSubtype event properties, custom properties and the exception. The
 * layout is created on the first call to GetJsonLayout, and that one instance is returned on every
 * later call, so all callers share it. Its attribute names match the JSON property names of
 * LoggingMessage, so that class can read the rendered output back.
 */
using System;
using JetBrains.Annotations;
using NLog.Layouts;

namespace DradeZa.Calvilia.Base.Logging.Model
{
    /// <summary>
    /// Allows to load a new instance of <see cref="T:NLog.Layouts.JsonLayout" />.
    /// </summary>
    internal static class JsonLayoutFactory
    {
        /// <summary>
        /// Gets the json layout.
        /// </summary>
        /// <returns></returns>
        [NotNull]
        public static Layout GetJsonLayout()
        {
            // Reading Value runs CreateLayout on first access only; later calls return the cached
            // layout without building it again.
            return _layout.Value;
        }

        [NotNull]
        private static Layout CreateLayout()
        {
            return new JsonLayout
            {
                Attributes =
                {
                    new JsonAttribute
                    {
                        // The colons are escaped so NLog does not read them as layout option
                        // separators; the time keeps four fractional-second digits and the UTC
                        // offset.
                        Name = "TimeStamp",
                        Layout = "${date:format=yyyy-MM-ddTHH\\:mm\\:ss.ffffzzzz}",
                        EscapeUnicode = false
                    },
                    new JsonAttribute
                    {
                        Name = "Message",
                        Layout = "${message}",
                        EscapeUnicode = false
                    },
                    new JsonAttribute
                    {
                        Name = "HostName",
                        Layout = "${machinename}",
                        EscapeUnicode = false
                    },
                    new JsonAttribute
                    {
                        Name = "ProcessId",
                        Layout = "${processid}",
                        EscapeUnicode = false
                    },
                    new JsonAttribute
                    {
                        Name = "ThreadId",
                        Layout = "${threadid}",
                        EscapeUnicode = false
                    },
                    new JsonAttribute
                    {
                        Name = "ExecutingAssemblyName",
                        Layout = "${executingassemblyname}",
                        EscapeUnicode = false
                    },
                    new JsonAttribute
                    {
                        Name = "LogHandler",
                        Layout = "${event-properties:item=LogHandler}",
                        EscapeUnicode = false
                    },
                    new JsonAttribute
                    {
                        Name = "LogType",
                        Layout = "${event-properties:item=LogType}",
                        EscapeUnicode = false
                    },
                    new JsonAttribute
                    {
                        Name = "LogSubtype",
                        Layout = "${event-properties:item=LogSubtype}",
                        EscapeUnicode = false
                    },
                    new JsonAttribute
                    {
                        Name = "CustomProperties",
                        Layout = "${customproperties}",
                        EscapeUnicode = false
                    },
                    new JsonAttribute
                    {
                        Name = "Exception",
                        Layout = "${exception:format=toString,Data}",
                        EscapeUnicode = false
                    }
                }
            };
        }

        /// <summary>
        /// The default Lazy mode is thread-safe, so concurrent first calls still build only one
        /// layout.
        /// </summary>
        private static readonly Lazy<Layout> _layout = new Lazy<Layout>(CreateLayout);
    }
}
