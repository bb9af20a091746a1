using System.Runtime.Serialization;

namespace DradeZa.FigureSkating.Scoring.ServiceContracts
{
    /// <summary>
    /// ActionType is written as its name through StringEnumConverter on the enum.
    /// </summary>
    [DataContract(Name = "ForceActionDto")]
    public class ForceActionDto
    {
        [DataMember(Name = "ActionType")]
        public ForceActionType ActionType { get; set; }
    }
}
