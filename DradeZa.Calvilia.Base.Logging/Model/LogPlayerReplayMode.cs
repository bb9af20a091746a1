/*
 * Chooses whether replay pacing uses relative or absolute speed.
 */
namespace DradeZa.Calvilia.Base.Logging.Model
{
    public enum LogPlayerReplayMode
    {
        Undefined,
        RelativeSpeed,
        AbsoluteSpeed
    }
}
