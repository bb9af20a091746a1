/*
 * Declares a second strongly typed hub with no methods, using the same IScoringHub client
 * contract.
 */
using Microsoft.AspNetCore.SignalR;
using SignalRSwaggerGen.Attributes;
using DradeZa.FigureSkating.Scoring.WebService.Interface;

namespace DradeZa.FigureSkating.Scoring.WebService.Hubs;

[SignalRHub]
public class ScoringHubEvents : Hub<IScoringHub>
{
}
