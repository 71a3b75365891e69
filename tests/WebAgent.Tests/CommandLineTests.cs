using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Ninject;
using WebAgent.Settings;
using Xunit;

namespace WebAgent.Tests
{
    /// <summary>
    /// WebAgent.exe run as its user runs it, a second process beside the running agent, sharing
    /// its home (settings, credential store, registry) and its server stand-in.
    /// </summary>
    [Collection("agent")]
    public class CommandLineTests
    {
        private readonly AgentFixture _agent;

        public CommandLineTests(AgentFixture agent)
        {
            _agent = agent;
        }

        [Fact]
        public void OptOutTellsTheServerAndExitsWithZero()
        {
            Assert.Equal(0, Run("--optout"));
            Assert.True(_agent.Server.OptedOut);
            Assert.True(_agent.Server.IsAgentConnected);
        }

        [Fact]
        public void UninstallDeletesThisDeviceOnTheServerAndExitsWithZero()
        {
            Assert.Equal(0, Run("--uninstall"));
            Assert.Contains(_agent.Kernel.Get<ISettingsProvider>().DeviceId, _agent.Server.DeletedDevices);

            // The stand-in knows the device again once its agent says hello again.
            Func<int> hellos = () => _agent.Server.Received.Count(message => (string)message["type"] == "wa.hello");
            var before = hellos();
            Assert.True(_agent.Server.Close(4401));
            AgentFixture.WaitUntil(() => hellos() > before && _agent.Server.IsAgentConnected, "the agent connects again");
        }

        [Fact]
        public void OptOutWithoutAStoredSignInExitsWithOne()
        {
            // A data folder of its own: the agent's settings (the stand-in's address), no sign-in.
            var data = Path.Combine(_agent.Root, "cli-data");
            var settings = Path.Combine("WebAgent", "WebAgent", "settings.json");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(data, settings)));
            File.Copy(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), settings), Path.Combine(data, settings));

            Assert.Equal(1, Run("--optout", environment => environment["XDG_DATA_HOME"] = data));
        }

        [Fact]
        public void UpdateOptionDownloadsTheInstallerAndExitsWithoutUi()
        {
            var temp = Directory.CreateDirectory(Path.Combine(_agent.Root, "cli-temp")).FullName;
            using (var update = new OfferedUpdate(_agent, "cli-update"))
            {
                // A prompt or window would keep it from exiting.
                Assert.Equal(0, Run("--update", environment => environment["TMPDIR"] = temp));
                var downloaded = Directory.GetFiles(temp, "setup.exe", SearchOption.AllDirectories).Single();
                Assert.Equal(update.Installer, File.ReadAllBytes(downloaded));
                Assert.False(update.Ran, "the unsigned installer was run");
            }
        }

        /// <summary>
        /// Runs WebAgent.exe; returns its exit code once it and any process it started have ended
        /// (they share its output, read to its end).
        /// </summary>
        private static int Run(string arguments, Action<StringDictionary> environment = null)
        {
            var start = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            environment?.Invoke(start.EnvironmentVariables);
            using (var process = Process.Start(start))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                if (!process.WaitForExit((int)AgentFixture.Timeout.TotalMilliseconds))
                {
                    process.Kill();
                }
                Assert.True(process.HasExited && output.Wait(AgentFixture.Timeout), "WebAgent " + arguments + " ends");
                return process.ExitCode;
            }
        }
    }
}
