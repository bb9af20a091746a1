using System;

namespace DradeZa.Calvilia.Base.Configuration
{
    /// <summary>
    /// Defines some constants used throughout the configuration management system.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Defines the access timeout in milliseconds used for synchronization file access.
        /// </summary>
        internal const int FILE_ACCESS_TIMEOUT = 3000;   // 3 seconds
        /// <summary>
        /// Defines the lock timeout in milliseconds used for internal list locking.
        /// </summary>
        internal const int LISTS_LOCK_TIMEOUT = 1000;   // 1 second

        /// <summary>
        /// Data directory name.
        /// </summary>
        public static string DefaultConfigurationFolder
        {
            get
            {
                // No use of Guard class here as ArgumentNull wouldn't make sense
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                {
                    // On any non-Windows platform the folder sits under HOME; if HOME is unset the
                    // interpolation yields an empty prefix, giving the root-relative path
                    // "/.dradeza/configuration/".
                    return $"{Environment.GetEnvironmentVariable("HOME")}/.dradeza/configuration/";
                }
                else
                {
                    // Both branches end with a directory separator so callers can append a file
                    // name directly.
                    return @"C:\DradeZa\Configuration\";
                }
            }
        }
    }
}
