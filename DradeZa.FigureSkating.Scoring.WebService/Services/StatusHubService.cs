/*
 * Keeps status-hub clients informed of the server's overall state: connected clients, the
 * recording flag, event, competitor, segment, judges, auto-tag and version. The constructor reads
 * standalone mode and server name once from settings. It then subscribes to the client list and to
 * the status-change events of the recording and judging states. Each of these events rebuilds a
 * full snapshot, broadcasts it to all status clients and then resends the last connection-state
 * value. That connection state is cached in a field, replaced by UpdateConnectionStatusAll and
 * replayed to each new client after its status update.
 */
namespace DradeZa.FigureSkating.Scoring.WebService.Services
{
    using Hubs;
    using Interface;
    using DradeZa.FigureSkating.Scoring.ServiceContracts;
    using DradeZa.FigureSkating.Scoring.WebService.Logging;
    using DradeZa.FigureSkating.Scoring.WebService.State.Interfaces;
    using Microsoft.AspNetCore.SignalR;
    using DradeZa.Calvilia.Base.Configuration.Interface;
    using DradeZa.FigureSkating.Scoring.WebService.Recording.AutoTag;
    using System.Reflection;

    public class StatusHubService : IStatusHubService
    {
        private readonly IHubClientList _clientList;
        private readonly IHubContext<StatusHub, IStatusHub> _hubContext;
        private readonly IJudgingState _judgingState;
        private readonly ILoggingWrapper _loggingWrapper;
        private readonly IRecordingState _recordingState;
        private readonly IAutoTagManager _autoTagManager;
        private readonly IConfigurationSettingsProfileHandler _settingsProfile;
        /// <summary>
        /// Last connection state pushed through UpdateConnectionStatusAll, replayed to new clients
        /// and after each status broadcast; it starts with two false entries, so clients that
        /// connect before any update see both as not connected.
        /// </summary>
        private ConnectionStateDto _connectionStateDto = new() { IsConnected = [false, false] };
        private bool _isStandalone;
        private string _serverName;

        public StatusHubService(
            ILoggingWrapper loggingWrapper,
            IHubContext<StatusHub, IStatusHub> hubContext,
            IHubClientList clientList,
            IRecordingState recordingState,
            IJudgingState judgingState,
            IConfigurationSettingsProfileHandler settingsProfile,
            IAutoTagManager autoTagManager)
        {
            _settingsProfile = settingsProfile;
            // Runs before the other fields are set and reads the settings only once, so later
            // changes to standaloneMode or serverName are not picked up.
            GetConfigurationValues();

            _loggingWrapper = loggingWrapper;
            _hubContext = hubContext;
            _autoTagManager = autoTagManager;

            _clientList = clientList;
            _clientList.ClientListChanged += OnScoringHubClientListChanged;

            _recordingState = recordingState;
            _recordingState.CurrentStatusChanged += RecordingStateCurrentStatusChanged;

            _judgingState = judgingState;
            // Judging status changes reuse the recording handler, since both only trigger a full
            // status broadcast.
            _judgingState.CurrentStatusChanged += RecordingStateCurrentStatusChanged;
        }

        // Called when a new client has been connected and identified
        public void InitNewClient(string connectionId)
        {
            var currentState = GetScoringServerState();
            // ContinueWith sends the connection state once the status task finishes, whether it
            // succeeded or faulted, so the status is always sent first.
            _hubContext.Clients.Client(connectionId).StatusUpdate(currentState).ContinueWith(_ => _hubContext.Clients.Client(connectionId).ConnectionStatusUpdate(_connectionStateDto));
        }

        public void UpdateConnectionStatusAll(ConnectionStateDto state)
        {
            _connectionStateDto = state;
            // Replaces the cache before broadcasting, so clients that join later receive this
            // state too.
            _hubContext.Clients.All.ConnectionStatusUpdate(_connectionStateDto);
        }

        private void GetConfigurationValues()
        {
            var standaloneModeString = _settingsProfile.GetValue("standaloneMode");
            // A missing or unparsable value counts as false: "True" gives true, while "yes" gives
            // false.
            _isStandalone = bool.TryParse(standaloneModeString, out var value) && value;

            _serverName = _settingsProfile.GetValue("serverName");
        }

        private ScoringServerStateDto GetScoringServerState()
        {
            var state = new ScoringServerStateDto
            {
                Clients = _clientList.GetClientsStates(),
                IsSkaterRecording = _recordingState.Item.IsSkaterRecording,
                EventName = _recordingState.CurrentEvent?.Name ?? string.Empty,
                IsStandAlone = _isStandalone,
                ServerName = _serverName,
                AutoTag = _autoTagManager.IsAutoTaggingEnabled
            };

            // Add current competitor data
            var competitor = _recordingState.CurrentCompetitor;
            // Competitor state stays unset when no competitor is current.
            if (competitor != null)
            {
                state.CurrentCompetitorState = new CompetitorStateDto
                {
                    Name = competitor.Name,
                    StartOrder = competitor.StartOrder
                };
            }

            var currentSegmentConfiguration = _recordingState.CurrentEvent?.SegmentConfiguration;
            if (currentSegmentConfiguration != null)
            {
                state.SegmentConfiguration = new SegmentConfiguration()
                {
                    CategoryLevel = currentSegmentConfiguration.CategoryLevel,
                    CategoryType = currentSegmentConfiguration.CategoryType,
                    SegmentType = currentSegmentConfiguration.SegmentType,
                };
            }

            // Copies the judges into a new list, which is empty when there is no current event or
            // it has no judge list.
            state.Judges = _judgingState.Item.CurrentEvent?.Judges == null
                ? new List<JudgeDto>()
                : [.. _judgingState.Item.CurrentEvent.Judges];

            // Reports the version of the assembly running this code.
            state.Version = $"{Assembly.GetExecutingAssembly().GetName().Version}";

            return state;
        }

        private void OnScoringHubClientListChanged(object sender, EventArgs e)
        {
            // Errors are logged here so they do not propagate into whatever raised the client-list
            // event.
            try
            {
                UpdateStatusAll();
            }
            catch (Exception exception)
            {
                _loggingWrapper.Error(exception, "OnScoringHubClientListChanged");
            }
        }

        private void RecordingStateCurrentStatusChanged(object sender, EventArgs e)
        {
            try
            {
                UpdateStatusAll();
            }
            catch (Exception exception)
            {
                // Same logging as the client-list handler, so a failed broadcast does not reach
                // the recording or judging state that raised the event.
                _loggingWrapper.Error(exception, "RecordingStateCurrentStatusChanged");
            }
        }

        private void UpdateStatusAll()
        {
            var currentState = GetScoringServerState();
            // After the status broadcast finishes, resends the cached connection state through
            // UpdateConnectionStatusAll, which assigns the same value back to the field.
            _hubContext.Clients.All.StatusUpdate(currentState).ContinueWith(_ => UpdateConnectionStatusAll(_connectionStateDto));
        }
    }
}
