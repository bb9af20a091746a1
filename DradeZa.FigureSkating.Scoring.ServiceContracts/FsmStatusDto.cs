/*
 * Carries the one required IsMainMode flag that GetFsmStatus returns from the FSM.
 */
using System.Runtime.Serialization;

namespace DradeZa.FigureSkating.Scoring.ServiceContracts
{
    [DataContract(Name = "FsmStatusDto")]
    public class FsmStatusDto
    {
        [DataMember(Name = "IsMainMode", IsRequired = true)]
        public bool IsMainMode { get; set; }
    }
}
