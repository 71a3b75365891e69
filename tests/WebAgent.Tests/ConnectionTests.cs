using System;
using Xunit;

namespace WebAgent.Tests
{
    [Collection("agent")]
    public class ConnectionTests
    {
        private readonly AgentFixture _agent;

        public ConnectionTests(AgentFixture agent)
        {
            _agent = agent;
        }

        [Fact]
        public void OnConnectTheAgentAnnouncesItsSharesCapabilitiesAndDevice()
        {
            var hello = _agent.Server.WaitForReceived("wa.hello", AgentFixture.Timeout);
            Assert.Equal(_agent.Server.AgentDevice.ToString(), (string)hello["data"]["device"]);
            var share = _agent.Server.WaitForReceived(m => (string)m["type"] == "wa.share" && (string)m["data"]["share"] == _agent.Share.ToString(), AgentFixture.Timeout);
            Assert.Equal("share", (string)share["data"]["name"]);
            Assert.NotNull(_agent.Server.WaitForReceived("wa.shares", AgentFixture.Timeout));
            Assert.NotNull(_agent.Server.WaitForReceived("wa.capabilities", AgentFixture.Timeout));
            Assert.NotNull(_agent.Server.WaitForReceived("wa.device", AgentFixture.Timeout));
        }
    }
}
