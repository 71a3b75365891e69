/*
 * Builds a throwaway environment under the temp folder and starts the test file server. It then
 * points the agent's kernel factory at Program.CreateKernel, sets the settings to that server and
 * stores a refresh token the server issued. Last, it runs the command handler and tray window on
 * an STA thread and waits until the window has loaded and the agent has connected. Tests reach the
 * agent through Kernel, send it server messages through Send, and touch Windows Forms state only
 * through Ui, which marshals onto that thread. Dispose undoes the steps in reverse: the UI loop,
 * the kernel, the server, then the folders.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Ninject;
using WebAgent.Command;
using WebAgent.Managers;
using WebAgent.Server;
using WebAgent.Settings;
using WebAgent.View;
using Xunit;

namespace WebAgent.Tests
{
    /// <summary>
    /// One running agent for all tests, started as Program.Main starts it (its own kernel modules,
    /// the connection, the command interface and the tray window on a UI thread), signed in and
    /// connected to the server stand-in, with one shared folder of its own.
    /// </summary>
    public sealed class AgentFixture : IDisposable
    {
        /// <summary>
        /// Upper bound for every wait here and in the tests: window load, agent connection,
        /// WaitUntil polling, server sends and the UI thread join.
        /// </summary>
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

        private readonly Thread _uiThread;

        public AgentFixture()
        {
            // A fresh GUID per run keeps folders of separate or leftover runs apart; Dispose
            // deletes this whole tree.
            Root = Path.Combine(Path.GetTempPath(), "webagent-tests-" + Guid.NewGuid().ToString("N"));
            ShareFolder = Directory.CreateDirectory(Path.Combine(Root, "share")).FullName;
            ServerFiles = Directory.CreateDirectory(Path.Combine(Root, "server-files")).FullName;

            ServerOptions = new StandInOptions { Port = 0, FilesFolder = ServerFiles, Log = null };
            Server = new FileServiceStandIn(ServerOptions);
            Server.Start();

            // CreateKernel is private, so it is found by reflection and handed to KernelContainer
            // as its factory before anything reads Kernel below.
            var createKernel = typeof(Program).GetMethod("CreateKernel", BindingFlags.NonPublic | BindingFlags.Static);
            KernelContainer.CreateKernel = (Func<IKernel>)Delegate.CreateDelegate(typeof(Func<IKernel>), createKernel);

            // The settings are changed before ConnectionManager.Initialize so that the first
            // connection already goes to the test server, with the test share listed and the
            // issued token stored.
            var settings = Kernel.Get<ISettingsProvider>();
            settings.ServerAddress = Server.BaseAddress.ToString();
            settings.SharedFolders = new SharedFolderList { new SharedFolder(ShareFolder) };
            Share = settings.SharedFolders.Find(ShareFolder).Guid;
            StoreRefreshToken(Server.IssueRefreshToken());

            Kernel.Get<ConnectionManager>().Initialize();

            var ready = new ManualResetEventSlim();
            Exception failure = null;
            // Windows Forms needs an STA thread running its own message loop; the window is
            // created on it so that Ui can marshal calls back to it.
            _uiThread = new Thread(() =>
            {
                try
                {
                    Kernel.Get<ICommandHandler>().Start();
                    Window = Kernel.Get<HiddenWindow>();
                    Window.SuppressBrowser = true;
                    Window.Load += (sender, args) => ready.Set();
                    Application.Run(Window);
                }
                catch (Exception ex)
                {
                    // A failure also sets ready, so the wait below ends at once instead of running
                    // out its Timeout, and the next assertion reports the exception.
                    failure = ex;
                    ready.Set();
                }
            });
            _uiThread.SetApartmentState(ApartmentState.STA);
            // As a background thread it cannot keep the test process alive if the message loop
            // never exits.
            _uiThread.IsBackground = true;
            _uiThread.Start();
            Assert.True(ready.Wait(Timeout), "the tray window did not load");
            Assert.Null(failure);
            // Construction fails unless the server sees the agent within Timeout, so every test
            // may assume a live connection.
            Assert.True(Server.WaitForAgent(Timeout), "the agent did not connect");
        }

        public string Root { get; private set; }

        public string ShareFolder { get; private set; }

        public string ServerFiles { get; private set; }

        public Guid Share { get; private set; }

        public StandInOptions ServerOptions { get; private set; }

        public FileServiceStandIn Server { get; private set; }

        public IKernel Kernel
        {
            get { return KernelContainer.Kernel; }
        }

        internal HiddenWindow Window { get; private set; }

        /// <summary>
        /// The refresh-token hash that the local command interface wants in its routes.
        /// </summary>
        public string Token
        {
            get { return Kernel.Get<IAuthenticationManager>().RefreshTokenHash; }
        }

        public void StoreRefreshToken(string refreshToken)
        {
            using (var credential = new Credential { Username = string.Empty, Password = SecureStringHelper.CreateSecureString(refreshToken) })
            {
                Kernel.Get<ICredentialProvider>().Save(credential);
            }
        }

        /// <summary>
        /// The JSON of a location in the test share, as the server names it.
        /// </summary>
        public JObject Location(string path)
        {
            return new JObject { ["id"] = "", ["share"] = Share.ToString(), ["location"] = path };
        }

        public SendResult Send(string type, JObject data, bool wait = true, bool ack = true)
        {
            // Each message gets a new messageId; wait, ack and Timeout are passed to the server
            // unchanged.
            var message = new JObject { ["type"] = type, ["messageId"] = Guid.NewGuid().ToString(), ["data"] = data };
            return Server.Send(message.ToString(), wait, ack, Timeout);
        }

        /// <summary>
        /// Runs code on the tray window's UI thread and waits for it.
        /// </summary>
        public T Ui<T>(Func<T> code)
        {
            // Invoke blocks until the delegate has run on the window's thread and hands back its
            // result as object, hence the cast.
            return (T)Window.Invoke(code);
        }

        public void Ui(Action code)
        {
            Window.Invoke(code);
        }

        /// <summary>
        /// The agent's open forms of a type, read on the UI thread.
        /// </summary>
        public T[] OpenForms<T>() where T : Form
        {
            // Application.OpenForms belongs to the UI thread, so it is copied into an array there
            // before the result leaves it.
            return Ui(() => Application.OpenForms.OfType<T>().ToArray());
        }

        /// <summary>
        /// A file of the repository, for literals that the code matches.
        /// </summary>
        public static string Source(string path)
        {
            // Starting at the test assembly's folder, it climbs one parent at a time until a
            // folder holds WebAgent.sln, then reads path relative to that folder.
            var folder = new DirectoryInfo(Path.GetDirectoryName(typeof(AgentFixture).Assembly.Location));
            while (!File.Exists(Path.Combine(folder.FullName, "WebAgent.sln")))
            {
                folder = folder.Parent;
            }
            return File.ReadAllText(Path.Combine(folder.FullName, path));
        }

        public static void WaitUntil(Func<bool> condition, string what)
        {
            // Polls every 100 ms and checks the condition before the deadline: one that turns true
            // at 250 ms passes on the check near 300 ms, while one still false after 30 s fails
            // with the given text.
            var end = DateTime.UtcNow + Timeout;
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out waiting until " + what);
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            try
            {
                // ExitThread ends Application.Run on the UI thread so Join can return; Join waits
                // at most Timeout and its result is not checked.
                Ui(() => Application.ExitThread());
                _uiThread.Join(Timeout);
                Kernel.Dispose();
            }
            finally
            {
                // The finally stops the server and removes the folders even when shutting down the
                // UI or the kernel throws; an IOException from the delete is dropped, leaving
                // files in the temp folder.
                Server.Dispose();
                try
                {
                    Directory.Delete(Root, true);
                }
                catch (IOException)
                {
                }
            }
        }
    }

    /// <summary>
    /// xUnit creates one AgentFixture for all classes marked with Collection("agent"), shares it
    /// among them, runs those classes one at a time and disposes it after the last one.
    /// </summary>
    [CollectionDefinition("agent")]
    public class AgentCollection : ICollectionFixture<AgentFixture>
    {
    }
}
