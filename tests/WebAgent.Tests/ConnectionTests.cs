/*
 * Checks what the agent sends the test server on connecting: its hello, share, shares,
 * capabilities and device messages, the device id kept in its settings, and computer details read
 * from firmware files. Tests that need other inputs change environment variables or registry
 * values and put them back in finally blocks, since every test shares the one agent.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using WebAgent.Settings;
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
            // The share message is picked by the test share's id; its name must be the last part
            // of the folder the fixture made under Root.
            var share = _agent.Server.WaitForReceived(m => (string)m["type"] == "wa.share" && (string)m["data"]["share"] == _agent.Share.ToString(), AgentFixture.Timeout);
            Assert.Equal("share", (string)share["data"]["name"]);
            Assert.NotNull(_agent.Server.WaitForReceived("wa.shares", AgentFixture.Timeout));
            Assert.NotNull(_agent.Server.WaitForReceived("wa.capabilities", AgentFixture.Timeout));
            Assert.NotNull(_agent.Server.WaitForReceived("wa.device", AgentFixture.Timeout));
        }

        [Fact]
        public void ADeviceIdMissingFromTheSettingsIsMadeEvenWhenTheyAreSavedBeforeItIsRead()
        {
            // A settings file with no DeviceId, placed where the provider looks once XDG_DATA_HOME
            // points at data.
            var data = Path.Combine(_agent.Root, "settings-data");
            var folder = Directory.CreateDirectory(Path.Combine(data, "WebAgent", "WebAgent")).FullName;
            File.WriteAllText(Path.Combine(folder, "settings.json"), "{\"SharedFolders\":[]}");
            var keyName = Regex.Match(AgentFixture.Source("WebAgent.Settings/JsonSettingsProvider.cs"), "SettingsRegistryKey = @\"([^\"]*)\"").Groups[1].Value;
            var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // Mono's registry keys share one handle per key, which the settings' own key closes:
            // each use here opens its own.
            object stored;
            // The current DeviceId is saved here and written back in the finally so the shared
            // agent keeps its id.
            using (var key = Registry.CurrentUser.CreateSubKey(keyName))
            {
                stored = key.GetValue("DeviceId");
            }
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            try
            {
                var settings = new JsonSettingsProvider();
                // Setting ServerAddress saves the settings before DeviceId is read, and the id
                // must still come out as a real GUID.
                settings.ServerAddress = _agent.Server.BaseAddress.ToString();
                Assert.NotEqual(Guid.Empty, settings.DeviceId);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
                using (var key = Registry.CurrentUser.CreateSubKey(keyName))
                {
                    key.SetValue("DeviceId", stored);
                }
            }
        }

        [Fact]
        public void TheHelloAndDeviceMessagesDescribeTheComputerFromItsFirmwareData()
        {
            var dmi = Directory.CreateDirectory(Path.Combine(_agent.Root, "dmi")).FullName;
            File.WriteAllText(Path.Combine(dmi, "product_name"), "Model 7\n");
            File.WriteAllText(Path.Combine(dmi, "product_serial"), "SN-42\n");
            // Each value ends in a newline, as the kernel's DMI files do, and the assertions
            // expect it trimmed.
            File.WriteAllText(Path.Combine(dmi, "chassis_type"), "10\n");
            Environment.SetEnvironmentVariable("WEBAGENT_DMI_DIR", dmi);
            try
            {
                // Received messages are cleared first so the waits below see only those sent after
                // the reconnect.
                _agent.Server.ClearReceived();
                // Closing from the server's side makes the agent reconnect and announce itself
                // again, now reading the files in WEBAGENT_DMI_DIR.
                Assert.True(_agent.Server.Close(4401));
                var device = _agent.Server.WaitForReceived("wa.device", AgentFixture.Timeout);
                Assert.Equal("Model 7", (string)device["data"]["modelNumber"]);
                Assert.Equal("SN-42", (string)device["data"]["serialNumber"]);
                // The chassis_type value written above must be reported as the system type laptop.
                Assert.Equal("laptop", (string)_agent.Server.WaitForReceived("wa.hello", AgentFixture.Timeout)["data"]["systemType"]);
            }
            finally
            {
                // Clearing the variable stops later connections from reading this folder.
                Environment.SetEnvironmentVariable("WEBAGENT_DMI_DIR", null);
            }
        }
    }
}
