/*
 * Holds three times as unparsed strings and two delays as int milliseconds; readers must parse the
 * times themselves.
 */
namespace DradeZa.FigureSkating.Scoring.ServiceContracts
{
    public class RecordingTime
    {
        public string StartTimeLogUtc { get; set; }
        public string StartTimePlsUtc { get; set; }

        public int DelayLogInMilliseconds { get; set; }
        public int DelayPlsInMilliseconds { get; set; }
        public string CurrentServerTimeUtc { get; set; }
    }
}
