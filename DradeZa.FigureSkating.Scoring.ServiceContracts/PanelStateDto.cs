/*
 * Carries the panel's authorization flags, expert review state and variety bonus, which
 * UpdatePanelStatus sends to the FSM. No member is required, so absent ones read false, None or 0.
 */
using System.Runtime.Serialization;

namespace DradeZa.FigureSkating.Scoring.ServiceContracts
{
    [DataContract(Name = "PanelStateDto")]
    public class PanelStateDto
    {
        [DataMember(Name = "ElementsAuthorized")]
        public bool ElementsAuthorized { get; set; }

        [DataMember(Name = "ElementsReauthorized")]
        public bool ElementsReauthorized { get; set; }

        [DataMember(Name = "ExpertReviewState")]
        public ExpertReviewState ExpertReviewState { get; set; }

        [DataMember(Name = "VarietyBonus")]
        public decimal VarietyBonus { get; set; }
    }
}
