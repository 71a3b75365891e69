// Stands in for the file service's server: one message sent to the agent and the replies it collects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace WebAgent.Server
{
    internal class Exchange
    {
        /// <summary>
        /// Binary packets the stand-in sends before it needs an ack, as the agent's reader does.
        /// </summary>
        public const int AckWindow = 25;

        private readonly List<JObject> _replies = new List<JObject>();
        private readonly SortedDictionary<uint, byte[]> _packets = new SortedDictionary<uint, byte[]>();
        private bool _completed;
        private bool _writeStarted;

        public Exchange(Guid messageId, AgentSocket socket, bool ack, byte[] content)
        {
            MessageId = messageId;
            Socket = socket;
            Ack = ack;
            Content = content;
            Done = new ManualResetEventSlim(false);
            WriteWindow = new SemaphoreSlim(AckWindow);
        }

        public Guid MessageId { get; private set; }

        public AgentSocket Socket { get; private set; }

        /// <summary>
        /// Whether the agent's binary packets for this message get a wa.ack.
        /// </summary>
        public bool Ack { get; private set; }

        /// <summary>
        /// For wa.write: the bytes to send after wa.ready; null sends nothing.
        /// </summary>
        public byte[] Content { get; private set; }

        public ManualResetEventSlim Done { get; private set; }

        /// <summary>
        /// Released by each wa.ack the agent sends for this message.
        /// </summary>
        public SemaphoreSlim WriteWindow { get; private set; }

        public static bool IsFinal(JObject message)
        {
            var type = (string)message["type"];
            if (type == "wa.success" || type == "wa.error" || type == "wa.entryresponse")
            {
                return true;
            }
            if (type == "wa.listresponse" || type == "wa.folderresponse")
            {
                var data = message["data"] as JObject;
                var final = data == null ? null : data.GetValue("final", StringComparison.OrdinalIgnoreCase);
                return final != null && final.Type == JTokenType.Boolean && (bool)final;
            }
            return false;
        }

        /// <summary>
        /// Records a reply; true when it is the first wa.ready of a write with content to send.
        /// </summary>
        public bool AddReply(JObject message)
        {
            var startWrite = false;
            var final = IsFinal(message);
            lock (this)
            {
                _replies.Add(message);
                var type = (string)message["type"];
                if (type == "wa.ready" && Content != null && !_writeStarted)
                {
                    _writeStarted = true;
                    startWrite = true;
                }
                if (final)
                {
                    _completed = true;
                }
            }
            if (final)
            {
                Done.Set();
            }
            return startWrite;
        }

        public void AddPacket(uint packet, byte[] data)
        {
            lock (this)
            {
                _packets[packet] = data;
            }
        }

        /// <summary>
        /// Ends the wait without a final reply, e.g. when the socket closed.
        /// </summary>
        public void Abandon()
        {
            Done.Set();
        }

        public SendResult ToResult()
        {
            lock (this)
            {
                using (var stream = new MemoryStream())
                {
                    foreach (var packet in _packets.Values)
                    {
                        stream.Write(packet, 0, packet.Length);
                    }
                    var packets = _packets.Values.Count(p => p.Length > 0);
                    return new SendResult(MessageId, _completed, _replies.ToList(), stream.ToArray(), packets);
                }
            }
        }
    }
}
