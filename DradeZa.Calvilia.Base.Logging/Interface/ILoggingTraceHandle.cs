using System.Collections.Generic;
using System.Diagnostics;

namespace DradeZa.Calvilia.Base.Logging.Interface
{
    /// <summary>
    /// What a trace handler's Start returns and its Stop takes back.
    /// </summary>
    public interface ILoggingTraceHandle
    {
        IEnumerable<KeyValuePair<string, string>> CustomProperties { get; }
        string MessageFormat { get; }
        object[] MessageFormatArguments { get; }
        Stopwatch Stopwatch { get; }
    }
}
