/*
 * Contract for tracking scoring hub connections, each with a user name and a valid flag, and for
 * choosing ScoringHub client proxies by role or name so that callers can send to a group.
 * ClientListChanged is raised for changes to the list.
 */
using Microsoft.AspNetCore.SignalR;
using DradeZa.FigureSkating.Scoring.ServiceContracts;
using DradeZa.FigureSkating.Scoring.WebService.Interface;

namespace DradeZa.FigureSkating.Scoring.WebService.Hubs;

public interface IHubClientList
{
    /// <summary>
    /// validClient records whether the connection counts as valid; the Get...Valid selectors and
    /// IsValidClient rely on this flag.
    /// </summary>
    void AddClient(HubCallerContext context, string username, bool validClient);
    event EventHandler ClientListChanged;

    /// <summary>
    /// Each selector returns one IScoringHub proxy for the chosen set of clients in the given hub
    /// context, not a list.
    /// </summary>
    IScoringHub GetAllValidClients(
        IHubContext<ScoringHub, IScoringHub> hub);

    ClientStateDto GetClientByConnectionId(string connectionId);

    ClientStateDto GetClientByName(
        string client);

    IList<ClientStateDto> GetClientsStates();

    IScoringHub GetValidClientsByName(IHubContext<ScoringHub, IScoringHub> hub,
        string client);

    IScoringHub GetValidCutterClients(IHubContext<ScoringHub, IScoringHub> hub);

    IScoringHub GetValidJudges(IHubContext<ScoringHub, IScoringHub> hub);

    IScoringHub GetValidTechPanelClients(IHubContext<ScoringHub, IScoringHub> hub);

    IScoringHub GetValidExamClients(IHubContext<ScoringHub, IScoringHub> hub);

    /// <summary>
    /// Checks by client name, while IsValidClient checks by connection id.
    /// </summary>
    bool IsDuplicateClient(string client);
    bool IsValidClient(string connectionId);
    void RemoveClient(HubCallerContext context);
}
