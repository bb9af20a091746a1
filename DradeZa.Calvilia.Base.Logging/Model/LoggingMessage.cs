using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using JetBrains.Annotations;
using Newtonsoft.Json;
using NLog.LayoutRenderers;

namespace DradeZa.Calvilia.Base.Logging.Model
{
    /// <summary>
    /// Used to create a Logging Message compatible with <see cref="LogToObjectRenderer"/>
    /// </summary>
    [PublicAPI]
    public class LoggingMessage
    {
        /// <summary>
        /// Reads back one JSON entry written with the layout from JsonLayoutFactory. The property
        /// names match that layout's attribute names.
        /// </summary>
        public LoggingMessage()
        {
            // The properties are parsed on the first read of Value, using SerializedProperties as
            // it is at that moment. Later changes to SerializedProperties are not seen. Null or
            // whitespace gives an empty dictionary, and malformed JSON throws from Value.
            CustomProperties = new Lazy<ReadOnlyDictionary<string, string>>(() => new ReadOnlyDictionary<string, string>(
                                                                                string.IsNullOrWhiteSpace(SerializedProperties)
                                                                                    ? new Dictionary<string, string>()
                                                                                    : JsonConvert.DeserializeObject<Dictionary<string, string>>(SerializedProperties)));
        }


        /// <summary>
        /// The offset is dropped and the result is in UTC. For example, 10:00 at +02:00 becomes
        /// 08:00 UTC. It is ignored by JSON so it does not clash with the "TimeStamp" key.
        /// </summary>
        [JsonIgnore]
        public DateTime TimeStamp { get { return OriginTimeStamp.UtcDateTime; } }

        /// <summary>
        /// The layout writes the timestamp with its offset under this key.
        /// </summary>
        [JsonProperty("TimeStamp")]
        public DateTimeOffset OriginTimeStamp { get; set; }

        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        /// <value>
        /// The message.
        /// </value>
        public string Message { get; set; }


        /// <summary>
        /// Gets or sets the name of the executing assembly.
        /// </summary>
        /// <value>
        /// The name of the executing assembly.
        /// </value>
        public string ExecutingAssemblyName { get; set; }

        /// <summary>
        /// Gets or sets the process id.
        /// </summary>
        /// <value>
        /// The process id.
        /// </value>
        public string ProcessId { get; set; }

        /// <summary>
        /// Gets or sets the thread id.
        /// </summary>
        /// <value>
        /// The thread id.
        /// </value>
        public string ThreadId { get; set; }

        /// <summary>
        /// Gets or sets the name of the host.
        /// </summary>
        /// <value>
        /// The name of the host.
        /// </value>
        public string HostName { get; set; }

        /// <summary>
        /// Gets or sets the type of the log (Usually "info", "warning", "error",...).
        /// </summary>
        /// <value>
        /// The type of the log.
        /// </value>
        public string LogType { get; set; }

        /// <summary>
        /// Gets or sets the log sub type (used for filtering)
        /// </summary>
        /// <value>
        /// The log sub type.
        /// </value>
        [CanBeNull]
        public string LogSubtype { get; set; }

        /// <summary>
        /// Gets or sets the log handler.
        /// </summary>
        /// <value>
        /// The log handler.
        /// </value>
        public string LogHandler { get; set; }

        /// <summary>
        /// Gets or sets the exception.
        /// </summary>
        /// <value>
        /// The exception.
        /// </value>
        [CanBeNull]
        public string Exception { get; set; }

        /// <summary>
        /// Gets or sets the name of the user who is logged.
        /// </summary>
        /// <value>
        /// The name of the user.
        /// </value>
        [CanBeNull]
        public string UserName { get; set; }


        /// <summary>
        /// Gets the custom properties.
        /// </summary>
        /// <value>
        /// The custom properties.
        /// </value>
        [JsonIgnore]
        public Lazy<ReadOnlyDictionary<string, string>> CustomProperties { get; }

        /// <summary>
        /// Gets or sets the serialized properties.
        /// </summary>
        /// <value>
        /// The serialized properties.
        /// </value>
        [JsonProperty("CustomProperties")]
        public string SerializedProperties { get; set; }
    }
}
