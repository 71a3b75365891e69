/*
 * Checks the commands that move file bytes over the WebSocket, using the test server's result for
 * a message: its replies, the binary packets counted and the bytes they carried. Reads and
 * thumbnails arrive as packets, and a write sends its bytes after the agent's wa.ready. A cancel
 * is tested by withholding acks so that the agent stalls partway through a read. Test data comes
 * from RandomBytes, which gives the same bytes for a given length on every run.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WebAgent.Tests
{
    /// <summary>
    /// Commands that stream a file's bytes as binary packets over the WebSocket, paced by acks.
    /// </summary>
    [Collection("agent")]
    public class TransferTests
    {
        /// <summary>
        /// Compared with the first eight bytes of a thumbnail.
        /// </summary>
        private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        private readonly AgentFixture _agent;

        public TransferTests(AgentFixture agent)
        {
            _agent = agent;
        }

        [Fact]
        public void ReadStreamsTheFileInAckedPacketsAndEndsWithSuccess()
        {
            // 30 packets of 2048 bytes: more than the 25 the agent sends before it needs acks.
            var bytes = RandomBytes(30 * 2048 - 100);
            // 61,340 bytes is 29 full packets of 2048 plus one of 1,948, so the read must send
            // exactly 30.
            var file = Path.Combine(_agent.NewFolder("read"), "big.bin");
            File.WriteAllBytes(file, bytes);

            var result = _agent.SendAt("wa.read", file);

            // The agent answers wa.ready before any data.
            Assert.Equal("wa.ready", (string)result.Replies.First()["type"]);
            Assert.Equal("wa.success", result.Outcome());
            Assert.Equal(30, result.Packets);
            // Data joins all packets in order, so it must equal the file byte for byte.
            Assert.Equal(bytes, result.Data);
        }

        [Fact]
        public void WriteStoresTheBinaryPacketsSentAfterReady()
        {
            // 81,927 bytes is not a multiple of 2048, so the last part is short.
            var bytes = RandomBytes(40 * 2048 + 7);
            var file = Path.Combine(_agent.NewFolder("write"), "upload.bin");
            var message = new JObject
            {
                ["type"] = "wa.write",
                ["data"] = new JObject { ["location"] = _agent.At(file) },
                ["content"] = Convert.ToBase64String(bytes)
            };

            // The message goes out as raw text with its content in base64, and the result collects
            // the agent's replies to it.
            var result = _agent.Server.Send(message.ToString(), timeout: AgentFixture.Timeout);

            Assert.Equal("wa.ready", (string)result.Replies.First()["type"]);
            Assert.Equal("wa.success", result.Outcome());
            // The whole upload must reach the disk unchanged.
            Assert.Equal(bytes, File.ReadAllBytes(file));
        }

        [Fact]
        public void ThumbnailOfAJpegStreamsAPngOfTheLargeSize()
        {
            var file = Path.Combine(_agent.NewFolder("thumbnail"), "photo.jpg");
            // A blank 640 by 480 bitmap saved as a JPEG gives a 4:3 image.
            using (var image = new Bitmap(640, 480))
            {
                image.Save(file, ImageFormat.Jpeg);
            }

            var result = _agent.SendAt("wa.thumbnail", file);

            Assert.Equal("wa.success", result.Outcome());
            Assert.Equal(PngSignature, result.Data.Take(8).ToArray());
            using (var thumbnail = Image.FromStream(new MemoryStream(result.Data)))
            {
                // The large size keeps the aspect ratio: 640 scales to 256, a factor of 0.4, so
                // 480 becomes 192.
                Assert.Equal(new Size(256, 192), thumbnail.Size);
            }
        }

        [Fact]
        public void ThumbnailOfATextFileIsUnsupportedAndOfAMissingFileNotFound()
        {
            var dir = _agent.NewFolder("thumbnail-errors");
            var text = ShareCommands.Write(dir, "notes.txt", "no image");

            // A text file has no image to scale, and a missing file is file-not-found even when it
            // has an image extension.
            Assert.Equal("unsupported-operation", _agent.SendAt("wa.thumbnail", text).Outcome());
            Assert.Equal("file-not-found", _agent.SendAt("wa.thumbnail", Path.Combine(dir, "none.png")).Outcome());
        }

        [Fact]
        public void CancelStopsAReadWaitingForAcks()
        {
            var file = Path.Combine(_agent.NewFolder("cancel"), "big.bin");
            // 100 packets' worth of data, far more than the 25 the agent sends without acks.
            File.WriteAllBytes(file, RandomBytes(100 * 2048));
            // The messageId is set here so the cancel can name the same read.
            var read = new JObject { ["type"] = "wa.read", ["messageId"] = Guid.NewGuid().ToString(), ["data"] = new JObject { ["location"] = _agent.At(file) } };
            // No wait and no acks, so the agent sends its first 25 packets and then waits.
            _agent.Server.Send(read.ToString(), wait: false, ack: false);
            var messageId = Guid.Parse((string)read["messageId"]);
            AgentFixture.WaitUntil(() => _agent.Server.GetResult(messageId).Packets == 25, "the read sent 25 packets");

            // The cancel carries the read's messageId and empty data.
            var cancel = new JObject { ["type"] = "wa.cancel", ["messageId"] = messageId.ToString(), ["data"] = new JObject() };
            var result = _agent.Server.Send(cancel.ToString(), timeout: AgentFixture.Timeout);

            // The read ends as canceled, with no packet sent after the stall.
            Assert.Equal("canceled", result.Outcome());
            Assert.Equal(25, result.Packets);
        }

        private static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            // Seeding with the count makes the bytes the same on every run for a given length.
            new Random(count).NextBytes(bytes);
            return bytes;
        }
    }
}
