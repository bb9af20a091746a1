using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DradeZa.FigureSkating.Scoring.ServiceContracts;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;

namespace FsmStandIn
{
    /// <summary>
    /// The FSM's scoring interface hub: answers the scoring service's calls from fsm.json and
    /// from what the service sent before.
    /// </summary>
    public class FsmHub : Hub<IScoringServer>, IScoringServerToFsm
    {
        private readonly FsmStore _store;
        private readonly IHubContext<FsmHub, IScoringServer> _hubContext;
        private readonly ILogger<FsmHub> _logger;

        public FsmHub(FsmStore store, IHubContext<FsmHub, IScoringServer> hubContext, ILogger<FsmHub> logger)
        {
            _store = store;
            _hubContext = hubContext;
            _logger = logger;
        }

        /// <summary>
        /// The service waits for SegmentChanged before it asks for the event, so the current
        /// segment is pushed to each service that connects (after PushOnConnectDelayMs, 0 by default).
        /// </summary>
        public override Task OnConnectedAsync()
        {
            var connectionId = Context.ConnectionId;
            var client = Context.GetHttpContext()?.Request.Query["Client"].ToString();
            lock (_store) _store.Connections.Add(connectionId);
            _logger.LogInformation("{Client} connected ({Id})", client, connectionId);
            _ = Task.Run(async () =>
            {
                await Task.Delay(_store.Data.PushOnConnectDelayMs);
                var caller = _hubContext.Clients.Client(connectionId);
                await caller.EnableFeatures(_store.Features());
                if (_store.CurrentEvent != null)
                    await caller.SegmentChanged(_store.CurrentSegmentId, true);
            });
            return Task.CompletedTask;
        }

        public override Task OnDisconnectedAsync(Exception exception)
        {
            lock (_store) _store.Connections.Remove(Context.ConnectionId);
            _logger.LogInformation("Disconnected ({Id})", Context.ConnectionId);
            return Task.CompletedTask;
        }

        public Task<EventDto> GetEventInformation(int segmentId)
        {
            _logger.LogInformation("GetEventInformation({SegmentId})", segmentId);
            return Task.FromResult(_store.Data.Events.FirstOrDefault(e => e.Id == segmentId));
        }

        public Task<List<ElementGroupDto>> GetElementGroupInformation(CategoryGroup categoryGroup, int segmentId)
        {
            _logger.LogInformation("GetElementGroupInformation({Group}, {SegmentId})", categoryGroup, segmentId);
            return Task.FromResult(_store.Data.ElementGroups.Where(g => g.CategoryGroup == categoryGroup).ToList());
        }

        public Task<List<ElementTypeDto>> GetCustomElementTypes(CategoryGroup categoryGroup, int segmentId)
        {
            _logger.LogInformation("GetCustomElementTypes({Group}, {SegmentId})", categoryGroup, segmentId);
            return Task.FromResult(_store.Data.CustomElementTypes);
        }

        public Task<string> GetCustomLayout(int segmentId)
        {
            _logger.LogInformation("GetCustomLayout({SegmentId})", segmentId);
            return Task.FromResult(_store.Data.CustomLayout?.ToString(Newtonsoft.Json.Formatting.None));
        }

        public Task<FsmStatusDto> GetFsmStatus()
        {
            return Task.FromResult(new FsmStatusDto { IsMainMode = _store.Data.IsMainMode });
        }

        public Task Help(int judgeId)
        {
            _logger.LogInformation("Help from judge {JudgeId} (resolve it with POST /push/HelpResolved?judgeId={JudgeId})", judgeId, judgeId);
            lock (_store) _store.HelpRequests.Add(judgeId);
            return Task.CompletedTask;
        }

        public Task<ScoresConfirmedDto> ScoresConfirmed(JudgeDto judge, bool confirmed)
        {
            _logger.LogInformation("ScoresConfirmed judge {JudgeId}: {Confirmed}", judge.Id, confirmed);
            lock (_store) _store.ScoresConfirmed[judge.Id] = confirmed;
            return Task.FromResult(new ScoresConfirmedDto { ScoresConfirmed = confirmed });
        }

        /// <summary>Stores the judge's component marks and answers all of that judge's marks for the competitor.</summary>
        public Task<List<ComponentScoreDto>> UpdateComponents(List<ComponentScoreDto> components, JudgeDto judge)
        {
            _logger.LogInformation("UpdateComponents judge {JudgeId}: {Count} marks", judge.Id, components.Count);
            lock (_store)
            {
                var competitorId = CompetitorOf(components.Select(c => c.CompetitorId));
                foreach (var score in components)
                {
                    score.JudgeId = judge.Id;
                    score.CompetitorId = competitorId;
                    _store.Components.RemoveAll(s => s.CompetitorId == competitorId && s.JudgeId == judge.Id && s.Id == score.Id);
                    _store.Components.Add(score);
                }
                return Task.FromResult(_store.Components.Where(s => s.CompetitorId == competitorId && s.JudgeId == judge.Id).OrderBy(s => s.Id).ToList());
            }
        }

        /// <summary>Stores the judge's GOEs and answers all of that judge's GOEs for the competitor.</summary>
        public Task<List<ElementScoreDto>> UpdateElementGoe(List<ElementScoreDto> elementScores, JudgeDto judge)
        {
            _logger.LogInformation("UpdateElementGoe judge {JudgeId}: {Count} GOEs", judge.Id, elementScores.Count);
            lock (_store)
            {
                var competitorId = CompetitorOf(elementScores.Select(c => c.CompetitorId));
                foreach (var score in elementScores)
                {
                    score.JudgeId = judge.Id;
                    score.CompetitorId = competitorId;
                    _store.ElementGoes.RemoveAll(s => s.CompetitorId == competitorId && s.JudgeId == judge.Id && s.Id == score.Id);
                    _store.ElementGoes.Add(score);
                }
                return Task.FromResult(_store.ElementGoes.Where(s => s.CompetitorId == competitorId && s.JudgeId == judge.Id).ToList());
            }
        }

        /// <summary>
        /// Stores the deductions (a judge id of 0 or less is the tech panel, kept as JudgeId -1) and
        /// answers all deductions of the competitor: the service picks the tech panel's and the judge's.
        /// A fall deduction's score is minus one per fall.
        /// </summary>
        public Task<List<DeductionScoreDto>> UpdateDeductions(List<DeductionScoreDto> deductions, JudgeDto judge)
        {
            _logger.LogInformation("UpdateDeductions judge {JudgeId}: {Count} deductions", judge.Id, deductions.Count);
            lock (_store)
            {
                var competitorId = CompetitorOf(deductions.Select(c => c.CompetitorId));
                foreach (var score in deductions)
                {
                    score.JudgeId = judge.Id > 0 ? judge.Id : -1;
                    score.CompetitorId = competitorId;
                    if (score.FallIn + score.FallOut > 0)
                        score.Score = -(score.FallIn + score.FallOut);
                    _store.Deductions.RemoveAll(s => s.CompetitorId == competitorId && s.JudgeId == score.JudgeId && s.DeductionDtoId == score.DeductionDtoId);
                    _store.Deductions.Add(score);
                }
                return Task.FromResult(_store.Deductions.Where(s => s.CompetitorId == competitorId).ToList());
            }
        }

        /// <summary>
        /// init starts a new skater: the element list goes back to the segment's empty slots.
        /// Otherwise the sent elements are merged into the stored ones by Id. Answers the whole list.
        /// </summary>
        public Task<List<ElementDto>> UpdateElements(List<ElementDto> elements, bool init = false, bool verify = false)
        {
            _logger.LogInformation("UpdateElements {Count} elements (init {Init}, verify {Verify})", elements.Count, init, verify);
            lock (_store)
            {
                if (init)
                {
                    _store.Elements = (_store.CurrentEvent?.SegmentConfiguration?.SegmentElements ?? new List<ElementDto>())
                        .Select(slot => new ElementDto
                        {
                            Id = slot.Id, Order = slot.Order, Name = "", NameNoLevel = "", NameNoLevelJudge = "",
                            Info = "", Info1 = "", Info2 = "", Info3 = "", Info4 = "", FallIn = 0, ExecutionTime = 0,
                            HasChanged = false, HasChangedJudgeIceDance = false, IsNoValue = false, IsSecondHalf = false,
                            ReviewState = default(ElementReviewState)
                        }).ToList();
                }
                foreach (var element in elements)
                {
                    var stored = _store.Elements.FirstOrDefault(e => e.Id == element.Id);
                    if (stored == null)
                        _store.Elements.Add(element);
                    else
                        foreach (var property in typeof(ElementDto).GetProperties())
                            if (property.GetValue(element) is { } value)
                                property.SetValue(stored, value);
                }
                return Task.FromResult(_store.Elements.OrderBy(e => e.Order).ToList());
            }
        }

        /// <summary>Takes Start, End and ExecutionTime of the stored elements from the cutter.</summary>
        public Task<EmptyDto> UpdateCutterTimes(List<ElementDto> elements)
        {
            _logger.LogInformation("UpdateCutterTimes {Count} elements", elements.Count);
            lock (_store)
            {
                foreach (var element in elements)
                {
                    var stored = _store.Elements.FirstOrDefault(e => e.Id == element.Id);
                    if (stored == null)
                        continue;
                    stored.Start = element.Start;
                    stored.End = element.End;
                    stored.ExecutionTime = element.ExecutionTime;
                }
            }
            return Task.FromResult(new EmptyDto());
        }

        public Task UpdatePanelStatus(PanelStateDto panelState)
        {
            _logger.LogInformation("UpdatePanelStatus authorized {Authorized}, review {Review}", panelState.ElementsAuthorized, panelState.ExpertReviewState);
            lock (_store) _store.PanelState = panelState;
            return Task.CompletedTask;
        }

        private int CompetitorOf(IEnumerable<int> sentCompetitorIds)
        {
            var sent = sentCompetitorIds.FirstOrDefault(id => id != 0);
            return sent != 0 ? sent : _store.CurrentCompetitorId;
        }
    }
}
