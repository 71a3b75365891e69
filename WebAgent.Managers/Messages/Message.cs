/*
 * Base message holding a type string and an id. Every new instance gets a fresh Guid, and Json.NET
 * requires both properties when it deserializes a message.
 */
using System;

namespace WebAgent.Managers.Messages
{
    public class Message
    {
        [Newtonsoft.Json.JsonProperty(Required = Newtonsoft.Json.Required.Always)]
        public string Type { get; set; }

        [Newtonsoft.Json.JsonProperty(Required = Newtonsoft.Json.Required.Always)]
        public Guid MessageId { get; set; }

        public Message()
            : this(string.Empty)
        {
        }

        public Message(string type)
        {
            MessageId = Guid.NewGuid();
            Type = type;
        }
    }
}
