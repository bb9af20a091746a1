/*
 * Describes one connected client by its name, status code and status text, along with its
 * JudgeDto. ScoringServerStateDto.Clients lists these, and because no member is required, any
 * member the sender leaves out stays null.
 */
using System.Runtime.Serialization;

namespace DradeZa.FigureSkating.Scoring.ServiceContracts
{
    [DataContract(Name = "ClientStateDto")]
    public class ClientStateDto
    {
        [DataMember(Name = "Client")]
        public string Client { get; set; }
        [DataMember(Name = "StatusCode")]
        public string StatusCode { get; set; }
        [DataMember(Name = "StatusText")]
        public string StatusText { get; set; }
        [DataMember(Name = "JudgeDetails")]
        public JudgeDto JudgeDetails { get; set; }
    }
}
