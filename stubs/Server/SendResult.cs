// Stands in for the file service's server: what came back from the agent for one message sent to it.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WebAgent.Server
{
    public class SendResult
    {
        public SendResult(Guid messageId, bool completed, IList<JObject> replies, byte[] data, int packets)
        {
            MessageId = messageId;
            Completed = completed;
            Replies = replies;
            Data = data;
            Packets = packets;
        }

        public Guid MessageId { get; private set; }

        /// <summary>
        /// True when the final reply came (wa.success, wa.error, wa.entryresponse or a final
        /// wa.listresponse/wa.folderresponse packet); false on a timeout, a closed socket or no wait.
        /// </summary>
        public bool Completed { get; private set; }

        /// <summary>
        /// Every text message the agent sent with this messageId, in order.
        /// </summary>
        public IList<JObject> Replies { get; private set; }

        /// <summary>
        /// Binary data the agent sent for this messageId, concatenated in packet order.
        /// </summary>
        public byte[] Data { get; private set; }

        /// <summary>
        /// Number of non-empty binary packets received.
        /// </summary>
        public int Packets { get; private set; }

        public string ToJson()
        {
            var json = new JObject
            {
                { "messageId", MessageId.ToString() },
                { "completed", Completed },
                { "replies", new JArray(Replies) },
                { "data", Convert.ToBase64String(Data) },
                { "packets", Packets }
            };
            return json.ToString(Formatting.None);
        }
    }
}
