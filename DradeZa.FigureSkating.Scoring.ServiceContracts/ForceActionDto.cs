using System.Runtime.Serialization;

namespace DradeZa.FigureSkating.Scoring.ServiceContracts
{
    /// <summary>
    /// Json.NET writes ActionType as its name through StringEnumConverter on the enum; the judges'
    /// hub writes its number.
    /// </summary>
    [DataContract(Name = "ForceActionDto")]
    public class ForceActionDto
    {
        [DataMember(Name = "ActionType")]
        public ForceActionType ActionType { get; set; }
    }
}
