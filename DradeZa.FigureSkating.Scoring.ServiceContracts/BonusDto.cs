/*
 * Holds one decimal variety bonus, the payload the FSM sends to the scoring server through
 * BonusChanged.
 */
using System.Runtime.Serialization;

namespace DradeZa.FigureSkating.Scoring.ServiceContracts
{
    [DataContract(Name = "ForceActionDto")]
    public class BonusDto
    {
        [DataMember(Name = "VarietyBonus")]
        public decimal VarietyBonus { get; set; }
    }
}
