using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Microsoft.AspNetCore.SignalR.Client;
using Shared;
using Xunit;

namespace HotBackup.Tests
{
    /// <summary>
    /// A main and a backup instance of the built service, each in its own temp folder (also its
    /// HOME, so its own settings profile) on free loopback ports, each fed by its own camera
    /// stand-in, both connected to one FSM stand-in that grants or withholds Scoring. The main's
    /// ScoringUrlOther is the backup; the backup's is a listener that records what the backup
    /// sends on (it should send nothing).
    /// </summary>
    public sealed class TwoInstances : IDisposable
    {
        private readonly List<Process> _processes = new();
        /// <summary>
        /// Stands in for the backup's own ScoringUrlOther, so anything the backup forwards is
        /// caught here instead of reaching a real instance.
        /// </summary>
        private readonly HttpListener _other = new();
        private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
        public readonly string Root = Directory.CreateTempSubdirectory("hotbackup-tests-").FullName;
        public readonly string Main, Backup, Fsm;
        public readonly JsonNode Event;
        /// <summary>
        /// One "METHOD /path" entry per request the listener got; concurrent because Listen adds to
        /// it while tests read it.
        /// </summary>
        public readonly ConcurrentQueue<string> SentOnByBackup = new();

        public TwoInstances()
        {
            var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
            var repo = bin;
            while (!File.Exists(Path.Combine(repo.FullName, "DradeZa.FigureSkating.Scoring.sln")))
                repo = repo.Parent;
            var web = Path.Combine(repo.FullName, "DradeZa.FigureSkating.Scoring.WebService");
            var fsmBin = Path.Combine(repo.FullName, "stubs", "FsmStandIn", "bin", bin.Parent.Name, bin.Name);
            int fsmPort = TestEnvironment.FreePort(), otherPort = TestEnvironment.FreePort();
            Fsm = $"http://127.0.0.1:{fsmPort}";

            var fsm = JsonNode.Parse(File.ReadAllText(Path.Combine(fsmBin, "fsm.json")));
            // Both features start off, so hot backup is off until a test calls SetHotBackup(true).
            fsm["Features"] = new JsonObject { ["FSM"] = false, ["Scoring"] = false };
            fsm["PushOnConnectDelayMs"] = 200;
            File.WriteAllText(Path.Combine(Root, "fsm.json"), fsm.ToJsonString());
            Event = fsm["Events"][0];

            _other.Prefixes.Add($"http://127.0.0.1:{otherPort}/");
            // The listener must be up before the backup starts, because the backup is given its
            // address as the other instance.
            _other.Start();
            // Runs in the background and is not awaited; it ends when the listener is closed.
            _ = Listen();
            try
            {
                Start(Root, "dotnet", Path.Combine(fsmBin, "FsmStandIn.dll"), "--port", fsmPort.ToString(), "--data", Path.Combine(Root, "fsm.json"));
                Backup = StartService(web, bin, "backup", fsmPort, $"http://127.0.0.1:{otherPort}");
                // Started after the backup because its forward address is the backup's URL.
                Main = StartService(web, bin, "main", fsmPort, Backup);
                foreach (var instance in new[] { Main, Backup })
                    WaitFor(() => State(instance, "recordingState.json")?["CurrentCompetitor"]?["Id"] != null, "the event from the FSM at " + instance);
            }
            catch
            {
                // A failed start would otherwise leave processes running and the temp folder
                // behind, since xUnit does not dispose a fixture whose constructor threw.
                Dispose();
                throw;
            }
        }

        private string StartService(string web, DirectoryInfo bin, string name, int fsmPort, string other)
        {
            // Each instance gets Root/main or Root/backup; Dir maps URLs back to these names.
            var dir = Directory.CreateDirectory(Path.Combine(Root, name)).FullName;
            Directory.CreateDirectory(Path.Combine(dir, "data"));
            // Seed data is copied but files ending in State.json are skipped, so each instance
            // starts with no state and State returns null until the service writes one.
            foreach (var file in Directory.GetFiles(Path.Combine(web, "data"), "*.json").Where(f => !f.EndsWith("State.json")))
                File.Copy(file, Path.Combine(dir, "data", Path.GetFileName(file)));
            int port = TestEnvironment.FreePort(), cameraPort = TestEnvironment.FreePort(true);
            var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(web, "appsettings.json")));
            // Only the port is changed; the rest of the service's own appsettings.json, including
            // SportProfile, is kept.
            settings["Host"]["Port"] = port.ToString();
            File.WriteAllText(Path.Combine(dir, "appsettings.json"), settings.ToJsonString());
            // The profile is written under the instance folder, which Start also makes its HOME,
            // so the two instances read different settings.
            TestEnvironment.WriteProfile(dir, "DradeZa.FigureSkating.Scoring.WebService", settings["SportProfile"].ToString(), new Dictionary<string, string>
            {
                ["workingPath"] = Path.Combine(dir, "video"), ["binPath"] = "/usr/bin", ["forceMinMaxPort"] = "false",
                ["streamUrl"] = $"udp://127.0.0.1:{cameraPort}", ["FsmAdress"] = "127.0.0.1", ["FsmPort"] = fsmPort.ToString(),
                ["ScoringUrlOther"] = other, ["serverName"] = name
            });

            Start(dir, "sh", Path.Combine(web, "../stubs/camera/camera.sh"), cameraPort.ToString());
            Start(dir, "dotnet", Path.Combine(web, "bin", bin.Parent.Name, bin.Name, "DradeZa.FigureSkating.Scoring.WebService.dll"));
            var url = $"http://127.0.0.1:{port}";
            // /test answering shows the service is up; connection errors while it starts are
            // caught by WaitFor and count as not yet.
            WaitFor(() => _http.GetAsync(url + "/test").Result.IsSuccessStatusCode, name + " answers /test");
            return url;
        }

        /// <summary>
        /// Any URL other than Main's maps to the backup folder.
        /// </summary>
        public string Dir(string instance) => Path.Combine(Root, instance == Main ? "main" : "backup");

        /// <summary>A state file of an instance, null while it is not there.</summary>
        public JsonNode State(string instance, string file)
        {
            var path = Path.Combine(Dir(instance), "data", file);
            // Parse errors are not caught here; inside WaitFor they count as not yet, for example
            // while a file is half written.
            return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) : null;
        }

        /// <summary>
        /// Blocks on the async calls; the HTTP status must be a success, and the parsed body
        /// carries the service's own statusCode, which callers check themselves.
        /// </summary>
        public JsonNode Send(HttpMethod method, string url, string json = null)
        {
            using var request = new HttpRequestMessage(method, url) { Content = json == null ? null : new StringContent(json, Encoding.UTF8, "application/json") };
            using var response = _http.SendAsync(request).Result;
            var body = response.Content.ReadAsStringAsync().Result;
            // The body goes into the failure message, so a refused call shows the service's
            // answer.
            Assert.True(response.IsSuccessStatusCode, $"{method} {url}: {(int)response.StatusCode} {body}");
            return JsonNode.Parse(body);
        }

        /// <summary>The FSM grants or withdraws Scoring; waits until both instances have taken it.</summary>
        public void SetHotBackup(bool on)
        {
            Send(HttpMethod.Post, Fsm + "/push/EnableFeatures", $"{{\"FSM\":false,\"Scoring\":{(on ? "true" : "false")}}}");
            foreach (var instance in new[] { Main, Backup })
                WaitFor(() => (int)Send(HttpMethod.Put, instance + "/remotesync/panelstate", "{}")["statusCode"] == (on ? 400 : 403), "hot backup " + on);
        }

        /// <summary>
        /// Polls every 250 ms for up to the given seconds (60 by default, so about 240 tries); a
        /// thrown exception other than a failed assertion counts as false.
        /// </summary>
        public static void WaitFor(Func<bool> condition, string what, int seconds = 60)
        {
            for (var end = DateTime.Now.AddSeconds(seconds); ; Thread.Sleep(250))
            {
                try
                {
                    if (condition())
                        return;
                }
                catch (Exception exception) when (exception is not Xunit.Sdk.XunitException)
                {
                }
                // Checked only after a failed probe, so a condition that holds at the last try
                // still passes.
                Assert.True(DateTime.Now < end, "Timed out waiting for " + what);
            }
        }

        private async System.Threading.Tasks.Task Listen()
        {
            while (_other.IsListening)
            {
                try
                {
                    // Once Close stops the listener, this wait throws and the catch ends the loop.
                    var context = await _other.GetContextAsync();
                    SentOnByBackup.Enqueue(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath);
                    // Closing with no body sends an empty success answer, so the backup is not
                    // left waiting.
                    context.Response.Close();
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        private void Start(string dir, string file, params string[] args)
        {
            // Output is redirected and read asynchronously below so a chatty child cannot fill its
            // pipe and block.
            var info = new ProcessStartInfo(file) { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in args)
                info.ArgumentList.Add(arg);
            // HOME points at the folder so the process reads the settings profile written there.
            info.Environment["HOME"] = dir;
            var process = Process.Start(info);
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            _processes.Add(process);
        }

        public void Dispose()
        {
            foreach (var process in _processes)
            {
                // camera.sh stops its ffmpeg on SIGTERM; the services go with their ffmpeg children.
                if (process.StartInfo.FileName == "sh")
                    Process.Start("kill", $"-TERM {process.Id}")!.WaitForExit();
                else
                    process.Kill(true);
                // Waits at most five seconds per process before going on.
                process.WaitForExit(5000);
            }
            _other.Close();
            _http.Dispose();
            // Leftover files that cannot be removed are ignored so disposal does not fail the run.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// One TwoInstances is built for the whole class and shared by every test.
    /// </summary>
    public class HotBackupTests : IClassFixture<TwoInstances>
    {
        private readonly TwoInstances _p;
        private readonly int _event, _competitor;

        public HotBackupTests(TwoInstances p)
        {
            _p = p;
            _event = (int)p.Event["Id"];
            _competitor = (int)p.Event["StartList"][0]["Id"];
        }

        /// <summary>
        /// A file in the backup's video folder for the event; Video("") is the event folder itself.
        /// </summary>
        private string Video(string file) => Path.Combine(_p.Dir(_p.Backup), "video", _event.ToString(), file);

        private void Post(string path) => _p.Send(HttpMethod.Post, _p.Main + path);

        [Fact]
        public void RecordingRequests_OnTheMain_AreForwardedToTheBackupOnlyWhileHotBackupIsOn()
        {
            // With hot backup off, a recording started on the main must leave nothing in the
            // backup's folder.
            _p.SetHotBackup(false);
            Post($"/events/{_event}/recording/start");
            // Gives a forwarded recording time to write its playlist before the check.
            Thread.Sleep(2000);
            Post($"/events/{_event}/recording/stop");
            Assert.False(File.Exists(Video("stream.m3u8")), "forwarded while hot backup is off");

            _p.SetHotBackup(true);
            // Any instance of the service starting on this machine (other tests) stops every ffmpeg,
            // the program's own behaviour: then the recording is tried again.
            for (var attempt = 1; ; attempt++)
            {
                // Stopping and deleting the folder first means files left by an earlier attempt
                // cannot satisfy the waits below.
                Post($"/events/{_event}/recording/stop");
                if (Directory.Exists(Video("")))
                    Directory.Delete(Video(""), true);
                try
                {
                    Post($"/events/{_event}/recording/start");
                    // The playlist holding a .ts entry means the backup's ffmpeg is writing
                    // segments.
                    TwoInstances.WaitFor(() => File.ReadAllText(Video("stream.m3u8")).Contains(".ts"), "the backup records", 20);
                    Post($"/events/{_event}/recordings/{_competitor}/start");
                    TwoInstances.WaitFor(() => File.ReadAllText(Video($"{_competitor}/PlayList.m3u8")).Contains(".ts"), "the backup's skater playlist", 20);
                    Post($"/events/{_event}/recordings/{_competitor}/stop");
                    Post($"/events/{_event}/recording/stop");
                    // #EXT-X-ENDLIST in the playlist means the backup closed the recording.
                    TwoInstances.WaitFor(() => File.ReadAllText(Video("stream.m3u8")).Contains("#EXT-X-ENDLIST"), "the backup stops recording", 20);
                    break;
                }
                catch (Xunit.Sdk.XunitException) when (attempt < 3)
                {
                }
            }
            // The backup must not pass recording requests on to its own other instance.
            Assert.DoesNotContain(_p.SentOnByBackup, r => r.Contains("/record"));
        }

        [Fact]
        public void StateChangedOnTheMain_IsAppliedOnTheBackup_ToItsStateFilesAndHubClients()
        {
            _p.SetHotBackup(true);
            var received = new ConcurrentQueue<string>();
            var hub = new HubConnectionBuilder().WithUrl(_p.Backup + "/scoringhub?client=Judge1").Build();
            foreach (var message in new[] { "JudgeScoreStateUpdate", "PanelStateUpdate", "RecordingStateUpdate" })
                hub.On<JsonElement>(message, m => received.Enqueue(message + m.GetRawText()));
            hub.StartAsync().Wait();
            bool Got(string message, string text) => received.Any(m => m.StartsWith(message) && m.Contains(text));
            try
            {
                var competitor = $"{{\"Id\":104,\"Name\":null,\"StartOrder\":4}}";
                var current = $"/events/{_event}/currentcompetitor";
                _p.Send(HttpMethod.Put, _p.Main + current + "/judge/1/componentscores", $"[{{\"Id\":1,\"JudgeId\":1,\"Score\":7.25,\"CompetitorId\":{_competitor}}}]");
                _p.Send(HttpMethod.Put, _p.Main + current + "/expert/deductions", $"[{{\"Id\":3,\"DeductionDtoId\":3,\"JudgeId\":-1,\"Count\":2,\"Score\":-2,\"CompetitorId\":{_competitor}}}]");
                _p.Send(HttpMethod.Put, _p.Main + current + "/expert/panelstatus", "{\"ElementsAuthorized\":false,\"ExpertReviewState\":\"Ongoing\",\"VarietyBonus\":2.5}");
                var @event = _p.Event.DeepClone();
                @event["StartList"].AsArray().Add(JsonNode.Parse(competitor));
                // Re-posting the event with 104 in its start list, then making 104 current, lets
                // the elements call target it.
                _p.Send(HttpMethod.Post, _p.Main + "/events", @event.ToJsonString());
                _p.Send(HttpMethod.Post, _p.Main + $"/events/{_event}/currentCompetitor", competitor);
                _p.Send(HttpMethod.Put, _p.Main + $"/events/{_event}/recordings/104/elements", "[{\"Id\":\"0\",\"Order\":0,\"Name\":\"3Lz\",\"Start\":1.5,\"End\":3.5}]");

                TwoInstances.WaitFor(() =>
                {
                    var judging = _p.State(_p.Backup, "judgingState.json");
                    var recording = _p.State(_p.Backup, "recordingState.json");
                    // Each check matches one change sent to the main: judge 1's component score,
                    // the deduction count, the new current competitor, its start-list entry and
                    // the element name.
                    return (double)judging["SingleJudge"]["1"]["ComponentScores"][0]["Score"] == 7.25
                        && (int)judging["Expert"][0]["Count"] == 2
                        && (int)recording["CurrentCompetitor"]["Id"] == 104
                        && recording["CurrentEvent"]["StartList"].AsArray().Any(c => (int)c["Id"] == 104)
                        && (string)recording["Elements"][0]["Name"] == "3Lz";
                }, "the backup's state files");
                TwoInstances.WaitFor(() => Got("JudgeScoreStateUpdate", "7.25") && Got("PanelStateUpdate", "2.5") && Got("RecordingStateUpdate", "3Lz"), "the backup's hub client");
                // Allows time for any late forward from the backup before checking that it sent
                // nothing on.
                Thread.Sleep(1000);
                Assert.Empty(_p.SentOnByBackup);
            }
            catch (Xunit.Sdk.XunitException exception)
            {
                // the state files of both instances tell a sync that never came from one that was not applied
                throw new Xunit.Sdk.XunitException(exception.Message + string.Concat(new[] { _p.Main, _p.Backup }.SelectMany(instance =>
                    new[] { "judgingState.json", "recordingState.json" }.Select(file => $"\n{_p.Dir(instance)}/{file}: {_p.State(instance, file)?.ToJsonString()}"))));
            }
            finally
            {
                // Runs on success and failure alike, so the hub connection never outlives the
                // test.
                hub.DisposeAsync().AsTask().Wait();
            }
        }

        [Fact]
        public void RecordingStateOfAnotherEvent_IsAppliedOnTheBackup_WithThatEventsElements()
        {
            _p.SetHotBackup(true);
            var @event = _p.Event.DeepClone();
            // A second event that exists only in this message, not in the backup's data.
            @event["Id"] = 2;
            // Its segment gains an element with Id "12", the same Id the recording state's
            // elements use.
            @event["SegmentConfiguration"]["SegmentElements"].AsArray().Add(JsonNode.Parse("{\"Id\":\"12\",\"Order\":12}"));
            var state = new JsonObject
            {
                ["CurrentEvent"] = @event, ["CurrentCompetitor"] = @event["StartList"][0].DeepClone(),
                ["Elements"] = JsonNode.Parse("[{\"Id\":\"12\",\"Order\":12,\"Name\":\"3Lz\"}]")
            };
            // Sent straight to the backup's sync route, as the main would, wrapped in a
            // RecordingState property.
            var answer = _p.Send(HttpMethod.Put, _p.Backup + "/remotesync/recordingstate", new JsonObject { ["RecordingState"] = state }.ToJsonString());
            Assert.Equal(200, (int)answer["statusCode"]);
            TwoInstances.WaitFor(() =>
            {
                var recording = _p.State(_p.Backup, "recordingState.json");
                // The backup has applied it when its file shows event 2 and keeps the element
                // named 3Lz.
                return (int)recording["CurrentEvent"]["Id"] == 2 && recording["Elements"].AsArray().Any(e => (string)e["Name"] == "3Lz");
            }, "the backup's state file");
        }

        [Fact]
        public void RemoteSyncRoutes_RefuseWhileHotBackupIsOff()
        {
            // Every sync route of the backup; each must refuse with 403 and the same message while
            // the feature is off.
            var routes = new[] { "recordingstate", "eventstate", "judgestate", "expertstate", "panelstate" };
            _p.SetHotBackup(false);
            foreach (var route in routes)
            {
                var answer = _p.Send(HttpMethod.Put, _p.Backup + "/remotesync/" + route, "{}");
                Assert.Equal(403, (int)answer["statusCode"]);
                Assert.Equal("Backup feature not enabled.", (string)answer["message"]);
            }
            _p.SetHotBackup(true);
            // With the feature on, an empty body may be refused for other reasons, so only 403 is
            // ruled out.
            Assert.All(routes, route => Assert.NotEqual(403, (int)_p.Send(HttpMethod.Put, _p.Backup + "/remotesync/" + route, "{}")["statusCode"]));
        }
    }
}
