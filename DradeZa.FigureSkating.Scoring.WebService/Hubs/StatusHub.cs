/*
 * Runs a SignalR hub that logs client connections and disconnections. Shortly after each
 * connection, it asks IStatusHubService to initialise the new client by its connection id.
 * StatusHubEvents implements the client interface IStatusHub as a type marked [SignalRHub], and
 * its methods throw.
 */
using Microsoft.AspNetCore.SignalR;
using SignalRSwaggerGen.Attributes;
using Swashbuckle.AspNetCore.SwaggerGen;
using DradeZa.FigureSkating.Scoring.ServiceContracts;
using DradeZa.FigureSkating.Scoring.WebService.Logging;
using DradeZa.FigureSkating.Scoring.WebService.Interface;
using DradeZa.FigureSkating.Scoring.WebService.Services;
using System.Timers;

namespace DradeZa.FigureSkating.Scoring.WebService.Hubs
{
    [SignalRHub]
    public class StatusHub : Hub<IStatusHub>
    {
        private readonly ILoggingWrapper _logger;
        private readonly IStatusHubService _statusHubService;


        public StatusHub(ILoggingWrapper loggingWrapper, IStatusHubService statusHubService)
        {
            _logger = loggingWrapper;
            _statusHubService = statusHubService;
        }

        public override Task OnConnectedAsync()
        {
            // The id is copied into a local because the timer callback runs on a timer thread
            // after this method has returned, outside the hub invocation.
            var connectionId = Context.ConnectionId;
            _logger.Info($"Connected to status hub: ConnectionId={connectionId}");

            // Because AutoReset is false, the 300 ms timer fires once, and the callback then stops
            // and disposes it.
            var timer = new System.Timers.Timer(300) { AutoReset = false };
            timer.Elapsed += (_, _) =>
            {
                _statusHubService.InitNewClient(connectionId);
                timer.Stop();
                timer.Dispose();
            };
            timer.Start();

            return base.OnConnectedAsync();
        }

        public override Task OnDisconnectedAsync(Exception? ex)
        {
            // ex is null on a normal close, so only abnormal disconnects are logged as errors.
            if (ex != null)
            {
                _logger.Error(ex, $"StatusHub: OnDisconnectedAsync");
            }

            _logger.Info($"Disconnected from status hub: ConnectionId={Context.ConnectionId}");

            return base.OnDisconnectedAsync(ex);
        }
    }

    [SignalRHub]
    internal class StatusHubEvents : IStatusHub
    {
        public Task StatusUpdate(ScoringServerStateDto data)
        {
            throw new NotImplementedException();
        }

        public Task ConnectionStatusUpdate(ConnectionStateDto data)
        {
            throw new NotImplementedException();
        }
    }
}
