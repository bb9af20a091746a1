/*
 * Names the current competitor by name and start order only, as
 * ScoringServerStateDto.CurrentCompetitorState reports it; both members are required on read.
 */
using System.Runtime.Serialization;

namespace DradeZa.FigureSkating.Scoring.ServiceContracts
{
    [DataContract(Name = "CompetitorState")]
    public class CompetitorStateDto
    {
        [DataMember(Name = "Name", IsRequired = true)]
        public string Name { get; set; }

        [DataMember(Name = "StartOrder", IsRequired = true)]
        public int StartOrder { get; set; }
    }
}
