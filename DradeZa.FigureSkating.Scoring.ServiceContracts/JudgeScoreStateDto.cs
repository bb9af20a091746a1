/*
 * Carries one judge's scoring snapshot as a data contract: the event and competitor being scored,
 * the component, deduction and element GOE lists, a confirmation flag and a variety bonus.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DradeZa.FigureSkating.Scoring.ServiceContracts
{
    [DataContract(Name = "JudgeScoreStateDto")]
    public class JudgeScoreStateDto
    {
        [DataMember(Name = "ComponentScores")]
        public IList<ComponentScoreDto> ComponentScores { get; set; }
        [DataMember(Name = "CurrentCompetitor")]
        public CompetitorDto CurrentCompetitor { get; set; }
        [DataMember(Name = "CurrentEvent")]
        public EventDto CurrentEvent { get; set; }
        [DataMember(Name = "Deductions")]
        public IList<DeductionScoreDto> Deductions { get; set; }
        [DataMember(Name = "ElementGoes")]
        public IList<ElementScoreDto> ElementGoes { get; set; }
        /// <summary>
        /// When absent from the payload, this reads false, which looks the same as scores that are
        /// not confirmed.
        /// </summary>
        [DataMember(Name = "ScoresConfirmed")]
        public bool ScoresConfirmed { get; set; }
        [DataMember(Name = "VarietyBonus")]
        public decimal VarietyBonus { get; set; }
    }
}
