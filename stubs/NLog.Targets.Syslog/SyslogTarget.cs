// Stand-in for SyslogTarget (package NLog.Targets.Syslog, not served here), with only the
// members this program uses. It sends each event as an RFC 3164 syslog datagram over UDP to
// MessageSend.Udp.Server:Port, handing the sending on to NLog's own NetworkTarget.
using System;
using System.Globalization;
using System.Text;
using NLog.Targets.Syslog.Settings;

namespace NLog.Targets.Syslog
{
    /// <summary>
    /// This stub always builds one header format and sends only over UDP through NetworkTarget; the
    /// NLog.Targets.Syslog target derives from TargetWithLayout rather than NetworkTarget and can
    /// also be set to other message formats and to TCP.
    /// </summary>
    [Target("Syslog")]
    public class SyslogTarget : NetworkTarget
    {
        public SyslogTarget()
        {
            Encoding = Encoding.UTF8;
        }

        public EnforcementConfig Enforcement { get; set; } = new EnforcementConfig();

        public MessageBuilderConfig MessageCreation { get; set; } = new MessageBuilderConfig();

        public MessageTransmitterConfig MessageSend { get; set; } = new MessageTransmitterConfig();

        protected override void InitializeTarget()
        {
            Address = $"udp://{MessageSend.Udp.Server}:{MessageSend.Udp.Port}";
            base.InitializeTarget();
        }

        /// <summary>
        /// "&lt;PRI&gt;Mmm dd hh:mm:ss HOSTNAME TAG: MESSAGE", PRI being facility * 8 + severity.
        /// </summary>
        protected override byte[] GetBytesToWrite(LogEventInfo logEvent)
        {
            var priority = (int)MessageCreation.Facility * 8 + Severity(logEvent.Level);
            var timestamp = logEvent.TimeStamp.ToLocalTime();
            var header = string.Format(CultureInfo.InvariantCulture, "<{0}>{1} {2,2} {3:HH:mm:ss} {4} {5}: ",
                priority, timestamp.ToString("MMM", CultureInfo.InvariantCulture), timestamp.Day, timestamp,
                Environment.MachineName, AppDomain.CurrentDomain.FriendlyName);
            var message = header + Layout.Render(logEvent);

            if (Enforcement.ReplaceInvalidCharacters)
            {
                var chars = message.ToCharArray();
                for (var i = 0; i < chars.Length; i++)
                {
                    if (char.IsControl(chars[i]))
                    {
                        chars[i] = ' ';
                    }
                }

                message = new string(chars);
            }

            var bytes = Encoding.GetBytes(message);
            if (Enforcement.TruncateMessageTo > 0 && bytes.Length > Enforcement.TruncateMessageTo)
            {
                Array.Resize(ref bytes, Enforcement.TruncateMessageTo);
            }

            return bytes;
        }

        private static int Severity(LogLevel level)
        {
            if (level == LogLevel.Fatal) return 0;
            if (level == LogLevel.Error) return 3;
            if (level == LogLevel.Warn) return 4;
            if (level == LogLevel.Info) return 6;
            return 7;
        }
    }
}
