// Stands in for the file service's server: the command line that starts the stand-in.
using System;
using System.IO;
using System.Threading;

namespace WebAgent.Server
{
    public static class Program
    {
        private const string Usage =
            "Usage: mono WebAgent.Server.exe [--port 8090] [--files <folder>] [--latest <version>]\n" +
            "       [--required <version>] [--installer <file>] [--token-lifetime <seconds>]\n" +
            "Serves the file service's HTTP API and WebSocket on 127.0.0.1, and /stub/send,\n" +
            "/stub/received, /stub/close, /stub/status, /stub/token to command the connected agent.";

        public static int Main(string[] args)
        {
            var options = new StandInOptions { Port = 8090 };
            try
            {
                for (var i = 0; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "--port":
                            options.Port = int.Parse(Value(args, ++i));
                            break;
                        case "--files":
                            options.FilesFolder = Value(args, ++i);
                            break;
                        case "--latest":
                            options.LatestVersion = Value(args, ++i);
                            break;
                        case "--required":
                            options.RequiredVersion = Value(args, ++i);
                            break;
                        case "--installer":
                            options.InstallerPath = Path.GetFullPath(Value(args, ++i));
                            break;
                        case "--token-lifetime":
                            options.TokenLifetime = int.Parse(Value(args, ++i));
                            break;
                        case "-h":
                        case "--help":
                            Console.WriteLine(Usage);
                            return 0;
                        default:
                            throw new ArgumentException("Unknown option " + args[i]);
                    }
                }
                if (options.FilesFolder != null && !Directory.Exists(options.FilesFolder))
                {
                    throw new ArgumentException("No folder " + options.FilesFolder);
                }
                if (options.InstallerPath != null && !File.Exists(options.InstallerPath))
                {
                    throw new ArgumentException("No file " + options.InstallerPath);
                }
            }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is OverflowException)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(Usage);
                return 2;
            }

            using (var server = new FileServiceStandIn(options))
            {
                server.Start();
                Console.WriteLine("WebAgent server stand-in on {0} (WebSocket {1}), files from {2}",
                    server.BaseAddress, server.WebSocketAddress, options.FilesFolder ?? "nowhere");
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stop.Set();
                };
                stop.WaitOne();
                Console.WriteLine("Stopping");
            }
            return 0;
        }

        private static string Value(string[] args, int index)
        {
            if (index >= args.Length)
            {
                throw new ArgumentException("Option " + args[index - 1] + " needs a value");
            }
            return args[index];
        }
    }
}
