using System;
using JetBrains.Annotations;

namespace DradeZa.Calvilia.Base.Logging.Model
{
    /// <summary>
    /// Output to Elasticsearch. Only Uri becomes read-only after use, and the other settings stay
    /// writable.
    /// </summary>
    [PublicAPI]
    public class LoggingOutputElasticSearchConfiguration : LoggingOutputConfiguration
    {
        private string _uri;

        /// <summary>
        /// Gets or sets the URI.
        /// </summary>
        /// <value>
        /// The URI.
        /// </value>
        public string Uri
        {
            get { return _uri; }
            set
            {
                // Once hasBeenUsed is set, Uri can no longer change.
                if (hasBeenUsed)
                {
                    throw new InvalidOperationException("This configuration has been used and is now immutable.");
                }

                _uri = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether [disable certificate validation].
        /// </summary>
        /// <value>
        /// <c>true</c> if [disable certificate validation]; otherwise, <c>false</c>.
        /// </value>
        public bool DisableCertificateValidation { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [disable ping].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [disable ping]; otherwise, <c>false</c>.
        /// </value>
        public bool DisablePing { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether [include all properties].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [include all properties]; otherwise, <c>false</c>.
        /// </value>
        public bool IncludeAllProperties { get; set; } = true;

        /// <summary>
        /// Gets or sets the maximum recursion limit.
        /// </summary>
        /// <value>
        /// The maximum recursion limit.
        /// </value>
        public int MaxRecursionLimit { get; set; } = -1;


        /// <summary>
        /// Gets or sets the username.
        /// </summary>
        /// <value>
        /// The username.
        /// </value>
        public string Username { get; set; }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        /// <value>
        /// The password.
        /// </value>
        public string Password { get; set; }

        /// <summary>
        /// Gets or sets the cloud identifier.
        /// </summary>
        /// <value>
        /// The cloud identifier.
        /// </value>
        public string CloudId { get; set; }

        /// <summary>
        /// Gets or sets the API key identifier.
        /// </summary>
        /// <value>
        /// The API key identifier.
        /// </value>
        public string ApiKeyId { get; set; }

        /// <summary>
        /// Gets or sets the API key.
        /// </summary>
        /// <value>
        /// The API key.
        /// </value>
        public string ApiKey { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [automatic proxy detection is disabled].
        /// </summary>
        /// <value>
        /// <c>true</c> if [disable automatic detection of a proxy]; otherwise, <c>false</c>.
        /// </value>
        public bool DisableAutomaticProxyDetection { get; set; }

        /// <summary>
        /// Gets or sets the excluded properties.
        /// </summary>
        /// <value>
        /// The excluded properties.
        /// </value>
        public string ExcludedProperties { get; set; }

        /// <summary>
        /// Gets or sets the open code create.
        /// </summary>
        /// <value>
        /// The open code create.
        /// </value>
        [CanBeNull]
        public bool? OpCodeCreate { get; set; }

        /// <summary>
        /// Gets or sets the pipeline.
        /// </summary>
        /// <value>
        /// The pipeline.
        /// </value>
        public string Pipeline { get; set; }

        /// <summary>
        /// Gets or sets the proxy address.
        /// </summary>
        /// <value>
        /// The proxy address.
        /// </value>
        public string ProxyAddress { get; set; }

        /// <summary>
        /// Gets or sets the name of the proxy user.
        /// </summary>
        /// <value>
        /// The name of the proxy user.
        /// </value>
        public string ProxyUserName { get; set; }

        /// <summary>
        /// Gets or sets the proxy password.
        /// </summary>
        /// <value>
        /// The proxy password.
        /// </value>
        public string ProxyPassword { get; set; }

        /// <inheritdoc />
        public override LoggingOutputConfiguration DeepClone()
        {
            // The clone starts with hasBeenUsed false, so setting Uri here never throws and the
            // copy stays editable. It also gets a new identifier.
            return new LoggingOutputElasticSearchConfiguration()
            {
                Uri = Uri,
                ApiKey = ApiKey,
                ApiKeyId = ApiKeyId,
                CloudId = CloudId,
                DisableAutomaticProxyDetection = DisableAutomaticProxyDetection,
                DisableCertificateValidation = DisableCertificateValidation,
                DisablePing = DisablePing,
                ExcludedProperties = ExcludedProperties,
                IncludeAllProperties = IncludeAllProperties,
                MaxRecursionLimit = MaxRecursionLimit,
                OpCodeCreate = OpCodeCreate,
                Password = Password,
                Pipeline = Pipeline,
                ProxyAddress = ProxyAddress,
                ProxyPassword = ProxyPassword,
                ProxyUserName = ProxyUserName,
                Username = Username
            };
        }

        /// <inheritdoc />
        public override bool IsValid()
        {
            validationErrorMessages.Clear();
            if (!System.Uri.TryCreate(Uri, UriKind.Absolute, out System.Uri uriResult) || uriResult.Scheme != System.Uri.UriSchemeHttp && uriResult.Scheme != System.Uri.UriSchemeHttps)
            {
                validationErrorMessages.Add($"Could not Create a valid Uri from {Uri}");
                // Stops at the first problem, so at most one message is recorded.
                return false;
            }

            return true;
        }
    }
}
