/*
 * Event data holding only the new second-half flag, set once in the constructor.
 */
using System;

namespace DradeZa.FigureSkating.Scoring.WebService.State.Events
{
    public class SecondHalfChangedEventArgs : EventArgs
    {
        public SecondHalfChangedEventArgs(bool isSecondHalf)
        {
            IsSecondHalf = isSecondHalf;
        }

        public bool IsSecondHalf { get; }
    }
}
