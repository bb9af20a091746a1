using System.Runtime.Serialization;

namespace DradeZa.FigureSkating.Scoring.ServiceContracts
{
    /// <summary>
    /// Without DataMember attributes, DataContractSerializer writes none of these members.
    /// </summary>
    [DataContract(Name = "ProcessStateDto")]
    public class ProcessStateDto
    {
        public int FileCount { get; set; }
        public string CurrentVideoFile { get; set; }
        public bool IsProcessRunning { get; set; }
    }
}
