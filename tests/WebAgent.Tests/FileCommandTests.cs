/*
 * Sends each file and folder command to the running agent through the shared fixture, then checks
 * both the outcome the agent reports and the disk afterwards. Every test builds its own folder
 * with NewFolder and fills it with ShareCommands.Write and Directory calls. It then sends the
 * command with one location (SendAt), with a source and destination pair (Operation), or with a
 * hand-built JObject. Replies are read through Outcome, Entries and Replies, so a test can check
 * the answer's type, its listed entries or its single reply. Two tests change the agent's shares
 * or blacklist and put them back in finally, because every class in the collection shares one
 * agent.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Ninject;
using WebAgent.Managers;
using WebAgent.Settings;
using Xunit;

namespace WebAgent.Tests
{
    /// <summary>
    /// The server's commands on files and folders, sent over the WebSocket to the running agent.
    /// </summary>
    [Collection("agent")]
    public class FileCommandTests
    {
        /// <summary>
        /// The fixture shared by every class in the "agent" collection, so the agent, its test
        /// server and its kernel outlive each test.
        /// </summary>
        private readonly AgentFixture _agent;

        public FileCommandTests(AgentFixture agent)
        {
            _agent = agent;
        }

        [Fact]
        public void ListAnswersWithTheVisibleFilesAndFoldersOfALocation()
        {
            var dir = _agent.NewFolder("list");
            ShareCommands.Write(dir, "a.txt", "abc");
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            // The dot-named folder is made only to show that it is left out of the listing.
            Directory.CreateDirectory(Path.Combine(dir, ".hidden"));

            var result = _agent.SendAt("wa.list", dir);

            // Only a.txt and sub come back: a.txt reports its 3 bytes, sub reports size 0, and the
            // expected order is a.txt then sub.
            Assert.Equal(new[] { "a.txt wa.file 3", "sub wa.directory 0" },
                result.Entries(entry => entry["name"] + " " + entry["type"] + " " + entry["size"]));
        }

        [Fact]
        public void CopyCopiesAFolderWithItsNestedFiles()
        {
            var dir = _agent.NewFolder("copy");
            // The file sits two levels down in from/inner, so the copy must recurse to produce
            // to/inner/a.txt.
            ShareCommands.Write(Directory.CreateDirectory(Path.Combine(dir, "from", "inner")).FullName, "a.txt", "abc");

            var result = _agent.Send("wa.copy", _agent.Operation(Path.Combine(dir, "from"), Path.Combine(dir, "to")));

            Assert.Equal("wa.success", result.Outcome());
            Assert.Equal("abc", File.ReadAllText(Path.Combine(dir, "to", "inner", "a.txt")));
            // The source is checked afterwards because a copy must leave it in place.
            Assert.True(File.Exists(Path.Combine(dir, "from", "inner", "a.txt")));
        }

        [Fact]
        public void MoveReplacesAnExistingFileAndLeavesNoTemporaryFile()
        {
            var dir = _agent.NewFolder("move");
            var source = ShareCommands.Write(dir, "a.txt", "new");
            var target = ShareCommands.Write(dir, "b.txt", "old");

            // b.txt already exists, so the move has to replace it rather than fail.
            var result = _agent.Send("wa.move", _agent.Operation(source, target));

            Assert.Equal("wa.success", result.Outcome());
            Assert.Equal("new", File.ReadAllText(target));
            // The folder must hold only b.txt afterwards: a.txt is gone, and no other file made
            // while replacing is left beside it.
            Assert.Equal(new[] { target }, Directory.GetFiles(dir));
        }

        [Fact]
        public void DeleteRemovesAFolderWithItsContent()
        {
            var dir = _agent.NewFolder("delete");
            ShareCommands.Write(Directory.CreateDirectory(Path.Combine(dir, "sub")).FullName, "a.txt", "x");

            // The folder given is not empty, so the delete has to remove its content as well.
            var result = _agent.SendAt("wa.delete", dir);

            Assert.Equal("wa.success", result.Outcome());
            // The folder itself is gone, not only its content.
            Assert.False(Directory.Exists(dir));
        }

        [Fact]
        public void CreateMakesAFolderWithItsMissingParents()
        {
            // Neither a nor a/b exists yet, so one create must make two levels.
            var target = Path.Combine(_agent.NewFolder("create"), "a", "b");

            var result = _agent.SendAt("wa.create", target);

            Assert.Equal("wa.success", result.Outcome());
            Assert.True(Directory.Exists(target));
        }

        [Fact]
        public void ZipMakesAnArchiveOfTheListedFilesAndFolders()
        {
            var dir = _agent.NewFolder("zip");
            var file = ShareCommands.Write(dir, "a.txt", "abc");
            var sub = Directory.CreateDirectory(Path.Combine(dir, "sub")).FullName;
            ShareCommands.Write(sub, "b.txt", "def");
            var zip = Path.Combine(dir, "out.zip");

            // Files and folders travel in separate arrays, each item a share location from At, and
            // the destination is the archive's location.
            var result = _agent.Send("wa.zip", new JObject
            {
                ["files"] = new JArray(_agent.At(file)), ["folders"] = new JArray(_agent.At(sub)), ["destination"] = _agent.At(zip)
            });

            Assert.Equal("wa.success", result.Outcome());
            // The bytes are read as ASCII only to search them; entry names are stored uncompressed
            // in a zip archive, so they can be found as text.
            var archive = Encoding.ASCII.GetString(File.ReadAllBytes(zip));
            // The leading bytes show the file was written as a zip archive and not as some other
            // file.
            Assert.StartsWith("PK\u0003\u0004", archive);
            Assert.Contains("a.txt", archive);
            // The folder's file is stored under the folder's own name with a forward slash, while
            // the loose file sits at the top of the archive.
            Assert.Contains("sub/b.txt", archive);
        }

        [Fact]
        public void UnzipExtractsAnArchiveIntoTheDestination()
        {
            var dir = _agent.NewFolder("unzip");
            // CreateDirectory returns src/inner and Parent gives src, which becomes the only
            // folder zipped.
            var source = Directory.CreateDirectory(Path.Combine(dir, "src", "inner")).Parent.FullName;
            ShareCommands.Write(Path.Combine(source, "inner"), "b.txt", "def");
            var zip = Path.Combine(dir, "in.zip");
            var folders = new JObject { ["folders"] = new JArray(_agent.At(source)), ["destination"] = _agent.At(zip) };
            // The archive is made with the agent's own zip command, so this test also relies on
            // wa.zip.
            Assert.Equal("wa.success", _agent.Send("wa.zip", folders).Outcome());

            var result = _agent.Send("wa.unzip", _agent.Operation(zip, Path.Combine(dir, "out")));

            Assert.Equal("wa.success", result.Outcome());
            // Unzipping keeps the zipped folder's name as the top level, so the file lands under
            // out/src/inner.
            Assert.Equal("def", File.ReadAllText(Path.Combine(dir, "out", "src", "inner", "b.txt")));
        }

        [Fact]
        public void EntryDescribesOneFile()
        {
            var file = ShareCommands.Write(_agent.NewFolder("entry"), "e.txt", "12345");

            // Single asserts that the agent sends exactly one reply to this command.
            var reply = _agent.SendAt("wa.entry", file).Replies.Single();

            Assert.Equal("wa.entryresponse", (string)reply["type"]);
            var entry = reply["data"]["entry"];
            // "12345" is five bytes, hence size 5.
            Assert.Equal("e.txt wa.file 5", entry["name"] + " " + entry["type"] + " " + entry["size"]);
        }

        [Fact]
        public void FolderListsTheSubfoldersOfALocalPath()
        {
            var dir = _agent.NewFolder("folder");
            Directory.CreateDirectory(Path.Combine(dir, "one"));
            Directory.CreateDirectory(Path.Combine(dir, "two"));
            ShareCommands.Write(dir, "f.txt", "x");

            // Unlike the other commands, wa.folder takes a plain local path string as its
            // location, not a share location from At.
            var result = _agent.Send("wa.folder", new JObject { ["location"] = dir });

            // Each entry is a bare folder name, and the file f.txt is not listed.
            Assert.Equal(new[] { "one", "two" }, result.Entries(entry => (string)entry));
        }

        [Fact]
        public void OpenAsksTheTrayWindowToStartTheFile()
        {
            var file = ShareCommands.Write(_agent.NewFolder("open"), "doc.txt", "x");
            // The request to start the file reaches IInterfaceReceiver's ProcessStart event, so
            // the test subscribes to the same receiver the kernel hands out.
            var bridge = _agent.Kernel.Get<IInterfaceReceiver>();
            string started = null;
            EventHandler<ProcessStartEventArgs> seen = (sender, args) => started = args.Process;
            bridge.ProcessStart += seen;
            try
            {
                Assert.Equal("wa.success", _agent.SendAt("wa.open", file).Outcome());
            }
            finally
            {
                // The handler is removed in finally so a failed assertion never leaves it attached
                // to the receiver that later tests share.
                bridge.ProcessStart -= seen;
            }
            // The event carries the file's full local path.
            Assert.Equal(file, started);
        }

        [Fact]
        public void SendIsUnsupportedWithoutTheCompanionApp()
        {
            // No companion file-sending app can be installed here, so its window is never found.
            var file = ShareCommands.Write(_agent.NewFolder("send"), "s.txt", "x");

            // Without the companion app the agent answers unsupported-operation instead of
            // sending.
            Assert.Equal("unsupported-operation", _agent.SendAt("wa.send", file).Outcome());
        }

        [Fact]
        public void DeviceRegistrationIsAcknowledged()
        {
            var data = new JObject { ["userId"] = "user", ["userToken"] = "token" };

            // Only the acknowledgement is checked, not what the agent does with the user id and
            // token.
            Assert.Equal("wa.success", _agent.Send("wa.deviceregistration", data).Outcome());
        }

        [Fact]
        public void SettingsShareNewFoldersAndHideBlacklistedOnes()
        {
            var settings = _agent.Kernel.Get<ISettingsProvider>();
            // The current shares and blacklist are copied first so the finally block can restore
            // exactly these settings.
            var shares = settings.SharedFolders.Copy();
            var blacklist = settings.FolderBlacklist.ToList();
            var dir = _agent.NewFolder("settings");
            var secret = Directory.CreateDirectory(Path.Combine(dir, "secret")).FullName;
            // The extra folder lives under the fixture's Root, outside the test share, and has a
            // unique name so a run never meets a folder left by an earlier one.
            var extra = Directory.CreateDirectory(Path.Combine(_agent.Root, "extra-" + Guid.NewGuid().ToString("N"))).FullName;
            ShareCommands.Write(extra, "x.txt", "x");
            var extraShare = Guid.NewGuid().ToString();
            // The new share list is the old one plus one entry with its own path, name and guid.
            var newShares = JArray.FromObject(shares);
            newShares.Add(new JObject { ["path"] = extra, ["name"] = "extra", ["guid"] = extraShare });
            try
            {
                // The blacklist holds the full local path of secret.
                var data = new JObject { ["shares"] = newShares, ["blacklist"] = new JArray(secret) };
                Assert.Equal("wa.success", _agent.Send("wa.settings", data).Outcome());

                // The agent announces the new share with a wa.share message carrying its guid, and
                // waiting for it ensures the share exists before it is listed.
                Assert.NotNull(_agent.Server.WaitForReceived(m => (string)m["type"] == "wa.share" && (string)m["data"]["share"] == extraShare, AgentFixture.Timeout));
                // A location is a share guid plus a path inside that share, where "/" is the
                // share's root.
                var extraRoot = new JObject { ["share"] = extraShare, ["location"] = "/" };
                Assert.Equal(new[] { "x.txt" }, _agent.Send("wa.list", new JObject { ["location"] = extraRoot }).Entries(entry => (string)entry["name"]));
                // dir holds only the blacklisted secret folder, so its listing comes back empty.
                Assert.Empty(_agent.SendAt("wa.list", dir).Entries(entry => (string)entry["name"]));
                // A path under a blacklisted folder resolves to nothing, so even a create there is
                // refused as invalid-source.
                Assert.Equal("invalid-source", _agent.SendAt("wa.create", Path.Combine(secret, "new")).Outcome());
            }
            finally
            {
                // Restored in finally so the next test sees the original shares and blacklist even
                // when an assertion above fails.
                settings.FolderBlacklist = blacklist;
                settings.SharedFolders = shares;
            }
        }

        [Fact]
        public void LocationsOutsideTheSharesResolveToNothing()
        {
            // "/../x" climbs above the share's root, so it is rejected instead of being resolved
            // to a path outside the share.
            Assert.Equal("invalid-source", _agent.Send("wa.read", new JObject { ["location"] = _agent.Location("/../x") }).Outcome());
            // A random guid names no share, so even its root is invalid.
            var unknownShare = new JObject { ["share"] = Guid.NewGuid().ToString(), ["location"] = "/" };
            Assert.Equal("invalid-source", _agent.Send("wa.list", new JObject { ["location"] = unknownShare }).Outcome());
        }

        [Fact]
        public void MissingFilesAreReportedAsNotFound()
        {
            var dir = _agent.NewFolder("missing");
            var missing = Path.Combine(dir, "none.txt");

            // The same missing path gives file-not-found when read, described, opened and used as
            // a copy source.
            Assert.Equal("file-not-found", _agent.SendAt("wa.read", missing).Outcome());
            Assert.Equal("file-not-found", _agent.SendAt("wa.entry", missing).Outcome());
            Assert.Equal("file-not-found", _agent.SendAt("wa.open", missing).Outcome());
            Assert.Equal("file-not-found", _agent.Send("wa.copy", _agent.Operation(missing, Path.Combine(dir, "b.txt"))).Outcome());
        }

        [Fact]
        public void ConflictingOrExecutableTargetsAreRefused()
        {
            var dir = _agent.NewFolder("refuse");
            var file = ShareCommands.Write(dir, "a.txt", "x");
            var sub = Directory.CreateDirectory(Path.Combine(dir, "sub")).FullName;

            // Copying a folder onto an existing file is refused as unsupported, not reported as a
            // conflict.
            Assert.Equal("unsupported-operation", _agent.Send("wa.copy", _agent.Operation(sub, file)).Outcome());
            // Creating a folder that already exists is reported as file-exists.
            Assert.Equal("file-exists", _agent.SendAt("wa.create", sub).Outcome());
            // Opening .exe and .hta files is refused even though the files exist.
            Assert.Equal("unsupported-operation", _agent.SendAt("wa.open", ShareCommands.Write(dir, "run.exe", "x")).Outcome());
            Assert.Equal("unsupported-operation", _agent.SendAt("wa.open", ShareCommands.Write(dir, "page.hta", "x")).Outcome());

            // Copying a folder into its own subfolder reports file-exists, and the next check
            // shows no partial copy is left behind.
            Assert.Equal("file-exists", _agent.Send("wa.copy", _agent.Operation(sub, Path.Combine(sub, "into"))).Outcome());
            Assert.False(Directory.Exists(Path.Combine(sub, "into")));

            // The destination archive already exists and holds known text.
            var archive = ShareCommands.Write(dir, "old.zip", "kept");
            var zip = new JObject { ["files"] = new JArray(_agent.At(file)), ["destination"] = _agent.At(archive) };
            // The zip refuses to overwrite it with access-denied, and the old content stays as it
            // was.
            Assert.Equal("access-denied", _agent.Send("wa.zip", zip).Outcome());
            Assert.Equal("kept", File.ReadAllText(archive));
        }
    }
}
