using System.Net;
using System.Net.Sockets;
using System.Linq;
using JetBrains.Annotations;
using NLog.Targets;
using DradeZa.Calvilia.Base.Utility;

namespace DradeZa.Calvilia.Base.Logging.Model
{
    /// <summary>
    /// Output to UDP, defaulting to loopback on port 6111.
    /// </summary>
    [PublicAPI]
    public class LoggingOutputUdpConfiguration : LoggingOutputConfiguration
    {
        [PublicAPI,NotNull]
        public static readonly IPAddress DefaultTargetIpAddress = IPAddress.Loopback;

        public const int DEFAULT_TARGET_PORT = 6111;

        private const int MIN_TARGET_PORT = 1;

        private int _targetPort = DEFAULT_TARGET_PORT;

        private IPAddress _targetIp = DefaultTargetIpAddress;

        /// <summary>
        /// Gets or sets the size of the maximum message.
        /// </summary>
        /// <value>
        /// The size of the maximum message.
        /// </value>
        [PublicAPI]
        public int MaxMessageSize { get; set; } = 65000;

        /// <summary>
        /// Gets or sets the network target overflow action.
        /// </summary>
        /// <value>
        /// The network target overflow action.
        /// </value>
        [PublicAPI]
        public NetworkTargetOverflowAction OnOverflow { get; set; } = NetworkTargetOverflowAction.Split;


        /// <summary>
        /// Gets or sets the target IP address.
        /// </summary>
        /// <value>
        /// The target IP address.
        /// </value>
        [PublicAPI]
        public string TargetIp
        {
            // Never null: the field starts at loopback and the setter stores only parsed
            // addresses.
            get { return _targetIp.ToString(); }
            set
            {
                Guard.ArgumentNotNull(value, nameof(value));

                if (IPAddress.TryParse(value, out IPAddress ipAddress) && (ipAddress.AddressFamily == AddressFamily.InterNetwork || ipAddress.AddressFamily == AddressFamily.InterNetworkV6))
                {
                    _targetIp = ipAddress;
                    return;
                }

                throw new System.NotSupportedException("Only UDP over IPv4 and IPv6 is currently supported.");
            }
        }

        /// <summary>
        /// Gets or sets the target port.
        /// </summary>
        /// <value>
        /// The target port.
        /// </value>
        [PublicAPI]
        public int TargetPort
        {
            get { return _targetPort; }
            set
            {
                // Ports from 1 to 65535 are allowed, and 0 is rejected.
                Guard.ArgumentNotOutOfRange(value, MIN_TARGET_PORT, IPEndPoint.MaxPort, nameof(value));
                _targetPort = value;
            }
        }


        /// <inheritdoc />
        public override LoggingOutputConfiguration DeepClone()
        {
            // The values go through the setters again. They already passed those checks, so the
            // clone does not throw.
            return new LoggingOutputUdpConfiguration
            {
                MaxMessageSize = MaxMessageSize,
                OnOverflow = OnOverflow,
                TargetIp = TargetIp,
                TargetPort = TargetPort
            };
        }


        /// <inheritdoc />
        public override bool IsValid()
        {
            validationErrorMessages.Clear();
            // These are the same rules the setters enforce, so a value set through them always
            // passes here.
            if (_targetPort < MIN_TARGET_PORT || _targetPort > IPEndPoint.MaxPort)
            {
                validationErrorMessages.Add($"The target port {_targetPort} is out or range");
            }

            if (_targetIp.AddressFamily != AddressFamily.InterNetwork && _targetIp.AddressFamily != AddressFamily.InterNetworkV6)
            {
                validationErrorMessages.Add($"The target AddressFamily {_targetIp.AddressFamily} is not valid");
            }

            return validationErrorMessages.IsEmpty();
        }
    }
}
