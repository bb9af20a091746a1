/*
 * Event data for a forced action: the action DTO and a receiver that may be null. Both properties
 * stay settable after construction.
 */
using System;
using DradeZa.FigureSkating.Scoring.ServiceContracts;

namespace DradeZa.FigureSkating.Scoring.WebService.State.Events
{
    public class ForceActionEventArgs : EventArgs
    {
        public MessageReceiverDto? SendTo { get; set; }

        public ForceActionDto ForcedAction { get; set; }

        public ForceActionEventArgs(ForceActionDto action, MessageReceiverDto? sendTo)
        {
            ForcedAction = action;
            SendTo = sendTo;
        }
    }
}
