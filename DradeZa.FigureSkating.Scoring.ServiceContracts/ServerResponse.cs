/*
 * Implements IServerResponse with two settable properties, a message and an HttpStatusCode.
 */
using System.Net;

namespace DradeZa.FigureSkating.Scoring.ServiceContracts
{
    public class ServerResponse : IServerResponse
    {
        public string Message { get; set; }
        public HttpStatusCode StatusCode { get; set; }
    }
}
