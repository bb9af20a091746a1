/*
 * Describes one skater in an event's start list by a required id, name and start order, an
 * optional NocCode, and optional per-judge component, deduction and element score lists.
 * EventDto.StartList and RecordingStateDto.CurrentCompetitor carry it.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DradeZa.FigureSkating.Scoring.ServiceContracts
{
    [DataContract(Name = "Competitor")]
    public class CompetitorDto
    {
        /// <summary>
        /// The three score lists have no initializer, so each stays null rather than empty when
        /// omitted, and readers must check before iterating.
        /// </summary>
        [DataMember(Name = "ComponentScores", IsRequired = false)]
        public List<ComponentScoreDto> ComponentScores { get; set; }

        [DataMember(Name = "DeductionScores", IsRequired = false)]
        public List<DeductionScoreDto> DeductionScores { get; set; }

        [DataMember(Name = "ElementScores", IsRequired = false)]
        public List<ElementScoreDto> ElementScores { get; set; }

        [DataMember(Name = "Id", IsRequired = true)]
        public int Id { get; set; }

        [DataMember(Name = "Name", IsRequired = true)]
        public string Name { get; set; }

        [DataMember(Name = "NocCode", IsRequired = false)]
        public string NocCode { get; set; }

        [DataMember(Name = "StartOrder", IsRequired = true)]
        public int StartOrder { get; set; }
    }
}
