// Stand-in for NLog's Windows EventLogTarget (package NLog.WindowsEventLog, not served here).
// Only the members this program sets. There is no Windows event log on this host, so the
// target accepts events and writes them nowhere.
using NLog.Layouts;

namespace NLog.Targets
{
    [Target("EventLog")]
    public class EventLogTarget : TargetWithLayout
    {
        public Layout Log { get; set; }

        public Layout Source { get; set; }

        public Layout EventId { get; set; }

        protected override void Write(LogEventInfo logEvent)
        {
        }
    }
}
