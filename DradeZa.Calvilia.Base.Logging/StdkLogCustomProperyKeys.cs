/*
 * String keys naming the log type, subtype and handler entries in custom properties.
 */
namespace DradeZa.Calvilia.Base.Logging
{
    internal static class StdkLogCustomProperyKeys
    {
        public const string LOG_SUBTYPE_CUSTOM_PROPERTY_KEY = "LogSubtype";
        public const string LOG_TYPE_CUSTOM_PROPERTY_KEY = "LogType";
        public const string LOG_HANDLER_CUSTOM_PROPERTY_KEY = "LogHandler";
    }
}
