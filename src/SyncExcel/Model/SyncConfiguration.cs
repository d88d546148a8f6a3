/*
 * Message describing one element's sync setup: its identity, its tagged values, and the attribute
 * and tag-value connections between source and target ports. Each Port repeats the identity fields
 * and tag dictionary of the element it stands for.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace SyncExcel.Model
{
    public class SyncConfiguration : Message
    {
        public string Guid { get; set; }
        public int ObjectID { get; set; }
        public string Stereotype { get; set; }
        public Dictionary<string,string> TagValues { get; set; }
        public List<Connection> AttributeConnections { get; set; }
        public List<Connection> TagValueConnections { get; set; }
        public class Connection
        {
            public Port Source { get; set; }
            public Port Target { get; set; }
        }
        public class Port
        {
            public string Name { get; set; }
            public string Guid { get; set; }
            public int ObjectID { get; set; }
            public string Stereotype { get; set; }
            public Dictionary<string, string> TagValues { get; set; }
        }
    }
}
