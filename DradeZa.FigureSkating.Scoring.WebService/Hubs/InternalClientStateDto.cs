/*
 * Extends the shared client state with the connection id and the receiver group that HubClientList
 * routes by.
 */
using DradeZa.FigureSkating.Scoring.ServiceContracts;

namespace DradeZa.FigureSkating.Scoring.WebService.Hubs;

internal class InternalClientStateDto : ClientStateDto
{
    public MessageReceiverGroup ClientType { get; set; }

    public string ConnectionId { get; set; }
}
