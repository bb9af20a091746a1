/*
 * Runs the scoring service end to end against an FSM program: each test builds a Rig, starts the
 * FSM and the service, connects hub clients under client names, and drives them through admin,
 * judge and expert routes or through pushes from the FSM. Checks wait for hub messages on the
 * clients, read what the FSM recorded through FsmState, and read the files the service writes
 * through DataFile. Clear empties a client's list of received messages, so the next wait or
 * Methods check sees only what came after it. Several tests stop and restart the service without
 * the FSM to check that judgingState.json is loaded again.
 */
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace Fsm.Tests
{
    /// <summary>
    /// The jobs of the FSM connection, the scoring hub and the judge, expert and admin routes: the built
    /// service and the FSM stand-in run as programs, the clients connect as the judges' app does.
    /// </summary>
    public class FsmTests
    {
        /// <summary>
        /// Tests take competitor 101 being current as the sign that the event has been loaded.
        /// </summary>
        private static bool EventLoaded(JsonElement[] state) => state[0].At("currentCompetitor.id") == "101";

        [Fact]
        public async Task Job1_ConnectsToTheFsm_ShowsTheLossAndReconnects_AdminReconnectRebuilds_AndFsmBWhenSet()
        {
            // isConnected holds two flags, the first for the FSM and the second for FSM B, which
            // stays false until WriteProfile(fsmB: true) and a restart.
            await using var rig = new Rig(hotBackup: true);
            rig.StartFsm();
            await rig.StartService();
            var status = await rig.Connect("status");
            var judge = await rig.Connect("Judge1");
            await status.WaitFor("ConnectionStatusUpdate", s => s[0].At("isConnected") == "[true,false]");

            // Cleared so the next wait can only be met by an update sent after the FSM stops, not
            // by the earlier true one.
            status.Clear();
            rig.StopFsm();
            await status.WaitFor("ConnectionStatusUpdate", s => s[0].At("isConnected") == "[false,false]");
            status.Clear();
            rig.StartFsm();
            // Reconnecting after a loss is given a longer limit than the first connect.
            await status.WaitFor("ConnectionStatusUpdate", s => s[0].At("isConnected") == "[true,false]", 40);

            // Runs twice, so a reconnect that follows a reconnect also works.
            for (var i = 0; i < 2; i++)
            {
                // the stand-in lists a connection only after the service has seen it connected
                var before = await Rig.Until(() => rig.FsmState().At("Connections.0"), "the connection");
                await judge.Settle();
                // Clearing after the judge settles leaves only messages sent after the reconnect,
                // so the wait below proves the segment was loaded again.
                judge.Clear();
                await rig.Route(HttpMethod.Post, "/admin/reconnect");
                // The FSM's first connection entry differs once the service has dropped its
                // connection and opened a new one.
                await Rig.Until(() => rig.FsmState().At("Connections.0") != before, "a new connection");
                // the segment the stand-in pushes at once on connect is loaded again
                await judge.WaitFor("JudgeScoreStateUpdate", s => s[0].At("currentEvent.id") == "1");
            }

            rig.StopService();
            // Restarted with a profile that enables FSM B: both flags must turn true and the FSM
            // must list two connections.
            rig.WriteProfile(fsmB: true);
            await rig.StartService();
            status = await rig.Connect("status");
            await status.WaitFor("ConnectionStatusUpdate", s => s[0].At("isConnected") == "[true,true]");
            await Rig.Until(() => rig.FsmState().GetProperty("Connections").GetArrayLength() == 2, "both connections");
        }

        [Fact]
        public async Task Job2_SegmentChanged_LoadsTheEventForTheClients_AndCurrentSkaterChangedChangesTheCompetitor()
        {
            await using var rig = new Rig();
            rig.StartFsm();
            await rig.StartService();
            // loaded before any client connects: what the FSM pushed is kept for them
            await Rig.Until(() => rig.DataFile("judgingState.json").Contains("Anna Example"), "the event and competitor are loaded");
            var judge = await rig.Connect("Judge1");
            var expert = await rig.Connect("Expert1");
            var exam = await rig.Connect("Exam1");

            // Each role gets its own messages: the judge its client, recording and score states,
            // the expert the element groups, layout and score state, the exam client the score
            // state.
            await judge.WaitFor("ClientStateUpdate", s => s[0].At("judgeDetails.name") == "Judge 1");
            await judge.WaitFor("RecordingStateUpdate", s => s[0].At("currentEvent.startList.2.name") == "Clara Test" && s[0].GetProperty("elements").GetArrayLength() == 12);
            await judge.WaitFor("JudgeScoreStateUpdate", EventLoaded);
            await expert.WaitFor("ElementGroupsUpdate", s => s[0].At("0.name") == "Jumps" && s[0].GetArrayLength() == 4);
            await expert.WaitFor("CustomLayoutUpdate", s => s[0].At("layout.name") == "Stand-in layout");
            await expert.WaitFor("JudgeScoreStateUpdate", EventLoaded);
            await exam.WaitFor("JudgeScoreStateUpdate", EventLoaded);
            // The element types for singles are also written to the data folder.
            Assert.Contains("ChSq", rig.DataFile("elementTypes_Singles.json"));

            judge.Clear();
            expert.Clear();
            // The pushed skater id 2 shows up as competitor 102, Berta Sample, in both the score
            // and recording states.
            await rig.Push("CurrentSkaterChanged?skaterId=2");
            await judge.WaitFor("SkaterChanged");
            await expert.WaitFor("SkaterChanged");
            await judge.WaitFor("JudgeScoreStateUpdate", s => s[0].At("currentCompetitor.name") == "Berta Sample");
            await judge.WaitFor("RecordingStateUpdate", s => s[0].At("currentCompetitor.id") == "102");
        }

        [Fact]
        public async Task Job3_JudgeRoutes_ReachTheFsm_AnswerThatJudgeOnly_HelpShowsUntilResolved_AndTheStateIsRestored()
        {
            await using var rig = new Rig();
            rig.StartFsm();
            await rig.StartService();
            var status = await rig.Connect("status");
            var judge1 = await rig.Connect("Judge1");
            var judge2 = await rig.Connect("Judge2");
            await judge1.WaitFor("JudgeScoreStateUpdate", EventLoaded);
            await judge2.WaitFor("JudgeScoreStateUpdate", EventLoaded);
            // its own first state (ClientStateUpdate ... JudgeScoreStateUpdate) may come after the event's
            await Rig.Until(() => judge2.Methods().SkipWhile(m => m != "ClientStateUpdate").Contains("JudgeScoreStateUpdate"), "judge 2's first state");
            await judge2.Settle();
            judge2.Clear();

            // Routes for judge 1 of event 1's current competitor; each PUT must appear in judge
            // 1's score state and in the FSM's record, while judge 2, cleared above, gets no score
            // update at all.
            const string scores = "/events/1/currentcompetitor/judge/1/";
            await rig.Route(HttpMethod.Put, scores + "componentscores", """[{"Id":1,"JudgeId":1,"Score":8.5,"CompetitorId":101}]""");
            await judge1.WaitFor("JudgeScoreStateUpdate", s => s[0].At("componentScores.0.score") == "8.5");
            await rig.Route(HttpMethod.Put, scores + "elementgoes", """[{"Id":"0","JudgeId":1,"Score":3,"CompetitorId":101}]""");
            await judge1.WaitFor("JudgeScoreStateUpdate", s => s[0].At("elementGoes.0.score") == "3");
            await rig.Route(HttpMethod.Put, scores + "deductions", """[{"Id":12,"DeductionDtoId":12,"JudgeId":1,"Score":-1,"Count":1,"CompetitorId":101}]""");
            await judge1.WaitFor("JudgeScoreStateUpdate", s => s[0].At("deductions.0.deductionDtoId") == "12");
            await rig.Route(HttpMethod.Put, scores + "scores-confirmed?confirmed=true");
            await judge1.WaitFor("JudgeScoreStateUpdate", s => s[0].At("scoresConfirmed") == "true");
            var fsm = rig.FsmState();
            Assert.Equal("8.5", fsm.At("Components.0.Score"));
            Assert.Equal("3", fsm.At("ElementGoes.0.Score"));
            Assert.Equal("1", fsm.At("Deductions.0.JudgeId"));
            Assert.Equal("true", fsm.At("ScoresConfirmed.1"));
            Assert.DoesNotContain("JudgeScoreStateUpdate", judge2.Methods());

            // Judge 2's help flag is found by its order in the judges list of a status update.
            bool Help(JsonElement[] s, bool help) => s[0].GetProperty("judges").EnumerateArray().Any(j => j.At("order") == "2" && j.At("help") == (help ? "true" : "false"));
            // The help request reaches the FSM and sets judge 2's flag until the FSM pushes
            // HelpResolved, which goes to judge 2 and clears the flag.
            await rig.Route(HttpMethod.Post, "/events/1/judges/2/help");
            await status.WaitFor("StatusUpdate", s => Help(s, true));
            Assert.Equal("2", rig.FsmState().At("HelpRequests.0"));
            status.Clear();
            await rig.Push("HelpResolved?judgeId=2");
            await judge2.WaitFor("HelpResolved");
            await status.WaitFor("StatusUpdate", s => Help(s, false));

            // written to data/judgingState.json and restored at the next start (without the FSM)
            // (the writes are debounced: a slow run may write the marks before the confirmation)
            await Rig.Until(() => rig.DataFile("judgingState.json") is var state && state.Contains("8.5") && state.Contains("\"ScoresConfirmed\": true"), "the judging state is written");
            rig.StopService();
            // With the FSM stopped too, what judge 1 sees after the restart can only come from the
            // saved file.
            rig.StopFsm();
            await rig.StartService();
            judge1 = await rig.Connect("Judge1");
            await judge1.WaitFor("JudgeScoreStateUpdate", s => s[0].At("componentScores.0.score") == "8.5" && s[0].At("scoresConfirmed") == "true");
        }

        [Fact]
        public async Task Job4_ExpertRoutes_ReachTheFsmAndTheTechPanel_AndTheExpertDeductionsAreRestored()
        {
            await using var rig = new Rig();
            rig.StartFsm();
            await rig.StartService();
            var expert = await rig.Connect("Expert1");
            await expert.WaitFor("JudgeScoreStateUpdate", EventLoaded);

            // JudgeId -1 marks a deduction from the expert; FallIn 2 is the fall count.
            await rig.Route(HttpMethod.Put, "/events/1/currentcompetitor/expert/deductions", """[{"Id":10,"DeductionDtoId":10,"JudgeId":-1,"FallIn":2,"CompetitorId":101}]""");
            // the FSM counts minus one a fall
            await expert.WaitFor("JudgeScoreStateUpdate", s => s[0].At("deductions.0.score") == "-2");
            // The panel status goes to the FSM and comes back to the expert as PanelStateUpdate.
            await rig.Route(HttpMethod.Put, "/events/1/currentcompetitor/expert/panelstatus", """{"ElementsAuthorized":true,"VarietyBonus":1.5}""");
            await expert.WaitFor("PanelStateUpdate", s => s[0].At("elementsAuthorized") == "true" && s[0].At("varietyBonus") == "1.5");
            var fsm = rig.FsmState();
            Assert.Equal("-1", fsm.At("Deductions.0.JudgeId"));
            Assert.Equal("true", fsm.At("PanelState.ElementsAuthorized"));

            await Rig.Until(() => rig.DataFile("judgingState.json").Contains("\"FallIn\": 2"), "the judging state is written");
            rig.StopService();
            // As in the judge test, the FSM stays down so the restored deduction can only come
            // from the saved file.
            rig.StopFsm();
            await rig.StartService();
            expert = await rig.Connect("Expert1");
            await expert.WaitFor("JudgeScoreStateUpdate", s => s[0].At("deductions.0.score") == "-2");
        }

        [Fact]
        public async Task Job5_FsmScreenCommands_ReachTheRightClients()
        {
            await using var rig = new Rig();
            rig.StartFsm();
            await rig.StartService();
            var names = new[] { "Judge1", "Judge2", "Expert1", "Cutter1", "Exam1" };
            var clients = new System.Collections.Generic.Dictionary<string, Client>();
            foreach (var name in names)
                clients[name] = await rig.Connect(name);
            await clients["Judge1"].WaitFor("JudgeScoreStateUpdate", EventLoaded);

            (string Push, string Message, string To)[] cases =
            [
                ("", "CustomLayoutUpdate", "Expert1"),
                ("HurryUp?judgeId=1", "HurryUp", "Judge1"),
                ("HurryUpAll", "HurryUp", "all"),
                ("LockScreen?judgeId=2&isLocked=true", "LockScreen", "Judge2"),
                ("LockScreenAll?isLocked=true", "LockScreen", "all"),
                ("HideScreen?isBackup=false&judgeId=1&isHidden=true", "HideScreen", "Judge1"),
                ("HideScreenAll?isBackup=true&isHidden=true", "HideScreen", "all"),
                ("FreeTextMessage?judgeId=2&message=hi", "Message", "Judge2"),
                ("RunningTime?time=1:23", "RunningTime", "all"),
                ("SecondHalfChanged?isSecondHalf=true", "SecondHalfChanged", "Expert1"),
                ("HelpResolved?judgeId=1", "HelpResolved", "Judge1"),
                ("AllOfficials", "ForceAction", "all"),
                ("SingleOfficial", "ForceAction", "Judge2"),
                ("AllJudges", "ForceAction", "Judge1 Judge2"),
                ("TechnicalPanel", "ForceAction", "Expert1"),
                ("Cutter", "ForceAction", "Cutter1"),
                ("Exam", "ForceAction", "Exam1"),
            ];
            // Each case is a push, the hub method expected and who must get it: one name, names
            // split by spaces, or all. The first case pushes nothing and checks the
            // CustomLayoutUpdate the expert got on connecting.
            foreach (var (push, message, to) in cases)
            {
                if (message == "ForceAction")
                    await rig.Push("ForceAction", $$$"""{"action":{"ActionType":"CheckElements"},"sendTo":{"Group":"{{{push}}}","JudgeId":2}}""");
                else if (push != "")
                    await rig.Push(push);
                var receivers = to == "all" ? names : to.Split(' ');
                foreach (var name in receivers)
                    await clients[name].WaitFor(message);
                // Once the receivers have the message, 300 ms more gives a wrong delivery time to
                // arrive before the other clients are checked.
                await Task.Delay(300);
                foreach (var name in names.Except(receivers))
                    Assert.False(clients[name].Methods().Contains(message), $"{name} got {message} for {push}");
                // Cleared so each case is judged only by its own messages.
                foreach (var client in clients.Values)
                    client.Clear();
            }
        }

        [Fact]
        public async Task Job6_ReloadScreenAllAndReloadVideoAll_ReachEveryValidClient()
        {
            await using var rig = new Rig();
            // No FSM is started; the reload routes need only the service.
            await rig.StartService();
            var judge = await rig.Connect("Judge1");
            var cutter = await rig.Connect("Cutter1");
            // A client name the service does not know gets only ClientStateUpdate and none of the
            // reload messages.
            var unknown = await rig.Connect("Nobody1");
            await unknown.WaitFor("ClientStateUpdate");
            foreach (var message in new[] { "ReloadScreen", "ReloadVideo" })
            {
                // The route is built from the message name, so ReloadScreen calls
                // /admin/reloadscreenall.
                await rig.Route(HttpMethod.Post, $"/admin/{message.ToLowerInvariant()}all");
                await judge.WaitFor(message);
                await cutter.WaitFor(message);
            }
            await Task.Delay(300);
            Assert.Equal(["ClientStateUpdate"], unknown.Methods());
        }

        [Fact]
        public async Task Job7_ClientsWithNoOrAnUnknownNameOrTwice_AreListedWithTheirError_GetNoData_AndTheOthersGoOn()
        {
            await using var rig = new Rig();
            rig.StartFsm();
            await rig.StartService();
            var status = await rig.Connect("status");
            var judge = await rig.Connect("Judge1");
            await judge.WaitFor("JudgeScoreStateUpdate", EventLoaded);
            // Refused: no name, an unknown name, and Judge1 a second time.
            var refused = new[] { await rig.Connect(null), await rig.Connect("Foo"), await rig.Connect("Judge1") };

            // The status lists every client with its code and text: a null name shows as empty,
            // the first Judge1 stays OK and the second gets the duplicate error.
            await status.WaitFor("StatusUpdate", s => s[0].GetProperty("clients").EnumerateArray()
                .Select(c => $"{c.At("client")}|{c.At("statusCode")}|{c.At("statusText")}").ToHashSet().SetEquals(
                    ["|Error|Client ID: not implemented.", "Foo|Error|Client ID:Foo not implemented.",
                     "Judge1|Error|Client with ID:Judge1 already connected.", "Judge1|OK|"]));
            foreach (var client in refused)
                await client.WaitFor("ClientStateUpdate", s => s[0].At("statusCode") == "Error");

            // The refused clients stay connected but receive nothing beyond their error state,
            // while judge 1 still gets its scores and the lock.
            await rig.Route(HttpMethod.Put, "/events/1/currentcompetitor/judge/1/componentscores", """[{"Id":1,"JudgeId":1,"Score":9,"CompetitorId":101}]""");
            await judge.WaitFor("JudgeScoreStateUpdate", s => s[0].At("componentScores.0.score") == "9");
            await rig.Push("LockScreenAll?isLocked=true");
            await judge.WaitFor("LockScreen");
            await Task.Delay(300);
            foreach (var client in refused)
            {
                Assert.Equal(["ClientStateUpdate"], client.Methods());
                Assert.Equal(HubConnectionState.Connected, client.Connection.State);
            }
        }
    }
}
