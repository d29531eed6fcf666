/*
 * Runs the usage program end to end against a local recorder: each test starts an EventListener on
 * a free loopback port, points the EventServiceBaseAddress setting at it, calls the program's
 * entry point with command-line arguments, and then checks the recorded requests. Settings.Default
 * is shared across the process, so RunProgram sets the address again before every run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;
using MacDrive.UsageApp.Properties;
using Xunit;

namespace MacDrive.UsageApp.Tests
{
    /// <summary>
    /// Runs the usage app through its own entry point, its service address pointed at a listener
    /// on 127.0.0.1 that each test starts.
    /// </summary>
    public class UsageEventTests
    {
        /// <summary>
        /// The root of the working directory, such as C:\ when tests run under C:\build, so it
        /// names a volume that exists.
        /// </summary>
        static readonly string MountedPath = Path.GetPathRoot(Environment.CurrentDirectory);

        static void RunProgram(int port, params string[] args)
        {
            Settings.Default["EventServiceBaseAddress"] = string.Format("http://127.0.0.1:{0}/3.0/projects/", port);
            // Main takes one string[]; wrapping args in object[] keeps Invoke from reading the
            // array as its parameter list, and an exception out of Main would surface here as a
            // TargetInvocationException.
            typeof(Usage).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        static Dictionary<string, object> Json(string body)
        {
            // JavaScriptSerializer gives JSON objects as Dictionary<string, object> and small
            // whole numbers as int, which the IsType checks and the comparison with 3 rely on.
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body);
        }

        [Fact]
        public void MountVolumePostsOneEventWithTheCollectedProperties()
        {
            using (var service = new EventListener(HttpStatusCode.Created))
            {
                RunProgram(service.Port, "mountVolume", MountedPath);

                var request = Assert.Single(service.Requests);
                Assert.EndsWith("/events/mountVolume", request.Path);
                Assert.Equal("YOUR_KEEN_WRITE_KEY", request.Authorization);
                var properties = Json(request.Body);
                Assert.Equal(3, properties["usageVersion"]);
                Assert.IsType<Dictionary<string, object>>(properties["os"]);
                Assert.IsType<Dictionary<string, object>>(properties["products"]);
                Assert.Equal(Settings.Default.AnonymousID, properties["anonymousID"]);
                var volume = (Dictionary<string, object>)properties["volume"];
                // Convert.ToInt64 accepts the size whether it came back as int, long or decimal.
                Assert.True(Convert.ToInt64(volume["size"]) > 0);
            }
        }

        [Fact]
        public void AnonymousIdIsMadeOnceAndReportedAgainOnTheNextRun()
        {
            // Emptying and saving the stored ID makes the first run create one; Reload between
            // runs drops in-memory values, so matching IDs show that the first run saved it.
            Settings.Default.AnonymousID = "";
            Settings.Default.Save();
            using (var service = new EventListener(HttpStatusCode.Created))
            {
                RunProgram(service.Port, "mountVolume", MountedPath);
                Settings.Default.Reload();
                RunProgram(service.Port, "mountVolume", MountedPath);

                var ids = service.Requests.Select(r => (string)Json(r.Body)["anonymousID"]).ToList();
                Assert.Equal(2, ids.Count);
                Assert.False(string.IsNullOrEmpty(ids[0]));
                Assert.Equal(ids[0], ids[1]);
            }
        }

        /// <summary>
        /// Each string[] is wrapped in object[] so InlineData passes it as the one argument instead
        /// of spreading it as params.
        /// </summary>
        [Theory]
        [InlineData(new object[] { new string[0] })]
        [InlineData(new object[] { new[] { "unmountVolume", "/" } })]
        [InlineData(new object[] { new[] { "mountVolume" } })]
        public void NothingIsPostedWithoutMountVolumeAndAPath(string[] args)
        {
            using (var service = new EventListener(HttpStatusCode.Created))
            {
                RunProgram(service.Port, args);

                Assert.Empty(service.Requests);
            }
        }

        [Fact]
        public void APathThatNamesNoVolumeStillPostsWithoutVolume()
        {
            using (var service = new EventListener(HttpStatusCode.Created))
            {
                // A drive root that the test takes to name no mounted volume on the machine
                // running it.
                RunProgram(service.Port, "mountVolume", @"Q:\");

                var properties = Json(Assert.Single(service.Requests).Body);
                Assert.False(properties.ContainsKey("volume"));
                Assert.True(properties.ContainsKey("anonymousID"));
            }
        }

        [Fact]
        public void AServiceThatAnswersAnErrorOrDoesNotListenThrowsNothingOutOfMain()
        {
            using (var service = new EventListener(HttpStatusCode.InternalServerError))
            {
                RunProgram(service.Port, "mountVolume", MountedPath);
                Assert.Single(service.Requests);
            }

            // FreePort's port is released before this run, so nothing listens there; the test
            // passes if Main simply returns.
            RunProgram(EventListener.FreePort(), "mountVolume", MountedPath);
        }

        sealed class EventListener : IDisposable
        {
            readonly HttpListener _listener = new HttpListener();
            readonly HttpStatusCode _status;
            readonly Thread _thread;

            public EventListener(HttpStatusCode status)
            {
                _status = status;
                Port = FreePort();
                _listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", Port));
                _listener.Start();
                // Background, so a thread blocked in GetContext cannot keep the test process
                // alive.
                _thread = new Thread(Serve) { IsBackground = true };
                _thread.Start();
            }

            public int Port { get; }

            public List<(string Path, string Authorization, string Body)> Requests { get; } = new List<(string, string, string)>();

            /// <summary>
            /// Binding port 0 lets the system pick a free port, which is read and released for the
            /// caller.
            /// </summary>
            public static int FreePort()
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                var port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                return port;
            }

            void Serve()
            {
                try
                {
                    while (_listener.IsListening)
                    {
                        var context = _listener.GetContext();
                        using (var reader = new StreamReader(context.Request.InputStream))
                            Requests.Add((context.Request.Url.AbsolutePath, context.Request.Headers["Authorization"], reader.ReadToEnd()));
                        // The request is recorded before the response is sent, so by the time the
                        // program has its answer, the entry is already in Requests.
                        context.Response.StatusCode = (int)_status;
                        context.Response.Close();
                    }
                }
                catch (Exception) when (!_listener.IsListening)
                {
                }
            }

            public void Dispose()
            {
                // Closing ends listening, so the GetContext blocked in Serve throws, and the
                // exception filter lets that thread end quietly.
                _listener.Close();
            }
        }
    }
}
