namespace DradeZa.Calvilia.Base.Logging.Interface
{
    /// <summary>
    /// The handlers a <see cref="Manager.LoggingManager"/> hands out to its callers.
    /// </summary>
    public interface ILoggingManager
    {
        ILoggingApplicationHandler DefaultLoggingApplicationHandler { get; }
        ILoggingApplicationHandler CalviliaFrameworkLoggingApplicationHandler { get; }
        ILoggingTraceHandler DefaultLoggingTraceHandler { get; }
        ILoggingTraceHandler CalviliaFrameworkLoggingTraceHandler { get; }
        ILoggingJournalHandler DefaultLoggingJournalHandler { get; }
        ILoggingSpyHandler DefaultLoggingSpyHandler { get; }
    }
}
