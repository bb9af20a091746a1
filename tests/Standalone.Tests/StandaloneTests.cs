/*
 * Runs the scoring service end to end in standalone mode, with no FSM. Each test first calls
 * Start, which writes appsettings.json and a settings profile into the temp folder and starts the
 * real host. It then opens judges' screens with Connect, calls HTTP routes with Send, and uses Got
 * to wait for the hub messages those calls cause. Connect stores every message in a list that
 * SignalR callbacks fill and Got polls, both under a lock on that list. Send returns the
 * statusCode from the ServerResponse body, which can be 403 even when the HTTP answer itself
 * succeeded. Dispose closes the hub connections before the base class stops the host and deletes
 * the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using DradeZa.FigureSkating.Scoring.WebService;
using DradeZa.FigureSkating.Scoring.WebService.Standalone;
using DradeZa.FigureSkating.Scoring.WebService.State.Interfaces;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Shared;
using Xunit;

// The current folder, $HOME and the service's static state are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Standalone.Tests
{
    /// <summary>
    /// Standalone mode, no FSM: the real service hosted in-process on a free loopback port, in a temp
    /// folder (also $HOME) with a copy of the web service's data/ and a settings profile that sets standaloneMode.
    /// Judges' screens are SignalR clients of /scoringhub?client=JudgeN (Expert1: the technical panel).
    /// </summary>
    public sealed class StandaloneTests : InProcessServiceTest
    {
        /// <summary>
        /// Route prefix for judge 1 on the current competitor of event 26; the tests add
        /// componentscores, elementgoes, deductions or scores-confirmed to it.
        /// </summary>
        private const string Judge1 = "/events/26/currentcompetitor/judge/1/";
        /// <summary>
        /// Element 0 of recording 26. The tests use the trailing false when the cutter names an
        /// element, and the /true variant of this route when an element is verified.
        /// </summary>
        private const string Element0 = "/events/26/recordings/26/elements/0/false";
        /// <summary>
        /// Every connection opened by Connect, so that Dispose can close them while the host is
        /// still up.
        /// </summary>
        private readonly List<HubConnection> _connections = new();

        public StandaloneTests() : base("standalone-tests-")
        {
            var repo = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(repo.FullName, "DradeZa.FigureSkating.Scoring.sln")))
                repo = repo.Parent;
            Directory.CreateDirectory(Path.Combine(_dir.FullName, "data"));
            foreach (var file in Directory.GetFiles(Path.Combine(repo.FullName, "DradeZa.FigureSkating.Scoring.WebService/data"), "*.json").Where(f => !f.EndsWith("State.json")))
                File.Copy(file, Path.Combine(_dir.FullName, "data", Path.GetFileName(file)));
        }

        /// <summary>
        /// Each connection is disposed and waited on before base.Dispose stops the host, so the
        /// clients close while the server still answers.
        /// </summary>
        public override void Dispose()
        {
            foreach (var connection in _connections)
                connection.DisposeAsync().AsTask().Wait();
            base.Dispose();
        }

        /// <summary>
        /// The profile holds only what matters here (the configuration library adds the other settings
        /// with their defaults); FsmPort is a free port, so no FSM is reached.
        /// </summary>
        private async Task Start(bool standalone = true)
        {
            File.WriteAllText(Path.Combine(_dir.FullName, "appsettings.json"),
                $$"""{"Host":{"Protocol":"http","IpAddress":"127.0.0.1","Port":"{{_port}}"},"SportProfile":"PRODUCTION"}""");
            // Kept under the entry assembly's name: the test host here, the service's own name when it runs.
            var app = Assembly.GetEntryAssembly()!.GetName().Name;
            // bool.ToString gives "True" or "False", so it is lowered to "true" or "false".
            // FsmPort gets a port that FreePort bound and released again, so nothing listens
            // there.
            TestEnvironment.WriteProfile(_dir.FullName, app, "PRODUCTION", new Dictionary<string, string>
            {
                ["standaloneMode"] = standalone.ToString().ToLower(), ["FsmPort"] = TestEnvironment.FreePort().ToString()
            });
            // Both files must exist first, because StartHostInFolder switches into the temp folder
            // and builds the host from there.
            await StartHostInFolder();
        }

        /// <summary>A screen on the scoring hub; it keeps every message it gets, by name.</summary>
        private async Task<List<(string Name, JsonElement Arg)>> Connect(string client)
        {
            // Filled by SignalR callback threads and read by Got's polling loop. Every access
            // locks on the list itself, including the Clear in the reset test.
            var got = new List<(string Name, JsonElement Arg)>();
            // The client query names the screen, for example Judge1 or Expert1 (the technical
            // panel).
            var connection = new HubConnectionBuilder().WithUrl($"http://127.0.0.1:{_port}/scoringhub?client={client}").Build();
            // The four state messages each carry one JSON argument, kept as a JsonElement so that
            // tests read it by property name. HelpResolved has no argument, so a default element
            // is stored in its place.
            foreach (var name in new[] { "ClientStateUpdate", "RecordingStateUpdate", "JudgeScoreStateUpdate", "ElementGroupsUpdate" })
                connection.On<JsonElement>(name, arg => { lock (got) got.Add((name, arg)); });
            connection.On("HelpResolved", () => { lock (got) got.Add(("HelpResolved", default)); });
            _connections.Add(connection);
            // The handlers are registered before StartAsync, so messages that arrive just after
            // the connection opens are recorded too.
            await connection.StartAsync();
            return got;
        }

        /// <summary>Waits until the client has got a message of that name that matches, and gives it.</summary>
        private static async Task<JsonElement> Got(List<(string Name, JsonElement Arg)> got, string name, Func<JsonElement, bool> match = null)
        {
            // Polls every 100 ms for up to 20 s. Enumerable.Reverse yields a reversed sequence
            // without changing the list, unlike List.Reverse, so the newest matching message is
            // returned.
            for (var end = DateTime.Now.AddSeconds(20); ; await Task.Delay(100))
            {
                lock (got)
                    foreach (var message in Enumerable.Reverse(got).Where(m => m.Name == name))
                        if (match == null || match(message.Arg))
                            return message.Arg;
                // The loop ends either by returning a match or by this assertion failing on the
                // first pass after the 20 s deadline.
                Assert.True(DateTime.Now < end, $"no matching {name}");
            }
        }

        /// <summary>Calls a route and gives the status code of its ServerResponse.</summary>
        private async Task<int> Send(HttpMethod method, string path, string json = null)
        {
            // With json left null the request has no body, as for the help POST and the
            // scores-confirmed PUT.
            using var request = new HttpRequestMessage(method, $"http://127.0.0.1:{_port}{path}");
            if (json != null)
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await Http.SendAsync(request);
            // A non-2xx HTTP answer fails the test, with the response body as the message.
            Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
            // The body is read a second time here. SendAsync buffers the content by default, so
            // both reads see the same text.
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("statusCode").GetInt32();
        }

        /// <summary>
        /// Returns element 0 of the named array. It throws if the property is missing or the array
        /// is empty.
        /// </summary>
        private static JsonElement First(JsonElement state, string list) => state.GetProperty(list)[0];

        [Fact]
        public async Task Start_LoadsTheTemplateEventAndADemoCompetitor_JudgesGetTheirStateAndElementGroups()
        {
            // Checks the startup state: Judge 1 gets an OK client state, and the demo event and
            // competitor arrive with ten elements.
            await Start();
            var judge = await Connect("Judge1");
            var expert = await Connect("Expert1");

            var client = await Got(judge, "ClientStateUpdate");
            Assert.Equal("OK", client.GetProperty("statusCode").GetString());
            Assert.Equal("Judge 1", client.GetProperty("judgeDetails").GetProperty("name").GetString());
            var recording = await Got(judge, "RecordingStateUpdate");
            Assert.Equal("Senior Ice Dance Free Dance", recording.GetProperty("currentEvent").GetProperty("name").GetString());
            Assert.Equal("Demo Couple", recording.GetProperty("currentCompetitor").GetProperty("name").GetString());
            Assert.Equal(10, recording.GetProperty("elements").GetArrayLength());
            Assert.Equal(26, (await Got(judge, "JudgeScoreStateUpdate")).GetProperty("currentCompetitor").GetProperty("id").GetInt32());
            // The match skips any ElementGroupsUpdate that does not have five groups, then checks
            // that the first group is Lifts.
            Assert.Equal("Lifts", (await Got(expert, "ElementGroupsUpdate", g => g.GetArrayLength() == 5))[0].GetProperty("name").GetString());
        }

        [Fact]
        public async Task JudgeAndCutterRoutes_AreAnsweredWithoutTheFsm()
        {
            await Start();
            var judge = await Connect("Judge1");
            var expert = await Connect("Expert1");
            await Got(judge, "JudgeScoreStateUpdate");
            // Reads the judging state straight from the DI container, so the test can check
            // server-side data that the messages do not show.
            var judging = _host.Services.GetRequiredService<IJudgingState>().Item;

            // Without an FSM, a help request is resolved at once: the judge gets HelpResolved and
            // the judge's Help flag is back to false.
            Assert.Equal(200, await Send(HttpMethod.Post, "/events/26/judges/1/help"));
            await Got(judge, "HelpResolved");
            Assert.False(judging.CurrentEvent.Judges.Single(j => j.Order == 1).Help);

            // The referee gives a time violation; the cutter names the first element, with a fall.
            await Send(HttpMethod.Put, "/events/26/currentcompetitor/judge/0/deductions", """[{"Id":11,"DeductionDtoId":11,"CompetitorId":26,"JudgeId":0,"Count":1}]""");
            // Names the first element StaLi4 with FallIn 1. The match waits for the element's
            // info1 to read F, and both names without level must drop the trailing 4.
            Assert.Equal(200, await Send(HttpMethod.Put, Element0, """{"Id":"0","Order":0,"Name":"StaLi4","FallIn":1}"""));
            var element = First(await Got(judge, "RecordingStateUpdate", r => First(r, "elements").GetProperty("info1").GetString() == "F"), "elements");
            Assert.Equal("StaLi", element.GetProperty("nameNoLevel").GetString());
            Assert.Equal("StaLi", element.GetProperty("nameNoLevelJudge").GetString());
            // The panel's fall is expected as deduction 10, with fallIn 1 and score -1.0.
            var falls = First(await Got(expert, "JudgeScoreStateUpdate", s => s.GetProperty("deductions").GetArrayLength() > 0), "deductions");
            Assert.Equal((10, 1, -1.0), (falls.GetProperty("id").GetInt32(), falls.GetProperty("fallIn").GetInt32(), falls.GetProperty("score").GetDouble()));
            // Verified under another name, the element is flagged as changed.
            await Send(HttpMethod.Put, "/events/26/recordings/26/elements/0/true", """{"Id":"0","Order":0,"Name":"CuLi3"}""");
            await Got(judge, "RecordingStateUpdate", r => First(r, "elements").GetProperty("hasChanged").GetBoolean());

            // Judge 1 sends a component score, a GOE of 2 for element 0 and deduction 12, then
            // confirms. The wait below needs scoresConfirmed to be true.
            await Send(HttpMethod.Put, Judge1 + "componentscores", """[{"Id":1,"CompetitorId":26,"JudgeId":1,"Score":8.5}]""");
            await Send(HttpMethod.Put, Judge1 + "elementgoes", """[{"Id":"0","CompetitorId":26,"JudgeId":1,"Score":2}]""");
            await Send(HttpMethod.Put, Judge1 + "deductions", """[{"Id":12,"DeductionDtoId":12,"CompetitorId":26,"JudgeId":1,"Count":1}]""");
            await Send(HttpMethod.Put, Judge1 + "scores-confirmed?confirmed=true");
            var scores = await Got(judge, "JudgeScoreStateUpdate", s => s.GetProperty("scoresConfirmed").GetBoolean());
            Assert.Equal(8.5, First(scores, "componentScores").GetProperty("score").GetDouble());
            Assert.Equal(2, First(scores, "elementGoes").GetProperty("score").GetInt32());
            Assert.Equal(12, First(scores, "deductions").GetProperty("id").GetInt32());
            // Each keeps its own deductions: the referee his, the panel its falls.
            Assert.Equal(11, judging.SingleJudge[0].Deductions.Single().Id);
            Assert.Equal(10, judging.Expert.Single().Id);
            // The cutter puts a new element in front: the judges' GOEs move along.
            var moved = string.Join(",", Enumerable.Range(0, 10).Select(i => $$"""{"Id":"{{i}}","Order":{{(i + 1) % 10}}}"""));
            // The reorder route answers 201 in the ServerResponse.
            Assert.Equal(201, await Send(HttpMethod.Put, "/events/26/recordings/26/elements", $"[{moved}]"));
            // Waits for two GOEs, the second holding the score 2 that was given before the
            // reorder.
            await Got(judge, "JudgeScoreStateUpdate", s => s.GetProperty("elementGoes").GetArrayLength() == 2 && s.GetProperty("elementGoes")[1].GetProperty("score").GetInt32() == 2);
        }

        [Fact]
        public async Task ResetCompetitor_ClearsScoresAndElements_SetSegment_LoadsTheTemplateWithItsLevelAndElementTypes()
        {
            await Start();
            var judge = await Connect("Judge1");
            await Got(judge, "JudgeScoreStateUpdate");
            // Sets a GOE and names element 0, then waits until both show, so the reset below has
            // something to clear.
            await Send(HttpMethod.Put, Judge1 + "elementgoes", """[{"Id":"0","CompetitorId":26,"JudgeId":1,"Score":2}]""");
            await Send(HttpMethod.Put, Element0, """{"Id":"0","Order":0,"Name":"StaLi4"}""");
            await Got(judge, "JudgeScoreStateUpdate", s => s.GetProperty("elementGoes").GetArrayLength() == 1);
            await Got(judge, "RecordingStateUpdate", r => First(r, "elements").GetProperty("name").GetString() == "StaLi4");

            // Cleared under the same lock, so the predicates after the reset only see messages
            // sent after it.
            lock (judge)
                judge.Clear();
            // After the reset the GOEs must be empty and the first element's name an empty string.
            Assert.Equal(200, await Send(HttpMethod.Post, "/standalone/resetcompetitor"));
            await Got(judge, "JudgeScoreStateUpdate", s => s.GetProperty("elementGoes").GetArrayLength() == 0);
            await Got(judge, "RecordingStateUpdate", r => First(r, "elements").GetProperty("name").GetString() == "");

            // The element-type table is static and process-wide. It is cleared here so the check
            // at the end shows that setsegment loaded the types again.
            ElementTypeExtension.ClearSkatingElements();
            Assert.Equal(200, await Send(HttpMethod.Post, "/standalone/setsegment/IceDance/RhythmDance/Junior"));
            // The event comes first, the demo competitor in a later update.
            var recording = await Got(judge, "RecordingStateUpdate", r => r.GetProperty("elements").GetArrayLength() == 5 && r.GetProperty("currentCompetitor").ValueKind == JsonValueKind.Object);
            Assert.Equal("Junior Ice Dance Rhythm Dance", recording.GetProperty("currentEvent").GetProperty("name").GetString());
            // The Junior Rhythm Dance template brings demo competitor 25 rather than 26.
            Assert.Equal(25, recording.GetProperty("currentCompetitor").GetProperty("id").GetInt32());
            Assert.True(ElementTypeExtension.IsSkatingElementType("SyTw", "T"));

            // A template saved from an FSM's ICEDANCE_FD segment (group Singles): a verify compares
            // with the blank elements of the new segment.
            var template = JsonNode.Parse(File.ReadAllText("data/segmentConf_IceDance_FreeDance.json"));
            template["SegmentConfiguration"]["CategoryType"] = "ICEDANCE_FD";
            File.WriteAllText("data/segmentConf_Singles_FreeDance.json", template.ToJsonString());
            Assert.Equal(200, await Send(HttpMethod.Post, "/standalone/setsegment/Singles/FreeDance/Senior"));
            await Send(HttpMethod.Put, "/events/26/recordings/26/elements/0/true", """{"Id":"0","Order":0,"Name":"CuLi3","FallIn":1}""");
            // Checking ValueKind rather than calling GetBoolean keeps the predicate from throwing
            // while the property is still null.
            await Got(judge, "RecordingStateUpdate", r => First(r, "elements").GetProperty("hasChangedJudgeIceDance").ValueKind == JsonValueKind.True);
        }

        /// <summary>
        /// Pure name-parsing checks; no host is started.
        /// </summary>
        [Fact]
        public void ElementNames_ARepeatedJumpIsNoCombination_ALevelIsCutOffOnly()
        {
            // A jump followed only by REP counts as no combination. The same name with a second
            // jump does count as a jump combination.
            Assert.False("3Lz+REP".IsJumpCombination());
            Assert.False("3Lz+REP".IsCombination());
            Assert.True("3Lz+2T+REP".IsJumpCombination());
            // Only the level digit is cut: FiDs3 becomes FiDs.
            Assert.Equal("FiDs", new NameFinder().GetNameWithoutErrorMarksAndLevel("FiDs3"));
        }

        [Fact]
        public async Task StandaloneRoutes_AreForbidden_WithStandaloneModeOff()
        {
            // With standaloneMode set to false, both routes still answer with an HTTP success, but
            // their ServerResponse carries 403.
            await Start(standalone: false);
            Assert.Equal(403, await Send(HttpMethod.Post, "/standalone/resetcompetitor"));
            Assert.Equal(403, await Send(HttpMethod.Post, "/standalone/setsegment/IceDance/RhythmDance/Junior"));
        }
    }
}
