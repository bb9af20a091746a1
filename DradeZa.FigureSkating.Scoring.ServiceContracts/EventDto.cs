/*
 * Describes an event as GetEventInformation returns it for a segment, with a required id and name
 * plus optional judges, segment configuration and start list.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DradeZa.FigureSkating.Scoring.ServiceContracts
{
    /// <summary>
    /// CurrentCompetitorId reads 0 when absent, which cannot be told apart from a real id of 0.
    /// </summary>
    [DataContract(Name = "Event")]
    public class EventDto
    {
        [DataMember(Name = "CurrentCompetitorId", IsRequired = false)]
        public int CurrentCompetitorId { get; set; }

        [DataMember(Name = "Id", IsRequired = true)]
        public int Id { get; set; }

        [DataMember(Name = "Judges", IsRequired = false)]
        public List<JudgeDto> Judges { get; set; }

        [DataMember(Name = "Name", IsRequired = true)]
        public string Name { get; set; }

        [DataMember(Name = "SegmentConfiguration", IsRequired = false)]
        public SegmentConfiguration SegmentConfiguration { get; set; }

        /// <summary>
        /// StartList, Judges and SegmentConfiguration have no initializer and stay null when
        /// omitted, so callers need null checks before reading them.
        /// </summary>
        [DataMember(Name = "StartList", IsRequired = false)]
        public List<CompetitorDto> StartList { get; set; }
    }
}
