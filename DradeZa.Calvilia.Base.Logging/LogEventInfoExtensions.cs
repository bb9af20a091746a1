using System.Collections.Generic;
using System.Linq;
using NLog;
using static System.String;

namespace DradeZa.Calvilia.Base.Logging
{
    /// <summary>
    /// This class contains EXTENSION METHODS of the NLog LogEventInfo class
    /// </summary>
    internal static class LogEventInfoExtensions
    {
        /// <summary>
        /// This method adds the mandatory custom properties to an LogEventInfo object in order to be accepted by the targets.
        /// </summary>
        /// <param name="logEventInfo">The existing LogEventInfo instance</param>
        /// <param name="logHandler">LogEvent property: LogHandler</param>
        /// <param name="logType">LogEvent property: LogType</param>
        /// <param name="logSubType">LogEvent property: LogSubtype</param>
        public static void AddMandatoryCustomProperties(this LogEventInfo logEventInfo, string logHandler, string logType, string logSubType)
        {
            // Add, not the indexer, so calling this twice on one event throws on the duplicate
            // key.
            logEventInfo.Properties.Add(StdkLogCustomProperyKeys.LOG_HANDLER_CUSTOM_PROPERTY_KEY, logHandler);
            logEventInfo.Properties.Add(StdkLogCustomProperyKeys.LOG_TYPE_CUSTOM_PROPERTY_KEY, logType);
            logEventInfo.Properties.Add(StdkLogCustomProperyKeys.LOG_SUBTYPE_CUSTOM_PROPERTY_KEY, logSubType);
        }

        /// <summary>
        /// This method adds all custom properties to an LogEventInfo object.
        /// </summary>
        /// <param name="logEventInfo">The existing LogEventInfo instance</param>
        /// <param name="customProperties">All custom properties</param>
        public static void AddAllCustomProperties(this LogEventInfo logEventInfo, IEnumerable<KeyValuePair<string, string>> customProperties)
        {
            // A null collection adds nothing. Pairs are added in order, so a duplicate key,
            // including any mandatory name, throws with the earlier pairs already added.
            customProperties?.ForEach(oneProperty => logEventInfo.Properties.Add(oneProperty.Key, oneProperty.Value ?? Empty)); // nullable string for some formatters cause exception
        }
    }
}
