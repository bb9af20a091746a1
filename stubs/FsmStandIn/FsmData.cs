using System.Collections.Generic;
using System.Linq;
using DradeZa.FigureSkating.Scoring.ServiceContracts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FsmStandIn
{
    /// <summary>The shape of fsm.json: what the stand-in FSM serves.</summary>
    public class FsmData
    {
        /// <summary>GetFsmStatus answers this.</summary>
        public bool IsMainMode { get; set; } = true;

        /// <summary>Wait after a service connects before EnableFeatures and SegmentChanged are pushed to it.</summary>
        public int PushOnConnectDelayMs { get; set; }

        /// <summary>Feature permissions by PermissionForScoringFeatureDto name (unknown names are skipped).</summary>
        public Dictionary<string, bool> Features { get; set; } = new();

        /// <summary>The segments (one EventDto each); the first is current at start.</summary>
        public List<EventDto> Events { get; set; } = new();

        public List<ElementGroupDto> ElementGroups { get; set; } = new();

        public List<ElementTypeDto> CustomElementTypes { get; set; } = new();

        /// <summary>Sent as JSON text by GetCustomLayout.</summary>
        public JToken CustomLayout { get; set; }
    }

    /// <summary>What the stand-in FSM holds while it runs: the file's data and what the service sent.</summary>
    public class FsmStore
    {
        public FsmStore(FsmData data)
        {
            Data = data;
            CurrentSegmentId = data.Events.FirstOrDefault()?.Id ?? 0;
        }

        [JsonIgnore] public FsmData Data { get; }
        public int CurrentSegmentId { get; set; }
        [JsonIgnore] public EventDto CurrentEvent => Data.Events.FirstOrDefault(e => e.Id == CurrentSegmentId);
        public int CurrentCompetitorId => CurrentEvent?.CurrentCompetitorId ?? 0;
        public HashSet<string> Connections { get; } = new();
        public List<ElementDto> Elements { get; set; } = new();
        public List<ComponentScoreDto> Components { get; } = new();
        public List<ElementScoreDto> ElementGoes { get; } = new();
        public List<DeductionScoreDto> Deductions { get; } = new();
        public Dictionary<int, bool> ScoresConfirmed { get; } = new();
        public HashSet<int> HelpRequests { get; } = new();
        public PanelStateDto PanelState { get; set; } = new();

        public Dictionary<PermissionForScoringFeatureDto, bool> Features()
        {
            var features = new Dictionary<PermissionForScoringFeatureDto, bool>();
            foreach (var (name, on) in Data.Features)
            {
                if (System.Enum.TryParse<PermissionForScoringFeatureDto>(name, out var feature))
                    features[feature] = on;
            }
            return features;
        }

        /// <summary>Keeps the FSM's own view in step with a message pushed to the service.</summary>
        public void Pushed(string message, object[] args)
        {
            switch (message)
            {
                case nameof(IScoringServer.SegmentChanged):
                    CurrentSegmentId = (int)args[0];
                    break;
                case nameof(IScoringServer.CurrentSkaterChanged):
                    var competitor = CurrentEvent?.StartList?.FirstOrDefault(c => c.StartOrder == (int)args[0]);
                    if (competitor != null)
                        CurrentEvent.CurrentCompetitorId = competitor.Id;
                    break;
                case nameof(IScoringServer.HelpResolved):
                    HelpRequests.Remove((int)args[0]);
                    break;
                case nameof(IScoringServer.ElementsAuthorized):
                    PanelState.ElementsAuthorized = true;
                    break;
                case nameof(IScoringServer.ResetElementsAuthorized):
                    PanelState.ElementsAuthorized = false;
                    break;
                case nameof(IScoringServer.ResetScoresConfirmed):
                    ScoresConfirmed[(int)args[0]] = false;
                    break;
            }
        }
    }
}
