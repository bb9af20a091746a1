/*
 * Handles the connection lifecycle of the scoring SignalR hub. On connect it reads the "client"
 * query value, validates it against the current client list and records the result in the
 * connection's Items. It then registers the connection in IHubClientList whether it is valid or
 * not. After a 300 ms one-shot timer, it asks IScoringHubService to initialise the new client. On
 * disconnect it logs any error and removes the entry, and state between calls lives only in the
 * injected list and service.
 */
using Microsoft.AspNetCore.SignalR;
using SignalRSwaggerGen.Attributes;
using DradeZa.FigureSkating.Scoring.ServiceContracts;
using DradeZa.FigureSkating.Scoring.WebService.Interface;
using DradeZa.FigureSkating.Scoring.WebService.Logging;
using DradeZa.FigureSkating.Scoring.WebService.Services;

namespace DradeZa.FigureSkating.Scoring.WebService.Hubs;

[SignalRHub]
public class ScoringHub : Hub<IScoringHub>
{
    /// <summary>
    /// Keys into HubCallerContext.Items; "StatusText" must match the key that
    /// HubClientList.AddClient reads.
    /// </summary>
    private const string KEY_CLIENT = "Client";
    private const string KEY_STATUS_CODE = "StatusCode";
    private const string KEY_STATUS_TEXT = "StatusText";

    private readonly IHubClientList _clientList;
    private readonly ILoggingWrapper _logger;
    private readonly IScoringHubService _scoringHubService;

    public ScoringHub(ILoggingWrapper loggingWrapper, IHubClientList clientList, IScoringHubService scoringHubService)
    {
        _logger = loggingWrapper;
        _clientList = clientList;
        _scoringHubService = scoringHubService;
    }

    public override Task OnConnectedAsync()
    {
        // session
        HttpContext? httpContext = Context.GetHttpContext();
        // Empty when the query has no "client" value, and null when there is no HTTP context.
        string? username = httpContext?.Request.Query["client"].ToString();
        string connectionId = Context.ConnectionId;
        // Validation must come before AddClient: the duplicate check looks at entries already
        // added, and AddClient copies the StatusText that validation writes.
        _logger.Info($"Connected to hub: ConnectionId={connectionId} User={username}");

        // validate client
        bool validClient = ValidateNewConnection(Context, username);
        // An invalid connection is not refused; it is logged and still added with STATUS_ERROR, so
        // it stays connected but is left out of routing.
        if (!validClient)
        {
            _logger.Warn($"Invalid client: ConnectionId={connectionId} User={username}");
        }

        // add connection
        _clientList.AddClient(Context, username, validClient);

        // prepare software client
        var countdown = new System.Timers.Timer(300) { AutoReset = false };
        // A one-shot 300 ms delay runs InitNewClient on a thread-pool thread after
        // OnConnectedAsync has returned, and the handler disposes its own timer. Invalid clients
        // are initialised too.
        countdown.Elapsed += (_, _) =>
        {
            _scoringHubService.InitNewClient(connectionId, username);
            countdown.Stop();
            countdown.Dispose();
        };
        countdown.Start();

        return base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? ex)
    {
        // A non-null exception means the connection closed with an error; it is logged before the
        // normal removal.
        if (ex is not null)
        {
            _logger.Error(ex, nameof(OnDisconnectedAsync));
        }

        _logger.Info($"Disconnected from hub: ConnectionId={Context.ConnectionId}");
        // Removal is by connection id, so entries stored with STATUS_ERROR are removed as well.
        _clientList.RemoveClient(Context);
        return base.OnDisconnectedAsync(ex);
    }

    /// <summary>
    /// Writes Client, StatusCode and StatusText into ctx.Items and returns true for OK. The cases
    /// run in order: a free name of a known type is accepted, and an "Exam..." name is accepted
    /// even if taken, unless this connection id is already listed. Any other taken name is rejected
    /// as a duplicate, and anything else (null, empty or an unknown prefix) is rejected as not
    /// implemented. For example, a second "Judge2" gets "Client with ID:Judge2 already connected.",
    /// while a second "Exam" is accepted.
    /// </summary>
    private bool ValidateNewConnection(HubCallerContext ctx, string? client)
    {
        // validate client
        bool duplicateClient = _clientList.IsDuplicateClient(client);
        bool validId = true;
        JudgeType judgeType;
        try
        {
            judgeType = ScoringHubHelpers.GetJudgeType(client);
        }
        catch (ArgumentException)
        {
            validId = false;
            judgeType = JudgeType.NotAssigned;
        }

        if (!duplicateClient && validId)
        {
            ctx.Items[KEY_CLIENT] = client;
            ctx.Items[KEY_STATUS_CODE] = HubClientList.STATUS_OK;
            ctx.Items[KEY_STATUS_TEXT] = string.Empty;
            return true;
        }

        // already connected as Exam?
        if (judgeType == JudgeType.Exam && validId)
        {
            // OnConnectedAsync validates before adding, so in that flow this connection is not yet
            // listed and the Exam client is accepted.
            ClientStateDto? existingClient = _clientList.GetClientByConnectionId(ctx.ConnectionId);
            if (existingClient is null)
            {
                ctx.Items[KEY_CLIENT] = client;
                ctx.Items[KEY_STATUS_CODE] = HubClientList.STATUS_OK;
                ctx.Items[KEY_STATUS_TEXT] = string.Empty;
                return true;
            }

            ctx.Items[KEY_CLIENT] = client;
            ctx.Items[KEY_STATUS_CODE] = HubClientList.STATUS_ERROR;
            ctx.Items[KEY_STATUS_TEXT] = $"Client with Connection ID:{ctx.ConnectionId} already exists.";
            return false;
        }

        // duplicate client
        if (duplicateClient)
        {
            ctx.Items[KEY_CLIENT] = client;
            ctx.Items[KEY_STATUS_CODE] = HubClientList.STATUS_ERROR;
            ctx.Items[KEY_STATUS_TEXT] = $"Client with ID:{client} already connected.";
            return false;
        }

        // unknown type
        ctx.Items[KEY_CLIENT] = client;
        ctx.Items[KEY_STATUS_CODE] = HubClientList.STATUS_ERROR;
        ctx.Items[KEY_STATUS_TEXT] = $"Client ID:{client} not implemented.";
        return false;
    }
}
