/*
 * Describes one official as EventDto.Judges, ScoringServerStateDto.Judges and
 * ClientStateDto.JudgeDetails hold it, and as the score updates and ScoresConfirmed send it. Id,
 * Name and Type are required; when absent, AdditionalOrder, Order and PersonId read 0, and Help
 * and ScoreApproved read false.
 */
using System.Runtime.Serialization;

namespace DradeZa.FigureSkating.Scoring.ServiceContracts
{
    [DataContract(Name = "Judge")]
    public class JudgeDto
    {
        [DataMember(Name = "AdditionalOrder", IsRequired = false)]
        public int AdditionalOrder { get; set; }

        [DataMember(Name = "Help", IsRequired = false)]
        public bool Help { get; set; }

        [DataMember(Name = "Id", IsRequired = true)]
        public int Id { get; set; }

        [DataMember(Name = "Name", IsRequired = true)]
        public string Name { get; set; }

        [DataMember(Name = "Order", IsRequired = false)]
        public int Order { get; set; }

        [DataMember(Name = "PersonId", IsRequired = false)]
        public int PersonId { get; set; }

        [DataMember(Name = "ScoreApproved", IsRequired = false)]
        public bool ScoreApproved { get; set; }

        [DataMember(Name = "Type", IsRequired = true)]
        public JudgeType Type { get; set; }
    }
}
