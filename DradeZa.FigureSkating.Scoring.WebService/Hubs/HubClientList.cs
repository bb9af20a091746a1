/*
 * Keeps an in-memory list of connected hub clients under a lock, each entry tagged with a status,
 * judge details and receiver group. ScoringHub validates a connection and stores the result in the
 * connection's Items, then calls AddClient, which copies the StatusText from there. RemoveClient
 * drops the entry on disconnect. The Get*Valid* methods pick entries with status OK by name or
 * receiver group and turn their connection ids into an IScoringHub proxy for sending. Adding or
 * removing raises ClientListChanged after the lock is released.
 */
using Microsoft.AspNetCore.SignalR;
using DradeZa.FigureSkating.Scoring.ServiceContracts;
using DradeZa.FigureSkating.Scoring.WebService.Interface;

namespace DradeZa.FigureSkating.Scoring.WebService.Hubs;

public class HubClientList : IHubClientList
{
    /// <summary>
    /// Status codes stored on each entry; only entries with STATUS_OK receive routed messages or
    /// count as duplicates.
    /// </summary>
    public const string STATUS_ERROR = "Error";
    public const string STATUS_OK = "OK";

    /// <summary>
    /// Shared by all callers; every read and write locks on this list object itself.
    /// </summary>
    private readonly List<InternalClientStateDto> _clients = [];

    public void AddClient(HubCallerContext context, string username, bool validClient)
    {
        JudgeType judgeType;
        int judgeOrder = 0;
        // A name that either helper rejects ends up as NotAssigned with order 0. Null or "Coach1"
        // throws in GetJudgeType, and "JudgeX" throws in GetJudgeOrderByClient, which overrides
        // the Judge type already found. "Judge3" gives type Judge with Id and Order 3, and
        // "Expert1" gives TechnicalPanel with -1.
        try
        {
            judgeType = ScoringHubHelpers.GetJudgeType(username);
            judgeOrder = ScoringHubHelpers.GetJudgeOrderByClient(username);
        }
        catch (ArgumentException)
        {
            judgeType = JudgeType.NotAssigned;
        }

        // StatusText is whatever ValidateNewConnection put under the "StatusText" key of the
        // connection's Items. The receiver group comes from the name prefix alone, so a rejected
        // "Judge1" duplicate still gets AllJudges, but its ERROR status keeps it out of routing.
        var item = new InternalClientStateDto
        {
            Client = username,
            ConnectionId = context.ConnectionId,
            StatusCode = validClient ? STATUS_OK : STATUS_ERROR,
            StatusText = context.Items["StatusText"] as string,
            JudgeDetails = new JudgeDto {Type = judgeType, Id = judgeOrder, Order = judgeOrder},
            ClientType = ScoringHubHelpers.GetClientType(username)
        };

        if (judgeType == JudgeType.Judge)
        {
            try
            {
                item.JudgeDetails.Order = ScoringHubHelpers.GetJudgeOrderByClient(username);
            }
            catch (ArgumentException)
            {
            }
        }

        lock (_clients)
        {
            _clients.Add(item);
        }
        // Raised after the lock is released, so handlers do not block other threads' access to the
        // list.
        OnClientListChanged();
    }

    public event EventHandler? ClientListChanged;

    public IScoringHub GetAllValidClients(IHubContext<ScoringHub, IScoringHub> hub)
    {
        lock (_clients)
        {
            // Connection ids are copied inside the lock, so the returned proxy sends to that
            // snapshot; clients added later are not included.
            List<string> connectionIds =
                _clients.Where(item => item.StatusCode == STATUS_OK).Select(item => item.ConnectionId).ToList();
            return hub.Clients.Clients(connectionIds);
        }
    }

    public ClientStateDto? GetClientByConnectionId(string connectionId)
    {
        lock (_clients)
        {
            return _clients.FirstOrDefault(item => item.ConnectionId == connectionId);
        }
    }

    public ClientStateDto? GetClientByName(string client)
    {
        lock (_clients)
        {
            return _clients.FirstOrDefault(item => item.Client == client);
        }
    }

    public IList<ClientStateDto> GetClientsStates()
    {
        lock (_clients)
        {
            // The list is new, but its elements are the stored entries themselves, upcast to
            // ClientStateDto.
            return _clients.Select(client => (ClientStateDto) client).ToList();
        }
    }

    public IScoringHub GetValidClientsByName(IHubContext<ScoringHub, IScoringHub> hub, string client)
    {
        lock (_clients)
        {
            // Several OK entries can share a name, as with Exam clients accepted by ScoringHub, so
            // this may address more than one connection.
            List<string> connectionIds = _clients.Where(item => item.Client == client && item.StatusCode == STATUS_OK)
                .Select(item => item.ConnectionId).ToList();
            return hub.Clients.Clients(connectionIds);
        }
    }

    public IScoringHub GetValidCutterClients(IHubContext<ScoringHub, IScoringHub> hub)
    {
        lock (_clients)
        {
            // Selection is by the receiver group set from the name prefix in AddClient; for
            // example, "Cutter1" is included here.
            List<string> connectionIds = _clients
                .Where(item => item.StatusCode == STATUS_OK && item.ClientType == MessageReceiverGroup.Cutter)
                .Select(item => item.ConnectionId).ToList();
            return hub.Clients.Clients(connectionIds);
        }
    }

    public IScoringHub GetValidJudges(IHubContext<ScoringHub, IScoringHub> hub)
    {
        lock (_clients)
        {
            // Names starting "Judge0" also get the AllJudges group, so referees are included
            // alongside numbered judges.
            List<string> connectionIds = _clients
                .Where(item => item.StatusCode == STATUS_OK && item.ClientType == MessageReceiverGroup.AllJudges)
                .Select(item => item.ConnectionId).ToList();
            return hub.Clients.Clients(connectionIds);
        }
    }

    public IScoringHub GetValidTechPanelClients(IHubContext<ScoringHub, IScoringHub> hub)
    {
        lock (_clients)
        {
            List<string> connectionIds = _clients
                .Where(item => item.StatusCode == STATUS_OK && item.ClientType == MessageReceiverGroup.TechnicalPanel)
                .Select(item => item.ConnectionId).ToList();
            return hub.Clients.Clients(connectionIds);
        }
    }

    public IScoringHub GetValidExamClients(IHubContext<ScoringHub, IScoringHub> hub)
    {
        lock (_clients)
        {
            List<string> connectionIds =
                _clients.Where(item => item.StatusCode == STATUS_OK && item.ClientType == MessageReceiverGroup.Exam)
                    .Select(item => item.ConnectionId).ToList();
            return hub.Clients.Clients(connectionIds);
        }
    }

    /// <summary>
    /// Entries with STATUS_ERROR are ignored, so an earlier rejected attempt does not block a later
    /// connection with the same name.
    /// </summary>
    public bool IsDuplicateClient(string client)
    {
        lock (_clients)
        {
            return _clients.Any(item => item.Client == client && item.StatusCode == STATUS_OK);
        }
    }

    public bool IsValidClient(string connectionId)
    {
        // GetClientByConnectionId takes the lock itself; an unknown connection id counts as
        // invalid.
        ClientStateDto? client = GetClientByConnectionId(connectionId);
        return client is not null && client.StatusCode == STATUS_OK;
    }

    public void RemoveClient(HubCallerContext context)
    {
        lock (_clients)
        {
            // Removes at most the first entry with this connection id; the event is raised even
            // when nothing was found.
            InternalClientStateDto? item = _clients.FirstOrDefault(item => item.ConnectionId == context.ConnectionId);
            if (item is not null)
            {
                _clients.Remove(item);
            }
        }
        OnClientListChanged();
    }

    /// <summary>
    /// Derived classes can override this to change notification; the event carries EventArgs.Empty,
    /// so handlers are not told which entry changed.
    /// </summary>
    protected virtual void OnClientListChanged()
    {
        ClientListChanged?.Invoke(this, EventArgs.Empty);
    }
}
