// Stands in for the file service's WebSocket at /api/subscribe: one agent's connection.
using System;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace WebAgent.Server
{
    internal class AgentSocket : WebSocketBehavior
    {
        public FileServiceStandIn Owner { get; set; }

        /// <summary>
        /// The device named in the accepted wa.hello; Guid.Empty before that.
        /// </summary>
        public Guid Device { get; set; }

        public bool IsOpen
        {
            get { return State == WebSocketState.Open; }
        }

        public void SendText(string json)
        {
            if (IsOpen)
            {
                Send(json);
            }
        }

        public void SendBinary(byte[] data)
        {
            if (IsOpen)
            {
                Send(data);
            }
        }

        public void CloseWith(ushort code, string reason)
        {
            if (IsOpen)
            {
                Context.WebSocket.CloseAsync(code, reason);
            }
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            if (e.IsText)
            {
                Owner.OnAgentText(this, e.Data);
            }
            else if (e.IsBinary)
            {
                Owner.OnAgentBinary(this, e.RawData);
            }
        }

        protected override void OnClose(CloseEventArgs e)
        {
            Owner.OnAgentClosed(this, e.Code);
        }
    }
}
