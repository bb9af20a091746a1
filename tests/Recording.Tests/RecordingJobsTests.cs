/*
 * Drives the built scoring service through its HTTP API, using the shared ServiceRun fixture, and
 * checks what it produces. Results are checked in the video and export folders, in the list of
 * ffmpeg child processes, through ffprobe, and in the FSM program's state. Every test wraps its
 * steps in Job, which retries a failed try and sends a stop request after each try. The tests use
 * distinct event and competitor ids, so their folders under Video stay apart within the one
 * service run. Waits that need a running recording use WaitForRecording, so a recording ended from
 * outside fails the try at once.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using Xunit;
using Xunit.Abstractions;

namespace Recording.Tests
{
    /// <summary>
    /// The recording jobs of the service with Debian's ffmpeg, the camera stand-in and the FSM
    /// stand-in. Each test uses its own event/competitor folders of one service run.
    /// </summary>
    public class RecordingJobsTests : IClassFixture<ServiceRun>
    {
        /// <summary>
        /// Through IClassFixture, xUnit creates one ServiceRun for all tests of this class and
        /// disposes it after the last one.
        /// </summary>
        private readonly ServiceRun _run;
        private readonly ITestOutputHelper _output;

        public RecordingJobsTests(ServiceRun run, ITestOutputHelper output)
        {
            _run = run;
            _output = output;
        }

        [Fact]
        public void GlobalRecordingIsServedReportedRefusedTwiceAndStopped()
        {
            // The global recording of event 71 writes its HLS playlist and segments directly under
            // Video/71.
            var playlist = Path.Combine(_run.Video, "71", "stream.m3u8");
            Job(() =>
            {
                Assert.Equal("Global recording starting", (string)_run.Post("/events/71/recording/start").Prop("Message"));
                _run.WaitForRecording(() => Segments(playlist).Length >= 2, "two segments in " + playlist);
                // The service records the playlist's URL relative to the video folder, so
                // Video/71/stream.m3u8 appears as "/71/stream.m3u8".
                ServiceRun.WaitFor(() => (string)JsonNode.Parse(File.ReadAllText(Path.Combine(_run.Root, "data", "recordingState.json")))["GlobalPlaylistPath"] == "/71/stream.m3u8", 5, "the playlist's URL in the recording state");
                // The video folder is served under /VIDEO with the HLS MIME type, and the playlist
                // lists the first segment, stream0.ts.
                using (var served = _run.Http.GetAsync("/VIDEO/71/stream.m3u8").Result)
                {
                    Assert.Equal("application/x-mpegURL", served.Content.Headers.ContentType.MediaType);
                    Assert.Contains("stream0.ts", served.Content.ReadAsStringAsync().Result);
                }
                var status = _run.Get("/events/71/recording/status");
                // Prop returns null for a missing property, so a missing field makes the check
                // false and the failure message shows the whole status JSON.
                Assert.True(status.Prop("IsProcessRunning")?.GetValue<bool>() == true && status.Prop("FileCount")?.GetValue<int>() >= 2, "status " + status.ToJsonString());
                // A second start is refused while recording, and still exactly one ffmpeg child of
                // the service runs.
                Assert.Equal("Global recording already running", (string)_run.Post("/events/71/recording/start").Prop("Message"));
                Assert.Single(_run.Recorders());

                _run.Post("/events/71/recording/stop");
                ServiceRun.WaitFor(() => _run.Recorders().Length == 0, 10, "ffmpeg ends on stop");
                // An orderly stop lets ffmpeg finish the playlist with the HLS end tag
                // #EXT-X-ENDLIST.
                Assert.EndsWith("#EXT-X-ENDLIST", File.ReadAllText(playlist).Trim());
                Assert.Equal(false, _run.Get("/events/71/recording/status").Prop("IsProcessRunning")?.GetValue<bool>());

                // The recording is restarted to exercise force-stop, which must also end the
                // ffmpeg child.
                _run.Post("/events/71/recording/start");
                _run.WaitForRecording(() => Segments(playlist).Length >= 1, "the recording runs again");
                _run.Post("/events/71/recording/force-stop");
                ServiceRun.WaitFor(() => _run.Recorders().Length == 0, 10, "ffmpeg ends on force-stop");
                Assert.Equal(false, _run.Get("/events/71/recording/status").Prop("IsProcessRunning")?.GetValue<bool>());
            }, () => _run.Post("/events/71/recording/stop"));
        }

        [Fact]
        public void SkaterPlaylistHoldsTheSegmentsInBetweenAndWithoutRecordingRunsItsOwn()
        {
            var folder = Path.Combine(_run.Video, "72");
            // The skater recording of competitor 5 gets its own folder and PlayList.m3u8 inside
            // the event folder.
            var playlist = Path.Combine(folder, "5", "PlayList.m3u8");
            Job(() =>
            {
                _run.Post("/events/72/recording/start");
                _run.WaitForRecording(() => Segments(Path.Combine(folder, "stream.m3u8")).Length >= 1, "the recording runs");
                // Segment names that exist before the skater starts; none of them may end up in
                // the skater's playlist.
                var before = Directory.GetFiles(folder, "*.ts").Select(Path.GetFileName).ToArray();
                _run.Post("/events/72/recordings/5/start");
                _run.WaitForRecording(() => Segments(playlist).Length >= 3, "three segments in " + playlist);
                var time = _run.Get("/events/72/recordings/5/time");
                Assert.NotNull((string)time.Prop("StartTimePlsUtc"));
                Assert.True((int)time.Prop("DelayPlsInMilliseconds") > 0);
                _run.Post("/events/72/recordings/5/stop");
                _run.Post("/events/72/recording/stop");
                var entries = Segments(playlist);
                // Every playlist entry must exist as a file in the skater's folder, not only in
                // the event folder.
                Assert.All(entries, entry => Assert.True(File.Exists(Path.Combine(folder, "5", entry)), entry));
                Assert.Empty(entries.Select(Path.GetFileName).Intersect(before));
                // With hlsTime 1, each segment lasts about one second, so the probed duration must
                // be at least one second per segment, minus one.
                Assert.True(double.Parse(ServiceRun.Run("ffprobe", "-v", "error", "-show_entries", "format=duration", "-of", "csv=p=0", playlist)) >= entries.Length - 1);
            }, () => _run.Post("/events/72/recording/stop"));

            // Event 73 has no global recording, so starting competitor 6 has to run its own
            // ffmpeg, writing stream.m3u8 into the skater's folder.
            var skaterOnly = Path.Combine(_run.Video, "73", "6");
            Job(() =>
            {
                _run.Post("/events/73/recordings/6/start");
                _run.WaitForRecording(() => File.Exists(Path.Combine(skaterOnly, "stream.m3u8")), "a skater-only recording");
                // The start is dated back by hlsTime (1 s) and addRecordingOffset (2000 ms at start).
                Assert.True((int)_run.Get("/events/73/recordings/6/time").Prop("DelayPlsInMilliseconds") >= 2900);
                _run.WaitForRecording(() => Segments(Path.Combine(skaterOnly, "PlayList.m3u8")).Length >= 2, "the skater's playlist");
                Assert.Single(_run.Recorders());
                _run.Post("/events/73/recordings/6/stop");
                // Stopping the skater playlist also ends the ffmpeg it started.
                ServiceRun.WaitFor(() => _run.Recorders().Length == 0, 10, "the recording stops with the playlist");
                Assert.All(Segments(Path.Combine(skaterOnly, "PlayList.m3u8")), entry => Assert.True(File.Exists(Path.Combine(skaterOnly, entry)), entry));
            }, () => _run.Post("/events/73/recordings/6/stop"));
        }

        [Fact]
        public void CutterElementsAreStoredSentToTheFsmAndAutoTagged()
        {
            // The event id and current competitor come from the fsm.json that the FSM program
            // serves.
            var skater = $"/events/{_run.FsmEvent["Id"]}/recordings/{_run.FsmEvent["CurrentCompetitorId"]}";
            var autoTag = JsonNode.Parse(File.ReadAllText(Path.Combine(_run.Root, "data", "autoTag.json")));
            // The offset of element type "C" from autoTag.json, in seconds; it is multiplied by
            // 1000 below to compare with milliseconds.
            var comboOffset = (int)autoTag["ElementTypes"].AsArray().First(type => (string)type["TypeCode"] == "C")["Offset"];
            Job(() =>
            {
                // The response body carries a StatusCode field, which is 201 when the element list
                // is stored.
                Assert.Equal(201, (int)_run.Put(skater + "/elements", "[{\"Id\":\"2\",\"Order\":2,\"Name\":\"3F\"},{\"Id\":\"3\",\"Order\":3,\"Name\":\"2A\"}]").Prop("StatusCode"));
                _run.Post(skater + "/start");
                _run.WaitForRecording(() => File.Exists(Path.Combine(_run.Video, $"{_run.FsmEvent["Id"]}", $"{_run.FsmEvent["CurrentCompetitorId"]}", "stream.m3u8")), "the skater recording");
                // The recording must run 500 ms past the combination offset, so the auto-tagged
                // element fits inside what has been recorded.
                _run.WaitForRecording(() => (int)_run.Get(skater + "/time").Prop("DelayPlsInMilliseconds") > comboOffset * 1000 + 500, "the skater recording runs past the offset");
                _run.Put(skater + "/elements/0/false", "{\"Id\":\"0\",\"Order\":0,\"Name\":\"3Lz+3T\",\"ReviewState\":\"None\"}");
                _run.Post(skater + "/stop");

                JsonNode[] elements = null;
                // The condition keeps the last list it read in elements, and waits until the
                // "3Lz+3T" element has an End set.
                ServiceRun.WaitFor(() => (elements = _run.FsmState()["Elements"].AsArray().ToArray()).Any(e => (string)e["Name"] == "3Lz+3T" && e["End"] != null), 10, "the elements at the FSM");
                Assert.Equal(new[] { "3Lz+3T", "3F", "2A" }, new[] { "0", "2", "3" }.Select(id => (string)elements.First(e => (string)e["Id"] == id)["Name"]));
                var combo = elements.First(e => (string)e["Id"] == "0");
                Assert.True((decimal)combo["Start"] > 0);
                // The test expects the combination element "3Lz+3T" to be tagged with exactly the
                // type C offset as its length.
                Assert.Equal(comboOffset, (decimal)combo["End"] - (decimal)combo["Start"]);
            }, () => _run.Post(skater + "/stop"));
        }

        [Fact]
        public void AnAuthorizationFromTheFsmExportsTheClipWithTitleAndChapters()
        {
            var segment = _run.FsmEvent["SegmentConfiguration"];
            var competitor = _run.FsmEvent["StartList"].AsArray().First(c => (int)c["Id"] == (int)_run.FsmEvent["CurrentCompetitorId"]);
            var skater = $"/events/{_run.FsmEvent["Id"]}/recordings/{competitor["Id"]}";
            // For example, with start order 3 the clip is at Export/<short name>/<category>
            // <segment>/03 <name> <NOC>.mp4.
            var mp4 = Path.Combine(_run.Export, (string)segment["CompetitionShortName"], $"{segment["CategoryName"]} {segment["SegmentName"]}",
                $"{(int)competitor["StartOrder"]:00} {competitor["Name"]} {competitor["NocCode"]}.mp4");
            Job(() =>
            {
                // The reset is pushed before the recording and the authorization after the stop,
                // and that authorization is what the test expects to trigger the export.
                _run.Push("ResetElementsAuthorized");
                _run.Post(skater + "/start");
                // Waiting for stream1.ts means the skater recording has already written its second
                // segment.
                _run.WaitForRecording(() => File.Exists(Path.Combine(_run.Video, $"{_run.FsmEvent["Id"]}", $"{competitor["Id"]}", "stream1.ts")), "the skater recording");
                _run.Put(skater + "/elements/0/false", "{\"Id\":\"0\",\"Order\":0,\"Name\":\"3Lz\",\"ReviewState\":\"None\"}");
                _run.Put(skater + "/elements/1/false", "{\"Id\":\"1\",\"Order\":1,\"Name\":\"CCoSp4\",\"ReviewState\":\"None\"}");
                _run.Post(skater + "/stop");
                _run.Push("ElementsAuthorized");

                string probe = null;
                // Run returns null while ffprobe cannot read the file, so this polls for up to 30
                // s until the export is readable.
                ServiceRun.WaitFor(() => (probe = ServiceRun.Run("ffprobe", "-v", "error", "-show_chapters", "-show_entries", "format_tags=title", "-of", "json", mp4)) != null, 30, "the export " + mp4);
                var info = JsonNode.Parse(probe);
                Assert.Equal((string)competitor["Name"], (string)info["format"]["tags"]["title"]);
                // Intersect keeps only the two expected titles, in chapter order, so any other
                // chapters do not affect the check.
                Assert.Equal(new[] { "3Lz", "CCoSp4" }, info["chapters"].AsArray().Select(c => (string)c["tags"]["title"]).Intersect(new[] { "3Lz", "CCoSp4" }));
            }, () => _run.Post(skater + "/stop"));
        }

        [Fact]
        public void SettingsEditedInTheProfileFileServeTheNextRecording()
        {
            var folder = Path.Combine(_run.Video, "75", "9");
            Job(() =>
            {
                // With hlsTime 2 s and offset 5000 ms, the start is dated back about 7000 ms,
                // hence the 6900 bound (like 2900 for 1 s and 2000 ms).
                _run.SetSettings(("hlsTime", "2"), ("addRecordingOffset", "5000"));
                Thread.Sleep(2500); // the configuration library reloads a changed profile file after a short delay
                try
                {
                    _run.Post("/events/75/recordings/9/start");
                    _run.WaitForRecording(() => File.Exists(Path.Combine(folder, "stream.m3u8")), "the skater-only recording");
                    Assert.True((int)_run.Get("/events/75/recordings/9/time").Prop("DelayPlsInMilliseconds") >= 6900);
                    _run.WaitForRecording(() => Segments(Path.Combine(folder, "stream.m3u8")).Length >= 2, "two segments");
                    // The target duration in the playlist reflects the new hlsTime of 2.
                    Assert.Contains("#EXT-X-TARGETDURATION:2", File.ReadAllText(Path.Combine(folder, "stream.m3u8")));
                }
                finally
                {
                    // Restored inside the try, before Job's clean-up, so later tests and retries
                    // record with hlsTime 1 and offset 2000 again.
                    _run.SetSettings(("hlsTime", "1"), ("addRecordingOffset", "2000"));
                }
            }, () => _run.Post("/events/75/recordings/9/stop"));
        }

        /// <summary>
        /// Every service that starts on this machine stops all processes named ffmpeg (the forced
        /// stop in RecordManager's constructor), so another run's start can end a recording of this
        /// one: a job is tried up to four times, cleaning up after each try and waiting a little
        /// longer before each next one.
        /// </summary>
        private void Job(Action attempt, Action cleanUp)
        {
            // The filter lets failures of tries 1 to 3 be caught; the fourth failure propagates,
            // with the clean-up still run by finally.
            for (var tries = 1; ; tries++)
            {
                try
                {
                    attempt();
                    return;
                }
                catch (Exception exception) when (tries < 4)
                {
                    _output.WriteLine($"Try {tries} failed: {exception.Message}");
                    // The waits between tries are 2 s, then 4 s, then 6 s.
                    Thread.Sleep(2000 * tries);
                }
                finally
                {
                    // Runs after a successful try too, so every job ends with its stop request.
                    cleanUp();
                }
            }
        }

        /// <summary>
        /// In an m3u8 file, the non-empty lines that do not start with '#' are the segment URIs; a
        /// missing playlist counts as having no segments, so waits simply poll again.
        /// </summary>
        private static string[] Segments(string playlist)
            => File.Exists(playlist) ? File.ReadAllLines(playlist).Where(line => line.Length > 0 && !line.StartsWith('#')).ToArray() : Array.Empty<string>();
    }
}
