/*
 * Has no members; UpdateCutterTimes returns a Task of it.
 */
using System.Runtime.Serialization;

namespace DradeZa.FigureSkating.Scoring.ServiceContracts
{
    [DataContract(Name = "EmptyDto")]
    public class EmptyDto
    {
    }
}
