/*
 * Holds connected, alive and main flags in three bool arrays, each created with two slots that
 * start false; the setters accept arrays of any length.
 */
namespace DradeZa.FigureSkating.Scoring.ServiceContracts
{
    public class ConnectionStateDto
    {
        private const int MAX_OVR_CONNECTIONS = 2;
        public bool[] IsConnected { get; set; } = new bool[MAX_OVR_CONNECTIONS];
        public bool[] IsAlive { get; set; } = new bool[MAX_OVR_CONNECTIONS];
        public bool[] IsMain { get; set; } = new bool[MAX_OVR_CONNECTIONS];
    }
}
