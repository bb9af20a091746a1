/*
 * Data contract reporting whether a process is running, along with a file count and the current
 * video file name.
 */
using System.Runtime.Serialization;

namespace DradeZa.FigureSkating.Scoring.ServiceContracts
{
    [DataContract(Name = "ProcessStateDto")]
    public class ProcessStateDto
    {
        [DataMember(Name = "FileCount")]
        public int FileCount { get; set; }
        [DataMember(Name = "CurrentVideoFile")]
        public string CurrentVideoFile { get; set; }
        [DataMember(Name = "IsProcessRunning")]
        public bool IsProcessRunning { get; set; }
    }
}
