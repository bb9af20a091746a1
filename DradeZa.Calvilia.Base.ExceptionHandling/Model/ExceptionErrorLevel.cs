/*
 * Severity of a captured exception; each value is a separate bit, so levels can be combined.
 */
using System;

namespace DradeZa.Calvilia.Base.ExceptionHandling.Model
{
    [Flags]
    public enum ExceptionErrorLevel
    {
        Undefined = 0,
        Warning = 1,
        Error = 2,
        Fatal = 4,
    }
}
