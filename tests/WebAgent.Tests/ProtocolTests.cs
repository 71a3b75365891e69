/*
 * Checks how the agent behaves on the connection itself, reading every message it sent from the
 * test server's Received log. Watcher tests change files on disk and wait for the matching update,
 * matched on type, share, location and, where given, size. Sign-in tests count the wa.hello
 * messages seen so far, have the server close the socket with a given code, and wait for a later
 * hello from a connected agent.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Ninject;
using WebAgent.Settings;
using Xunit;

namespace WebAgent.Tests
{
    /// <summary>
    /// The connection itself: unknown commands, the folder watcher's updates, and signing in again
    /// after the server closes the socket.
    /// </summary>
    [Collection("agent")]
    public class ProtocolTests
    {
        /// <summary>
        /// Shared with the other classes of the collection, so Received also holds messages from
        /// earlier tests.
        /// </summary>
        private readonly AgentFixture _agent;

        public ProtocolTests(AgentFixture agent)
        {
            _agent = agent;
        }

        [Fact]
        public void AnUnknownCommandIsAnsweredWithInvalidCommand()
        {
            // The data is empty, so the unknown type alone decides the answer.
            Assert.Equal("invalid-command", _agent.Send("wa.nosuchcommand", new JObject()).Outcome());
        }

        [Fact]
        public void TheWatcherReportsCreatedChangedAndDeletedFiles()
        {
            var file = Path.Combine(_agent.NewFolder("watch"), "w.txt");
            // The file's share-relative location, which is what the agent's updates report.
            var location = (string)_agent.At(file)["location"];

            // Each write changes the size, and the expected size tells the second wa.item update
            // apart from the first: "one" is 3 bytes and "three" is 5.
            File.WriteAllText(file, "one");
            Assert.NotNull(WaitForUpdate("wa.item", location, "3"));
            File.WriteAllText(file, "three");
            Assert.NotNull(WaitForUpdate("wa.item", location, "5"));
            File.Delete(file);
            // A delete carries no entry, so null skips the size check.
            Assert.NotNull(WaitForUpdate("wa.itemdelete", location, null));
        }

        [Fact]
        public void TheWatcherReportsTheFilesOfAShareBelowAHiddenFolder()
        {
            var settings = _agent.Kernel.Get<ISettingsProvider>();
            var shares = settings.SharedFolders.Copy();
            // The share's path has a dot-named folder above it, and the test expects that folder
            // not to hide the share's own files.
            var share = new SharedFolder(Directory.CreateDirectory(Path.Combine(_agent.Root, ".hidden", "share")).FullName);
            var newShares = shares.Copy();
            newShares.Add(share);
            try
            {
                settings.SharedFolders = newShares;
                File.WriteAllText(Path.Combine(share.Path, "h.txt"), "four");
                // The location is relative to the new share's root, and the match uses that
                // share's guid; "four" is 4 bytes.
                Assert.NotNull(WaitForUpdate("wa.item", "/h.txt", "4", share.Guid));
            }
            finally
            {
                // The original list is put back even if the wait fails.
                settings.SharedFolders = shares;
            }
        }

        [Fact]
        public void AfterAnUnauthorizedCloseTheAgentRefreshesItsTokenAndSaysHelloAgain()
        {
            // Hellos include those of earlier tests, so only the count is kept and later hellos
            // are counted from it.
            var hellos = Hellos().Length;
            var oldToken = Token(Hellos().Last());

            // The test expects close code 4401 to make the agent refresh its access token before
            // it says hello again.
            Assert.True(_agent.Server.Close(4401));

            WaitForHelloAfter(hellos, hello => Token(hello) != oldToken);
            // Exactly one new hello: the agent reconnects once, already carrying the new token.
            Assert.Equal(hellos + 1, Hellos().Length);
        }

        [Fact]
        public void AHelloWithARevokedTokenIsRefusedAndTheAgentSignsInAgain()
        {
            var hellos = Hellos().Length;
            var oldToken = Token(Hellos().Last());
            // After revoking, the server refuses the token the agent still holds.
            _agent.Server.RevokeAccessTokens();

            // With 1001 the agent comes back with its old token first.
            Assert.True(_agent.Server.Close(1001));

            WaitForHelloAfter(hellos, hello => Token(hello) != oldToken);
            // The first hello after the close still carries the old token; the wait above matched
            // a later hello that carries a new one.
            Assert.Equal(oldToken, Token(Hellos()[hellos]));
        }

        /// <summary>
        /// An update of a location in the test share, or in the given share.
        /// </summary>
        private JObject WaitForUpdate(string type, string location, string size, Guid? share = null)
        {
            // A null share means the fixture's test share, and a null size skips the entry size
            // check, as for deletes; the guid's ToString form must equal the agent's string.
            return _agent.Server.WaitForReceived(
                m => (string)m["type"] == type && (string)m["data"]["location"]["location"] == location
                    && (string)m["data"]["location"]["share"] == (share ?? _agent.Share).ToString()
                    && (size == null || (string)m["data"]["entry"]["size"] == size),
                AgentFixture.Timeout);
        }

        private JObject[] Hellos()
        {
            // Scans the whole log on every call, so it also sees hellos that arrive while a wait
            // is running.
            return _agent.Server.Received.Where(m => (string)m["type"] == "wa.hello").ToArray();
        }

        private static string Token(JObject hello)
        {
            return (string)hello["data"]["token"];
        }

        /// <summary>
        /// Waits until a hello after the first count ones matches and an agent is connected.
        /// </summary>
        private void WaitForHelloAfter(int count, System.Func<JObject, bool> match)
        {
            // Skip(count) ignores hellos sent before the close, and the connected check ensures
            // the server accepted the matching hello.
            AgentFixture.WaitUntil(() => Hellos().Skip(count).Any(match) && _agent.Server.IsAgentConnected,
                "the agent said hello again and was accepted");
        }
    }
}
