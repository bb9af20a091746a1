using System;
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
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Shared;
using Xunit;

namespace Fsm.Tests
{
    /// <summary>
    /// One run of the built scoring service (its own temp folder as working folder and HOME, so its own
    /// settings profile and data/, on a free loopback port) with the FSM stand-in (stubs/FsmStandIn, its
    /// fsm.json, another free port) and SignalR clients connected as the judges' app connects them.
    /// </summary>
    public sealed class Rig : IAsyncDisposable
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
        private static readonly DirectoryInfo Bin = new(AppContext.BaseDirectory.TrimEnd('/')); // tests/Fsm.Tests/bin/<Configuration>/net10.0
        private static readonly string Repo = FindRepo();
        private readonly List<HubConnection> _connections = new();
        private readonly bool _hotBackup;
        private Process _service, _fsm;

        public string Dir { get; } = Directory.CreateTempSubdirectory("fsm-tests-").FullName;
        public int Port { get; } = TestEnvironment.FreePort();
        public int FsmPort { get; } = TestEnvironment.FreePort();

        /// <param name="hotBackup">The stand-in permits the FSM hot backup (so FSM B may stay connected).</param>
        public Rig(bool hotBackup = false)
        {
            _hotBackup = hotBackup;
            File.WriteAllText(Path.Combine(Dir, "appsettings.json"),
                $$"""{"Host":{"Protocol":"http","IpAddress":"127.0.0.1","Port":"{{Port}}"},"SportProfile":"PRODUCTION"}""");
            WriteProfile(false);
        }

        /// <summary>The settings profile with FSM A (and B when asked) at the stand-in; the configuration library adds the other settings.</summary>
        public void WriteProfile(bool fsmB)
        {
            var settings = new Dictionary<string, string> { ["FsmAdress"] = "127.0.0.1", ["FsmPort"] = FsmPort.ToString() };
            if (fsmB)
            {
                settings["FsmAdressB"] = "127.0.0.1";
                settings["FsmPortB"] = FsmPort.ToString();
            }
            TestEnvironment.WriteProfile(Dir, "DradeZa.FigureSkating.Scoring.WebService", "PRODUCTION", settings);
        }

        private static string FindRepo()
        {
            var dir = Bin;
            while (!File.Exists(Path.Combine(dir.FullName, "DradeZa.FigureSkating.Scoring.sln")))
                dir = dir.Parent;
            return dir.FullName;
        }

        private Process Start(string dll, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = Dir, RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(dll);
            foreach (var arg in args)
                info.ArgumentList.Add(arg);
            info.Environment["HOME"] = Dir;
            var process = Process.Start(info)!;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        private static void Stop(Process process)
        {
            if (process == null)
                return;
            if (!process.HasExited)
                process.Kill(true);
            process.WaitForExit();
            process.Dispose();
        }

        public void StartFsm()
        {
            var fsmBin = Path.Combine(Repo, "stubs/FsmStandIn/bin", Bin.Parent!.Name, Bin.Name);
            var data = JsonNode.Parse(File.ReadAllText(Path.Combine(fsmBin, "fsm.json")))!;
            data["Features"]!["FSM"] = _hotBackup;
            File.WriteAllText(Path.Combine(Dir, "fsm.json"), data.ToJsonString());
            _fsm = Start(Path.Combine(fsmBin, "FsmStandIn.dll"), "--port", FsmPort.ToString(), "--data", Path.Combine(Dir, "fsm.json"));
        }

        public void StopFsm()
        {
            Stop(_fsm);
            _fsm = null;
        }

        public async Task StartService()
        {
            _service = Start(Path.Combine(Repo, "DradeZa.FigureSkating.Scoring.WebService/bin", Bin.Parent!.Name, Bin.Name, "DradeZa.FigureSkating.Scoring.WebService.dll"));
            await Until(() => Http.GetAsync($"http://127.0.0.1:{Port}/test").Result.IsSuccessStatusCode, "the service answers");
        }

        public void StopService()
        {
            Stop(_service);
            _service = null;
        }

        /// <summary>A client of /scoringhub?client=name (no name: no client argument), or of /statushub for "status".</summary>
        public async Task<Client> Connect(string name)
        {
            var url = $"http://127.0.0.1:{Port}" + (name == "status" ? "/statushub" : name == null ? "/scoringhub" : "/scoringhub?client=" + name);
            var client = new Client(new HubConnectionBuilder().WithUrl(url).Build(), name == "status"
                ? "StatusUpdate ConnectionStatusUpdate"
                : "ClientStateUpdate RecordingStateUpdate JudgeScoreStateUpdate PanelStateUpdate ElementGroupsUpdate CustomLayoutUpdate ForceAction " +
                  "HelpResolved:0 HideScreen:2 HurryUp:0 LockScreen Message RunningTime SecondHalfChanged SkaterChanged:0 ReloadScreen:0 ReloadVideo:0");
            _connections.Add(client.Connection);
            await client.Connection.StartAsync();
            return client;
        }

        private async Task<string> Send(HttpMethod method, int port, string path, string json)
        {
            var request = new HttpRequestMessage(method, $"http://127.0.0.1:{port}{path}");
            if (json != null)
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await Http.SendAsync(request);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>Calls a route of the service; its answer must say OK.</summary>
        public async Task Route(HttpMethod method, string path, string json = null) =>
            Assert.Contains("\"statusCode\":200", await Send(method, Port, path, json));

        /// <summary>The FSM stand-in pushes an IScoringServer message to the service.</summary>
        public Task Push(string message, string json = null) => Send(HttpMethod.Post, FsmPort, "/push/" + message, json);

        /// <summary>What the FSM stand-in holds (GET /state).</summary>
        public JsonElement FsmState() => JsonDocument.Parse(Send(HttpMethod.Get, FsmPort, "/state", null).Result).RootElement;

        public string DataFile(string name) => File.Exists(Path.Combine(Dir, "data", name)) ? File.ReadAllText(Path.Combine(Dir, "data", name)) : "";

        /// <summary>Waits until probe gives a value other than default (false, null); exceptions count as not yet.</summary>
        public static async Task<T> Until<T>(Func<T> probe, string what, int seconds = 30)
        {
            for (var end = DateTime.Now.AddSeconds(seconds); ; await Task.Delay(100))
            {
                try
                {
                    var value = probe();
                    if (!EqualityComparer<T>.Default.Equals(value, default))
                        return value;
                }
                catch (Exception exception) when (exception is not Xunit.Sdk.XunitException)
                {
                }
                Assert.True(DateTime.Now < end, "Timed out waiting until " + what);
            }
        }

        public async ValueTask DisposeAsync()
        {
            foreach (var connection in _connections)
                await connection.DisposeAsync();
            StopService();
            StopFsm();
            try
            {
                Directory.Delete(Dir, true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>A SignalR client that records every message it receives, with its arguments as JSON.</summary>
    public sealed class Client
    {
        private readonly List<(string Method, JsonElement[] Args)> _got = new();

        public HubConnection Connection { get; }

        /// <param name="messages">Message names, each with ":n" when it has n arguments other than one.</param>
        public Client(HubConnection connection, string messages)
        {
            Connection = connection;
            foreach (var message in messages.Split(' ').Select(m => m.Split(':')))
                connection.On(message[0], Enumerable.Repeat(typeof(object), message.Length > 1 ? int.Parse(message[1]) : 1).ToArray(), args =>
                {
                    lock (_got)
                        _got.Add((message[0], args.Select(arg => arg is JsonElement json ? json : default).ToArray()));
                    return Task.CompletedTask;
                });
        }

        public string[] Methods()
        {
            lock (_got)
                return _got.Select(m => m.Method).ToArray();
        }

        /// <summary>Waits until no message has come for half a second.</summary>
        public async Task Settle()
        {
            for (var count = -1; count != Methods().Length; await Task.Delay(500))
                count = Methods().Length;
        }

        public void Clear()
        {
            lock (_got)
                _got.Clear();
        }

        /// <summary>Waits for a message (received since the last Clear) whose arguments match.</summary>
        public Task<JsonElement[]> WaitFor(string method, Func<JsonElement[], bool> match = null, int seconds = 30) => Rig.Until(() =>
        {
            lock (_got)
                return _got.LastOrDefault(m => m.Method == method && (match == null || match(m.Args))).Args;
        }, $"a client gets {method}", seconds);
    }

    public static class JsonExtensions
    {
        /// <summary>The value at a dotted path of property names and array indexes, as text.</summary>
        public static string At(this JsonElement element, string path)
        {
            foreach (var key in path.Split('.'))
                element = element.ValueKind == JsonValueKind.Array ? element[int.Parse(key)] : element.GetProperty(key);
            return element.ValueKind == JsonValueKind.String ? element.GetString() : element.GetRawText();
        }
    }
}
