/*
 * Drives the agent's local HTTP command interface as its pages do. Each address is built from the
 * port the command handler wrote to the current user's registry and from the agent's refresh-token
 * hash, and the registry key name and thumbnail cache folder are read from the agent's source so
 * the tests follow its literals. Each test checks the response status, then waits for the effect
 * on the shared agent: a window at a page, a file in the temp or cache folder, a message box, or
 * requests counted by a local HttpListener. Each test removes the windows and files it made.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Ninject;
using WebAgent.Managers;
using WebAgent.View;
using Xunit;

namespace WebAgent.Tests
{
    /// <summary>
    /// The local command interface of the running agent, over HTTP, through its modules and the
    /// Nancy stand-in host.
    /// </summary>
    [Collection("agent")]
    public class CommandInterfaceTests
    {
        /// <summary>
        /// One client for all tests, with the same limit as the fixture's waits; every call blocks
        /// on Result.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = AgentFixture.Timeout };

        private readonly AgentFixture _agent;

        public CommandInterfaceTests(AgentFixture agent)
        {
            _agent = agent;
        }

        private string Device
        {
            // The device id the test server recorded for the connected agent, used as providerId
            // in requests and matched against ProviderId in status entries.
            get { return _agent.Server.AgentDevice.ToString(); }
        }

        [Fact]
        public void AWrongTokenIsForbidden()
        {
            Assert.Equal(HttpStatusCode.Forbidden, Get("status/" + new string('0', 128)).StatusCode);
        }

        [Fact]
        public void StatusMergesTheServersProvidersWithTheirFusionStatus()
        {
            // Single throws unless exactly one entry carries the agent's device id; FusionAuth
            // must mirror the server's opt-out flag, so the check holds either way it is set.
            var device = Status("").Single(entry => (string)entry["ProviderId"] == Device);
            Assert.True((bool)device["Online"]);
            Assert.True((bool)device["ReachAuth"]);
            Assert.Equal(!_agent.Server.OptedOut, (bool)device["FusionAuth"]);
        }

        [Fact]
        public void StatusOfOneProviderListsOnlyThatProvider()
        {
            Assert.Equal(Device, (string)Status("/" + Device).Single()["ProviderId"]);
            // An unknown provider gives an empty list rather than an error status, because Status
            // also asserts 200.
            Assert.Empty(Status("/" + Guid.NewGuid()));
        }

        [Fact]
        public void SettingsOpensTheSettingsWindowAtThePage()
        {
            Assert.Equal(HttpStatusCode.OK, Get("settings/{token}/Manage_folders").StatusCode);
            // The window is recognised by the JSON fragment in its address, and its page must
            // start with the test server's address.
            var page = Tray.WaitForPage<SettingsWindow>(_agent, url => url.Contains("\"openTo\":\"Manage_folders\""), "Manage_folders");
            Assert.StartsWith(_agent.Server.BaseAddress.ToString(), page);
            Tray.CloseAll<SettingsWindow>(_agent);
        }

        [Fact]
        public void ResultsOpensTheMainWindowAtTheQuerysResults()
        {
            Assert.Equal(HttpStatusCode.OK, Post("results/{token}", new JObject { ["query"] = "holiday photos" }).StatusCode);
            var page = Tray.WaitForPage<MainWindow>(_agent, url => url.Contains("{\"type\":\"RESULTS\",\"query\":\"holiday photos\"}"), "the results");
            Assert.StartsWith(_agent.Server.BaseAddress.ToString(), page);
            Tray.CloseAll<MainWindow>(_agent);
        }

        [Fact]
        public void DownloadFetchesTheFileFromTheServerAndOpensItReadOnly()
        {
            // The unique name keeps this file apart from other runs; the server serves it from
            // ServerFiles, and the agent must save it under the same name in the temp folder.
            var name = "download-" + Guid.NewGuid().ToString("N") + ".txt";
            File.WriteAllText(Path.Combine(_agent.ServerFiles, name), "downloaded text");
            var target = Path.Combine(Path.GetTempPath(), name);
            try
            {
                // A form body, as the pages post it.
                var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["path"] = name, ["providerId"] = Device });
                Assert.Equal(HttpStatusCode.OK, Http.PostAsync(Address("action/{token}/download"), form).Result.StatusCode);
                // The test waits until the saved file exists and is read-only before reading its
                // text.
                AgentFixture.WaitUntil(() => File.Exists(target) && File.GetAttributes(target).HasFlag(FileAttributes.ReadOnly), "the download is opened");
                Assert.Equal("downloaded text", File.ReadAllText(target));
                AgentFixture.WaitUntil(() => _agent.OpenForms<FileDownloadDialog>().Length == 0, "the download window closes");
            }
            finally
            {
                if (File.Exists(target))
                {
                    // File.Delete refuses a read-only file, so the flag is cleared first; the
                    // finally also removes a file left behind by a failed assertion.
                    File.SetAttributes(target, FileAttributes.Normal);
                    File.Delete(target);
                }
            }
        }

        [Fact]
        public void DownloadOfAFileTheServerDoesNotHaveSaysItIsUnavailable()
        {
            // This request sends a JSON body, where the previous test posted a form, and a path
            // the server lacks must give 404.
            var response = Post("action/{token}/download", new JObject { ["path"] = "missing-" + Guid.NewGuid() + ".txt", ["providerId"] = Device });
            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
            // The message box's window is found as an open form whose type is nested in
            // MessageBox; it is closed on the UI thread so later tests start without it.
            Func<Form> box = () => _agent.OpenForms<Form>().FirstOrDefault(form => form.GetType().DeclaringType == typeof(MessageBox));
            AgentFixture.WaitUntil(() => box() != null, "the message shows");
            _agent.Ui(() => box().Close());
            AgentFixture.WaitUntil(() => box() == null, "the message closes");
        }

        [Fact]
        public void ADownloadRefusedAgainAfterTheTokenRefreshEndsWithTheFailureMessage()
        {
            // A TcpListener on port 0 gets a free port from the system, which is released at once
            // and given to the HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(address);
            listener.Start();
            var requests = 0;
            // Every request is answered with 401 and counted; GetContext throws once the listener
            // stops, which ends the loop quietly.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var context = listener.GetContext();
                        Interlocked.Increment(ref requests);
                        context.Response.StatusCode = 401;
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
            try
            {
                _agent.Ui(() =>
                {
                    var dialog = new FileDownloadDialog(_agent.Kernel.Get<IAuthenticationManager>());
                    dialog.Show(_agent.Window);
                    dialog.StartDownload(address + "file", Path.Combine(_agent.Root, "refused.txt"));
                });
                Assert.Equal(Properties.Resources.DownloadFailureMessage, Tray.Answer(_agent, "OK"));
                AgentFixture.WaitUntil(() => _agent.OpenForms<FileDownloadDialog>().Length == 0, "the download window closes");
                // Exactly two requests are allowed: the first and one retry after the token
                // refresh.
                Assert.Equal(2, requests);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void ThumbnailIsWrittenIntoTheCacheFolder()
        {
            var name = "thumbnail-" + Guid.NewGuid().ToString("N") + ".png";
            var source = Path.Combine(_agent.ServerFiles, name);
            using (var image = new Bitmap(4, 4))
            {
                image.Save(source, ImageFormat.Png);
            }
            Assert.Equal(HttpStatusCode.OK, Post("thumbnail/{token}", Thumbnail(name, name)).StatusCode);
            var cached = Path.Combine(CacheFolder(), name);
            // The cached copy must equal the server's file byte for byte, and it is deleted
            // afterwards.
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(cached));
            File.Delete(cached);
        }

        [Fact]
        public void ThumbnailDestinationOutsideTheCacheFolderIsRefused()
        {
            var name = "outside-" + Guid.NewGuid().ToString("N") + ".png";
            File.WriteAllBytes(Path.Combine(_agent.ServerFiles, name), new byte[] { 1, 2, 3 });
            // A destination that climbs out with ../ must give 400, and nothing may appear beside
            // the cache folder.
            Assert.Equal(HttpStatusCode.BadRequest, Post("thumbnail/{token}", Thumbnail(name, "../" + name)).StatusCode);
            Assert.False(File.Exists(Path.Combine(CacheFolder(), "..", name)));
        }

        private static string CacheFolder()
        {
            // The folder is the verbatim string ending in cache in ThumbnailModule.cs, taken under
            // LocalApplicationData.
            var folder = Regex.Match(AgentFixture.Source("WebAgent/Command/ThumbnailModule.cs"), "@\"([^\"]*cache)\"").Groups[1].Value;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), folder);
        }

        private JObject Thumbnail(string path, string destination)
        {
            return new JObject { ["path"] = path, ["providerId"] = Device, ["destination"] = destination };
        }

        /// <summary>
        /// The route's address on the port that the command handler published in the registry.
        /// </summary>
        private Uri Address(string route)
        {
            var key = Regex.Match(AgentFixture.Source("WebAgent/Command/RestCommandHandler.cs"), "CreateSubKey\\(\"([^\"]+)\"\\)").Groups[1].Value;
            using (var registry = Registry.CurrentUser.OpenSubKey(Regex.Unescape(key)))
            {
                return new Uri("http://localhost:" + registry.GetValue("CommandPort") + "/agent/" + route.Replace("{token}", _agent.Token));
            }
        }

        private HttpResponseMessage Get(string route)
        {
            return Http.GetAsync(Address(route)).Result;
        }

        private HttpResponseMessage Post(string route, JObject body)
        {
            return Http.PostAsync(Address(route), new StringContent(body.ToString(), Encoding.UTF8, "application/json")).Result;
        }

        private JArray Status(string provider)
        {
            var response = Get("status/{token}" + provider);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // Data is cast to JArray, so a reply without a list there fails with an exception.
            return (JArray)JObject.Parse(response.Content.ReadAsStringAsync().Result)["Data"];
        }
    }
}
