/*
 * Console output with no settings of its own; a clone is a fresh instance with a new
 * ConfigurationIdentifier, and validation always succeeds.
 */
using JetBrains.Annotations;

// Ignore Spelling: io

namespace DradeZa.Calvilia.Base.Logging.Model
{
    [PublicAPI]
    public class LoggingOutputConsoleConfiguration: LoggingOutputConfiguration
    {
        /// <inheritdoc />
        public override LoggingOutputConfiguration DeepClone()
        {
            return new LoggingOutputConsoleConfiguration();
        }

        /// <inheritdoc />
        public override bool IsValid()
        {
            return true;
        }
    }
}
