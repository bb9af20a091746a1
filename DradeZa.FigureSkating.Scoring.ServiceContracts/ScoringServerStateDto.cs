/*
 * Reports the scoring server's state, including its name and version, the event name, the
 * stand-alone, skater-recording and auto-tag flags, and each client's state. The current
 * competitor, segment configuration and judges are optional.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DradeZa.FigureSkating.Scoring.ServiceContracts
{
    public class ScoringServerStateDto
    {
        [DataMember(Name = "Clients", IsRequired = true)]
        public IList<ClientStateDto> Clients { get; set; }

        /// <summary>
        /// CurrentCompetitorState, SegmentConfiguration and Judges have no initializer, so each
        /// reads null when the sender omits it.
        /// </summary>
        [DataMember(Name = "CurrentCompetitorState", IsRequired = false)]
        public CompetitorStateDto CurrentCompetitorState { get; set; }

        [DataMember(Name = "EventName", IsRequired = true)]
        public string EventName { get; set; }

        [DataMember(Name = "IsSkaterRecording", IsRequired = true)]
        public bool IsSkaterRecording { get; set; }

        [DataMember(Name = "IsStandAlone", IsRequired = true)]
        public bool IsStandAlone { get; set; }

        [DataMember(Name = "SegmentConfiguration", IsRequired = false)]
        public SegmentConfiguration SegmentConfiguration { get; set; }

        [DataMember(Name = "ServerName", IsRequired = true)]
        public string ServerName { get; set; }

        [DataMember(Name = "Judges", IsRequired = false)]
        public List<JudgeDto> Judges { get; set; }

        /// <summary>
        /// Version is a free string; nothing here parses or compares it.
        /// </summary>
        [DataMember(Name = "Version", IsRequired = true)]
        public string Version { get; set; }

        [DataMember(Name = "AutoTag", IsRequired = true)]
        public bool AutoTag { get; set; }
    }
}
