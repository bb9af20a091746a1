/*
 * Wraps the required bool that ScoresConfirmed returns from the FSM.
 */
using System.Runtime.Serialization;

namespace DradeZa.FigureSkating.Scoring.ServiceContracts
{
    public class ScoresConfirmedDto
    {
        [DataMember(Name = "ScoresConfirmed", IsRequired = true)]
        public bool ScoresConfirmed { get; set; }
    }
}
