/*
 * Holds syslog output settings as three NLog.Targets.Syslog configuration objects covering
 * enforcement, message building and transmission. The constructor fills all three and each setter
 * rejects null, so the getters never return null, which DeepClone relies on when it reads from
 * them. DeepClone copies the enforcement flags, the facility and the UDP server and port into new
 * objects, and validation accepts only Linux.
 */
using System;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using NLog.Targets.Syslog.Settings;
using DradeZa.Calvilia.Base.Utility;

namespace DradeZa.Calvilia.Base.Logging.Model
{
    [PublicAPI]
    public class LoggingOutputSyslogConfiguration : LoggingOutputConfiguration
    {
        public LoggingOutputSyslogConfiguration()
        {
            // By default invalid characters are replaced and messages are cut to 1024.
            this.Enforcement = new EnforcementConfig { ReplaceInvalidCharacters = true, TruncateMessageTo = 1024 };
            this.MessageCreation = new MessageBuilderConfig();
            this.MessageSend = new MessageTransmitterConfig();
        }


        [CLSCompliant(false)]
        public EnforcementConfig Enforcement
        {
            get { return _enforcement; }
            set
            {
                // Null is rejected here, and the constructor assigns through these setters, so the
                // non-null rule holds from creation on.
                Guard.ArgumentNotNull(value, nameof(value));
                _enforcement = value;
            }
        }

        [CLSCompliant(false)]
        public MessageBuilderConfig MessageCreation
        {
            get { return _messageCreation; }
            set
            {
                Guard.ArgumentNotNull(value, nameof(value));
                _messageCreation = value;
            }
        }

        [CLSCompliant(false)]
        public MessageTransmitterConfig MessageSend
        {
            get { return _messageSend; }
            set
            {
                Guard.ArgumentNotNull(value, nameof(value));
                _messageSend = value;
            }
        }

        #region Overrides of LoggingOutputConfiguration

        /// <inheritdoc />
        public override LoggingOutputConfiguration DeepClone()
        {
            // The three settings objects are copied, so a change on the clone leaves this one as is.
            return new LoggingOutputSyslogConfiguration
            {
                Enforcement = new EnforcementConfig { ReplaceInvalidCharacters = Enforcement.ReplaceInvalidCharacters, TruncateMessageTo = Enforcement.TruncateMessageTo },
                MessageCreation = new MessageBuilderConfig { Facility = MessageCreation.Facility },
                MessageSend = new MessageTransmitterConfig { Udp = new UdpConfig { Server = MessageSend.Udp.Server, Port = MessageSend.Udp.Port } }
            };
        }

        /// <inheritdoc />
        public override bool IsValid()
        {
            validationErrorMessages.Clear();
            // Only the operating system is checked; the message recorded here is what
            // LoggingHandlerConfiguration.IsValid copies, prefixed with this type's name.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                validationErrorMessages.Add($"Cannot use Syslog with the current Os, the please use {OSPlatform.Linux} OS.");
                // Returning early leaves exactly one message in the list.
                return false;
            }

            return true;
        }

        #endregion

        /// <summary>
        /// Written only through the property setters, never directly.
        /// </summary>
        private EnforcementConfig _enforcement;
        private MessageBuilderConfig _messageCreation;
        private MessageTransmitterConfig _messageSend;
    }
}
