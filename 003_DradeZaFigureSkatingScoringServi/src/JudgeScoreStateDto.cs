using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DradeZa.FigureSkating.Scoring.ServiceContracts
{
    /// <summary>
    /// No DataMember attributes, so DataContractSerializer includes none of these members.
    /// </summary>
    [DataContract(Name = "JudgeScoreStateDto")]
    public class JudgeScoreStateDto
    {
        public IList<ComponentScoreDto> ComponentScores { get; set; }
        public CompetitorDto CurrentCompetitor { get; set; }
        public EventDto CurrentEvent { get; set; }
        public IList<DeductionScoreDto> Deductions { get; set; }
        public IList<ElementScoreDto> ElementGoes { get; set; }
        public bool ScoresConfirmed { get; set; }
        public decimal VarietyBonus { get; set; }
    }
}
