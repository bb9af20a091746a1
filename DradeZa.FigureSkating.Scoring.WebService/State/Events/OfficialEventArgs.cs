/*
 * Event data holding a judge order number, the receiver group and a flag for forwarding to a
 * remote server. All three are set only in the constructor and cannot change.
 */
using System;
using DradeZa.FigureSkating.Scoring.ServiceContracts;

namespace DradeZa.FigureSkating.Scoring.WebService.State.Events
{
    public class OfficialEventArgs : EventArgs
    {
        public int JudgeOrder { get; }
        public MessageReceiverGroup ClientTypes { get; }
        public bool ForwardToRemoteServer { get; }
        public OfficialEventArgs(int judgeOrder, MessageReceiverGroup clientTypes, bool forwardToRemoteServer)
        {
            JudgeOrder = judgeOrder;
            ClientTypes = clientTypes;
            ForwardToRemoteServer = forwardToRemoteServer;
        }
    }
}
