// Stand-in for the settings types of the NLog.Targets.Syslog package (not served here), with
// only the members this program and the stand-in SyslogTarget use.
namespace NLog.Targets.Syslog.Settings
{
    public enum Facility
    {
        Kernel = 0,
        User = 1
    }

    public class EnforcementConfig
    {
        public bool ReplaceInvalidCharacters { get; set; }

        /// <summary>Largest message in bytes; 0 or less keeps the whole message.</summary>
        public int TruncateMessageTo { get; set; }
    }

    public class MessageBuilderConfig
    {
        public Facility Facility { get; set; } = Facility.User;
    }

    public class MessageTransmitterConfig
    {
        public UdpConfig Udp { get; set; } = new UdpConfig();
    }

    public class UdpConfig
    {
        public string Server { get; set; } = "127.0.0.1";

        public int Port { get; set; } = 514;
    }
}
