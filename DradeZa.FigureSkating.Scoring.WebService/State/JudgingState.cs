/*
 * Holds the live judging state: the current event and competitor, one SingleJudgingState per judge
 * order, the panel state and the expert deductions. On construction it restores itself from a file
 * chosen by stand-alone mode. Most changes go through SendUpdate, which persists the whole object
 * and then raises JudgingStateChanged for a receiver group, optionally for one judge order. Panel
 * changes raise PanelStateChanged, and help requests raise CurrentStatusChanged, both without
 * persisting. A new competitor or event is pushed into every per-judge state and wipes that
 * judge's scores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DradeZa.FigureSkating.Scoring.ServiceContracts;
using DradeZa.FigureSkating.Scoring.WebService.Logging;
using DradeZa.FigureSkating.Scoring.WebService.State.Events;
using DradeZa.FigureSkating.Scoring.WebService.State.Interfaces;
using DradeZa.Calvilia.Base.Configuration.Interface;
using Newtonsoft.Json;

namespace DradeZa.FigureSkating.Scoring.WebService.State
{
    public class JudgingState : StateBase, IJudgingState
    {
        /// <summary>
        /// Also serves as the lock object for every read and write of the expert deductions.
        /// </summary>
        private readonly List<DeductionScoreDto> _expert;
        /// <summary>
        /// Keyed by judge order. Entries are created on demand by EnsureListsForJudgeOrder.
        /// </summary>
        public Dictionary<int, SingleJudgingState> SingleJudge { get; }

        public JudgingState(IConfigurationSettingsProfileHandler settingsProfile, ILoggingWrapper loggingWrapper)
            : base(settingsProfile, loggingWrapper)
        {
            SingleJudge = new Dictionary<int, SingleJudgingState>();
            _expert = new List<DeductionScoreDto>();
            PanelState = new PanelStateDto();

            // Stand-alone mode starts from the init file. Otherwise it resumes from the persisted
            // state file.
            var filePath = IsStandAlone ? InitFilePath : PersistFilePath;
            bool fileRestored = Restore(filePath);
            if (fileRestored)
            {
                // atInit true pushes the restored event into every judge state without clearing
                // their competitors.
                SetCurrentEvent(CurrentEvent, true, false);
                SendUpdate(MessageReceiverGroup.AllOfficials);
            }
        }

        /// <summary>
        /// An existing entry is left untouched. A new one starts with the current competitor and
        /// event, so a judge joining late sees the same competitor as the rest.
        /// </summary>
        public void EnsureListsForJudgeOrder(in int judgeOrder)
        {
            lock (SingleJudge)
            {
                if (!SingleJudge.ContainsKey(judgeOrder))
                {
                    SingleJudge[judgeOrder] = new SingleJudgingState
                    {
                        CurrentCompetitor = CurrentCompetitor,
                        CurrentEvent = CurrentEvent
                    };
                }
            }
        }

        public event EventHandler<OfficialEventArgs>? JudgingStateChanged;
        public event EventHandler<OfficialEventArgs>? PanelStateChanged;
        public event EventHandler? CurrentStatusChanged;

        public void ReplaceJudgeState(int judgeOrder, SingleJudgingState state)
        {
            SingleJudge[judgeOrder] = state;
            SendUpdate(MessageReceiverGroup.SingleOfficial, judgeOrder);
        }

        public void ResetStandaloneCompetitor()
        {
            if (!IsStandAlone)
            {
                return;
            }

            // Clearing the competitor first makes SetCurrentCompetitor treat the first starter as
            // new even when it is the same competitor.
            CurrentCompetitor = null;
            lock (_expert)
            {
                _expert.Clear();
            }

            // The orders are kept so those judges can be recreated as empty states after the
            // dictionary is cleared.
            var judgeOrdersWithStates = Item.SingleJudge.Keys.ToList();
            Item.SingleJudge.Clear();
            // Requires a non-empty start list. SingleJudge is empty at this point, so this call
            // only sets the competitor and sends an unforwarded update.
            SetCurrentCompetitor(CurrentEvent.StartList[0], false);

            foreach (var judgeOrder in judgeOrdersWithStates)
            {
                EnsureListsForJudgeOrder(in judgeOrder);
            }

            SendUpdate(MessageReceiverGroup.AllOfficials);
        }

        public void SetCurrentCompetitor(CompetitorDto competitor, bool forwardToRemoteServer)
        {
            // Selecting the competitor who is already current keeps all judges' scores and only
            // resends the state.
            if (CurrentCompetitor == null || !CurrentCompetitor.Id.Equals(competitor.Id))
            {
                CurrentCompetitor = competitor;
                foreach (var singleJudge in SingleJudge.Select(singleJudge => singleJudge.Value))
                {
                    singleJudge.CurrentCompetitor = competitor;
                    singleJudge.ElementGoes.Clear();
                    singleJudge.ComponentScores.Clear();
                    singleJudge.Deductions.Clear();
                    singleJudge.ScoresConfirmed = false;
                }
            }

            SendUpdate(MessageReceiverGroup.AllOfficials, forwardToRemoteServer: forwardToRemoteServer);
        }

        public void SetCurrentEvent(EventDto? competition, bool atInit, bool forwardToRemoteServer)
        {
            // atInit, a missing current event, a null argument or a different event id each
            // replace the event. With the same id, the event object is kept and only its judges
            // are refreshed below.
            if (atInit || CurrentEvent == null || competition == null || !CurrentEvent.Id.Equals(competition.Id))
            {
                CurrentEvent = competition;
                foreach (var singleJudge in SingleJudge)
                {
                    singleJudge.Value.CurrentEvent = competition;
                    if (!atInit)
                    {
                        singleJudge.Value.CurrentCompetitor = null;
                    }
                }

                if (!atInit)
                {
                    CurrentCompetitor = null;
                }
            }

            if (competition != null)
            {
                // Copies the judge list even when the event itself was kept, so a resent event
                // with a changed panel still updates the judges.
                CurrentEvent.Judges = competition.Judges;
            }

            SendUpdate(MessageReceiverGroup.AllOfficials, forwardToRemoteServer: forwardToRemoteServer);
        }
        
        public void UpdateComponentScores(JudgeDto judge, List<ComponentScoreDto> scores, bool forwardToRemoteServer)
        {
            // Replaces the judge's list wholesale rather than merging. The same pattern holds for
            // deductions and element GOEs.
            EnsureListsForJudgeOrder(judge.Order);
            SingleJudge[judge.Order].ComponentScores = scores;
            SendUpdate(MessageReceiverGroup.SingleOfficial, judge.Order, forwardToRemoteServer);
        }

        public void UpdateDeductions(JudgeDto judge, List<DeductionScoreDto> scores, bool forwardToRemoteServer)
        {
            EnsureListsForJudgeOrder(judge.Order);
            SingleJudge[judge.Order].Deductions = scores;
            SendUpdate(MessageReceiverGroup.SingleOfficial, judge.Order, forwardToRemoteServer);
        }

        public void UpdateElementGoes(JudgeDto judge, List<ElementScoreDto> scores, bool forwardToRemoteServer)
        {
            EnsureListsForJudgeOrder(judge.Order);
            SingleJudge[judge.Order].ElementGoes = scores;
            SendUpdate(MessageReceiverGroup.SingleOfficial, judge.Order, forwardToRemoteServer);
        }

        public void UpdateElementsAuthorized(bool confirmed, bool forwardToRemoteServer)
        {
            PanelState.ElementsAuthorized = confirmed;
            // The order -1 marks a panel-wide change rather than one judge.
            PanelStateChanged?.Invoke(this, new
                OfficialEventArgs(-1, MessageReceiverGroup.AllOfficials, forwardToRemoteServer));
        }

        public void UpdateExpertDeductions(List<DeductionScoreDto> scores, bool forwardToRemoteServer)
        {
            lock (_expert)
            {
                _expert.Clear();
                _expert.AddRange(scores);
            }

            // Expert deductions go to both the technical panel and exam receivers, so two updates
            // are sent and the state is persisted twice.
            SendUpdate(MessageReceiverGroup.TechnicalPanel, forwardToRemoteServer: forwardToRemoteServer);
            SendUpdate(MessageReceiverGroup.Exam, forwardToRemoteServer: forwardToRemoteServer);
        }

        public void UpdateHelpRequest(JudgeDto judge, bool requested, bool forwardToRemoteServer)
        {
            // Sets the flag on the event's judge list, not in SingleJudge. A judge order not in
            // that list is ignored.
            var foundJudge = Item.CurrentEvent.Judges.FirstOrDefault(dto => dto.Order == judge.Order);
            if (foundJudge != null)
            {
                foundJudge.Help = requested;
            }

            CurrentStatusChanged?.Invoke(this, EventArgs.Empty);
        }

        public void UpdatePanelStatus(PanelStateDto panelState, bool forwardToRemoteServer)
        {
            PanelState = panelState;
            PanelStateChanged?.Invoke(this, new OfficialEventArgs(-1, MessageReceiverGroup.AllOfficials, forwardToRemoteServer));
        }

        public void UpdateScoresConfirmed(JudgeDto judge, bool confirmed, bool forwardToRemoteServer)
        {
            // Approval on the event's judge list is set on every call, but updates are sent only
            // when the per-judge flag actually changes.
            var detectedJudge = CurrentEvent.Judges.FirstOrDefault(dto => dto.Order == judge.Order);
            if (detectedJudge != null)
            {
                detectedJudge.ScoreApproved = confirmed;
            }
            EnsureListsForJudgeOrder(judge.Order);
            if (SingleJudge[judge.Order].ScoresConfirmed != confirmed)
            {
                SingleJudge[judge.Order].ScoresConfirmed = confirmed;
                SendUpdate(MessageReceiverGroup.SingleOfficial, judge.Order, forwardToRemoteServer);
                
                // Only the first judge of type TechnicalSpecialist or Assistant is notified, and
                // only when it is not the confirming judge itself.
                var technicalSpecialist = CurrentEvent.Judges.FirstOrDefault(dto => dto.Type
                    is JudgeType.TechnicalSpecialist or JudgeType.Assistant);
                if (technicalSpecialist != null && technicalSpecialist.Order != judge.Order)
                {
                    SendUpdate(MessageReceiverGroup.SingleOfficial, technicalSpecialist.Order, forwardToRemoteServer);
                }
            }
        }
        
        /// <summary>
        /// The state is persisted before the event is raised, so handlers run after the change is
        /// saved. The default order -1 is used for group-wide updates.
        /// </summary>
        private void SendUpdate(MessageReceiverGroup clientTypes, int judgeOrder = -1, bool forwardToRemoteServer = false)
        {
            Persist();
            JudgingStateChanged?.Invoke(this, new OfficialEventArgs(judgeOrder, clientTypes, forwardToRemoteServer));
        }

        /// <summary>
        /// Excluded from JSON because serializing it would recurse into the same object.
        /// </summary>
        [JsonIgnore] public JudgingState Item => this; 
        public EventDto? CurrentEvent { get; set; }
        public CompetitorDto? CurrentCompetitor { get; set; }

        public PanelStateDto PanelState { get; private set; }
        /// <summary>
        /// Returns a copy taken under the lock, so callers can iterate while the list is being
        /// replaced. Restore sets it through the private setter.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<DeductionScoreDto> Expert
        {
            get
            {
                lock (_expert)
                {
                    return new List<DeductionScoreDto>(_expert);
                }
            }
            // ObjectCreationHandling.Replace makes the deserializer build a new list and pass it
            // here. Reusing the existing value would fill the copy returned by the getter, and the
            // restored deductions would be lost.
            private set
            {
                lock (_expert)
                {
                    _expert.Clear();
                    _expert.AddRange(value);
                }
            }
        }
    }
}
