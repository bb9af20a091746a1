/*
 * Connects the scoring service to at most two FSM SignalR hubs, A at index 0 and B at index 1,
 * where B is opened only while hot backup is permitted. Pushes from either hub update the
 * recording and judging states or are raised as events, and the results of calls to the hubs are
 * written back into those states. Most calls go to every connected hub, and SelectAorBTaskAsync
 * picks the first answer that holds data while recording when each FSM last answered;
 * UpdateConnectionStatus turns those times into the alive flags it publishes. In standalone mode
 * no hub is opened, and element information, deductions and scores are computed or stored locally.
 * The constructor reads the settings, connects on a background thread and starts a keep-alive
 * poll; a closed connection retries every ten seconds while reconnection is enabled.
 */
using System.Data;
using System.IO;
using System.Text;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using DradeZa.FigureSkating.Scoring.ServiceContracts;
using DradeZa.FigureSkating.Scoring.WebService.Logging;
using DradeZa.FigureSkating.Scoring.WebService.Recording;
using DradeZa.FigureSkating.Scoring.WebService.Recording.AutoTag;
using DradeZa.FigureSkating.Scoring.WebService.Services;
using DradeZa.FigureSkating.Scoring.WebService.Standalone;
using DradeZa.FigureSkating.Scoring.WebService.State;
using DradeZa.FigureSkating.Scoring.WebService.State.Events;
using DradeZa.FigureSkating.Scoring.WebService.State.Interfaces;
using DradeZa.Calvilia.Base.Configuration.Interface;
using DradeZa.Calvilia.Base.ExceptionHandling.Interface;
using Microsoft.AspNetCore.Http.Connections;

using DTO = DradeZa.FigureSkating.Scoring.ServiceContracts;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Linq;
using System;

namespace DradeZa.FigureSkating.Scoring.WebService.OVRInput;

public class OvrInput : IDisposable
{
    #region constants
    /// <summary>
    /// Fall markers kept in an element's Info1. SetFallToInfo strips all four, but only writes 'F'
    /// for exactly one fall and "Fx" for more than one; "F2" and "F3" are only ever removed.
    /// </summary>
    public const char FALL_PER_ELEMENT_MINUS_ONE = 'F';
    public const string FALL_PER_ELEMENT_MINUS_THREE = "F3";
    public const string FALL_PER_ELEMENT_MINUS_TWO = "F2";
    public const string FALL_PER_ELEMENT_MINUS_X = "Fx";
    /// <summary>
    /// Scheme, address, port, this path and the query are joined into the hub URL in
    /// InitSingleHubConnectionAsync; address and port come per connection from _remoteAddress and
    /// _targetPort.
    /// </summary>
    private const string FSM_HUB_PATH = "/signalr/scoringinterfacehub";
    private const string FSM_HUB_QUERY = "Client=Scoring&ClientSecret=<client-secret>";
    private const string FSM_HUB_STANDARDIZED_SEGMENT = "scoringinterfacehub";
    private const string FSM_HUB_URL_SCHEME = "http";
    /// <summary>
    /// Size of the _tempElements baseline and of the identity map in _mapping, whose keys run from
    /// 0 to 19.
    /// </summary>
    private const int MAX_ELEMENTS = 20;
    /// <summary>
    /// Index 0 is FSM A and index 1 is FSM B in every per-connection array; the send loops and the
    /// A/B labels in SelectAorBTaskAsync depend on this order.
    /// </summary>
    private const int MAX_OVR_CONNECTIONS = 2;
    #endregion

    #region public events
    /// <summary>
    /// Each event is raised synchronously from the matching private On... handler, so subscribers
    /// run on the thread that delivered the hub message.
    /// </summary>
    public event EventHandler<CustomLayoutEventArgs>? CustomLayoutHandler;
    public event EventHandler<ForceActionEventArgs>? ForceActionHandler;
    public event EventHandler<OfficialEventArgs>? HelpResolvedHandler;
    /// <summary>
    /// Tuple items: isBackup, judgeId, isHidden, in the order of the hub message.
    /// </summary>
    public event EventHandler<Tuple<bool, int, bool>>? HideScreenHandler;
    /// <summary>
    /// Tuple items: isBackup, isHidden.
    /// </summary>
    public event EventHandler<Tuple<bool, bool>>? HideScreenAllHandler;
    public event EventHandler<OfficialEventArgs?>? HurryUpHandler;
    public event EventHandler? HurryUpAllHandler;
    public event EventHandler<bool>? LockScreenAllHandler;
    /// <summary>
    /// Tuple items: judgeId, isLocked.
    /// </summary>
    public event EventHandler<Tuple<int, bool>>? LockScreenHandler;
    public event EventHandler<string>? RunningTimeHandler;
    public event EventHandler<SecondHalfChangedEventArgs>? SecondHalfChangedHandler;
    public event EventHandler? SkaterChangedHandler;
    /// <summary>
    /// Tuple items: judgeId, message text.
    /// </summary>
    public event EventHandler<Tuple<int, string>>? TextMessageHandler;
    #endregion

    #region events
    private void OnForceAction(ForceActionDto action, MessageReceiverDto sendTo)
    {
        ForceActionHandler?.Invoke(this, new ForceActionEventArgs(action, sendTo));
    }

    /// <summary>
    /// GetEventInformation is async void and returns at its first await, so this try only covers
    /// the part that runs before that await.
    /// </summary>
    private void OnSegmentChanged(int segmentId, bool isInitDevice)
    {
        try
        {
            _loggingWrapper.Info("Segment changed to segmentId:" + segmentId);
            GetEventInformation(segmentId, isInitDevice);
        }
        catch (Exception exception)
        {
            _loggingWrapper.Error(exception, GetType().Name + "." + nameof(OnSegmentChanged));
        }
    }

    /// <summary>
    /// Registered under "CurrentStateChanged" next to OnPerformanceStateChanged, so both run for
    /// every state message. This one only reacts to Started and Aborted, and only while
    /// auto-tagging is both configured and permitted, as OnEnableFeatures combines them.
    /// </summary>
    private void OnCurrentStateChanged(PerformanceState performanceState)
    {
        
        if (performanceState == PerformanceState.Started && _isAutoTaggingEnabled == true)
        {
            // Without a current event or competitor a Started state creates no playlist; the
            // return still skips the Aborted branch.
            if (_recordingState.Item.CurrentEvent != null && _recordingState.Item.CurrentCompetitor != null)
            {
                _recordManager.StartPlaylistCreation(_recordingState.Item.CurrentEvent.Id, _recordingState.Item.CurrentCompetitor.Id);
            }
            return;
        }
        else if (performanceState == PerformanceState.Aborted && _isAutoTaggingEnabled == true)
        {
            _recordManager.StopPlaylistCreation();
            
        }
    }

    /// <summary>
    /// The pushed start order is matched against StartOrder in the current event's start list. An
    /// unknown order, or no current event, leaves the skater as it is. Only the init device raises
    /// SkaterChangedHandler and clears the reauthorization flag; other devices just take over the
    /// skater.
    /// </summary>
    private void OnCurrentSkaterChanged(int startOrder, bool isInitDevice = true)
    {
        try
        {
            // to be safe: if there is no current event, there is no reaction to the current skater
            foreach (DTO.CompetitorDto competitorDto in _recordingState.Item.CurrentEvent?.StartList ?? new List<DTO.CompetitorDto>())
            {
                if (competitorDto.StartOrder == startOrder)
                {
                    UpdateCurrentSkater(
                        competitorDto,
                        isInitDevice,
                        false);
                    break;
                }
            }
            // The default of true applies only to direct calls; the hub handler always passes the
            // value from the message.
            if (!isInitDevice)
                return;

            SkaterChangedHandler?.Invoke(this, EventArgs.Empty);
            // A new skater starts with the flag clear, so the next panel status sent through
            // UpdatePanelStatus carries ElementsReauthorized false.
            _elementsReauthorized = false;
        }
        catch (Exception exception)
        {
            _loggingWrapper.Error(exception, GetType().Name + "." + nameof(OnCurrentSkaterChanged));
        }
    }

    /// <summary>
    /// Connection B is opened or closed only when the hot-backup permission changes, so repeated
    /// messages with the same permission leave both connections alone. Auto-tagging ends up enabled
    /// only when the FSM permits it and the autoTag setting is true.
    /// </summary>
    private void OnEnableFeatures(IDictionary<PermissionForScoringFeatureDto, bool> permissions)
    {
        // Read before EnableFeatures updates FsmHotBackup, so the two checks below can see the
        // change.
        var previousState = _recordingState.FsmHotBackup;
        _recordingState.EnableFeatures(permissions);

        // Backup FSM gets disabled, therefore close the FSM hub connection
        if (!_recordingState.FsmHotBackup && previousState && _hubConnection[1] != null)
        {
            _loggingWrapper.Warn("FSM Hot backup is not enabled. Closing FSM B connection.");
            // Runs detached so the SignalR handler thread is not blocked while it waits on its own
            // connection. The closed connection is no longer current, so its Closed event does not
            // report the status.
            _ = Task.Run(async () =>
            {
                await DisposeHubConnectionAsync(1).ConfigureAwait(false);
                UpdateConnectionStatus();
            });
        }

        // Backup FSM gets enabled, therefore init the FSM hub connection
        if (!previousState && _recordingState.FsmHotBackup && !(string.IsNullOrEmpty(_remoteAddress[1]) || string.IsNullOrEmpty(_targetPort[1])))
        {
            // Needs both address and port of B; for example an empty FsmPortB leaves B closed even
            // when it is permitted. A failed start here arms the retry timer through
            // ConnectionB_Closed.
            _ = Task.Run(async () => await InitSingleHubConnectionAsync(1).ConfigureAwait(false));
        }

        // A missing AutoTag entry counts as not permitted. The manager gets the permission alone,
        // while _isAutoTaggingEnabled also needs the autoTag setting.
        var isAutoTaggingPermitted = permissions.TryGetValue(PermissionForScoringFeatureDto.AutoTag, out var autoTagPermission) && autoTagPermission;
        _isAutoTaggingEnabled = isAutoTaggingPermitted && _isAutoTaggingConfigured;
        _autoTagManager.SetAutoTaggingPermitted(isAutoTaggingPermitted);
    }

    /// <summary>
    /// Raises the event first and then clears the judge's help flag. HelpRequest calls this
    /// directly in standalone mode, so a help request there is resolved at once.
    /// </summary>
    private void OnHelpResolved(int judgeId)
    {
        HelpResolvedHandler?.Invoke(this, new OfficialEventArgs(judgeId, MessageReceiverGroup.SingleOfficial, false));
        OnResetHelpRequest(judgeId);
    }

    private void OnHideScreen(bool isBackup, int judgeId, bool isHidden)
    {
        HideScreenHandler?.Invoke(this, Tuple.Create(isBackup, judgeId, isHidden));
    }

    private void OnHideScreenAll(bool isBackup, bool isHidden)
    {
        HideScreenAllHandler?.Invoke(this, Tuple.Create(isBackup, isHidden));
    }

    private void OnHurryUp(int judgeId)
    {
        HurryUpHandler?.Invoke(this, new OfficialEventArgs(judgeId, MessageReceiverGroup.SingleOfficial, false));
    }

    private void OnHurryUpAll()
    {
        HurryUpAllHandler?.Invoke(this, EventArgs.Empty);
    }

    private void OnLockScreen(int judgeId, bool isLocked)
    {
        LockScreenHandler?.Invoke(this, Tuple.Create(judgeId, isLocked));
    }

    private void OnLockScreenAll(bool isLocked)
    {
        LockScreenAllHandler?.Invoke(this, isLocked);
    }

    private void OnSecondHalfChanged(bool isSecondHalf)
    {
        SecondHalfChangedHandler?.Invoke(this, new SecondHalfChangedEventArgs(isSecondHalf));
    }

    private void OnFreeTextMessage(int judgeId, string message)
    {
        TextMessageHandler?.Invoke(this, Tuple.Create(judgeId, message));
    }

    private void OnRunningTime(string time)
    {
        RunningTimeHandler?.Invoke(this, time);
    }

    /// <summary>
    /// Stores the state pushed under "CurrentStateChanged"; OnCurrentStateChanged receives the same
    /// message for the playlist handling.
    /// </summary>
    private void OnPerformanceStateChanged(PerformanceState performanceState)
    {
        try
        {
            _recordingState.SetPerformanceState(performanceState, false);
        }
        catch (Exception exception)
        {
            _loggingWrapper.Error(exception, GetType().Name + "." + nameof(OnPerformanceStateChanged));
        }
    }

    /// <summary>
    /// Only VarietyBonus is taken from the message, and it is written straight into the panel state
    /// rather than through UpdatePanelStatus.
    /// </summary>
    private void OnBonusChanged(BonusDto bonusDto)
    {
        try
        {
            _judgingState.Item.PanelState.VarietyBonus = bonusDto.VarietyBonus;
        }
        catch (Exception exception)
        {
            _loggingWrapper.Error(exception, GetType().Name + "." + nameof(OnBonusChanged));
        }
    }

    /// <summary>
    /// Example: with elements authorized, a reset clears authorization and sets the flag. If
    /// ElementsAuthorized follows, it finds the state unauthorized, clears the flag again and sends
    /// ElementsAuthorized true with ElementsReauthorized false.
    /// </summary>
    private void OnResetElementsAuthorized()
    {
        try
        {
            if (_judgingState.Item.PanelState.ElementsAuthorized)
            {
                _judgingState.UpdateElementsAuthorized(false, false);
                _elementsReauthorized = true;
            }
            else if (_recordingState.Item.IsInitDevice)
            {
                // While nothing is authorized, only the init device clears a pending flag; other
                // devices keep it.
                _elementsReauthorized = false;
            }
        }
        catch (Exception exception)
        {
            _loggingWrapper.Error(exception, GetType().Name + "." + nameof(OnResetElementsAuthorized));
        }
    }

    /// <summary>
    /// Authorization that arrives while the elements are already authorized is treated as a
    /// reauthorization: the unchanged state is sent again with the flag set, and no export follows.
    /// </summary>
    private void OnElementsAuthorized()
    {
        try
        {
            var panelState = _judgingState.Item.PanelState;
            if (!panelState.ElementsAuthorized)
            {
                // A copy carries the change, so UpdatePanelStatus compares it with the current
                // state, exports and then stores it.
                panelState = new PanelStateDto { ElementsAuthorized = true, ExpertReviewState = panelState.ExpertReviewState, VarietyBonus = panelState.VarietyBonus };
                _elementsReauthorized = false;
            }
            else
            {
                _elementsReauthorized = true;
            }
            UpdatePanelStatus(panelState);
        }
        catch (Exception exception)
        {
            _loggingWrapper.Error(exception, GetType().Name + "." + nameof(OnElementsAuthorized));
        }
    }

    /// <summary>
    /// Judges are matched by Id here, unlike help messages, which use the order. An unknown id is
    /// ignored. With no current event the lookup throws, and the catch logs it.
    /// </summary>
    private void OnResetScoresConfirmed(int judgeId)
    {
        try
        {
            var judge = _judgingState.Item.CurrentEvent
                                                .Judges.FirstOrDefault(dto => dto.Id == judgeId);
            if (judge == null)
            {
                return;
            }
            _judgingState.UpdateScoresConfirmed(judge, false, false);
        }
        catch (Exception exception)
        {
            _loggingWrapper.Error(exception, GetType().Name + "." + nameof(OnResetScoresConfirmed));
        }
    }

    /// <summary>
    /// An order that matches no judge is ignored. With no current event the lookup throws and is
    /// logged, as in OnResetScoresConfirmed.
    /// </summary>
    private void OnResetHelpRequest(int judgeId)
    {
        try
        {
            // the judge id of Help / HelpResolved is the judge's order (JudgeController, ScoringHubService)
            var judge = _judgingState.Item.CurrentEvent
                                                .Judges.FirstOrDefault(dto => dto.Order == judgeId);
            if (judge == null)
            {
                return;
            }
            _judgingState.UpdateHelpRequest(judge, false, false);
        }
        catch (Exception exception)
        {
            _loggingWrapper.Error(exception, GetType().Name + "." + nameof(OnResetHelpRequest));
        }
    }

    /// <summary>
    /// Only republishes the status; the connected flags are not changed while a reconnect is under
    /// way.
    /// </summary>
    private void OnReconnecting()
    {
        UpdateConnectionStatus();
    }

    /// <summary>
    /// Timer callback that first disposes its own one-shot timer and then retries A on the thread
    /// pool. A failed StartAsync is handled inside InitSingleHubConnectionAsync through
    /// ConnectionA_Closed, which arms the next attempt itself. The catch here rearms only for
    /// exceptions that escape that method.
    /// </summary>
    private void OnReconnectA(object? state)
    {
        _reconnectATimer?.Dispose();
        _reconnectATimer = null;
        _ = Task.Run(async () =>
        {
            try
            {
                _loggingWrapper.Info("Trying to reconnect FSM A ...");
                await InitSingleHubConnectionAsync(0).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _loggingWrapper.Error(exception, "OnReconnectA");
                // Disconnect clears _doReconnect, so after a deliberate stop no new ten-second
                // attempt is scheduled.
                if (_doReconnect)
                {
                    _reconnectATimer = new System.Threading.Timer(OnReconnectA, null, 10000, Timeout.Infinite);
                }
            }
        });
    }

    /// <summary>
    /// Same retry as for A, gated by hot backup. If the permission was withdrawn meanwhile, the
    /// attempt is skipped and no timer is armed, which ends the retry cycle for B.
    /// </summary>
    private void OnReconnectB(object? state)
    {
        _reconnectBTimer?.Dispose();
        _reconnectBTimer = null;
        _ = Task.Run(async () =>
        {
            try
            {
                if (_recordingState.FsmHotBackup)
                {
                    _loggingWrapper.Info("Trying to reconnect FSM B ...");
                    await InitSingleHubConnectionAsync(1).ConfigureAwait(false);
                }
            }
            catch (Exception exception)
            {
                _loggingWrapper.Error(exception, "OnReconnectB");
                if (_doReconnect && _recordingState.FsmHotBackup)
                {
                    _reconnectBTimer = new System.Threading.Timer(OnReconnectB, null, 10000, Timeout.Infinite);
                }
            }
        });
    }

    /// <summary>
    /// The Closed event of a connection that is no longer the current one (SignalR may raise it
    /// after StopAsync returned, when a new connection is up) changes nothing.
    /// </summary>
    private void ConnectionA_Closed(HubConnection? closedConnection = null)
    {
        _loggingWrapper.Warn("You have been disconnected from FSM A.");
        // After a failed start this is called without an argument, so the identity check is
        // skipped. Disconnect and DisposeHubConnectionAsync clear the slot before stopping, so the
        // Closed event of a deliberate stop returns here.
        if (closedConnection != null && closedConnection != _hubConnection[0])
            return;
        _ovrConnected[0] = false;
        UpdateConnectionStatus();
        // Retries continue until Disconnect clears _doReconnect; each attempt arms at most one new
        // timer.
        if (_doReconnect)
        {
            _reconnectATimer = new System.Threading.Timer(OnReconnectA, null, 10000, Timeout.Infinite); // retry in 10s to avoid pressure
        }
    }

    private void ConnectionB_Closed(HubConnection? closedConnection = null)
    {
        _loggingWrapper.Warn("You have been disconnected from FSM B.");
        if (closedConnection != null && closedConnection != _hubConnection[1])
            return;
        _ovrConnected[1] = false;
        UpdateConnectionStatus();
        // B retries only while hot backup is permitted, matching the gate in OnReconnectB.
        if (_doReconnect && _recordingState.FsmHotBackup)
        {
            _reconnectBTimer = new System.Threading.Timer(OnReconnectB, null, 10000, Timeout.Infinite); // retry in 10s to avoid pressure
        }
    }
    #endregion

    #region private state
    /// <summary>
    /// Null while a slot is unused or being replaced. Slots are cleared before a connection is
    /// stopped, so a late Closed event sees a different instance and is ignored.
    /// </summary>
    private readonly HubConnection[] _hubConnection = new HubConnection[MAX_OVR_CONNECTIONS];
    /// <summary>
    /// Set just before StartAsync and cleared on a failed start, close, Disconnect or
    /// DisposeHubConnectionAsync. Every send loop checks it together with a non-null slot.
    /// </summary>
    private readonly bool[] _ovrConnected;
    /// <summary>
    /// Whether each FSM last reported main mode in GetFsmStatus. This decides which timestamp
    /// UpdateConnectionStatus uses for the alive flag. A starts as main and B does not.
    /// </summary>
    private readonly bool[] _ovrMain;
    /// <summary>
    /// Time of the last answer that held data, or of a main-mode status. ResetLastMainFsmMessage
    /// pushes it past the timeout to mark a main FSM as not alive.
    /// </summary>
    private readonly DateTime[] _lastMainMessage;
    /// <summary>
    /// Time of the last answer of any kind, used for the alive flag of an FSM that is not in main
    /// mode.
    /// </summary>
    private readonly DateTime[] _lastMessage;
    /// <summary>
    /// Maps element order to element id. It holds the identity for 0 to 19 after InitMapping, and
    /// UpdateGoeAfterInsertOrRemoveElement fills it from the current elements.
    /// </summary>
    private readonly Dictionary<int, int> _mapping;
    private readonly IRecordingState _recordingState;
    private readonly IAutoTagManager _autoTagManager;
    private readonly IRecordManager _recordManager;
    private readonly IStatusHubService _statusHubService;
    private readonly INameFinder _nameFinder;
    private readonly IFskConfiguration _fskConfiguration;
    private readonly IJudgingState _judgingState;
    private readonly ILoggingWrapper _loggingWrapper;
    private readonly System.Threading.Timer _statusTimer;
    private readonly string[] _remoteAddress = new string[] { "localhost", "localhost" };
    private readonly string[] _targetPort = new string[] { "6099", "6099" };
    /// <summary>
    /// True only between Connect (outside standalone) and Disconnect; every retry path checks it
    /// before arming a timer.
    /// </summary>
    private bool _doReconnect;
    private bool _elementsReauthorized;
    private bool _isAutoTaggingConfigured;
    private bool _isAutoTaggingEnabled;
    private bool _standaloneMode;
    /// <summary>
    /// Seconds a timestamp may age before an FSM counts as not alive. Settings can replace the
    /// default of 30 with any whole number of 10 or more.
    /// </summary>
    private int _keepAliveFsmTimeout = 30;
    private System.Threading.Timer? _reconnectATimer;
    private System.Threading.Timer? _reconnectBTimer;
    private IConfigurationSettingsProfileHandler _settings;
    /// <summary>
    /// Deep copy of the last element list handled in standalone mode, used as the baseline when the
    /// next verify compares names, falls and markers.
    /// </summary>
    private List<DTO.ElementDto> _tempElements;
    #endregion

    /// <summary>
    /// The order matters: settings are read first because standalone mode, addresses and ports
    /// decide whether and where Connect connects. The state arrays and maps are built before
    /// Connect, whose background thread uses them.
    /// </summary>
    public OvrInput(
        IConfigurationSettingsProfileHandler settingsProfile,
        ILoggingWrapper loggingWrapper,
        IRecordingState recordingState,
        IJudgingState judgingState,
        IFskConfiguration fskConfiguration,
        INameFinder nameFinder,
        IRecordManager recordManager,
        IStatusHubService statusHubService,
        IAutoTagManager autoTagManager)
    {
        _loggingWrapper = loggingWrapper;
        _recordingState = recordingState;
        _judgingState = judgingState;
        _fskConfiguration = fskConfiguration;
        _nameFinder = nameFinder;
        _recordManager = recordManager;
        _statusHubService = statusHubService;
        _autoTagManager = autoTagManager;

        SetSettingsProfile(settingsProfile);

        _ovrConnected = new bool[MAX_OVR_CONNECTIONS];
        // A starts as main and B as backup until UpdateFsmStatus reports otherwise.
        _ovrMain = new bool[] { true, false };
        _lastMainMessage = new DateTime[MAX_OVR_CONNECTIONS];
        _lastMessage = new DateTime[MAX_OVR_CONNECTIONS];
        for (var i = 0; i < MAX_OVR_CONNECTIONS; i++)
        {
            // A is main, B is backup
            _lastMainMessage[i] = i == 0 ? DateTime.Now : DateTime.MinValue;
            // B's main time starts at MinValue, but that only counts once B reports main mode.
            // Until then its alive flag uses _lastMessage, which starts at now like A's, so both
            // FSMs get one timeout of grace.
            _lastMessage[i] = DateTime.Now;
        }

        _mapping = new Dictionary<int, int>();
        _tempElements = new List<DTO.ElementDto>();

        InitMapping();
        InitTempElements();
        Connect();

        // The poll period is the timeout minus four seconds. For example 30 gives 26000 ms, so a
        // status answer can refresh the timestamps before they age out. The timeout is never below
        // 10, so the period is at least 6000 ms.
        if (_keepAliveFsmTimeout > 0)
            _statusTimer = new System.Threading.Timer(UpdateFsmStatus, null, (_keepAliveFsmTimeout * 1000) - 4000, (_keepAliveFsmTimeout * 1000) - 4000);
    }

    #region public methods

    /// <summary>
    /// The status timer is disposed first so no further polls are scheduled while Disconnect stops
    /// the connections.
    /// </summary>
    public void Dispose()
    {
        _statusTimer?.Dispose();
        Disconnect();
    }

    /// <summary>
    /// An index outside 0 and 1 returns now, which counts as alive.
    /// </summary>
    public DateTime GetLastFsmMessage(int index)
    {
        return index is < 0 or >= MAX_OVR_CONNECTIONS ? DateTime.Now : _lastMessage[index];
    }
    public DateTime GetLastMainFsmMessage(int index)
    {
        return index is < 0 or >= MAX_OVR_CONNECTIONS ? DateTime.Now : _lastMainMessage[index];
    }

    /// <summary>
    /// Sends Help to A and then to B, awaiting each call. The loop returns at the first connection
    /// not marked connected, so B is asked only when A is connected, and an exception from A's call
    /// reaches the caller before B is tried.
    /// </summary>
    public async Task HelpRequest(int judgeId)
    {
        if (_standaloneMode)
        {
            OnHelpResolved(judgeId);
            return;
        }

        for (var i = 0; i < MAX_OVR_CONNECTIONS; i++)
        {
            if (!_ovrConnected[i])
            {
                return;
            }

            await _hubConnection[i].InvokeAsync("Help", judgeId);
        }
    }

    /// <summary>
    /// Resets the baseline to 20 empty elements, so the next standalone verify compares against
    /// blank slots.
    /// </summary>
    public void InitTempElements()
    {
        _tempElements.Clear();
        for (var i = 0; i < MAX_ELEMENTS; i++)
        {
            _tempElements.Add(new DTO.ElementDto());
        }
    }

    /// <summary>
    /// Disconnect blocks until both hubs have stopped. Connect then enables retries again, outside
    /// standalone mode only.
    /// </summary>
    public void Reconnect()
    {
        Disconnect();
        Connect();
    }

    /// <summary>
    /// Sets the main time one second past the timeout; with 30 s it becomes now minus 31 s, so an
    /// FSM in main mode is reported not alive at once. A time that is already that old is left
    /// alone, and no status is sent.
    /// </summary>
    public void ResetLastMainFsmMessage(int index)
    {
        if (index is < 0 or >= MAX_OVR_CONNECTIONS)
        {
            return;
        }

        if (_lastMainMessage[index] > DateTime.Now.AddSeconds(-_keepAliveFsmTimeout))
        {
            _lastMainMessage[index] = DateTime.Now.AddSeconds(-_keepAliveFsmTimeout - 1);
            UpdateConnectionStatus();
        }
    }

    /// <summary>
    /// In standalone mode the requested value is returned as is. With no connected hub the answer
    /// is false. Otherwise the first FSM answer that holds data wins; when none does, or a call
    /// fails, SelectAorBTaskAsync yields null, which the ! passes on to the caller.
    /// </summary>
    public Task<ScoresConfirmedDto> ScoresConfirmed(JudgeDto judge, bool confirmed)
    {
        var result = new ScoresConfirmedDto
        {
            ScoresConfirmed = confirmed
        };

        if (_standaloneMode) return Task.FromResult(result);

        // Each task keeps its sender index so that timestamps are recorded for the FSM that
        // answered.
        var ovrTasks = new List<(int sender, Task<ScoresConfirmedDto?> task)>();
        for (var i = 0; i < MAX_OVR_CONNECTIONS; i++)
        {
            if (_ovrConnected[i] && (_hubConnection[i] != null))
            {
                ovrTasks.Add((i, _hubConnection[i].InvokeAsync<ScoresConfirmedDto?>("ScoresConfirmed", judge, confirmed)));
            }
        }

        if (ovrTasks.Count == 0)
        {
            return Task.FromResult(new ScoresConfirmedDto { ScoresConfirmed = false });
        }

        return SelectAorBTaskAsync(ovrTasks, "ScoresConfirmed", _loggingWrapper, this)!;
    }

    public void SetLastFsmMessage(int index, DateTime time)
    {
        if (index is < 0 or >= MAX_OVR_CONNECTIONS)
        {
            return;
        }

        _lastMessage[index] = time;
    }

    public void SetLastMainFsmMessage(int index, DateTime time)
    {
        if (index is < 0 or >= MAX_OVR_CONNECTIONS)
        {
            return;
        }

        _lastMainMessage[index] = time;
    }

    /// <summary>
    /// async void, so callers cannot await it. The list the FSM returns replaces the judge's stored
    /// scores. In standalone mode with no hub the given list is stored as it is. Outside standalone
    /// mode with no hub nothing is stored and the confirmation is kept.
    /// </summary>
    public async void UpdateComponentScores(JudgeDto judge, List<ComponentScoreDto> scores, bool forwardToRemoteServer)
    {
        // The judge's Id is replaced by its Order before sending, so the FSM and the judging state
        // both key the scores by order.
        judge.Id = judge.Order;
        var ovrTasks = new List<(int sender, Task<List<ComponentScoreDto>?> task)>();
        for (var i = 0; i < MAX_OVR_CONNECTIONS; i++)
        {
            if (_ovrConnected[i] && (_hubConnection[i] != null))
            {
                ovrTasks.Add((i, _hubConnection[i].InvokeAsync<List<ComponentScoreDto>?>("UpdateComponents", scores, judge)));
            }
        }

        // No hub connected: only standalone mode goes on to store locally.
        if (ovrTasks.Count == 0)
        {
            if (!_standaloneMode) return;

            _judgingState.UpdateComponentScores(judge, scores, forwardToRemoteServer);
        }
        else
        {
            var result = await SelectAorBTaskAsync(ovrTasks, "UpdateComponents", _loggingWrapper, this).ConfigureAwait(false);
            if (result != null)
            {
                _judgingState.UpdateComponentScores(judge, result, forwardToRemoteServer);
            }
        }
        // Reached whenever a hub was called or standalone mode applies, even if the FSM returned
        // nothing; a score change withdraws the judge's confirmation.
        _judgingState.UpdateScoresConfirmed(judge, false, forwardToRemoteServer);
    }

    /// <summary>
    /// An FSM is alive when its timestamp is younger than the timeout. The main time is used for an
    /// FSM in main mode, and the time of any answer otherwise. Example: with a timeout of 30, A in
    /// main mode with data 12 s ago is alive; after ResetLastMainFsmMessage its main time is 31 s
    /// old and it is not.
    /// </summary>
    public void UpdateConnectionStatus()
    {
        _statusHubService.UpdateConnectionStatusAll(new ConnectionStateDto
        {
            IsConnected = _ovrConnected,
            IsAlive = [(DateTime.Now - (_ovrMain[0] ? GetLastMainFsmMessage(0) : GetLastFsmMessage(0))).TotalSeconds < _keepAliveFsmTimeout,
                           (DateTime.Now - (_ovrMain[1] ? GetLastMainFsmMessage(1) : GetLastFsmMessage(1))).TotalSeconds < _keepAliveFsmTimeout],
            IsMain = _ovrMain
        });
    }

    /// <summary>
    /// async void. In standalone mode each deduction's score is derived from its falls. The
    /// technical panel's list is stored as expert deductions without touching confirmation, while a
    /// judge's list is stored and the judge's confirmation is withdrawn. With hubs, the FSM's
    /// answer is split into expert and judge entries.
    /// </summary>
    public async void UpdateDeductions(JudgeDto judge, List<DeductionScoreDto> deductionScores, bool forwardToRemoteServer)
    {
        var ovrTasks = new List<(int sender, Task<List<DeductionScoreDto>?> task)>();
        for (var i = 0; i < MAX_OVR_CONNECTIONS; i++)
        {
            if (_ovrConnected[i] && (_hubConnection[i] != null))
            {
                ovrTasks.Add((i, _hubConnection[i].InvokeAsync<List<DeductionScoreDto>?>("UpdateDeductions", deductionScores, judge)));
            }
        }

        if (ovrTasks.Count == 0)
        {
            if (!_standaloneMode) return;

            foreach (var judgeDeduction in deductionScores)
            {
                // For example FallIn 2 and FallOut 1 give a score of -3.
                judgeDeduction.Score = -judgeDeduction.FallIn - judgeDeduction.FallOut;
            }

            // The technical panel's deductions (the falls) are the expert deductions; a judge's are
            // his own. The panel's JudgeDto has order 0, the referee's, so it keeps out of SingleJudge.
            if (judge.Type == JudgeType.TechnicalPanel)
            {
                // The return keeps the panel's list out of the judge path, so no confirmation is
                // withdrawn for it.
                _judgingState.UpdateExpertDeductions(deductionScores, forwardToRemoteServer);
                return;
            }

            _judgingState.UpdateDeductions(judge, deductionScores, forwardToRemoteServer);

            _judgingState.UpdateScoresConfirmed(judge, false, forwardToRemoteServer);
        }
        else
        {
            // Unlike the standalone path, this path never resets confirmations.
            var result = await SelectAorBTaskAsync(ovrTasks, "UpdateDeductions", _loggingWrapper, this).ConfigureAwait(false);
            if (result != null)
            {
                // experts
                var expertDeductions = result.Where(dto => dto.JudgeId <= 0).ToList();
                // Entries with JudgeId 0 or below are expert deductions. A judge whose Id is 0 or
                // below, such as the technical-panel JudgeDto from UpdateFallDeductions whose Id
                // is not set, triggers a broadcast: each judge of the current event gets the
                // expert list plus its own entries.
                _judgingState.UpdateExpertDeductions(expertDeductions, forwardToRemoteServer);

                // judges
                if (judge.Id <= 0)
                {
                    // broadcast to all judges
                    foreach (var judgeDto in _judgingState.Item.CurrentEvent!.Judges)
                    {
                        // judge deductions
                        var judgeDeductions = result.Where(
                            dto => dto.JudgeId == judgeDto.Id && judgeDto.Id > 0).ToList();

                        // combine specific expert and judge deductions
                        var combinedDeductions = new List<DeductionScoreDto>(expertDeductions);
                        // A judge with Id 0 or below gets no entries of its own, because the
                        // filter requires judgeDto.Id above 0.
                        combinedDeductions.AddRange(judgeDeductions);

                        _judgingState.UpdateDeductions(judgeDto, combinedDeductions, forwardToRemoteServer);
                    }
                }
                else
                {
                    // specific judge
                    var judgeDeductions = result.Where(dto => dto.JudgeId == judge.Id);
                    // A specific judge gets the expert list followed by the entries carrying its
                    // own Id.
                    var combinedDeductions = new List<DeductionScoreDto>(expertDeductions);
                    combinedDeductions.AddRange(judgeDeductions);
                    _judgingState.UpdateDeductions(judge, combinedDeductions, forwardToRemoteServer);
                }
            }
        }
    }

    /// <summary>
    /// Follows the same path as UpdateComponentScores: Id is set to Order, the FSM's answer
    /// replaces the stored GOEs, standalone mode stores the given list, and no hub outside
    /// standalone mode changes nothing.
    /// </summary>
    public async void UpdateElementGoes(JudgeDto judge, List<ElementScoreDto> scores, bool forwardToRemoteServer)
    {
        judge.Id = judge.Order;
        var ovrTasks = new List<(int sender, Task<List<ElementScoreDto>?> task)>();
        for (var i = 0; i < MAX_OVR_CONNECTIONS; i++)
        {
            if (_ovrConnected[i] && (_hubConnection[i] != null))
            {
                ovrTasks.Add((i, _hubConnection[i].InvokeAsync<List<ElementScoreDto>?>("UpdateElementGoe", scores, judge)));
            }
        }

        if (ovrTasks.Count == 0)
        {
            if (!_standaloneMode) return;
            _judgingState.UpdateElementGoes(judge, scores, forwardToRemoteServer);
        }
        else
        {
            var result = await SelectAorBTaskAsync(ovrTasks, "UpdateElementGoe", _loggingWrapper, this).ConfigureAwait(false);
            if (result != null)
            {
                _judgingState.UpdateElementGoes(judge, result, forwardToRemoteServer);
            }
        }
        // Any GOE change withdraws the judge's confirmation; it is skipped only by the early
        // return above.
        _judgingState.UpdateScoresConfirmed(judge, false, forwardToRemoteServer);
    }

    /// <summary>
    /// async void. Sends the recording state's elements to the FSMs; the fall deduction follows
    /// only when updateDeduction is set.
    /// </summary>
    public async void UpdateElementList(bool updateDeduction, bool forwardToRemoteServer)
    {
        var elements = _recordingState.Item.Elements;

        // ContinueWith runs the continuation however the update ended, including failure or an
        // early return, so the fall deductions are sent in every case.
        await UpdateElements(elements, forwardToRemoteServer: forwardToRemoteServer).ContinueWith(_ =>
        {
            if (updateDeduction)
            {
                UpdateFallDeductions(forwardToRemoteServer);
            }
            return;
        });
    }

    /// <summary>
    /// Builds one technical-panel deduction with id 10 and sends it through UpdateDeductions.
    /// FallIn is the sum of the segment elements' falls in standalone mode, for example 1 + 0 + 2 =
    /// 3, and 0 otherwise. FallOut keeps the value of the existing expert deduction with id 10, or
    /// 0 when there is none.
    /// </summary>
    public void UpdateFallDeductions(bool forwardToRemoteServer)
    {
        if (_judgingState.Item.CurrentCompetitor == null)
        {
            return;
        }

        if (_recordingState.Item.CurrentEvent == null)
        {
            return;
        }

        // FallOut is read back so that resending FallIn does not wipe it.
        var expertScore = _judgingState.Item.Expert
                                                .FirstOrDefault(dto => dto.DeductionDtoId == 10);

        var judgeDto = new JudgeDto { Type = JudgeType.TechnicalPanel };
        var fallInSum = 0;
        if (_standaloneMode)
        {
            fallInSum = _recordingState.Item.CurrentEvent.SegmentConfiguration
                                                         .SegmentElements.Sum(element => element.FallIn ?? 0);
        }

        UpdateDeductions(judgeDto, [
                                       new DeductionScoreDto
                                       {
                                           FallIn = fallInSum,
                                           CompetitorId = _judgingState.Item.CurrentCompetitor.Id,
                                           DeductionDtoId = 10,
                                           Id = 10,
                                           JudgeId = -1,
                                           Count = 0,
                                           Score = 0,
                                           FallOut = expertScore?.FallOut ?? 0
                                       }
                                   ], forwardToRemoteServer);
    }

    /// <summary>
    /// Realigns the judges' GOEs after an element was inserted or removed. An order mapped to a
    /// higher id marks an insertion: a score of 99 is inserted at that key. Otherwise one slot is
    /// removed at the key. For example, a new element at order 1 with id 4 in front of ids 0 to 3
    /// gives {1:4, 2:1, 3:2, 4:3}; 2 &gt; 1 marks an insertion at key 1, so GOEs a,b,c,d become
    /// a,99,b,c,d with ids 0 to 4.
    /// </summary>
    public void UpdateGoeAfterInsertOrRemoveElement(IList<ElementDto>? elements, bool forwardToRemoteServer)
    {
        InitMapping();
        foreach (var element in elements)
        {
            if (!element.Order.HasValue)
            {
                continue;
            }

            // Only orders 0 to 19 are in the map; elements with a higher order are ignored.
            if (_mapping.ContainsKey(element.Order.Value))
            {
                // An id that is not a number keeps the identity entry for that order.
                _mapping[element.Order.Value] = int.TryParse(element.Id, out var el) ? el : _mapping[element.Order.Value];
            }

        }

        // Nothing moved, so the GOEs stay as they are.
        var isOrderEqual = _mapping.All(pair => pair.Key == pair.Value);
        if (isOrderEqual) return;

        var reverseMappings = _mapping.Reverse();
        // Pairs that touch the last index are left out of the insertion test.
        var maxElementIndex = elements.Count - 1; // counter from 0
        // Removal example: ids 0,1,2,3 with the element at order 1 removed give {0:0, 1:2, 2:3}.
        // Key 2 is the last index and is skipped, no key exceeds its id, and the removal path is
        // taken at key 1.
        var isNumberBigger = reverseMappings.Any(mapping => mapping.Key != maxElementIndex
                                                            && mapping.Value != maxElementIndex
                                                            && mapping.Key > mapping.Value);

        var judgingState = _judgingState.Item;
        foreach (var mapping in _mapping.Where(mapping => mapping.Key != mapping.Value))
        {
            foreach (var singleJudge in judgingState.SingleJudge)
            {
                var elementGoes = singleJudge.Value.ElementGoes;
                var maxIdElementGoe = elementGoes.Count > 0 ? elementGoes.Max(dto => int.TryParse(dto.Id, out var el) ? el : 0) : 0;
                var recalculatedScores = new List<ElementScoreDto>();
                // The list covers ids 0 up to the highest GOE id. Ids the judge has no GOE for get
                // 99, and the ids are renumbered from 0 after the insert.
                if (isNumberBigger)
                {
                    // shift items to up
                    for (var index = 0; index <= maxIdElementGoe; index++)
                    {
                        recalculatedScores.Add(new ElementScoreDto
                        {
                            CompetitorId = judgingState.CurrentCompetitor.Id,
                            JudgeId = singleJudge.Key,
                            Score = elementGoes.FirstOrDefault(dto => dto.Id == $"{index}")?.Score ?? 99
                        });
                    }

                    if (recalculatedScores.Count > mapping.Key)
                    {
                        recalculatedScores.Insert(mapping.Key, new ElementScoreDto
                        {
                            CompetitorId = judgingState.CurrentCompetitor.Id,
                            JudgeId = singleJudge.Key,
                            Score = 99
                        });
                    }

                    for (var index = 0; index < recalculatedScores.Count; index++)
                    {
                        recalculatedScores[index].Id = index.ToString();
                    }
                }
                else
                {
                    // shift items to down
                    for (var index = 0; index <= maxIdElementGoe + 1; index++)
                    {
                        // One extra slot is built before the removal. In the example, GOEs a,b,c,d
                        // become a,b,c,d,99, and removing key 1 leaves a,c,d,99 with ids 0 to 3.
                        recalculatedScores.Add(new ElementScoreDto
                        {
                            CompetitorId = judgingState.CurrentCompetitor.Id,
                            JudgeId = singleJudge.Key,
                            Score = elementGoes.FirstOrDefault(dto => dto.Id == $"{index}")?.Score ?? 99
                        });
                    }

                    // A key beyond the list leaves it unchanged, apart from the extra slot.
                    if (recalculatedScores.Count > mapping.Key)
                    {
                        recalculatedScores.RemoveAt(mapping.Key);
                    }

                    for (var index = 0; index < recalculatedScores.Count; index++)
                    {
                        recalculatedScores[index].Id = index.ToString();
                    }
                }

                // SingleJudge is keyed by judge order
                var judgeForWhichAlreadyScoresSent = judgingState.CurrentEvent.Judges.FirstOrDefault(dto => dto.Order == singleJudge.Key);
                if (judgeForWhichAlreadyScoresSent != null)
                {
                    UpdateElementGoes(judgeForWhichAlreadyScoresSent, recalculatedScores, forwardToRemoteServer);
                    // A judge-referee (see DetectJudgeReferees) also scores under its judge order,
                    // so the same list is sent for that order.
                    if (judgeForWhichAlreadyScoresSent.AdditionalOrder > 0)
                    {
                        var judgeIceDance = new JudgeDto
                        {
                            Id = judgeForWhichAlreadyScoresSent.AdditionalOrder,
                            Order = judgeForWhichAlreadyScoresSent.AdditionalOrder,
                            Name = judgeForWhichAlreadyScoresSent.Name,
                            PersonId = judgeForWhichAlreadyScoresSent.PersonId,
                            ScoreApproved = judgeForWhichAlreadyScoresSent.ScoreApproved,
                            Type = judgeForWhichAlreadyScoresSent.Type,
                            Help = judgeForWhichAlreadyScoresSent.Help
                        };
                        UpdateElementGoes(judgeIceDance, recalculatedScores, forwardToRemoteServer);
                    }
                }
            }
            // Only the first pair that differs is applied, so each call handles one insertion or
            // removal.
            break;
        }
    }

    /// <summary>
    /// The hub calls are not awaited, so their failures do not reach the catch. The export needs
    /// the stored state before the change, so the state is stored last.
    /// </summary>
    public void UpdatePanelStatus(PanelStateDto panelState)
    {
        try
        {
            // The current reauthorization flag travels with every panel status, whoever calls
            // this.
            panelState.ElementsReauthorized = _elementsReauthorized;
            var ovrTasks = new List<Task>();
            for (var i = 0; i < MAX_OVR_CONNECTIONS; i++)
            {
                if (_ovrConnected[i] && (_hubConnection[i] != null))
                {
                    ovrTasks.Add(_hubConnection[i].InvokeAsync("UpdatePanelStatus", panelState));
                }
            }

            // Exports only when authorization goes from false to true, as with the copy built in
            // OnElementsAuthorized.
            if (panelState.ElementsAuthorized && !_judgingState.Item.PanelState.ElementsAuthorized)
            {
                // Both the current event and the current competitor must be set when elements are
                // authorized.
                _recordManager.ExportSingleSkater(true, _recordingState.CurrentEvent!.Id, _recordingState.CurrentCompetitor!.Id, true);
            }
            _judgingState.UpdatePanelStatus(panelState, true);
        }
        catch (Exception exception)
        {
            _loggingWrapper.Error(exception, "UpdatePanelStatus");
        }
    }

    /// <summary>
    /// Runs UpdateElements in verify mode and then always sends the fall deductions, whatever the
    /// update's outcome.
    /// </summary>
    public async void VerifyElementList(bool forwardToRemoteServer)
    {
        var elements = _recordingState.Item.Elements;

        await UpdateElements(elements, verify: true, forwardToRemoteServer: forwardToRemoteServer).ContinueWith(_ =>
        {
            UpdateFallDeductions(forwardToRemoteServer);
            return;
        });
    }
    #endregion

    #region private methods
    /// <summary>
    /// Outside standalone mode this enables retries and opens the hubs from a background thread, so
    /// the constructor returns without waiting for the network.
    /// </summary>
    private void Connect()
    {
        if (!_standaloneMode)
        {
            _doReconnect = true;
            new Thread(() =>
            {
                Thread.CurrentThread.IsBackground = true;
                InitHubConnections();
            }).Start();
        }
        else
        {
            _doReconnect = false; //to be sure..
        }
    }

    /// <summary>
    /// Serializes as an object whose layout member is an empty object. Subscribers get it when no
    /// layout is available.
    /// </summary>
    private static object CreateEmptyCustomLayout()
    {
        return new { layout = new { } };
    }

    /// <summary>
    /// A person listed both as Judge and as Referee becomes one JudgeReferee entry. For example, a
    /// referee with order 0 and a judge with order 3 for the same person give a JudgeReferee with
    /// AdditionalOrder 3, and the judge entry with order 3 is removed. Entries with PersonId 0 or
    /// below are never merged.
    /// </summary>
    private static void DetectJudgeReferees(ICollection<JudgeDto> judges)
    {
        // Deferred query: it is evaluated as the loop below runs, which only changes Referee
        // entries, so the judge ids it yields stay the same.
        var judgePersonIds = judges.Where(x => x.Type == JudgeType.Judge && x.PersonId > 0).Select(x => x.PersonId);
        var judgeRefereeToChange =
            judges.Where(x => judgePersonIds.Contains(x.PersonId) && x.Type == JudgeType.Referee);

        foreach (var item in judgeRefereeToChange)
        {
            item.Type = JudgeType.JudgeReferee;
            item.AdditionalOrder = judges.First(x => x.PersonId == item.PersonId && x.Type == JudgeType.Judge).Order;
        }

        // cleanup
        var hasChanged = true;

        // One judge entry is removed per pass and the search starts again, because removing from
        // the collection while enumerating it would throw.
        while (hasChanged)
        {
            hasChanged = false;

            var judgeRefereeJudgeOrders = judges.Where(x => x.Type == JudgeType.JudgeReferee)
                                                .Select(x => x.AdditionalOrder);
            var judgeRefereeToRemove = judges.FirstOrDefault(x =>
                                                                 judgeRefereeJudgeOrders.Contains(x.Order) &&
                                                                 x.Type == JudgeType.Judge);

            if (judgeRefereeToRemove != null)
            {
                judges.Remove(judgeRefereeToRemove);
                hasChanged = true;
            }
        }
    }

    /// <summary>
    /// True when an element that was sent with a name comes back absent or unnamed, matched by Id.
    /// Either list being null gives false. It is used only to decide whether to save a conflict
    /// dump.
    /// </summary>
    private bool DetectMissingElements(List<DTO.ElementDto>? updatedElements, List<DTO.ElementDto>? tempList)
    {
        if (updatedElements == null)
        {
            return false;
        }

        if (tempList == null)
        {
            return false;
        }

        foreach (var element in tempList)
        {
            if (string.IsNullOrEmpty(element.Name))
            {
                continue;
            }

            var updatedElement = updatedElements.FirstOrDefault(item => item.Id == element.Id);
            var isMissing = updatedElement == null || string.IsNullOrEmpty(updatedElement.Name);
            if (isMissing)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Blocks the caller until both connections have stopped and been disposed; failures are logged
    /// per connection and do not stop the other one.
    /// </summary>
    private void Disconnect()
    {
        // Cleared first so that the Closed handlers arm no retry during the shutdown.
        _doReconnect = false;
        _reconnectATimer?.Dispose();
        _reconnectBTimer?.Dispose();
        for (var i = 0; i < MAX_OVR_CONNECTIONS; i++)
        {
            try
            {
                // The slot is cleared before stopping, so ConnectionA_Closed and
                // ConnectionB_Closed ignore the Closed event this stop raises.
                var hubConnection = _hubConnection[i];
                _hubConnection[i] = null;
                if (hubConnection != null)
                {
                    hubConnection.StopAsync().GetAwaiter().GetResult();
                    hubConnection.DisposeAsync().AsTask().GetAwaiter().GetResult();
                }
            }
            catch (Exception exception)
            {
                _loggingWrapper.Error(exception, $"Disconnect FSM hub {i}");
            }

            _ovrConnected[i] = false;
        }
    }

    /// <summary>
    /// The category group is derived from category and segment type, and the first FSM answer with
    /// data replaces that group's custom element types. Failures are only logged.
    /// </summary>
    private async Task GetCustomElementTypes(CategoryType categoryType, SegmentType segmentType, int segmentId)
    {
        try
        {
            var categoryGroup = _fskConfiguration.GetCategoryGroup(categoryType, segmentType);

            var ovrTasks = new List<(int sender, Task<List<ElementTypeDto>?> task)>();
            for (var i = 0; i < MAX_OVR_CONNECTIONS; i++)
            {
                if (_ovrConnected[i] && (_hubConnection[i] != null))
                {
                    ovrTasks.Add((i, _hubConnection[i].InvokeAsync<List<ElementTypeDto>?>("GetCustomElementTypes", categoryGroup, segmentId)));
                }
            }

            if (ovrTasks.Count > 0)
            {
                var result = await SelectAorBTaskAsync(ovrTasks, "GetCustomElementTypes", _loggingWrapper, this).ConfigureAwait(false);
                if (result != null)
                {
                    _fskConfiguration.UpdateCustomElementTypes(categoryGroup, result);
                }
            }
        }
        catch (Exception e)
        {
            _loggingWrapper.Error(e, "Could not GetElementTypes from FSM");
        }
    }

    /// <summary>
    /// Subscribers get an empty layout when no hub is connected, when the answer is blank or JSON
    /// null, or when the call or the parsing fails.
    /// </summary>
    private async Task GetCustomLayout(int segmentId)
    {
        try
        {
            var ovrTasks = new List<(int sender, Task<string?> task)>();
            for (var i = 0; i < MAX_OVR_CONNECTIONS; i++)
            {
                if (_ovrConnected[i] && (_hubConnection[i] != null))
                {
                    ovrTasks.Add((i, _hubConnection[i].InvokeAsync<string?>("GetCustomLayout", segmentId)));
                }
            }

            // Default when no hub is connected or the answer is blank.
            var layout = CreateEmptyCustomLayout();

            if (ovrTasks.Count > 0)
            {
                var result = await SelectAorBTaskAsync(ovrTasks, "GetCustomLayout", _loggingWrapper, this).ConfigureAwait(false);

                if (!string.IsNullOrWhiteSpace(result))
                {
                    // A non-blank answer must be valid JSON, otherwise the catch sends the empty
                    // layout. A literal null becomes the empty layout too.
                    var jsonElement = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(result);

                    if ((jsonElement.ValueKind == JsonValueKind.Undefined) || (jsonElement.ValueKind == JsonValueKind.Null))
                    {
                        layout = CreateEmptyCustomLayout();
                    }
                    else
                    {
                        layout = jsonElement;
                    }
                }
            }

            CustomLayoutHandler?.Invoke(this, new CustomLayoutEventArgs(layout));
        }
        catch (Exception e)
        {
            _loggingWrapper.Error(e, "Could not GetCustomLayout from FSM");
            CustomLayoutHandler?.Invoke(this, new CustomLayoutEventArgs(CreateEmptyCustomLayout()));
        }
    }

    /// <summary>
    /// The first FSM answer with data is both broadcast through SendUpdate and saved to disk for
    /// its category group; no answer changes neither.
    /// </summary>
    private async Task GetElementGroupInformation(CategoryType categoryType, SegmentType segmentType, int segmentId)
    {
        try
        {
            var categoryGroup = _fskConfiguration.GetCategoryGroup(categoryType, segmentType);

            var ovrTasks = new List<(int sender, Task<List<ElementGroupDto>?> task)>();
            for (var i = 0; i < MAX_OVR_CONNECTIONS; i++)
            {
                if (_ovrConnected[i] && (_hubConnection[i] != null))
                {
                    ovrTasks.Add((i, _hubConnection[i].InvokeAsync<List<ElementGroupDto>?>("GetElementGroupInformation", categoryGroup, segmentId)));
                }
            }

            if (ovrTasks.Count > 0)
            {
                var result = await SelectAorBTaskAsync(ovrTasks, "GetElementGroupInformation", _loggingWrapper, this).ConfigureAwait(false);
                if (result != null)
                {
                    // Broadcast before saving, so a failing save does not hold back the update.
                    _fskConfiguration.SendUpdate(categoryGroup, result);
                    _fskConfiguration.SaveElementGroupsToDisk(categoryGroup, result);
                }
            }
        }
        catch (Exception e)
        {
            _loggingWrapper.Error(e, "Could not GetElementGroupInformation from FSM");
        }
    }

    /// <summary>
    /// Joins with '|' the markers found in each '+'-joined part of the name, in this order: e, !,
    /// q, b, &lt;&lt; or &lt;, *. For example, a first part that is a jump holding 'e' and '&lt;',
    /// followed by a part holding '!', gives "e|&lt;|!". For team ice dance, '!', 'S' and '&gt;'
    /// from the info are appended after the parts.
    /// </summary>
    private static string GetElementInfo2(string elementName, string info, CategoryType categoryType)
    {
        var names = elementName.Split('+');
        var result = new StringBuilder();

        foreach (var name in names)
        {
            // 'e', 'q' and 'b' count only in jump parts; '!', '<' and the invalid mark count in
            // any part.
            if (name.IsJumpElement() && name.Contains('e'))
            {
                result.Append('e');
                result.Append('|');
            }

            if (name.Contains('!'))
            {
                result.Append('!');
                result.Append('|');
            }

            if (name.IsJumpElement())
            {
                if (name.Contains('q'))
                {
                    result.Append('q');
                    result.Append('|');
                }

                if (name.Contains('b'))
                {
                    result.Append('b');
                    result.Append('|');
                }
            }

            // "<<" is checked first, so a part holding it gives "<<" and not also "<".
            if (name.Contains("<<"))
            {
                result.Append("<<");
                result.Append('|');
            }
            else if (name.Contains('<'))
            {
                result.Append('<');
                result.Append('|');
            }

            if (name.IsInvalid())
            {
                result.Append('*');
                result.Append('|');
            }
        }

        // The info markers are added for the two team ice-dance category types only.
        if (categoryType is CategoryType.ICEDANCE_FD_TEAM or CategoryType.ICEDANCE_PD_TEAM)
        {
            if (info.Contains('!'))
            {
                result.Append('!');
                result.Append('|');
            }

            if (info.Contains('S'))
            {
                result.Append('S');
                result.Append('|');
            }

            if (info.Contains('>'))
            {
                result.Append('>');
                result.Append('|');
            }
        }

        // Every marker is followed by '|', so only the last separator is trimmed, and no markers
        // give an empty string.
        return result.ToString().TrimEnd('|');
    }

    /// <summary>
    /// async void, started by OnSegmentChanged. The event is stored in both states before the
    /// element groups, custom types and layout are fetched one after another. The segment template
    /// is saved next, and the event's current competitor is set last.
    /// </summary>
    private async void GetEventInformation(int segmentId, bool isInitDevice)
    {
        var ovrTasks = new List<(int sender, Task<DTO.EventDto?> task)>();
        for (var i = 0; i < MAX_OVR_CONNECTIONS; i++)
        {
            if (_ovrConnected[i] && (_hubConnection[i] != null))
            {
                ovrTasks.Add((i, _hubConnection[i].InvokeAsync<DTO.EventDto?>("GetEventInformation", segmentId)));
            }
        }
        // With no hub connected the empty list raises an exception inside SelectAorBTaskAsync,
        // which logs it and returns null, so nothing changes.
        var result = await SelectAorBTaskAsync(ovrTasks, "GetEventInformation", _loggingWrapper, this).ConfigureAwait(false);

        if (result == null)
        {
            return;
        }

        // Judges are merged before the event is stored, so both states see one JudgeReferee entry
        // per such person.
        DetectJudgeReferees(result.Judges);

        // Set before the event and the skater are stored, as UpdateCurrentSkater does too.
        _recordingState.SetIsInitDevice(isInitDevice);
        _judgingState.SetCurrentEvent(result, false, false);
        _recordingState.SetCurrentEvent(result, false);
        _recordingState.OrderElements(false);

        await GetElementGroupInformation(
            result.SegmentConfiguration.CategoryType,
            result.SegmentConfiguration.SegmentType,
            segmentId);

        await GetCustomElementTypes(
            result.SegmentConfiguration.CategoryType,
            result.SegmentConfiguration.SegmentType,
            segmentId);

        await GetCustomLayout(segmentId);

        // Saved after the groups, types and layout have been fetched.
        _recordingState.SaveAsSegmentTemplate();
        // No competitor matching CurrentCompetitorId means no skater is set.
        foreach (var competitor in result.StartList.Where(dto => dto.Id == result.CurrentCompetitorId))
        {
            UpdateCurrentSkater(competitor, isInitDevice, false);
        }
    }

    /// <summary>
    /// Empty when there is no current event, so the all-judges resets then do nothing.
    /// </summary>
    private IEnumerable<JudgeDto> GetJudgesDtoList()
    {
        return _judgingState.Item.CurrentEvent?.Judges ?? [];
    }

    /// <summary>
    /// Connects A and then B one after another on the thread pool. B is tried only with hot backup
    /// permitted, and a slot with an empty address or port is skipped.
    /// </summary>
    private void InitHubConnections()
    {
        _ = Task.Run(async () =>
        {
            try
            {
                for (var i = 0; i < MAX_OVR_CONNECTIONS; i++)
                {
                    // Repeats the checks InitSingleHubConnectionAsync makes itself, so skipped
                    // slots are not even called.
                    if (!string.IsNullOrEmpty(_remoteAddress[i]) && !string.IsNullOrEmpty(_targetPort[i]) && (_recordingState.FsmHotBackup || i != 1))
                    {
                        await InitSingleHubConnectionAsync(i).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception exception)
            {
                _loggingWrapper.Error(exception, nameof(InitHubConnections));
            }
        });
    }

    /// <summary>
    /// Each order maps to itself, 0 to 19.
    /// </summary>
    private void InitMapping()
    {
        _mapping.Clear();
        for (var i = 0; i < MAX_ELEMENTS; i++)
        {
            _mapping.Add(i, i);
        }
    }

    /// <summary>
    /// Replaces the connection in slot i: the old one is stopped first, then a new one is built,
    /// its handlers are attached, and it is started. The handlers are attached before StartAsync,
    /// so messages pushed right after the connect are not missed.
    /// </summary>
    private async Task InitSingleHubConnectionAsync(int i)
    {
        if (string.IsNullOrEmpty(_remoteAddress[i]) || string.IsNullOrEmpty(_targetPort[i]))
            return;

        if (!_recordingState.FsmHotBackup && i == 1)
            return;

        // Clears the slot and the connected flag, so the old connection's Closed event is ignored.
        await DisposeHubConnectionAsync(i).ConfigureAwait(false);

        var hubUrl = $"{FSM_HUB_URL_SCHEME}://{_remoteAddress[i]}:{_targetPort[i]}{FSM_HUB_PATH}?{FSM_HUB_QUERY}";

        var hubConnection = new HubConnectionBuilder()
                            .WithUrl(hubUrl, options =>
                             {
                                 // Identifies this client to the hub with a Name header.
                                 options.Headers.Add("Name", "Scoring");
                             })
                            .AddNewtonsoftJsonProtocol()
                            .Build();
        _hubConnection[i] = hubConnection;

        // The same handlers serve both connections, so a push from A or from B changes the same
        // state.
        _hubConnection[i].On<IDictionary<PermissionForScoringFeatureDto, bool>>("EnableFeatures", OnEnableFeatures);
        _hubConnection[i].On<int, bool>("SegmentChanged", OnSegmentChanged);
        _hubConnection[i].On<int, bool>("CurrentSkaterChanged", OnCurrentSkaterChanged);
        _hubConnection[i].On<PerformanceState>("CurrentStateChanged", OnCurrentStateChanged);
        _hubConnection[i].On<int>("HurryUp", OnHurryUp);
        _hubConnection[i].On("HurryUpAll", OnHurryUpAll);
        _hubConnection[i].On<int>("HelpResolved", OnHelpResolved);
        _hubConnection[i].On<int>("ResetScoresConfirmed", OnResetScoresConfirmed);
        _hubConnection[i].On("ResetElementsAuthorized", OnResetElementsAuthorized);
        _hubConnection[i].On("ElementsAuthorized", OnElementsAuthorized);
        _hubConnection[i].On<BonusDto>("BonusChanged", OnBonusChanged);
        _hubConnection[i].On<bool>("LockScreenAll", OnLockScreenAll);
        _hubConnection[i].On<bool, bool>("HideScreenAll", OnHideScreenAll);
        _hubConnection[i].On<bool, int, bool>("HideScreen", OnHideScreen);
        _hubConnection[i].On<int, bool>("LockScreen", OnLockScreen);
        _hubConnection[i].On<int, string>("FreeTextMessage", OnFreeTextMessage);
        _hubConnection[i].On<bool>("SecondHalfChanged", OnSecondHalfChanged);
        _hubConnection[i].On<string>("RunningTime", OnRunningTime);
        _hubConnection[i].On<DTO.ForceActionDto, MessageReceiverDto>("ForceAction", OnForceAction);
        // A second handler for "CurrentStateChanged"; both run for each message.
        _hubConnection[i].On<PerformanceState>("CurrentStateChanged", OnPerformanceStateChanged);
        if (i == 0)
        {
            _hubConnection[i].Reconnecting += _ =>
            {
                OnReconnecting();
                return Task.CompletedTask;
            };

            _hubConnection[i].Closed += _ =>
            {
                // Passes the captured instance, so a Closed event from a connection that has since
                // been replaced changes nothing.
                ConnectionA_Closed(hubConnection);
                return Task.CompletedTask;
            };
        }
        else if (i == 1)
        {
            _hubConnection[i].Reconnecting += _ =>
            {
                OnReconnecting();
                return Task.CompletedTask;
            };

            _hubConnection[i].Closed += _ =>
            {
                // Same identity check for B, through ConnectionB_Closed.
                ConnectionB_Closed(hubConnection);
                return Task.CompletedTask;
            };
        }

        try
        {
            // The connected flag is set before StartAsync, so a message the FSM pushes at once on
            // connect can already call back (calls wait until the start is done); a failed start clears it.
            _ovrConnected[i] = true;
            await _hubConnection[i].StartAsync().ConfigureAwait(false);
            _loggingWrapper.Info($"Connected to FSM {(i == 0 ? "A" : "B")} ({hubUrl})");
            UpdateConnectionStatus();
        }
        catch (Exception exception)
        {
            _loggingWrapper.Error(exception, $"Failed to connect to FSM {(i == 0 ? "A" : "B")} ({hubUrl})");
            _ovrConnected[i] = false;
            UpdateConnectionStatus();
            // A failed start goes through the same close path, which arms the ten-second retry; B
            // does so only while hot backup is permitted.
            if (i == 0)
                ConnectionA_Closed();
            else if (_recordingState.FsmHotBackup)
                ConnectionB_Closed();
        }
    }

    /// <summary>
    /// Copies only IsNoValue back from the list sent, matched by Id, into each named element of the
    /// FSM's answer. Elements the list sent does not contain keep the FSM's value.
    /// </summary>
    private static void RestoreOriginalProperties(List<DTO.ElementDto>? updatedElements, List<DTO.ElementDto> tempList)
    {
        if (updatedElements == null)
        {
            return;
        }

        foreach (var element in updatedElements)
        {
            if (string.IsNullOrEmpty(element.Name))
            {
                continue;
            }

            var originalElement = tempList.FirstOrDefault(item => item.Id == element.Id);
            if (originalElement != null)
            {
                // IsNoValue as sent wins over the FSM's copy.
                element.IsNoValue = originalElement.IsNoValue;
            }
        }
    }

    /// <summary>
    /// Writes the FSM's answer to ..._ElementsFsm.json and the list sent to
    /// ..._ElementsScoring.json inside a conflicts folder under the working directory. Write errors
    /// are only logged.
    /// </summary>
    private void SaveElementsConflict(List<DTO.ElementDto> updatedElements, List<DTO.ElementDto> tempList, DateTime now)
    {
        // Both names share one timestamp with milliseconds, so the two files of a conflict pair
        // up.
        var scoringFileName = Path.Combine("conflicts", $"{now:yyyyMMdd_HHmmss_fff}_ElementsScoring.json");
        var fsmFileName = Path.Combine("conflicts", $"{now:yyyyMMdd_HHmmss_fff}_ElementsFsm.json");
        try
        {
            // Creates the folder if it is missing, so the first dump does not fail.
            Directory.CreateDirectory("conflicts");
            var json = JsonConvert.SerializeObject(updatedElements, Formatting.Indented);
            File.WriteAllText(fsmFileName, json);
            json = JsonConvert.SerializeObject(tempList, Formatting.Indented);
            File.WriteAllText(scoringFileName, json);
        }
        catch (Exception exception)
        {
            _loggingWrapper.Error(exception, "Cannot save ElementsConflict");
        }
    }

    /// <summary>
    /// Returns the first answer that holds data, or any answer when isNullResultOk is set. If the
    /// first answer has no data, the other FSM's answer is returned, whatever it is. Every answer
    /// updates its sender's timestamps. Any exception is logged, marks both FSMs as not alive and
    /// yields default.
    /// </summary>
    private static async Task<T?> SelectAorBTaskAsync<T>(List<(int sender, Task<T?> task)> ovrTasks, string methodName, ILoggingWrapper logger, OvrInput ovrInput, bool isNullResultOk = false)
    {
        logger.TraceMessage("Calling FSM: {0}", methodName);

        // With two tasks, position 0 is taken as A and position 1 as B, which holds because every
        // caller adds them in index order.
        var pendingTasks = new List<Task<T?>>(ovrTasks.Select(item => item.task));

        try
        {
            // An empty list throws into the catch below, so callers with no hub get default.
            switch (pendingTasks.Count)
            {
                case 0:
                    throw new System.ArgumentException("Task list must contain at least one task.", nameof(ovrTasks));
                case 1:
                {
                    // A single task is awaited directly; a failed call goes to the catch.
                    var answer = await pendingTasks[0];
                    logger.TraceMessage("Received {0} response from FSM: {1}", methodName, ShowSignalResult(answer, isNullResultOk));
                    if (answer != null || isNullResultOk)
                    {
                        ovrInput.SetLastMainFsmMessage(ovrTasks[0].sender, DateTime.Now);
                    }
                    else
                    {
                        ovrInput.ResetLastMainFsmMessage(ovrTasks[0].sender);
                    }

                    return answer;
                }
            }

            // The wait loop runs on a pool thread, so the blocking WhenAny(...).Result does not
            // block the caller.
            var allFinishedAsync = Task.Factory.StartNew(delegate
            {
                while (pendingTasks.Count > 1)
                {
                    // Blocks until one of the two calls completes, whether it succeeded or failed.
                    var answeringTask = Task.WhenAny(pendingTasks).Result;
                    var answeringFsm = (answeringTask == pendingTasks[0]) ? "A" : "B";
                    var answeringIndex = (answeringTask == pendingTasks[0]) ? 0 : 1;
                    // A failed call counts as an answer without data, so the other FSM is still asked.
                    var answered = answeringTask.IsCompletedSuccessfully;

                    logger.TraceMessage("Received {0} response from FSM {1}: {2}", methodName, answeringFsm, ShowSignalResult(answered ? answeringTask.Result : default, isNullResultOk));

                    // Any answer, even an empty one, counts as a sign of life for _lastMessage.
                    ovrInput.SetLastFsmMessage(answeringIndex, DateTime.Now);
                    if (answered && (answeringTask.Result != null || isNullResultOk))
                    {
                        ovrInput.SetLastMainFsmMessage(answeringIndex, DateTime.Now);
                    }
                    else
                    {
                        ovrInput.ResetLastMainFsmMessage(answeringIndex);
                    }

                    // Removing the answered task leaves one task, which ends the loop after this
                    // pass.
                    pendingTasks.Remove(answeringTask);

                    // keep tracking the response of the remaining FSM
                    if (pendingTasks.Count <= 1)
                    {
                        // The remaining task belongs to the other FSM, so the label and the index
                        // are swapped, for example index 0 becomes 1 - 0 = 1.
                        answeringFsm = answeringFsm switch
                        {
                            "A" => "B",
                            "B" => "A",
                            _ => answeringFsm,
                        };
                        answeringIndex = 1 - answeringIndex;
                        foreach (var spareTask in pendingTasks)
                        {
                            // Copied so that each continuation keeps the index of its own FSM.
                            var fsmIndex = answeringIndex;
                            // The late answer's value is discarded; the continuation only records
                            // its timestamps.
                            _ = spareTask.ContinueWith(
                                                       answeredSpareTask =>
                                                       {
                                                           logger.TraceMessage("Received {0} response from FSM {1}: {2}", methodName, answeringFsm, ShowSignalResult(answeredSpareTask.Result, isNullResultOk));
                                                           ovrInput.SetLastFsmMessage(fsmIndex, DateTime.Now);
                                                           if (answeredSpareTask.Result != null || isNullResultOk)
                                                           {
                                                               ovrInput.SetLastMainFsmMessage(fsmIndex, DateTime.Now);
                                                           }
                                                           else
                                                           {
                                                               ovrInput.ResetLastMainFsmMessage(fsmIndex);
                                                           }
                                                       });
                        }
                    }

                    // the first answer is only used if it holds data, unless a null result is accepted
                    if (answered && (answeringTask.Result != null || isNullResultOk))
                    {
                        return answeringTask;
                    }
                }

                // The first answer had no data, so the remaining task becomes the result. For
                // example, A answers null and B later answers data, so B's data is returned.
                return pendingTasks[0];
            });

            // allFinishedAsync yields the chosen inner task; both are awaited, so the caller's
            // thread is never blocked.
            return await await allFinishedAsync;
        }
        catch (Exception exception)
        {
            // A failure here cannot tell which FSM failed, so both are marked not alive.
            logger.Error(exception, "Error in SelectAorBTaskAsync - " + methodName);
            ovrInput.ResetLastMainFsmMessage(0);
            ovrInput.ResetLastMainFsmMessage(1);
            return default;
        }
    }

    /// <summary>
    /// Replaces any fall marker in the info with the one for fallIn. For example, "F2!" with 1 fall
    /// gives "F!", with 3 falls gives "Fx!" and with 0 falls gives "!". A null info stays null for
    /// 0 falls and becomes "F" or "Fx" otherwise.
    /// </summary>
    private static string? SetFallToInfo(string? info, int fallIn)
    {
        // remove any previous FALL per element
        info = info?.Replace(FALL_PER_ELEMENT_MINUS_X, string.Empty);
        // The two-letter markers are removed before 'F', otherwise removing 'F' first would turn
        // "F2" into a stray "2".
        info = info?.Replace(FALL_PER_ELEMENT_MINUS_THREE, string.Empty);
        info = info?.Replace(FALL_PER_ELEMENT_MINUS_TWO, string.Empty);
        info = info?.Replace(FALL_PER_ELEMENT_MINUS_ONE.ToString(), string.Empty);

        // Values of 0 or below add no marker.
        switch (fallIn)
        {
            case 1:
                info = $"{FALL_PER_ELEMENT_MINUS_ONE}{info}";
                break;
            case > 1:
                info = FALL_PER_ELEMENT_MINUS_X + info;
                break;
        }

        return info;
    }

    /// <summary>
    /// Each group of settings has its own try, so one bad value does not stop the others. A failing
    /// address or port read resets both connections to the built-in defaults.
    /// </summary>
    private void SetSettingsProfile(IConfigurationSettingsProfileHandler settingsProfile)
    {
        _settings = settingsProfile;

        try
        {
            // A missing value converts to false, while text that is not a boolean throws; in both
            // cases standalone mode stays off.
            _standaloneMode = Convert.ToBoolean(_settings.GetValue("standaloneMode"));
        }
        catch (Exception exception)
        {
            _loggingWrapper.Error(exception, GetType().Name + "." + nameof(SetSettingsProfile) + " standaloneMode");
        }

        try
        {
            // A and B are read together, so a failure on B also resets A to the default.
            _remoteAddress[0] = _settings.GetValue("FsmAdress");
            _remoteAddress[1] = _settings.GetValue("FsmAdressB");
        }
        catch (Exception exception)
        {
            _remoteAddress[0] = "localhost";
            _remoteAddress[1] = "localhost";
            _loggingWrapper.Error(exception, GetType().Name + "." + nameof(SetSettingsProfile) + " FsmAdress / FsmAdressB");
        }

        try
        {
            _targetPort[0] = _settings.GetValue("FsmPort");
            _targetPort[1] = _settings.GetValue("FsmPortB");
        }
        catch (Exception exception)
        {
            _targetPort[0] = "6099";
            _targetPort[1] = "6099";
            _loggingWrapper.Error(exception, GetType().Name + "." + nameof(SetSettingsProfile) + " FsmPort / FsmPortB");
        }

        // Values below 10 or text that is not a whole number keep the current timeout. For example
        // "5" keeps 30, while "45" gives 45 s and a poll period of 41 s.
        var keepAlive = _settings.GetValue("keepAliveFsm");
        if (int.TryParse(keepAlive, out var result) && result >= 10)
        {
            _keepAliveFsmTimeout = result;
        }

        // Only text that parses as true enables auto-tagging.
        _isAutoTaggingConfigured = bool.TryParse(_settings.GetValue("autoTag"), out var autoTagValue) && autoTagValue;
        // Stays equal to the setting until OnEnableFeatures combines it with the FSM's permission.
        _isAutoTaggingEnabled = _isAutoTaggingConfigured;
    }

    /// <summary>
    /// Shown in trace messages only: "DATA" for a value, "OK" for an accepted null, "NULL"
    /// otherwise.
    /// </summary>
    private static string ShowSignalResult(object? taskResult, bool isNullResultOk)
    {
        if (taskResult != null)
        {
            return "DATA";
        }

        return isNullResultOk ? "OK" : "NULL";
    }

    /// <summary>
    /// Sends an empty list for every judge of the current event. The stored scores become whatever
    /// the FSM returns, or the empty list in standalone mode.
    /// </summary>
    private void UpdateComponentScoresAllJudges(bool forwardToRemoteServer)
    {
        foreach (var judgeDto in GetJudgesDtoList())
        {
            UpdateComponentScores(judgeDto, [], forwardToRemoteServer);
        }
    }

    /// <summary>
    /// async void. The competitor's own score lists are emptied before it is stored in both states.
    /// The element list is then reset in init mode, and only after that are the GOEs, component
    /// scores and deductions cleared for every judge.
    /// </summary>
    private async void UpdateCurrentSkater(DTO.CompetitorDto competitorDto, bool isInitDevice, bool forwardToRemoteServer)
    {
        // Clears the lists on the competitor object itself before it is handed to the states.
        competitorDto.ElementScores.Clear();
        competitorDto.ComponentScores.Clear();
        competitorDto.DeductionScores.Clear();

        _recordingState.SetIsInitDevice(isInitDevice);
        _judgingState.SetCurrentCompetitor(competitorDto, forwardToRemoteServer);
        _recordingState.SetCurrentCompetitor(competitorDto, forwardToRemoteServer);
        // init true sends an empty element list once, without the cutter-time step.
        var updateElementListTask = UpdateElements([], true, false, forwardToRemoteServer);
        // The continuation runs however the element reset ended.
        await updateElementListTask.ContinueWith(_=>
        {
            // clear cached goes
            UpdateElementGoesAllJudges(forwardToRemoteServer);
            UpdateComponentScoresAllJudges(forwardToRemoteServer);
            UpdateDeductionsAllJudges(forwardToRemoteServer);
        });
    }

    /// <summary>
    /// Sends an empty deduction list for every judge, through the same paths as UpdateDeductions.
    /// </summary>
    private void UpdateDeductionsAllJudges(bool forwardToRemoteServer)
    {
        foreach (var judgeDto in GetJudgesDtoList())
        {
            UpdateDeductions(judgeDto, [], forwardToRemoteServer);
        }
    }

    /// <summary>
    /// Sends an empty GOE list for every judge, through the same paths as UpdateElementGoes.
    /// </summary>
    private void UpdateElementGoesAllJudges(bool forwardToRemoteServer)
    {
        foreach (var judgeDto in GetJudgesDtoList())
        {
            UpdateElementGoes(judgeDto, [], forwardToRemoteServer);
        }
    }

    /// <summary>
    /// Has three paths. In standalone mode with no hub, the element information is computed
    /// locally. With init, the trimmed list is sent once with the init flag. Otherwise cutter times
    /// are sent first, and the elements only after that call has answered. Outside standalone mode
    /// with no hub connected, nothing happens.
    /// </summary>
    private async Task UpdateElements(IList<DTO.ElementDto> elements, bool init = false, bool verify = false, bool forwardToRemoteServer = false)
    {
        // Standalone mode is used only while neither hub is connected.
        if (!_ovrConnected[0] && !_ovrConnected[1])
        {
            if (!_standaloneMode)
            {
                return;
            }

            // no FSM connected: compute the element information locally
            var categoryType = _judgingState.Item.CurrentEvent!.SegmentConfiguration.CategoryType;
            // The elements are changed in place, so the caller's list carries the new values.
            for (var i = 0; i < elements.Count; i++)
            {
                var element = elements[i];
                // An element beyond the previous list is compared with an empty one.
                var tempElement = i < _tempElements.Count ? _tempElements[i] : new DTO.ElementDto();
                element.Name ??= string.Empty;

                // Separate names without level for the referee and for the judges, taken from the
                // finder.
                element.NameNoLevel = _nameFinder.GetNameWithoutLevelReferee(categoryType, element.Name);
                element.NameNoLevelJudge = _nameFinder.GetNameWithoutLevelJudge(categoryType, element.Name);
                // Info1 gets the fall marker for this element's falls.
                element.Info1 = SetFallToInfo(element.Info1, element.FallIn ?? 0);
                // Info2 holds the markers of the full name and Info3 those of the referee name
                // without level.
                element.Info2 = GetElementInfo2(element.Name, element.Info, categoryType);
                element.Info3 = GetElementInfo2(element.NameNoLevel, element.Info, categoryType);
                // Info4 drops '>' and 'S' from the info, so for team ice dance only '!' of the
                // info markers reaches the judges.
                element.Info4 = GetElementInfo2(element.NameNoLevelJudge, element.Info?.Replace(">", string.Empty).Replace("S", string.Empty), categoryType);

                // Without verify, the elements get their info fields but no change or no-value
                // flags.
                if (!verify)
                {
                    continue;
                }

                var elementName = _nameFinder.GetNameWithoutLevel(element.Name)?.RemoveInvalidSigns();
                var tempElementName = _nameFinder.GetNameWithoutLevel(tempElement.Name)?.RemoveInvalidSigns();
                // Flags a change only when the previous slot had a name and the names without
                // level differ, so a newly filled slot is not flagged.
                if (!string.IsNullOrEmpty(tempElementName) && !string.Equals(elementName, tempElementName))
                {
                    element.HasChanged = true;
                }

                // For free dance a change between one fall and not one fall, or a '!' appearing or
                // disappearing in the info, marks the element for the ice-dance judges.
                if (categoryType is CategoryType.ICEDANCE_FD_TEAM or CategoryType.ICEDANCE_FD)
                {
                    var isFall = element.FallIn == 1;
                    var wasFall = tempElement.FallIn == 1;
                    if (isFall != wasFall)
                    {
                        element.HasChangedJudgeIceDance = true;
                    }

                    if (element.Info?.Contains("!") != tempElement.Info?.Contains("!"))
                    {
                        element.HasChangedJudgeIceDance = true;
                    }
                }

                var plainName = _nameFinder.GetNameWithoutErrorMarksAndLevel(element.Name);
                plainName = _nameFinder.GetNameWithoutRevolution(plainName);
                // True when removing error marks, level and revolution leaves the name as it was,
                // and the result is not empty.
                element.IsNoValue = !string.IsNullOrEmpty(plainName) && string.Equals(element.Name, plainName);
            }

            // A copy of the current list becomes the baseline for the next verify (the elements
            // themselves are changed in place by the next update).
            _tempElements = JsonConvert.DeserializeObject<List<DTO.ElementDto>>(JsonConvert.SerializeObject(elements))!;
            _recordingState.UpdateElements(elements, forwardToRemoteServer);
            // Any element update withdraws element authorization.
            _judgingState.UpdateElementsAuthorized(false, forwardToRemoteServer);
            return;
        }

        var ovrTasks = new List<(int sender, Task<List<DTO.ElementDto>?> task)>();
        // Copied, so trimming does not change the caller's list.
        var tempList = new List<DTO.ElementDto>(elements);

        // Empty trailing slots are dropped, back to the last slot holding anything. For example 20
        // slots with data only in the first 7 send 7; empty slots in the middle are kept.
        for (var i = tempList.Count - 1; i >= 0; i--)
        {
            var element = tempList[i];
            if (
                !string.IsNullOrEmpty(element.Name)
                || (!string.IsNullOrEmpty(element.Info))
                || (!string.IsNullOrEmpty(element.Info1))
                || !(element.ExecutionTime <= 0M)
                || !(element.ReviewState <= 0)
                || (element.Start != null)
                || (element.End != null)
                )
            {
                break;
            }

            tempList.RemoveAt(i);
        }

        _loggingWrapper.TraceMessage("will call UpdateElements");

        // Init sends the list once with the init flag and skips the cutter-time call.
        if (init)
        {
            for (var i = 0; i < MAX_OVR_CONNECTIONS; i++)
            {
                if (_ovrConnected[i] && (_hubConnection[i] != null))
                {
                    ovrTasks.Add((i, _hubConnection[i].InvokeAsync<List<DTO.ElementDto>?>("UpdateElements", tempList, true, verify)));
                }
            }

            if (ovrTasks.Count == 0)
            {
                return;
            }

            // A null result leaves the recording state unchanged.
            var result = await SelectAorBTaskAsync(ovrTasks, "UpdateElements", _loggingWrapper, this);

            _loggingWrapper.TraceMessage("did receive UpdateElements");

            if (result != null)
            {
                _recordingState.UpdateElements(result, forwardToRemoteServer);
            }
        }
        else
        {
            // The cutter-time answer carries no data of interest; it only has to arrive before the
            // elements are sent.
            var ovrTasksCutterTimes = new List<(int sender, Task<DTO.EmptyDto?> task)>();

            for (var i = 0; i < MAX_OVR_CONNECTIONS; i++)
            {
                if (_ovrConnected[i] && (_hubConnection[i] != null))
                {
                    ovrTasksCutterTimes.Add((i, _hubConnection[i].InvokeAsync<DTO.EmptyDto?>("UpdateCutterTimes", tempList)));
                }
            }

            if (ovrTasksCutterTimes.Count == 0)
            {
                return;
            }

            // ContinueWith with an async lambda gives a task of a task, and Unwrap lets callers
            // wait for the element call too. SelectAorBTaskAsync catches its own errors, so the
            // continuation also runs after a failed cutter call.
            await SelectAorBTaskAsync(ovrTasksCutterTimes, "UpdateCutterTimes", _loggingWrapper, this).ContinueWith(async _ =>
            {
                _loggingWrapper.TraceMessage("will call UpdateElements");
                ovrTasks.Clear();
                // Connected hubs are collected again, since a connection may have changed during
                // the cutter call.
                for (var i = 0; i < MAX_OVR_CONNECTIONS; i++)
                {
                    if (_ovrConnected[i] && (_hubConnection[i] != null))
                    {
                        ovrTasks.Add((i, _hubConnection[i].InvokeAsync<List<DTO.ElementDto>?>("UpdateElements", tempList, false, verify)));
                    }
                }

                if (ovrTasks.Count == 0)
                {
                    return;
                }

                var updatedElements = await SelectAorBTaskAsync(ovrTasks, "UpdateElements", _loggingWrapper, this);
                if (updatedElements != null)
                {
                    _loggingWrapper.TraceMessage("did receive UpdateElements");
                    // Outside verify, IsNoValue as sent overrides the FSM's value.
                    if (!verify)
                    {
                        RestoreOriginalProperties(updatedElements, tempList);
                    }

                    // Dumps a conflict only while trace logging is active and a named element came
                    // back missing or unnamed.
                    if (_loggingWrapper.IsTraceActive() && DetectMissingElements(updatedElements, tempList))
                    {
                        SaveElementsConflict(updatedElements, tempList, DateTime.Now);
                    }

                    _recordingState.UpdateElements(updatedElements, forwardToRemoteServer);
                }
            }).Unwrap();
        }
    }

    /// <summary>
    /// Timer callback that polls each connected hub for its status on the thread pool, without
    /// waiting for the result. An error on one hub is logged and polling goes on with the other.
    /// The combined status is published after both hubs.
    /// </summary>
    private void UpdateFsmStatus(object? state)
    {
        // StartNew with an async lambda returns as soon as the first await is reached; the timer
        // callback does not wait for the poll.
        Task.Factory.StartNew(
                                    async () =>
                                    {
                                        for (var i = 0; i < MAX_OVR_CONNECTIONS; i++)
                                        {
                                            if (_ovrConnected[i] && (_hubConnection[i] != null))
                                            {
                                                try
                                                {
                                                    var statusResult = await _hubConnection[i].InvokeAsync<DTO.FsmStatusDto?>("GetFsmStatus");
                                                    if (statusResult != null)
                                                    {
                                                        // Main mode refreshes the main time, so a main FSM
                                                        // stays alive without other traffic.
                                                        if (statusResult.IsMainMode)
                                                        {
                                                            SetLastMainFsmMessage(i, DateTime.Now);
                                                            _ovrMain[i] = true;
                                                        }
                                                        else
                                                        {
                                                            _ovrMain[i] = false;
                                                        }

                                                        // Any status answer, main or not, refreshes
                                                        // _lastMessage; a null status changes neither time.
                                                        SetLastFsmMessage(i, DateTime.Now);
                                                    }
                                                }
                                                catch (Exception e)
                                                {
                                                    _loggingWrapper.Error(e, "Error in UpdateFsmStatus");
                                                }
                                            }
                                        }

                                        // Published even when no hub is connected, so the alive
                                        // flags age out visibly.
                                        UpdateConnectionStatus();
                                    });
    }

    /// <summary>
    /// Stops and disposes the connection in slot i, if there is one. Errors from stopping and
    /// disposing are swallowed so that the replacement can still go ahead.
    /// </summary>
    private async Task DisposeHubConnectionAsync(int i)
    {
        var prev = _hubConnection[i];
        if (prev == null) return;
        // Cleared before stopping, so the Closed event raised by this stop sees a different
        // current connection and is ignored.
        _hubConnection[i] = null;

        try
        {
            await prev.StopAsync().ConfigureAwait(false);
        }
        catch
        {
            // ignorieren
        }

        try
        {
            await prev.DisposeAsync().ConfigureAwait(false);
        }
        catch
        {
            // ignorieren
        }

        // Cleared only after the old connection has stopped.
        _ovrConnected[i] = false;
    }
    #endregion
}
