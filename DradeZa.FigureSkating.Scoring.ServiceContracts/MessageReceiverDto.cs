/*
 * Names the receivers a ForceAction call addresses, using a required MessageReceiverGroup and an
 * optional JudgeId that reads 0 when absent.
 */
using System.Runtime.Serialization;

namespace DradeZa.FigureSkating.Scoring.ServiceContracts
{
    [DataContract(Name = "MessageReceiver")]
    public class MessageReceiverDto
    {
        [DataMember(Name = "Group", IsRequired = true)]
        public MessageReceiverGroup Group { get; set; }

        [DataMember(Name = "JudgeId", IsRequired = false)]
        public int JudgeId { get; set; }
    }
}
