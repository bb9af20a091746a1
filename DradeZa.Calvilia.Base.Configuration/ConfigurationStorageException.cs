using System;
using System.Runtime.Serialization;

namespace DradeZa.Calvilia.Base.Configuration
{
    /// <summary>
    /// Configuration Storage Exception.
    /// </summary>
    [Serializable]
    public class ConfigurationStorageException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationStorageException"/> class.
        /// </summary>
        public ConfigurationStorageException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationStorageException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public ConfigurationStorageException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationStorageException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="innerException">The inner exception.</param>
        public ConfigurationStorageException(string message, Exception innerException):base(message, innerException)
        {            
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationStorageException"/> class.
        /// </summary>
        /// <param name="innerException">The inner exception.</param>
        public ConfigurationStorageException(Exception innerException) : base("An error occurred while storing configuration.", innerException)
        {
        }

        #region "Serialization"

        /// <summary>
        /// Required for a [Serializable] exception: the runtime calls this constructor when
        /// deserializing, and base(info, context) restores the message and inner exception. Without
        /// it, deserializing a ConfigurationStorageException fails with a SerializationException
        /// because no matching constructor exists.
        /// </summary>
        protected ConfigurationStorageException(SerializationInfo info, StreamingContext context) : base(info, context)
        { }

        #endregion
    }
}
