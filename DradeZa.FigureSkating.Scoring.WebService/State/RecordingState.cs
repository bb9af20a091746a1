/*
 * Keeps the recording device's view of the current event, competitor, segment elements, playlists,
 * recording flags and performance state, restoring it from a file when constructed. Most changing
 * methods end in SendUpdate, which calls Persist and then raises StateChanged for all officials,
 * with a flag saying whether to forward to a remote server. Elements is a sorted list rebuilt from
 * the event's segment elements. UpdateElement patches its entries in place by Id.
 * SetFromRemoteSync applies state received from elsewhere, while LoadSegmentTemplate and
 * SaveAsSegmentTemplate read and write JSON template files in the configured folder.
 */
namespace DradeZa.FigureSkating.Scoring.WebService.State
{
    using System.Diagnostics.CodeAnalysis;
    using Interfaces;
    using Logging;
    using Newtonsoft.Json;
    using ServiceContracts;
    using DradeZa.Calvilia.Base.Configuration.Interface;

    /// <summary>
    /// Newtonsoft serialization skips the JsonIgnore properties, so the recording flags, hot-backup
    /// permissions and recording times never appear in JSON written from this object.
    /// </summary>
    public class RecordingState : StateBase, IRecordingState
    {
        private readonly Interfaces.IFskConfiguration _fskConfiguration;
        private readonly WebService.Logging.ILoggingWrapper _loggingWrapper;

        public CompetitorDto? CurrentCompetitor
        {
            get;
            set;
        }

        public EventDto CurrentEvent
        {
            get;
            set;
        }

        public string? CurrentSkaterPlaylistPath
        {
            get;
            private set;
        }

        /// <summary>
        /// OrderBy(...).ToList() makes a new list but keeps the same ElementDto objects as
        /// CurrentEvent.SegmentConfiguration.SegmentElements, so a patch made through UpdateElement
        /// also changes the event's elements.
        /// </summary>
        public IList<ElementDto> Elements
        {
            get;
            private set;
        }

        /// <summary>
        /// Starts as true in the constructor and is replaced only by EnableFeatures.
        /// </summary>
        [JsonIgnore]
        public bool FsmHotBackup
        {
            get;
            private set;
        }

        public string? GlobalPlaylistPath
        {
            get;
            set;
        }

        [JsonIgnore]
        public bool IsGlobalRecording
        {
            get;
            set;
        }

        [JsonIgnore]
        public bool IsInitDevice
        {
            get;
            set;
        }

        [JsonIgnore]
        public bool IsSkaterRecording
        {
            get;
            set;
        }

        [JsonIgnore]
        public bool IsVerificationNone
        {
            get;
            set;
        }
        
        /// <summary>
        /// JsonIgnore stops serialization from following this reference back to the same object.
        /// </summary>
        [JsonIgnore]
        public RecordingState Item => this;
        
        public PerformanceState PerformanceState
        {
            get;
            private set;
        }

        [JsonIgnore]
        public bool ScoringHotBackup
        {
            get;
            private set;
        }

        /// <summary>
        /// Both recording times change only in SetSkaterRecordingStatus.
        /// </summary>
        [JsonIgnore]
        public DateTime? StartTimeSkaterRecording
        {
            get;
            private set;
        }

        [JsonIgnore]
        public DateTime? EndTimeSkaterRecording
        {
            get;
            private set;
        }
        
        /// <summary>
        /// The flags and the empty Elements list are set before Restore, so Elements is never null
        /// even when restoring fails and CurrentEvent stays unset. A standalone device starts from
        /// InitFilePath and any other device from PersistFilePath. Nothing is sent unless Restore
        /// reports success.
        /// </summary>
        public RecordingState(IConfigurationSettingsProfileHandler settingsProfile, WebService.Logging.ILoggingWrapper loggingWrapper, Interfaces.IFskConfiguration fskConfiguration) : base(settingsProfile, loggingWrapper)
        {
            ScoringHotBackup = false;
            FsmHotBackup = true;
            _loggingWrapper = loggingWrapper;
            _fskConfiguration = fskConfiguration;
            Elements = new List<ElementDto>();
            var path = IsStandAlone ? InitFilePath : PersistFilePath;
            if (Restore(path))
            {
                OrderElements(false);
                SendUpdate(forwardToRemoteServer: false);
            }
        }
        
        /// <summary>
        /// A null map leaves both flags unchanged. A missing key or a false value turns that
        /// feature off. For example, with Scoring off and FSM on, the map {Scoring: true} turns
        /// Scoring on and FSM off, and FeaturesChanged is raised once because at least one flag
        /// differs.
        /// </summary>
        public void EnableFeatures(IDictionary<PermissionForScoringFeatureDto, bool>? permissions)
        {
            if (permissions == null)
            {
                return;
            }
            var fsmHotBackup = FsmHotBackup;
            var scoringHotBackup = ScoringHotBackup;
            ScoringHotBackup = permissions.ContainsKey(PermissionForScoringFeatureDto.Scoring) && permissions[PermissionForScoringFeatureDto.Scoring];
            FsmHotBackup = permissions.ContainsKey(PermissionForScoringFeatureDto.FSM) && permissions[PermissionForScoringFeatureDto.FSM];

            if (ScoringHotBackup != scoringHotBackup || FsmHotBackup != fsmHotBackup)
            {
                FeaturesChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Any failure is logged with the path and swallowed, such as a missing file, bad JSON or a
        /// null name. Steps already done before the failing call stay applied. For example, if
        /// loading element groups throws, the new event is already set.
        /// </summary>
        public void LoadSegmentTemplate(CategoryGroup catGroup, SegmentType segType, CategoryLevel level)
        {
            var filePath = string.Empty;
            try
            {
                filePath = BuildFilePath(catGroup, segType);
                var json = File.ReadAllText(filePath);
                var @event = JsonConvert.DeserializeObject<EventDto>(json)!;
                // Level None (the start in Startup) keeps the template's own level and name.
                level = level == CategoryLevel.None ? @event.SegmentConfiguration.CategoryLevel : level;
                @event.SegmentConfiguration.CategoryLevel = level;
                // The first Replace turns "Senior" into the level name and the second does the
                // same for "Junior", so a name with either word ends up naming the chosen level.
                @event.Name = @event.Name!.Replace("Senior", level.ToString()).Replace("Junior", level.ToString());
                SetIsInitDevice(true);
                SetCurrentEvent(@event, false);
                OrderElements(false);
                // Reloads the element groups for this category group from disk and hands them to
                // the configuration's own update.
                _fskConfiguration.SendUpdate(catGroup, _fskConfiguration.LoadElementGroupsFromDisk(catGroup));
                SendUpdate(false);
            }
            catch (Exception e)
            {
                _loggingWrapper.Error(e, "Cannot load from file " + filePath);
            }
        }

        /// <summary>
        /// When there is no event, Elements is left unchanged and no update is sent. OrderBy is
        /// stable, so elements with equal Order keep their source order, and a null Order sorts
        /// before every number.
        /// </summary>
        public void OrderElements(bool forwardToRemoteServer)
        {
            if (CurrentEvent == null)
            {
                return;
            }
            Elements = CurrentEvent.SegmentConfiguration.SegmentElements.OrderBy(x => x.Order).ToList();
            SendUpdate(forwardToRemoteServer);
        }

        /// <summary>
        /// Does nothing unless the device is standalone. The start list is replaced by one demo
        /// competitor whose Id equals the event Id, and CurrentEvent must already be set.
        /// </summary>
        public void ResetStandaloneCompetitor()
        {
            if (!IsStandAlone)
            {
                return;
            }
            
            CurrentEvent.StartList.Clear();
            CurrentEvent.StartList.Add(new CompetitorDto()
            {
                Name = GetDemoCompetitorName(CurrentEvent),
                Id = CurrentEvent.Id,
                StartOrder = 1,
                NocCode = "ISU",
                ComponentScores = new List<ComponentScoreDto>(),
                ElementScores = new List<ElementScoreDto>(),
                DeductionScores = new List<DeductionScoreDto>()
            });
            SetCurrentCompetitor(CurrentEvent.StartList[0], false);
            // SetCurrentCompetitor may have set the path to an empty string; here it ends as null.
            CurrentSkaterPlaylistPath = null;

            foreach (var element in CurrentEvent.SegmentConfiguration.SegmentElements)
            {
                // InitElement keeps Id and Order, so the elements still sort in their segment
                // order afterwards.
                InitElement(element);
            }

            OrderElements(false);

            PerformanceState = PerformanceState.None;
            SendUpdate(false);
        }

        /// <summary>
        /// Returns without a message when there is no event or segment configuration. The path is
        /// built the same way as in LoadSegmentTemplate, so a saved template can be loaded back,
        /// and an existing file is overwritten. Write errors are logged and swallowed.
        /// </summary>
        public void SaveAsSegmentTemplate()
        {
            var filePath = string.Empty;
            try
            {
                if (CurrentEvent?.SegmentConfiguration == null)
                {
                    return;
                }
                var catGroup = _fskConfiguration.GetCategoryGroup(CurrentEvent.SegmentConfiguration.CategoryType, CurrentEvent.SegmentConfiguration.SegmentType);
                filePath = BuildFilePath(catGroup, CurrentEvent.SegmentConfiguration.SegmentType);

                // CurrentEvent will be passed as template
                var template = CreateSegmentTemplate(CurrentEvent);
                var json = JsonConvert.SerializeObject(template, Formatting.Indented);
                File.WriteAllText(filePath, json);
            }
            catch (Exception e)
            {
                _loggingWrapper.Error(e, "Cannot persist segment template to file " + filePath);
            }
        }

        /// <summary>
        /// The playlist is cleared to an empty string only when no competitor is held yet or the Id
        /// differs. Passing a new object with the same Id keeps the playlist.
        /// </summary>
        public void SetCurrentCompetitor(CompetitorDto competitor, bool forwardToRemoteServer)
        {
            if (CurrentCompetitor == null || !CurrentCompetitor.Id.Equals(competitor.Id))
            {
                _loggingWrapper.Info("Current Competitor's Playlist cleared and elements removed");
                SetCurrentSkaterPlaylist(string.Empty);
            }
            
            CurrentCompetitor = competitor;
            CurrentStatusChanged?.Invoke(this, EventArgs.Empty);
            SendUpdate(forwardToRemoteServer);
        }

        /// <summary>
        /// A different Id adopts the passed object and drops the competitor and playlist. With the
        /// same Id the existing object stays, so references to it held elsewhere remain valid, and
        /// only start list, judges, segment configuration and name are copied onto it. Elements is
        /// not rebuilt here; callers such as LoadSegmentTemplate call OrderElements afterwards.
        /// </summary>
        public void SetCurrentEvent(EventDto competition, bool forwardToRemoteServer)
        {
            if (CurrentEvent == null || !CurrentEvent.Id.Equals(competition.Id))
            {
                CurrentEvent = competition;
                CurrentCompetitor = null;
                SetCurrentSkaterPlaylist(string.Empty);
            }
            CurrentEvent.StartList = competition.StartList;
            CurrentEvent.Judges = competition.Judges;
            CurrentEvent.SegmentConfiguration = competition.SegmentConfiguration;
            CurrentEvent.Name = competition.Name;
            IsVerificationNone = competition.SegmentConfiguration.VerificationRule == VerificationRule.None;
            CurrentStatusChanged?.Invoke(this, EventArgs.Empty);
            SendUpdate(forwardToRemoteServer);
        }

        /// <summary>
        /// data.CurrentEvent must not be null. Unlike SetCurrentEvent, an event with the same Id
        /// gets only its start list and judges copied, not its segment configuration or name.
        /// </summary>
        public void SetFromRemoteSync(RecordingStateDto data)
        {
            if (CurrentEvent == null || !CurrentEvent.Id.Equals(data.CurrentEvent!.Id))
            {
                CurrentEvent = data.CurrentEvent!;
                CurrentCompetitor = null;
                SetCurrentSkaterPlaylist(string.Empty);
                // The elements of another event are those of its segment, as OrderElements takes them.
                Elements = CurrentEvent.SegmentConfiguration.SegmentElements.ToList();
            }
            CurrentEvent.StartList = data.CurrentEvent!.StartList;
            CurrentEvent.Judges = data.CurrentEvent.Judges;
            
            // check if playlist shall be cleared
            if (CurrentCompetitor == null || !CurrentCompetitor.Id.Equals(data.CurrentCompetitor!.Id))
            {
                _loggingWrapper.Info("Current Competitor's Playlist cleared and elements removed");
                SetCurrentSkaterPlaylist(string.Empty);
            }
            CurrentCompetitor = data.CurrentCompetitor;
            CurrentStatusChanged?.Invoke(this, EventArgs.Empty);

            // UpdateElement throws for an element Id that the event does not hold.
            foreach (var element in data.Elements)
            {
                UpdateElement(element);
                
            }
            // Sorting again is needed because the patched elements may carry new Order values.
            Elements = Elements.OrderBy(dto => dto.Order).ToList();

            // The device stops being the initialising one once remote state is applied, and the
            // update is raised with forwarding off.
            IsInitDevice = false;
            PerformanceState = data.PerformanceState;
            SendUpdate(false);
        }

        public void SetGlobalPlaylist(string path)
        {
            GlobalPlaylistPath = path;
            SendUpdate(false);
        }

        public void SetGlobalRecordingStatus(bool status)
        {
            IsGlobalRecording = status;
            SendUpdate(false);
        }

        public void SetIsInitDevice(bool isInitDevice)
        {
            IsInitDevice = isInitDevice;
        }

        public void SetPerformanceState(PerformanceState performanceState, bool forwardToRemoteServer)
        {            
            PerformanceState = performanceState;
            SendUpdate(forwardToRemoteServer);
        }

        /// <summary>
        /// The start time is stored when given and cleared when both times are null. When only an
        /// end time is given, the earlier start is kept, so a stop call can pass a null start and
        /// still keep the start time. Unlike the other setters, the update goes out before
        /// CurrentStatusChanged.
        /// </summary>
        public void SetSkaterRecordingStatus(bool status, string? playlistPath, DateTime? startTime, DateTime? endTime)
        {
            SetCurrentSkaterPlaylist(playlistPath);
            if (endTime == null || startTime != null)
            {
                StartTimeSkaterRecording = startTime;
            }
            EndTimeSkaterRecording = endTime;
            IsSkaterRecording = status;
            SendUpdate(false);
            CurrentStatusChanged?.Invoke(this, EventArgs.Empty);
        }
         
        /// <summary>
        /// A null field in the incoming element means "leave unchanged". This method neither sorts
        /// nor sends an update; UpdateElements and SetFromRemoteSync do both. An Id not found in
        /// Elements throws ArgumentException.
        /// </summary>
        public void UpdateElement([NotNull] ElementDto cutterElement)
        {
            var element = Elements.FirstOrDefault(e => e.Id.Equals(cutterElement.Id));
            if (element != null)
            {
                if (cutterElement.Order.HasValue)
                {
                    element.Order = cutterElement.Order.Value;
                }
                if (cutterElement.FallIn.HasValue)
                {
                    element.FallIn = cutterElement.FallIn.Value;
                }
                if (cutterElement.Name != null)
                {
                    element.Name = cutterElement.Name;
                }
                if (cutterElement.NameNoLevel != null)
                {
                    element.NameNoLevel = cutterElement.NameNoLevel;
                }
                if (cutterElement.NameNoLevelJudge != null)
                {
                    element.NameNoLevelJudge = cutterElement.NameNoLevelJudge;
                }
                if (cutterElement.Info != null)
                {
                    element.Info = cutterElement.Info;
                }
                if (cutterElement.Info1 != null)
                {
                    element.Info1 = cutterElement.Info1;
                }
                if (cutterElement.Info2 != null)
                {
                    element.Info2 = cutterElement.Info2;
                }
                if (cutterElement.Info3 != null)
                {
                    element.Info3 = cutterElement.Info3;
                }
                if (cutterElement.Info4 != null)
                {
                    element.Info4 = cutterElement.Info4;
                }
                if (cutterElement.HasChanged.HasValue)
                {
                    element.HasChanged = cutterElement.HasChanged.Value;
                }
                if (cutterElement.HasChangedJudgeIceDance.HasValue)
                {
                    element.HasChangedJudgeIceDance = cutterElement.HasChangedJudgeIceDance.Value;
                }
                if (cutterElement.ReviewState.HasValue)
                {
                    element.ReviewState = cutterElement.ReviewState.Value;
                }
                if (cutterElement.IsSecondHalf.HasValue)
                {
                    element.IsSecondHalf = cutterElement.IsSecondHalf.Value;
                }
                if (cutterElement.IsNoValue.HasValue)
                {
                    element.IsNoValue = cutterElement.IsNoValue.Value;
                }
                // Because null means "unchanged", a negative value is how a time is cleared: Start
                // -1 becomes null, while Start 12 is stored as 12.
                if (cutterElement.Start != null)
                {
                    element.Start = cutterElement.Start < 0 ? null : cutterElement.Start;
                }
                if (cutterElement.End != null)
                {
                    element.End = cutterElement.End < 0 ? null : cutterElement.End; 
                }
                if (cutterElement.ExecutionTime.HasValue)
                {
                    element.ExecutionTime = cutterElement.ExecutionTime.Value;
                }
            }
            else
            {
                throw new ArgumentException($"Element with Id {cutterElement.Id} not found");
            }
        }

        /// <summary>
        /// A null list does nothing. If one Id is unknown, the elements before it are already
        /// patched when the exception leaves, and no sort or update follows. IsInitDevice is
        /// cleared only after StateChanged, so handlers still see it as true.
        /// </summary>
        public void UpdateElements(IList<ElementDto>? elements, bool forwardToRemoteServer)
        {
            if (elements == null)
            {
                return;
            }
            foreach (var element in elements)
            {
                UpdateElement(element);
            }
            Elements = Elements.OrderBy(dto => dto.Order).ToList();
            SendUpdate(forwardToRemoteServer);
            IsInitDevice = false;
        }
         
        /// <summary>
        /// CurrentStatusChanged follows changes of competitor, event or recording status.
        /// FeaturesChanged is raised only by EnableFeatures, and StateChanged only by SendUpdate.
        /// </summary>
        public event EventHandler? CurrentStatusChanged;  
        public event EventHandler? FeaturesChanged;      
        public event EventHandler<WebService.State.Events.OfficialEventArgs>? StateChanged;

        /// <summary>
        /// The folder comes from the "fskConfigFolder" setting, and the file name joins the enum
        /// names of category group and segment type.
        /// </summary>
        private string BuildFilePath(CategoryGroup catGroup, SegmentType segType)
        {
            var folder = SettingsProfile.GetValue("fskConfigFolder");
            return Path.Combine(folder, $"segmentConf_{catGroup.ToString()}_{segType.ToString()}.json");
        }

        /// <summary>
        /// The Id is 10 times the category group value plus the segment type value plus 1. For
        /// example, group 2 and segment 1 give 22. The segment configuration is shared with the
        /// current event, not copied.
        /// </summary>
        private object CreateSegmentTemplate(EventDto currentEvent)
        {
            var cutterEvent = new EventDto()
            {
                Id = 10 * (int) _fskConfiguration.GetCategoryGroup(currentEvent.SegmentConfiguration.CategoryType, currentEvent.SegmentConfiguration.SegmentType) + (int) currentEvent.SegmentConfiguration.SegmentType + 1,
                SegmentConfiguration = currentEvent.SegmentConfiguration
            };
            cutterEvent.StartList = new List<CompetitorDto>()
            {
                new CompetitorDto
                {
                    // The demo competitor's Id equals the event Id, and CurrentEventId points at
                    // it below.
                    Name = GetDemoCompetitorName(currentEvent),
                    NocCode = "ISU",
                    Id = cutterEvent.Id,
                    StartOrder = 1,
                    ComponentScores = new List<ComponentScoreDto>(),
                    ElementScores = new List<ElementScoreDto>(),
                    DeductionScores = new List<DeductionScoreDto>()
                }
            };
            cutterEvent.Judges = new List<JudgeDto>()
            {
                new()
                {
                    // Judge Ids are the event Id times 10 plus their order, so event 22 gives
                    // referee 220 and judges 221 to 229: ten officials in all.
                    Id = cutterEvent.Id*10,
                    Order = 0,
                    Name = "Referee",
                    Type = JudgeType.Referee
                }
            };
            for (var i = 1; i < 10; i++)
            {
                cutterEvent.Judges.Add(new JudgeDto()
                {
                    Id = cutterEvent.Id * 10 + i,
                    Order = i,
                    Name = $"Judge {i}",
                    Type = JudgeType.Judge,
                });
            }

            cutterEvent.Name = currentEvent.Name;
            cutterEvent.CurrentCompetitorId = cutterEvent.Id;
            return cutterEvent;
        }

        /// <summary>
        /// Singles and any category type not listed give "Demo Skater". Pairs and ice dance give
        /// "Demo Couple".
        /// </summary>
        private static string GetDemoCompetitorName(EventDto currentEvent)
        {
            switch (currentEvent.SegmentConfiguration.CategoryType)
            {
                case CategoryType.Women:
                case CategoryType.Men:
                    return "Demo Skater";
                        
                case CategoryType.Pairs:
                    return "Demo Couple";
                        
                case CategoryType.IceDance:
                    return "Demo Couple";
                       
                case CategoryType.SynchronizedSkating:
                    return "Demo Team";
             
                default:
                    return "Demo Skater";
            }
        }
        /// <summary>
        /// Clears every performance field but leaves Id and Order, so the element can still be
        /// matched and sorted.
        /// </summary>
        private static void InitElement(ElementDto element)
        {
            element.NameNoLevel = element.NameNoLevelJudge = element.Name = string.Empty;
            element.FallIn = 0;
                        
            element.Info = string.Empty;
            element.Info1 = string.Empty;
            element.Info2 = string.Empty;
            element.Info3 = string.Empty;
            element.Info4 = string.Empty;
                        
            element.Start = element.End = null;
                        
            element.IsSecondHalf = element.HasChangedJudgeIceDance = element.HasChanged = element.IsNoValue = false;
                        
            element.ReviewState = ElementReviewState.None;
                        
            element.ExecutionTime = 0;
        }

        /// <summary>
        /// Persist runs before StateChanged, so listeners are notified only after the state has
        /// been written.
        /// </summary>
        private void SendUpdate(bool forwardToRemoteServer)
        {
            Persist();
            StateChanged?.Invoke(this, new WebService.State.Events.OfficialEventArgs(-1, MessageReceiverGroup.AllOfficials, forwardToRemoteServer));
        }
        
        /// <summary>
        /// Each change is logged, including clearing to an empty string or null.
        /// </summary>
        private void SetCurrentSkaterPlaylist(string? path)
        {
            CurrentSkaterPlaylistPath = path;
            _loggingWrapper.Info("Current Competitor's playlist set to " + path);
        }

        /// <summary>
        /// A null argument matches elements whose Order is null. With duplicate orders, the first
        /// in list order is returned.
        /// </summary>
        public ElementDto? GetElementByOrder(int? cutterElementOrder)
        {
            return Elements.FirstOrDefault(e => e.Order == cutterElementOrder);
        }

        /// <summary>
        /// The element is found by Id and the one before it in the sorted list is returned, or null
        /// if it is missing or first. For example, with orders 1, 2, 3, the element with order 2
        /// gives the element with order 1.
        /// </summary>
        public ElementDto? GetPreviousElement(ElementDto element)
        {
            var current = Elements.FirstOrDefault(el => el.Id == element.Id);
            if (current == null)
            {
                return null;
            }
            var i = Elements.IndexOf(current);
            if (i <= 0)
            {
                return null;
            }

            return Elements[i - 1];
        }
    }
}
