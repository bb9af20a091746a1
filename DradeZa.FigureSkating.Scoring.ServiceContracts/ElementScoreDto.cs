/*
 * Records one judge's integer score for one element of one competitor, naming the element by a
 * string Id; UpdateElementGoe sends and returns lists of these.
 */
using System.Runtime.Serialization;

namespace DradeZa.FigureSkating.Scoring.ServiceContracts
{
    [DataContract(Name = "ElementScore")]
    public class ElementScoreDto
    {
        [DataMember(Name = "Id", IsRequired = true)]
        public string Id { get; set; }

        [DataMember(Name = "JudgeId", IsRequired = true)]
        public int JudgeId { get; set; }

        [DataMember(Name = "CompetitorId", IsRequired = true)]
        public int CompetitorId { get; set; }

        [DataMember(Name = "Score", IsRequired = true)]
        public int Score { get; set; }
    }
}
