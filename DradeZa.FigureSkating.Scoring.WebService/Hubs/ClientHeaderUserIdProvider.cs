/*
 * Gives SignalR the user id of a connection from the "client" query-string value of its HTTP
 * request, or null when there is no HTTP context.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;

namespace DradeZa.FigureSkating.Scoring.WebService.Hubs;

public class ClientHeaderUserIdProvider : IUserIdProvider
{
    public string GetUserId(HubConnectionContext connection)
    {
        HttpContext? httpContext = connection.GetHttpContext();
        return httpContext?.Request.Query["client"].ToString();
    }
}
