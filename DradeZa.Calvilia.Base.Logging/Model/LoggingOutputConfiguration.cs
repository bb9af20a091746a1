using System;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace DradeZa.Calvilia.Base.Logging.Model
{
    /// <summary>
    /// Base for every output kind. Subclasses must refill validationErrorMessages in IsValid,
    /// because the handler reads them. Each instance, clones included, gets a new identifier.
    /// Setters that check hasBeenUsed throw once it is set.
    /// </summary>
    [PublicAPI]
    public abstract class LoggingOutputConfiguration
    {

        /// <summary>
        /// Gets a value indicating whether this instance has been used.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance has been used; otherwise, <c>false</c>.
        /// </value>
        internal bool hasBeenUsed { get; set; }

        /// <summary>
        /// Gets the configuration identifier.
        /// </summary>
        /// <value>
        /// The configuration identifier.
        /// </value>
        public Guid ConfigurationIdentifier { get; } = Guid.NewGuid();

        /// <summary>
        /// Gets or sets the validation error messages.
        /// </summary>
        /// <value>
        /// The validation error messages.
        /// </value>
        internal IList<string> validationErrorMessages { get; set; } = new List<string>();


        /// <summary>
        /// Deeps the clone.
        /// </summary>
        /// <returns></returns>
        public abstract LoggingOutputConfiguration DeepClone();

        /// <summary>
        /// Determines whether this instance is valid.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if this instance is valid; otherwise, <c>false</c>.
        /// </returns>
        public abstract bool IsValid();
    }
}
