using System.Runtime.Serialization;

namespace DradeZa.FigureSkating.Scoring.ServiceContracts
{
    /// <summary>
    /// A layout component; an empty one is the empty layout.
    /// </summary>
    [DataContract(Name = "CustomComponentDto")]
    public class CustomComponentDto
    {
    }
}
