/*
 * Lists log player states; Undefined is first, so it is the default value.
 */
namespace DradeZa.Calvilia.Base.Logging.Model
{
    public enum LogPlayerState
    {
        Undefined,
        Playing,
        Paused,
    }
}
