namespace DradeZa.Calvilia.Base.TransientFaultHandling.Interface
{
    /// <summary>
    /// Common base of the sync and async retry callback configurations; the handlers switch on
    /// the concrete variant.
    /// </summary>
    public interface IRetryCallbackConfiguration
    {
    }
}
