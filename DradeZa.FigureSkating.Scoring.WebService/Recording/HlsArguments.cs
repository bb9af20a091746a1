/*
 * Builds an FFmpeg argument for event-type HLS output, with hlsTime as segment length and the
 * video stream copied.
 */
namespace DradeZa.FigureSkating.Scoring.WebService.Recording
{
    using FFMpegCore.Arguments;

    public class HlsArguments(int hlsTime) : IArgument
    {
        private readonly int _hlsTime = hlsTime;

        public string Text => $"-f hls -hls_playlist_type event -hls_time {_hlsTime} -vcodec copy";
    }
}
