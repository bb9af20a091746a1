/*
 * Bundles the current event, competitor and element list with the performance state, the recording
 * and init flags, and two playlist URI strings. It carries no data-contract attributes, so its
 * property names are its member names on the wire.
 */
using System.Collections.Generic;

namespace DradeZa.FigureSkating.Scoring.ServiceContracts
{
    public class RecordingStateDto
    {
        public string CompetitorPlaylistUri { get; set; }
        public CompetitorDto CurrentCompetitor { get; set; }
        public EventDto CurrentEvent { get; set; }
        public IList<ElementDto> Elements { get; set; }
        public bool IsGlobalRecording { get; set; }
        public bool IsInitDevice { get; set; }
        public bool IsSkaterRecording { get; set; }
        public string LivePlaylistUri { get; set; }
        public PerformanceState PerformanceState { get; set; }
    }
}
