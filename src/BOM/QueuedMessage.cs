using System;
using System.Collections;
using System.Collections.Generic;

namespace BrariVan.Core.BOM.Notification
{
    /// <summary>
    /// A message waiting to be sent at its scheduled date (UTC). A monitor claims it by setting
    /// EngineInstanceId; StatusDate is when it was last claimed or freed.
    /// </summary>
    [Serializable]
    public class QueuedMessage
    {
        public int Id { get; set; }
        public Message Message { get; set; }
        public string EngineInstanceId { get; set; }
        public DateTime StatusDate { get; set; }
        public DateTime ScheduledSendDate { get; set; }
    }

    [Serializable]
    public class QueuedMessageCollection : List<QueuedMessage>
    {
        public QueuedMessageCollection(IList queuedMessages)
        {
            foreach (QueuedMessage queuedMessage in queuedMessages)
            {
                Add(queuedMessage);
            }
        }
    }
}
