using System.Runtime.Serialization;

namespace DradeZa.FigureSkating.Scoring.ServiceContracts
{
    /// <summary>
    /// These properties carry no DataMember, so DataContractSerializer includes none of them;
    /// Json.NET still writes all public properties.
    /// </summary>
    [DataContract(Name = "ClientStateDto")]
    public class ClientStateDto
    {
        public string Client { get; set; }
        public string StatusCode { get; set; }
        public string StatusText { get; set; }
        public JudgeDto JudgeDetails { get; set; }
    }
}
