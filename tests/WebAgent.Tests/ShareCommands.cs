using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using WebAgent.Server;

namespace WebAgent.Tests
{
    /// <summary>
    /// Short ways to name files of the test share in server commands and to read the agent's answer.
    /// </summary>
    internal static class ShareCommands
    {
        /// <summary>
        /// A new folder of the test share, with a name of its own.
        /// </summary>
        public static string NewFolder(this AgentFixture agent, string name)
        {
            var folder = Path.Combine(agent.ShareFolder, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            return Directory.CreateDirectory(folder).FullName;
        }

        public static string Write(string folder, string name, string text)
        {
            var file = Path.Combine(folder, name);
            File.WriteAllText(file, text);
            return file;
        }

        /// <summary>
        /// The share location of a path inside the test share.
        /// </summary>
        public static JObject At(this AgentFixture agent, string path)
        {
            return agent.Location(path.Substring(agent.ShareFolder.Length).Replace('\\', '/'));
        }

        public static SendResult SendAt(this AgentFixture agent, string type, string path)
        {
            return agent.Send(type, new JObject { ["location"] = agent.At(path) });
        }

        public static JObject Operation(this AgentFixture agent, string source, string destination)
        {
            return new JObject { ["source"] = agent.At(source), ["destination"] = agent.At(destination) };
        }

        /// <summary>
        /// The error code of a final wa.error, else the type of the last reply (acks aside: a
        /// write's last ack may follow its wa.success).
        /// </summary>
        public static string Outcome(this SendResult result)
        {
            var last = result.Replies.LastOrDefault(reply => (string)reply["type"] != "wa.ack");
            if (last == null)
            {
                return null;
            }
            return (string)last["type"] == "wa.error" ? (string)last["data"]["error"] : (string)last["type"];
        }

        /// <summary>
        /// The sorted names in a single final list or folder response.
        /// </summary>
        public static string[] Entries(this SendResult result, Func<JToken, string> name)
        {
            var reply = result.Replies.Single();
            if (!(bool)reply["data"]["final"])
            {
                throw new InvalidOperationException("the only response is not final");
            }
            return reply["data"]["entries"].Select(name).OrderBy(entry => entry, StringComparer.Ordinal).ToArray();
        }
    }
}
