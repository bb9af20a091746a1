/*
 * Event data carrying one layout object, set in the constructor and read-only afterwards.
 */
using System;

namespace DradeZa.FigureSkating.Scoring.WebService.State.Events
{
    public class CustomLayoutEventArgs : EventArgs
    {
        public CustomLayoutEventArgs(object layout)
        {
            Layout = layout;
        }

        public object Layout { get; }
    }
}
