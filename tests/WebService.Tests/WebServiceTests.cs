/*
 * Tests the web service's jobs, each on a real host listening on this test's free loopback port,
 * inside a temp folder that is also $HOME. WriteSettings writes the appsettings.json that every
 * start reads. StartHost then runs the host in-process, while other tests start it through a child
 * process or through Launcher. Get and Until retry until the service answers or stops answering,
 * so the tests need no fixed startup delays.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using DradeZa.FigureSkating.Scoring.WebService;
using Microsoft.AspNetCore.SignalR.Client;
using Shared;
using Xunit;

// The service reads appsettings.json and its data paths from the current folder and writes its
// settings profile under $HOME, all process-wide, so the tests of this project run one after the other.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebService.Tests
{
    /// <summary>
    /// The jobs of the web service, each on a real host on a free loopback port in a temp folder
    /// (which is also $HOME, so the profile goes to temp/.dradeza). No FSM is needed.
    /// </summary>
    public sealed class WebServiceTests : InProcessServiceTest
    {
        /// <summary>
        /// All setup is in the base class; the prefix only names the temp folder.
        /// </summary>
        public WebServiceTests() : base("webservice-tests-")
        {
        }

        private string Url(string path) => $"http://127.0.0.1:{_port}{path}";

        /// <summary>
        /// The cache-control and CORS values are distinct markers that the tests look for in
        /// responses. ipAddress may list several addresses separated by ';', and Port is written as
        /// a string.
        /// </summary>
        private void WriteSettings(string ipAddress = "127.0.0.1", bool trace = false) =>
            File.WriteAllText(Path.Combine(_dir.FullName, "appsettings.json"), JsonSerializer.Serialize(new
            {
                Host = new { Protocol = "http", IpAddress = ipAddress, Port = _port.ToString() },
                SportProfile = "PRODUCTION", LogTrace = trace, CacheControlVideo = "max-age=11", CacheControlConfig = "max-age=22",
                CorsOrigins = "http://judges.example:8080"
            }));

        private async Task StartHost(bool trace = false)
        {
            WriteSettings(trace: trace);
            await StartHostInFolder();
        }

        /// <summary>
        /// Checks the condition every 200 ms and fails once the deadline passes while it is still
        /// false.
        /// </summary>
        private static async Task Until(Func<bool> condition, int seconds = 60)
        {
            for (var end = DateTime.Now.AddSeconds(seconds); !condition(); await Task.Delay(200))
                Assert.True(DateTime.Now < end, "timed out");
        }

        /// <summary>
        /// Only HttpRequestException is retried, which covers a host that is not listening yet.
        /// After the deadline the exception filter is false, so the exception reaches the test.
        /// </summary>
        private static async Task<HttpResponseMessage> Get(string url, int seconds = 60)
        {
            for (var end = DateTime.Now.AddSeconds(seconds); ; await Task.Delay(200))
                try { return await Http.GetAsync(url); } catch (HttpRequestException) when (DateTime.Now < end) { }
        }

        [Fact]
        public async Task Start_ListensOnEachAddress_WritesTheProfile_AndStopsOnCtrlC()
        {
            WriteSettings("127.0.0.1;[::1]");
            // A shell starts background jobs with SIGINT ignored; env gives the service its Ctrl-C back.
            var start = new ProcessStartInfo("env", ["--default-signal=INT", "dotnet", Path.Combine(AppContext.BaseDirectory, "DradeZa.FigureSkating.Scoring.WebService.dll")])
                { WorkingDirectory = _dir.FullName, RedirectStandardOutput = true };
            // Puts the child's settings profile under the temp folder, where the assertion below
            // reads it.
            start.Environment["HOME"] = _dir.FullName;
            using var process = Process.Start(start);
            var output = new StringBuilder();
            // Output arrives on another thread, so appends and reads share a lock on the builder.
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            try
            {
                Assert.Equal(HttpStatusCode.OK, (await Get(Url("/test"))).StatusCode);
                Assert.Equal(HttpStatusCode.OK, (await Get($"http://[::1]:{_port}/test")).StatusCode);
                lock (output)
                {
                    // The startup banner must name the service with a four-part version and the
                    // sport profile in use.
                    Assert.Matches(@"DradeZa\.FigureSkating\.Scoring\.WebService V\d+\.\d+\.\d+\.\d+", output.ToString());
                    Assert.Contains("Using Sport profile PRODUCTION", output.ToString());
                }
                var profile = File.ReadAllText(Path.Combine(_dir.FullName,
                    ".dradeza/configuration/DradeZa.FigureSkating.Scoring.WebService/ENVIRONMENT/PRODUCTION.Profile.xml"));
                foreach (var setting in new[] { "workingPath", "filePath", "binPath", "streamUrl", "standaloneMode", "FsmAdress", "ScoringUrlOther", "keepAliveFsm", "autoTag" })
                    Assert.Contains(setting, profile);

                // Sends SIGINT and allows 30 s for the service to shut down.
                Process.Start("kill", $"-INT {process.Id}")!.WaitForExit();
                Assert.True(process.WaitForExit(30000), "the service did not exit on Ctrl-C");
            }
            finally
            {
                // Kills the whole process tree if a failed assertion skipped the shutdown, so no
                // service is left running.
                if (!process.HasExited) process.Kill(true);
            }
        }

        [Fact]
        public async Task Test_Answers_AndSwaggerListsTheControllersAndBothHubs()
        {
            await StartHost();
            Assert.Contains("http get test success", await (await Get(Url("/test"))).Content.ReadAsStringAsync());
            // Swagger must list controller routes from several areas, plus both hubs.
            var swagger = await Http.GetStringAsync(Url("/swagger/v1/swagger.json"));
            foreach (var path in new[] { "/admin/reconnect", "/events/{eventId}/currentcompetitor/expert/deductions",
                         "/events/{eventId}/judges/{judgeOrder}/help", "/test", "/remotesync/judgestate", "/standalone/resetcompetitor",
                         "/hubs/ScoringHub/", "/hubs/StatusHub/" })
                Assert.Contains(path, swagger);
        }

        [Fact]
        public async Task CrossOriginRequests_AreAllowedOnlyFromTheConfiguredOrigins()
        {
            await StartHost();
            // Sends a CORS preflight and returns the Access-Control-Allow-Origin header, or null
            // when it is absent.
            async Task<string> AllowedOrigin(string origin)
            {
                using var request = new HttpRequestMessage(HttpMethod.Options, Url("/events"));
                request.Headers.Add("Origin", origin);
                request.Headers.Add("Access-Control-Request-Method", "POST");
                using var response = await Http.SendAsync(request);
                return response.Headers.TryGetValues("Access-Control-Allow-Origin", out var values) ? values.Single() : null;
            }

            Assert.Equal("http://judges.example:8080", await AllowedOrigin("http://judges.example:8080"));
            Assert.Null(await AllowedOrigin("http://elsewhere.example"));
        }

        [Fact]
        public async Task StaticFiles_AreServedBrowsable_WithTheirTypeAndCacheControl()
        {
            // The relative paths resolve in the temp folder, the host's current folder. The files
            // are created after startup and requested afterwards.
            await StartHost();
            Directory.CreateDirectory("public/video/7");
            Directory.CreateDirectory("public/CONFIGURATIONS");
            File.WriteAllText("public/hello.txt", "hello");
            File.WriteAllText("public/video/7/stream.m3u8", "#EXTM3U");
            File.WriteAllText("public/CONFIGURATIONS/layout.json", "{}");

            Assert.Equal("hello", await Http.GetStringAsync(Url("/hello.txt")));
            // The request uses /VIDEO while the folder is public/video. The answer must carry the
            // HLS media type and the CacheControlVideo value.
            var video = await Http.GetAsync(Url("/VIDEO/7/stream.m3u8"));
            Assert.Equal("application/x-mpegURL", video.Content.Headers.ContentType!.MediaType);
            Assert.Equal("max-age=11", video.Headers.CacheControl!.ToString());
            // A directory URL must return a listing that names the file.
            Assert.Contains("stream.m3u8", await Http.GetStringAsync(Url("/VIDEO/7/")));
            Assert.Equal("max-age=22", (await Http.GetAsync(Url("/CONFIGURATIONS/layout.json"))).Headers.CacheControl!.ToString());
        }

        [Fact]
        public async Task StatusHub_SendsStatusAndConnectionStatusToANewClient()
        {
            await StartHost();
            // TrySetResult keeps the first message of each kind and ignores later ones.
            var status = new TaskCompletionSource<JsonElement>();
            var connectionStatus = new TaskCompletionSource<JsonElement>();
            await using var connection = new HubConnectionBuilder().WithUrl(Url("/statushub")).Build();
            connection.On<JsonElement>("StatusUpdate", s => status.TrySetResult(s));
            connection.On<JsonElement>("ConnectionStatusUpdate", s => connectionStatus.TrySetResult(s));
            await connection.StartAsync();

            Assert.Equal("Main", (await status.Task.WaitAsync(TimeSpan.FromSeconds(20))).GetProperty("serverName").GetString());
            // The connection status must carry exactly two isConnected entries.
            Assert.Equal(2, (await connectionStatus.Task.WaitAsync(TimeSpan.FromSeconds(20))).GetProperty("isConnected").GetArrayLength());
        }

        [Fact]
        public async Task Launcher_StartsTheServiceAndStopsIt()
        {
            // Launcher does not go through StartHostInFolder, so the current folder is set here.
            // _host stays null, and the base Dispose skips stopping a host.
            WriteSettings();
            Directory.SetCurrentDirectory(_dir.FullName);
            var launcher = new Launcher();
            launcher.StartApplication([]);
            Assert.Equal(HttpStatusCode.OK, (await Get(Url("/test"))).StatusCode);

            launcher.StopApplication();
            // Done once a request fails with HttpRequestException, which Wait wraps in an
            // AggregateException.
            await Until(() =>
            {
                try { Http.GetAsync(Url("/test")).Wait(); return false; }
                catch (AggregateException e) when (e.InnerException is HttpRequestException) { return true; }
            });
        }

        [Fact]
        public async Task LogTrace_StartsTracing_WithAFirstTraceEntry()
        {
            // Counts trace entries already in the log before the start, so entries from earlier
            // runs do not satisfy the wait.
            var log = $"/var/log/dradeza/{Environment.MachineName}-{Assembly.GetEntryAssembly()!.GetName().Name}-Trace.log";
            int Entries() => File.Exists(log) ? File.ReadLines(log).Count(l => l.Contains("Tracing is configured in appsettings")) : 0;
            var before = Entries();

            await StartHost(trace: true);
            await Until(() => Entries() > before);
        }
    }
}
