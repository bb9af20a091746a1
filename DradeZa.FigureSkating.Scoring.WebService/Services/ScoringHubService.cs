/*
 * Forwards scoring state and operator commands to SignalR scoring clients, and chooses recipients
 * through the hub client list: all valid clients, one judge by name, judges, tech panel, cutter or
 * exam. The constructor subscribes to change events of the recording state, the judging state, the
 * element-group configuration and the OVR input. Each handler turns one event into one hub call,
 * and OVR events carry their target judge order and flags as tuple items or event args.
 * InitNewClient replays current state to a newly identified connection: first its own client
 * state, then, for valid clients only, recording state, element groups, the cached custom layout
 * and any judge score state.
 */
namespace DradeZa.FigureSkating.Scoring.WebService.Services
{
    using Hubs;
    using Interface;
    using DradeZa.FigureSkating.Scoring.ServiceContracts;
    using DradeZa.FigureSkating.Scoring.WebService.Logging;
    using DradeZa.FigureSkating.Scoring.WebService.OVRInput;
    using DradeZa.FigureSkating.Scoring.WebService.State;
    using DradeZa.FigureSkating.Scoring.WebService.State.Events;
    using DradeZa.FigureSkating.Scoring.WebService.State.Interfaces;
    using AutoMapper;
    using Microsoft.AspNetCore.SignalR;
    using DradeZa.Calvilia.Base.Configuration.Interface;

    public class ScoringHubService : IScoringHubService
    {
        private readonly IHubClientList _clientList;
        private readonly IFskConfiguration _fskConfiguration;
        private readonly IHubContext<ScoringHub, IScoringHub> _hubContext;
        private readonly IJudgingState _judgingState;
        private readonly ILoggingWrapper _logger;
        private readonly IMapper _mapper;
        private readonly IRecordingState _recordingState;
        private readonly IConfigurationSettingsProfileHandler _settingsProfile;
        /// <summary>
        /// Last layout received from OVR, kept so InitNewClient can replay it. It is typed object
        /// so any layout payload can be stored, and it starts as an empty layout so clients that
        /// join early still receive one.
        /// </summary>
        private object _currentCustomLayout = new CustomLayoutStateDto<CustomComponentDto>(new CustomComponentDto());

        /// <summary>
        /// Handlers are attached here, so events raised before the service exists are not
        /// forwarded.
        /// </summary>
        public ScoringHubService(
            ILoggingWrapper logger,
            IHubContext<ScoringHub, IScoringHub> hubContext,
            IHubClientList clientList,
            IRecordingState recordingState,
            IJudgingState judgingState,
            IConfigurationSettingsProfileHandler settingsProfile,
            IFskConfiguration fskConfiguration,
            OvrInput ovrInput,
            IMapper mapper)
        {
            _settingsProfile = settingsProfile;
            _logger = logger;
            _clientList = clientList;
            _mapper = mapper;
            _hubContext = hubContext;

            _recordingState = recordingState;
            // These subscriptions are never removed, so every later state change is pushed for as
            // long as these sources raise events.
            _recordingState.StateChanged += OnRecordingStateChanged;

            _judgingState = judgingState;
            _judgingState.JudgingStateChanged += OnJudgeStateChanged;
            _judgingState.PanelStateChanged += OnPanelStateChanged;

            _fskConfiguration = fskConfiguration;
            _fskConfiguration.ElementGroupsChanged += OnElementGroupsChanged;

            // The OVR input is only subscribed to, not stored; each handler below gets its target
            // and flags from the event arguments.
            ovrInput.LockScreenHandler += OnLockScreen;
            ovrInput.HelpResolvedHandler += OnHelpResolved;
            ovrInput.HurryUpAllHandler += OnHurryUpAll;
            ovrInput.HurryUpHandler += OnHurryUp;
            ovrInput.LockScreenAllHandler += OnLockScreenAll;
            ovrInput.HideScreenAllHandler += OnHideScreenAll;
            ovrInput.HideScreenHandler += OnHideScreen;
            ovrInput.TextMessageHandler += OnMessageSend;
            ovrInput.SecondHalfChangedHandler += OnSecondHalfChanged;
            ovrInput.ForceActionHandler += OnForceAction;
            ovrInput.RunningTimeHandler += OnRunningTime;
            ovrInput.SkaterChangedHandler += OnSkaterChanged;
            ovrInput.CustomLayoutHandler += OnCustomLayout;
        }

        // Called when a new client has been connected and identified
        public void InitNewClient(string connectionId, string username)
        {
            // Send the client his state
            SendSingleClientStateUpdate(_recordingState.Item.CurrentEvent, connectionId);

            // Only send data to actual clients
            if (!_clientList.IsValidClient(connectionId)) { return; }

            // Send him the recording state
            SendRecordingStateUpdate(_recordingState.Item);

            // Send cached element groups to the newly connected client (load from disk on cache miss)
            var elementGroups = _fskConfiguration.LoadElementGroupsFromDisk(_recordingState.CurrentEvent?.SegmentConfiguration);
            // The category group only labels the log line in SendElementGroupsUpdate; with no
            // current event, both calls get a null segment configuration.
            SendElementGroupsUpdate(_fskConfiguration.GetCategoryGroup(_recordingState.CurrentEvent?.SegmentConfiguration), elementGroups);

            // Send cached custom layout to the newly connected client
            SendCustomLayoutUpdate(_currentCustomLayout);

            // If the client is a judge, send him the score state and add him to the judge group
            var judgeType = ScoringHubHelpers.GetJudgeType(username);
            // The tech panel (and exam) score state is broadcast to every tech panel (exam) client,
            // not only the one that just connected.
            if (judgeType == JudgeType.TechnicalPanel)
            {
                SendTechPanelScoreStateUpdate(_judgingState);
            }
            else if (judgeType == JudgeType.Exam)
            {
                SendExamJudgingStateUpdate(_judgingState);
            }

            // only proceed for known judges
            try
            {
                // Throws ArgumentException for usernames that are not judges, which skips the
                // steps below; negative orders do not throw and still proceed.
                var judgeOrder = ScoringHubHelpers.GetJudgeOrderByClient(username);
                // Must run before the send below, which indexes SingleJudge by this order
                // directly.
                _judgingState.EnsureListsForJudgeOrder(judgeOrder);
                // Joins the connection to the "Judge" group, though every message in this class is
                // addressed through the client list rather than this group.
                _hubContext.Groups.AddToGroupAsync(connectionId, "Judge");
                // Sends this judge its own mapped score state right after the group join.
                SendSingleJudgeScoreStateUpdate(_judgingState, judgeOrder);
            }
            catch (ArgumentException)
            {
            }
        }

        public void ReloadScreenAll()
        {
            // Goes only to clients the list marks valid, like the other broadcasts here.
            _clientList.GetAllValidClients(_hubContext).ReloadScreen();
        }

        /// <inheritdoc cref="IScoringHubService.ReloadVideoAll" />
        public void ReloadVideoAll()
        {
            _clientList.GetAllValidClients(_hubContext).ReloadVideo();
        }

        /// <inheritdoc cref="IScoringHubService.SkaterChanged" />
        public void SkaterChanged()
        {
            _clientList.GetAllValidClients(_hubContext).SkaterChanged();
        }

        // Sends a the single client data to a single client
        public void SendSingleClientStateUpdate(EventDto eventDto, string connectionId)
        {
            _logger.Info("Sending SingleClientStateUpdate for connection ID=\"" + connectionId + @""" to SignalR client");

            // Try to get data. Should not fail...
            var client = _clientList.GetClientByConnectionId(connectionId);
            // An unknown connection ID gets nothing, not even an empty state.
            if (client == null)
            {
                return;
            }

            // If the client is a "true" judge, attach its details
            try
            {
                // Negative orders get details built from the order alone, with Id and Order both
                // set to it. Non-negative orders are looked up in the event: order 3 takes the
                // judge whose Order is 3, or null if there is no event or no match. A name that is
                // not a judge throws ArgumentException, which leaves JudgeDetails as it was, and
                // the state is still sent.
                var judgeOrder = ScoringHubHelpers.GetJudgeOrderByClient(client.Client);
                if (judgeOrder < 0)
                {
                    client.JudgeDetails = new JudgeDto
                    {
                        Id = judgeOrder,
                        Order = judgeOrder,
                        Type = ScoringHubHelpers.GetJudgeTypeByOrder(judgeOrder)
                    };
                }
                else
                {
                    client.JudgeDetails = eventDto?.Judges.FirstOrDefault(judge => judge.Order == judgeOrder);
                }
            }
            catch (ArgumentException)
            {
            }

            // Send the client only ClientStateDto data
            _hubContext.Clients.Client(connectionId).ClientStateUpdate(client);
        }

        // Sends JudgingState data to all judges
        internal void SendAllJudgingStateUpdate(IJudgingState data)
        {
            _logger.Info("Sending JudgingStateUpdate for all judges to SignalR clients");

            // Loops over every judge order with an entry in SingleJudge, maps each entry on its
            // own and sends it to the clients logged in under that judge's name.
            foreach (var judgeOrder in data.Item.SingleJudge.Keys)
            {
                var judgeClientString = ScoringHubHelpers.GetJudgeClientByOrder(judgeOrder);
                var judgeScoreStateDto = _mapper.Map<SingleJudgingState, JudgeScoreStateDto>(data.Item.SingleJudge[judgeOrder]);
                _clientList.GetValidClientsByName(_hubContext, judgeClientString).JudgeScoreStateUpdate(judgeScoreStateDto);

                // Also update judge details to potential clients logged with this judge
                var client = _clientList.GetClientByName(judgeClientString);
                if (client != null)
                {
                    // Details come from the service's own judging state, not the data argument;
                    // every caller shown passes that same object. A judge missing from the event
                    // sets JudgeDetails to null.
                    client.JudgeDetails = _judgingState.Item?.CurrentEvent?.Judges.FirstOrDefault(judge => judge.Order == judgeOrder);
                    // Sent to every valid connection with that name, not just the client found
                    // above.
                    _clientList.GetValidClientsByName(_hubContext, judgeClientString).ClientStateUpdate(client);
                }
            }
        }

        // Sends TechPanelState and Event.TechPanel data to all TechPanels
        internal void SendAllPanelStateUpdate(IJudgingState data)
        {
            _logger.Info("Sending PanelStateUpdate");
            // The whole panel state goes to every valid client, not only to technical panel
            // clients.
            _clientList.GetAllValidClients(_hubContext).PanelStateUpdate(data.Item.PanelState);
        }

        // Sends JudgingState data to all Exam clients
        internal void SendExamJudgingStateUpdate(IJudgingState data)
        {
            _logger.TraceMessage("Sending JudgingStateUpdate to Exam clients");

            // Exam clients get a shared snapshot of competitor, event and the Expert deductions,
            // with no per-judge scores.
            var judgeScoreStateDto = new JudgeScoreStateDto
            {
                CurrentCompetitor = data.Item.CurrentCompetitor,
                CurrentEvent = data.Item.CurrentEvent,
                Deductions = data.Item.Expert
            };

            _clientList.GetValidExamClients(_hubContext).JudgeScoreStateUpdate(judgeScoreStateDto);
        }

        // Sends RecordingState data to all clients
        internal void SendRecordingStateUpdate(RecordingState data)
        {
            _logger.Info("Sending RecordingStateUpdate to SignalR clients");

            // AutoMapper builds the transport DTO, so the mapping configuration decides which
            // recording fields clients see.
            var recordingStateDto = _mapper.Map<RecordingState, RecordingStateDto>(data);

            _clientList.GetAllValidClients(_hubContext).RecordingStateUpdate(recordingStateDto);
        }

        // Sends JudgingState data to a single judge
        internal void SendSingleJudgeScoreStateUpdate(IJudgingState data, int judgeOrder)
        {
            _logger.TraceMessage($"Sending JudgingStateUpdate for judge Order={judgeOrder} to SignalR client");

            // Indexes SingleJudge directly, so the order must already have an entry; InitNewClient
            // ensures one through EnsureListsForJudgeOrder before it calls here.
            var judgeScoreStateDto = _mapper.Map<SingleJudgingState, JudgeScoreStateDto>(data.Item.SingleJudge[judgeOrder]);

            // Addressed through the client list, so a refused connection under the same name gets nothing.
            _clientList.GetValidClientsByName(_hubContext, ScoringHubHelpers.GetJudgeClientByOrder(judgeOrder)).JudgeScoreStateUpdate(judgeScoreStateDto);
        }

        // Sends JudgingState data to TechPanel
        internal void SendTechPanelScoreStateUpdate(IJudgingState data)
        {
            _logger.TraceMessage("Sending JudgingStateUpdate for Technical Panel to SignalR client");

            // Same shared snapshot as the exam one, plus the variety bonus from the panel state.
            var judgeScoreStateDto = new JudgeScoreStateDto
            {
                CurrentCompetitor = data.Item.CurrentCompetitor,
                CurrentEvent = data.Item.CurrentEvent,
                Deductions = data.Item.Expert,
                VarietyBonus = data.Item.PanelState.VarietyBonus
            };

            _clientList.GetValidTechPanelClients(_hubContext).JudgeScoreStateUpdate(judgeScoreStateDto);

        }

        /// <summary>
        /// Called when the RecordingState Changed directLy from this endpoint (Reset)
        /// </summary>
        /// <remarks>Normal actions should be invoked by the Controller directLy.</remarks>
        private void OnRecordingStateChanged(object sender, OfficialEventArgs e)
        {
            // Ignores the event args and resends the whole current recording state to all valid
            // clients.
            SendRecordingStateUpdate(_recordingState.Item);
        }

        // Called when elements should be reloaded from disk
        // It loads the element groups from disk and sends them to technical panel
        private void OnElementGroupsChanged(object sender, ElementGroupsEventArgs e)
        {
            // Uses the groups and category already carried in the event args; nothing is read from
            // disk here.
            SendElementGroupsUpdate(e.CategoryGroup, e.ElementGroups);
        }

        // Event handler for custom layout
        private void OnCustomLayout(object sender, CustomLayoutEventArgs e)
        {
            // Null args or a null layout reset the cache to an empty layout, which is then sent
            // now and replayed to clients that join later.
            _currentCustomLayout = e?.Layout ?? new CustomLayoutStateDto<CustomComponentDto>(new CustomComponentDto());
            SendCustomLayoutUpdate(_currentCustomLayout);
        }

        // Called when an OVR action should be forced
        // sends the correct event to the scoring client clients
        private void OnForceAction(object sender, ForceActionEventArgs e)
        {
            _logger.Info("Sending ForceAction to SignalR clients : {0}", e.SendTo.Group);

            // A group value without a case below sends nothing, since the switch has no default.
            switch (e.SendTo.Group)
            {
                case MessageReceiverGroup.AllOfficials:
                    _clientList.GetAllValidClients(_hubContext).ForceAction(e.ForcedAction);
                    break;
                case MessageReceiverGroup.SingleOfficial:
                    // SendTo.JudgeId is turned into the judge's client name, so every valid
                    // connection logged in as that judge receives the action.
                    _clientList.GetValidClientsByName(_hubContext, ScoringHubHelpers.GetJudgeClientByOrder(e.SendTo.JudgeId)).ForceAction(e.ForcedAction);
                    break;
                case MessageReceiverGroup.AllJudges:
                    _clientList.GetValidJudges(_hubContext).ForceAction(e.ForcedAction);
                    break;
                case MessageReceiverGroup.TechnicalPanel:
                    _clientList.GetValidTechPanelClients(_hubContext).ForceAction(e.ForcedAction);
                    break;
                case MessageReceiverGroup.Cutter:
                    _clientList.GetValidCutterClients(_hubContext).ForceAction(e.ForcedAction);
                    break;
                case MessageReceiverGroup.Exam:
                    _clientList.GetValidExamClients(_hubContext).ForceAction(e.ForcedAction);
                    break;
            }
        }

        private void OnHelpResolved(object sender, OfficialEventArgs officialEventArgs)
        {
            // HelpResolved goes only to the valid connections under that judge's name.
            _clientList.GetValidClientsByName(_hubContext, ScoringHubHelpers.GetJudgeClientByOrder(officialEventArgs.JudgeOrder)).HelpResolved();
        }

        private void OnHideScreen(object sender, Tuple<bool, int, bool> tuple)
        {
            // Item2 is the judge order; Item1 and Item3 are passed through as HideScreen's two
            // flags.
            _clientList.GetValidClientsByName(_hubContext, ScoringHubHelpers.GetJudgeClientByOrder(tuple.Item2)).HideScreen(tuple.Item1, tuple.Item3);
        }

        private void OnHideScreenAll(object sender, Tuple<bool, bool> tuple)
        {
            // Both tuple flags go unchanged to every valid client.
            _clientList.GetAllValidClients(_hubContext).HideScreen(tuple.Item1, tuple.Item2);
        }

        private void OnHurryUp(object sender, OfficialEventArgs officialEventArgs)
        {
            _clientList.GetValidClientsByName(_hubContext, ScoringHubHelpers.GetJudgeClientByOrder(officialEventArgs.JudgeOrder)).HurryUp();
        }

        private void OnHurryUpAll(object sender, EventArgs e)
        {
            _clientList.GetAllValidClients(_hubContext).HurryUp();
        }

        private void OnJudgeStateChanged(object sender, OfficialEventArgs e)
        {
            // AllOfficials here means each judge entry in SingleJudge; AllJudges and Cutter have
            // no case and send nothing.
            switch (e.ClientTypes)
            {
                case MessageReceiverGroup.AllOfficials:
                    SendAllJudgingStateUpdate(_judgingState);
                    break;
                case MessageReceiverGroup.SingleOfficial:
                    SendSingleJudgeScoreStateUpdate(_judgingState, e.JudgeOrder);
                    break;
                case MessageReceiverGroup.TechnicalPanel:
                    SendTechPanelScoreStateUpdate(_judgingState);
                    break;
                case MessageReceiverGroup.Exam:
                    SendExamJudgingStateUpdate(_judgingState);
                    break;
            }
        }

        private void OnLockScreen(object sender, Tuple<int, bool> tuple)
        {
            // Item1 is the judge order and Item2 the lock flag.
            _clientList.GetValidClientsByName(_hubContext, ScoringHubHelpers.GetJudgeClientByOrder(tuple.Item1)).LockScreen(tuple.Item2);
        }

        private void OnLockScreenAll(object sender, bool isLocked)
        {
            _clientList.GetAllValidClients(_hubContext).LockScreen(isLocked);
        }

        private void OnMessageSend(object sender, Tuple<int, string> tuple)
        {
            // Item1 picks the judge by order; Item2 is the text sent.
            _clientList.GetValidClientsByName(_hubContext, ScoringHubHelpers.GetJudgeClientByOrder(tuple.Item1)).Message(tuple.Item2);
        }

        private void OnPanelStateChanged(object sender, EventArgs e)
        {
            // Any panel change resends the full panel state, whatever the args hold.
            SendAllPanelStateUpdate(_judgingState);
        }

        private void OnRunningTime(object sender, string time)
        {
            // The time string is forwarded as received, without parsing.
            _clientList.GetAllValidClients(_hubContext).RunningTime(time);
        }

        private void OnSecondHalfChanged(object sender, SecondHalfChangedEventArgs e)
        {
            // Only technical panel clients receive the second-half flag.
            _clientList.GetValidTechPanelClients(_hubContext).SecondHalfChanged(e.IsSecondHalf);
        }

        private void OnSkaterChanged(object sender, EventArgs e)
        {
            // Same broadcast as the public SkaterChanged method.
            _clientList.GetAllValidClients(_hubContext).SkaterChanged();
        }

        // Sends the ElementGroups to the change to the technical panel
        private void SendElementGroupsUpdate(CategoryGroup categoryGroup, IList<ElementGroupDto> elementGroups)
        {
            _logger.Info("Sending Element Groups for {0} to Technical Panel", categoryGroup.ToString());
            // Only technical panel clients receive element groups.
            _clientList.GetValidTechPanelClients(_hubContext).ElementGroupsUpdate(elementGroups);
        }

        // Sends the custom layout to the technical panel
        private void SendCustomLayoutUpdate(object layout)
        {
            _logger.Info("Sending CustomLayoutUpdate to Technical Panel");
            // The layout object is handed to SignalR as is, so its runtime type decides what gets
            // serialized.
            _clientList.GetValidTechPanelClients(_hubContext).CustomLayoutUpdate(layout);
        }
    }
}
