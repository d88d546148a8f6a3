/*
 * Message describing what to sync for a stereotype: the tag to match, the queue and routing key,
 * the product name, and the allowed source-to-target stereotype pairs. LogPuller reads its
 * ProductName and ObjectID.
 */
using System.Collections.Generic;

namespace SyncExcel.Model
{
    public class SyncParameters : Message
    {
        public string Stereotype { get; set; }
        public string TagName { get; set; }
        public string TagValue { get; set; }
        public string RoutingKey { get; set; }
        public int ObjectID { get; set; }
        public string QueueName { get; set; }
        public string ProductName { get; set; }
        public List<PortRule> PortRules { get; set; }

        public class PortRule
        {
            public string StereotypeSource { get; set; }
            public string StereotypeTarget { get; set; }
        }
    }
}
