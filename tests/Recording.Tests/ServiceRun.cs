/*
 * Sets up one run of the scoring service for the recording tests and tears it down again. The
 * constructor finds the solution folder by walking up from the test binaries and copies the
 * service's data JSON files into a temporary Root, leaving out the *State.json files. It then
 * writes appsettings.json with a free port, writes a settings profile, and starts the camera
 * script, the FsmStandIn program and the service, each with HOME set to Root. Finally it waits
 * until the service answers and has taken the FSM's event. The remaining methods wrap HTTP calls,
 * FSM pushes, profile edits, polling and the /proc lookup of ffmpeg children, and Dispose stops
 * every started process and deletes Root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using Shared;
using Xunit;

namespace Recording.Tests
{
    /// <summary>
    /// One isolated run of the built scoring service for the recording tests: its own temp working
    /// folder and HOME (so its own settings profile), free loopback ports, the camera stand-in
    /// (stubs/camera/camera.sh) and the FSM stand-in (stubs/FsmStandIn with its fsm.json).
    /// </summary>
    public sealed class ServiceRun : IDisposable
    {
        /// <summary>
        /// Every process started by Start, in start order; Dispose stops each of them.
        /// </summary>
        private readonly List<Process> _processes = new();
        /// <summary>
        /// Talks to the FsmStandIn control API (/state and /push) rather than to the service.
        /// </summary>
        private readonly HttpClient _fsm;

        /// <summary>
        /// A new GUID per run keeps the folders of parallel or earlier runs apart.
        /// </summary>
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "recording-tests-" + Guid.NewGuid().ToString("N"));
        public string Video => Path.Combine(Root, "video");
        public string Export => Path.Combine(Root, "export");
        public HttpClient Http { get; }
        public Process Service { get; }
        public JsonNode FsmEvent { get; }
        private string ProfilePath { get; }

        public ServiceRun()
        {
            // Trimming the slash makes Name the target framework and Parent.Name the
            // configuration, which are reused to find the other builds made with the same
            // configuration.
            var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/')); // tests/Recording.Tests/bin/<Configuration>/net10.0
            var repo = bin;
            while (!File.Exists(Path.Combine(repo.FullName, "DradeZa.FigureSkating.Scoring.sln")))
                repo = repo.Parent;
            var web = Path.Combine(repo.FullName, "DradeZa.FigureSkating.Scoring.WebService");
            var fsmBin = Path.Combine(repo.FullName, "stubs", "FsmStandIn", "bin", bin.Parent.Name, bin.Name);

            Directory.CreateDirectory(Path.Combine(Root, "data"));
            // State files such as recordingState.json are skipped, so the service starts without
            // earlier recording state.
            foreach (var file in Directory.GetFiles(Path.Combine(web, "data"), "*.json").Where(f => !f.EndsWith("State.json")))
                File.Copy(file, Path.Combine(Root, "data", Path.GetFileName(file)));
            int servicePort = TestEnvironment.FreePort(), fsmPort = TestEnvironment.FreePort(), cameraPort = TestEnvironment.FreePort(true);
            var appSettings = JsonNode.Parse(File.ReadAllText(Path.Combine(web, "appsettings.json")));
            appSettings["Host"]["Port"] = servicePort.ToString();
            File.WriteAllText(Path.Combine(Root, "appsettings.json"), appSettings.ToJsonString());
            // The tests rely on hlsTime 1 and addRecordingOffset 2000 from this profile, for
            // example the 2900 ms delay bound.
            ProfilePath = TestEnvironment.WriteProfile(Root, "DradeZa.FigureSkating.Scoring.WebService", appSettings["SportProfile"].ToString(), new Dictionary<string, string>
            {
                ["workingPath"] = Video, ["exportPath"] = Export, ["binPath"] = "/usr/bin", ["forceMinMaxPort"] = "false",
                ["streamUrl"] = $"udp://127.0.0.1:{cameraPort}", ["FsmAdress"] = "127.0.0.1", ["FsmPort"] = fsmPort.ToString(),
                ["autoExport"] = "true", ["autoTag"] = "true", ["hlsTime"] = "1", ["addRecordingOffset"] = "2000"
            });
            // The first event in fsm.json is the one the FsmStandIn serves and the one the tests
            // use.
            FsmEvent = JsonNode.Parse(File.ReadAllText(Path.Combine(fsmBin, "fsm.json")))["Events"][0];

            // The camera script and the FsmStandIn are started before the service, and all three
            // are recorded in _processes.
            Start("sh", Path.Combine(repo.FullName, "stubs", "camera", "camera.sh"), cameraPort.ToString());
            Start("dotnet", Path.Combine(fsmBin, "FsmStandIn.dll"), "--port", fsmPort.ToString());
            Service = Start("dotnet", Path.Combine(web, "bin", bin.Parent.Name, bin.Name, "DradeZa.FigureSkating.Scoring.WebService.dll"));
            Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{servicePort}") };
            _fsm = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{fsmPort}") };
            // If a wait fails, the constructor throws, so no fixture object exists for xUnit to
            // dispose; it therefore disposes itself before rethrowing.
            try
            {
                WaitFor(() => Http.GetAsync("/test").Result.IsSuccessStatusCode, 30, "the service answers /test");
                // The FSM state lists its connections, and a non-empty list means the service has
                // connected.
                WaitFor(() => FsmState()["Connections"].AsArray().Count > 0, 30, "the service connects to the FSM");
                // The FSM pushes the segment when the service connects; pushed again in case it came too early.
                Push($"SegmentChanged?segmentId={FsmEvent["Id"]}&isInitDevice=true");
                // Elements appear in the FSM state once the service has taken the event and
                // skater.
                WaitFor(() => FsmState()["Elements"].AsArray().Count > 0, 30, "the service takes the FSM's event and skater");
                Push("EnableFeatures");
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// All three go through Send, which asserts a success status and parses the body as JSON.
        /// </summary>
        public JsonNode Get(string path) => Send(HttpMethod.Get, path);
        public JsonNode Post(string path) => Send(HttpMethod.Post, path);
        public JsonNode Put(string path, string json) => Send(HttpMethod.Put, path, json);

        public JsonNode FsmState() => JsonNode.Parse(_fsm.GetStringAsync("/state").Result);

        /// <summary>Makes the FSM stand-in push an IScoringServer message to the service.</summary>
        public void Push(string message) => _fsm.PostAsync("/push/" + message, null).Result.EnsureSuccessStatusCode();

        /// <summary>The ffmpeg processes this service runs (children named ffmpeg).</summary>
        public int[] Recorders() => Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(id => id.All(char.IsDigit)).Where(id =>
        {
            // /proc/<pid>/stat reads like "1234 (ffmpeg) S 987 ...". The command name may contain
            // spaces or ')', so the last ')' ends it; after ") ", field 0 is the state and field 1
            // the parent pid, which must be the service's.
            try
            {
                var stat = File.ReadAllText($"/proc/{id}/stat");
                var close = stat.LastIndexOf(')');
                return stat[(stat.IndexOf('(') + 1)..close] == "ffmpeg" && stat[(close + 2)..].Split(' ')[1] == Service.Id.ToString();
            }
            catch (IOException)
            {
                return false;
            }
        }).Select(int.Parse).ToArray();

        /// <summary>Edits values in the settings profile file, as a person would while the service runs.</summary>
        public void SetSettings(params (string Name, string Value)[] settings)
        {
            var text = File.ReadAllText(ProfilePath);
            foreach (var (name, value) in settings)
                text = Regex.Replace(text, $@"(<name>{name}</name>\s*<value>)[^<]*(</value>)", m => m.Groups[1].Value + value + m.Groups[2].Value);
            File.WriteAllText(ProfilePath, text);
        }

        /// <summary>
        /// Polls every 200 ms. Other exceptions count as "not yet", but an XunitException (such as
        /// the one from WaitForRecording) ends the wait at once.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int seconds, string what)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (true)
            {
                try
                {
                    if (condition())
                        return;
                }
                catch (Exception exception) when (exception is not Xunit.Sdk.XunitException)
                {
                }
                // The condition is checked before the deadline, so it gets one last check after
                // the time is up before this assertion fails.
                Assert.True(DateTime.Now < end, "Timed out waiting until " + what);
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Waits while this service's ffmpeg runs: when it has ended (another service's start stops
        /// every ffmpeg), the try fails at once.
        /// </summary>
        public void WaitForRecording(Func<bool> condition, string what)
            => WaitFor(() => condition() || (Recorders().Length == 0 ? throw new Xunit.Sdk.XunitException("ffmpeg ended before " + what) : false), 45, what);

        /// <summary>Runs ffprobe (or another tool) and gives its output, or null when it fails.</summary>
        public static string Run(string file, params string[] args)
        {
            var info = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in args)
                info.ArgumentList.Add(arg);
            using var process = Process.Start(info);
            // Standard error is read in the background while standard output is read to the end,
            // so a full error pipe cannot block the tool.
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode == 0 ? output : null;
        }

        public void Dispose()
        {
            // The null checks matter when Dispose runs from the constructor's catch before the
            // clients were created.
            Http?.Dispose();
            _fsm?.Dispose();
            foreach (var process in _processes)
            {
                // camera.sh removes its temp folder on SIGTERM; the others go with their whole
                // tree (the service with its ffmpeg children).
                if (process.StartInfo.FileName == "sh")
                    Run("kill", "-TERM", process.Id.ToString());
                else
                    process.Kill(true);
                // A process still running after 3 s is killed with its whole tree.
                if (!process.WaitForExit(3000))
                    process.Kill(true);
            }
            try
            {
                // A failed delete of the temporary folder is ignored, so Dispose still completes.
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }

        private JsonNode Send(HttpMethod method, string path, string json = null)
        {
            using var request = new HttpRequestMessage(method, path);
            if (json != null)
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = Http.SendAsync(request).Result;
            var body = response.Content.ReadAsStringAsync().Result;
            // The failure message names the method, path, status code and body, so a rejected
            // request shows why.
            Assert.True(response.IsSuccessStatusCode, $"{method} {path}: {(int)response.StatusCode} {body}");
            return JsonNode.Parse(body);
        }

        private Process Start(string file, params string[] args)
        {
            // With Root as the working directory, the service reads the appsettings.json and data
            // folder copied there.
            var info = new ProcessStartInfo(file) { WorkingDirectory = Root, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in args)
                info.ArgumentList.Add(arg);
            // HOME points to Root, so the service reads the settings profile written for this run.
            info.Environment["HOME"] = Root;
            var process = Process.Start(info);
            // Reading both redirected streams asynchronously keeps their pipes drained, so a
            // chatty child does not block on a full buffer.
            process.OutputDataReceived += (_, _) => { };
            process.ErrorDataReceived += (_, _) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            _processes.Add(process);
            return process;
        }
    }

    /// <summary>
    /// Prop finds a property by name whatever its letter case; when none matches, FirstOrDefault
    /// gives a default pair, so the result is null.
    /// </summary>
    internal static class JsonNodeExtensions
    {
        /// <summary>A property by name in any letter case (the service writes camelCase).</summary>
        public static JsonNode Prop(this JsonNode node, string name)
            => node.AsObject().FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
    }
}
