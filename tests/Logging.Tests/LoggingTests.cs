/*
 * Tests the logging library end to end by writing through the application, journal, spy and trace
 * handlers and then checking what came out. Results are read back in three ways: by parsing the
 * JSON-line files, by querying the handlers' own stored entries, and by listening on loopback UDP
 * sockets for the UDP and syslog outputs. Each test instance gets its own temporary folder and a
 * random tag. Messages carry the tag so that lines and datagrams from other writers can be
 * filtered out. Because the assembly runs its tests one after another, the tests that bind the
 * fixed ports 6111 and 514 do not compete with each other for them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using DradeZa.Calvilia.Base.ExceptionHandling.Handler;
using DradeZa.Calvilia.Base.ExceptionHandling.Interface;
using DradeZa.Calvilia.Base.ExceptionHandling.Model;
using DradeZa.Calvilia.Base.Logging.Handler;
using DradeZa.Calvilia.Base.Logging.Interface;
using DradeZa.Calvilia.Base.Logging.Manager;
using DradeZa.Calvilia.Base.Logging.Model;
using Newtonsoft.Json.Linq;
using NLog.Targets.Syslog.Settings;
using Xunit;

// NLog's configuration is process-wide, so the tests of this project run one after the other.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Logging.Tests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets a fresh folder and tag, and
    /// Dispose removes that folder afterwards.
    /// </summary>
    public sealed class LoggingTests : IDisposable
    {
        /// <summary>
        /// Created in a field initializer, so it exists before any test body runs; Dispose deletes
        /// it recursively with everything the test wrote.
        /// </summary>
        private readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory("logging-tests-");
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens or braces, so the tag appears
        /// unchanged inside JSON and can be found with a plain Contains.
        /// </summary>
        private readonly string _tag = Guid.NewGuid().ToString("N");

        public void Dispose() => _dir.Delete(true);

        private LoggingManager TempManager()
        {
            // Starts from the cloud defaults and moves all output into the test's folder, so files
            // from other runs never mix into the results.
            var configuration = CalviliaLoggingConfiguration.CloudDefault;
            configuration.ChangeLoggingFolder(_dir.FullName);
            return new LoggingManager(configuration);
        }

        // Other processes may write the same default files, so only this test's lines are parsed.
        private List<JObject> TaggedLines(string kind) =>
            File.ReadAllLines($"/var/log/dradeza/{Environment.MachineName}-{Assembly.GetEntryAssembly().GetName().Name}-{kind}.log")
                .Where(l => l.Contains(_tag)).Select(JObject.Parse).ToList();

        /// <summary>
        /// With the 5000 ms timeout, Receive throws a SocketException when nothing arrives, so a
        /// missing datagram fails the test instead of hanging it.
        /// </summary>
        private string Receive(UdpClient client, bool tagged = true)
        {
            client.Client.ReceiveTimeout = 5000;
            IPEndPoint from = null;
            string text;
            // In tagged mode, datagrams without the tag (for example from other writers to the
            // same port) are skipped. Untagged mode returns the very next datagram, which the
            // chunk test needs because only some chunks hold the tag.
            do { text = Encoding.UTF8.GetString(client.Receive(ref from)); } while (tagged && !text.Contains(_tag));
            return text;
        }

        [Fact]
        public void DefaultManagerWritesEveryKindAsJsonLinesInItsFolder()
        {
            // This dictionary ends up in the entry's CustomProperties, which are checked for the
            // tag at the assertion below.
            var properties = new Dictionary<string, string> { { "tag", _tag } };
            using (var manager = new LoggingManager())
            {
                var application = manager.DefaultLoggingApplicationHandler;
                application.Info(properties, "info " + _tag);
                application.Warn(new InvalidOperationException("warn " + _tag));
                application.Error(new InvalidOperationException("boom"), properties, "error " + _tag);
                application.Fatal("fatal " + _tag);
                manager.DefaultLoggingJournalHandler.UserAction("journal " + _tag);
                manager.DefaultLoggingSpyHandler.InputMessage("spy " + _tag);
                // Trace handlers write only while IsActive is set (see the start/stop test), so
                // the trace message would be dropped without this line.
                manager.DefaultLoggingTraceHandler.IsActive = true;
                manager.DefaultLoggingTraceHandler.Message("trace " + _tag);
            }

            // The files are read only after the using block has disposed the manager.
            var entries = TaggedLines("Application");
            // Only the four tagged application lines are kept, in write order; the Warn entry was
            // given just an exception, whose message carries the tag.
            Assert.Equal(new[] { "Info", "Warn", "Error", "Fatal" }, entries.Select(j => (string)j["LogSubtype"]));
            // CustomProperties is stored as a JSON string inside the JSON line, so it is parsed a
            // second time to reach the "tag" key.
            Assert.Equal(_tag, (string)JObject.Parse((string)entries[2]["CustomProperties"])["tag"]);
            Assert.Contains("boom", (string)entries[2]["Exception"]);
            // Fatal was given only a message, so its line has no Exception property, and the
            // JObject indexer returns null for the missing key.
            Assert.Null(entries[3]["Exception"]);
            foreach (var kind in new[] { "Journal", "Spy", "Trace" })
            {
                // For the kind "Journal" this expects an entry whose Message is exactly "journal "
                // followed by the tag, matching the strings written above.
                Assert.Contains(TaggedLines(kind), j => (string)j["Message"] == $"{kind.ToLowerInvariant()} {_tag}");
            }
        }

        [Fact]
        public void TraceStartStopWritesElapsedTimeOnlyWhileActive()
        {
            using var manager = TempManager();
            // The trace handler is reached through the ILoggingManager interface and used as
            // ILoggingTraceHandler from here on.
            ILoggingTraceHandler trace = ((ILoggingManager)manager).DefaultLoggingTraceHandler;
            Assert.False(trace.IsActive);
            // While inactive, neither Start nor Stop writes anything: the later assertion finds
            // only the two entries made under the name "active".
            trace.Stop(trace.Start("inactive"));

            trace.IsActive = true;
            var handle = trace.Start("active");
            // The 60 ms sleep sets the lower bound of the elapsed-time range checked at the end;
            // 5000 ms is the upper bound.
            Thread.Sleep(60);
            trace.Stop(handle);
            trace.IsActive = false;
            // This message, written after deactivation, must not appear among the entries.
            trace.Message("inactive again");

            var entries = trace.GetAllLogEntries().ToList();
            Assert.Equal(new[] { "TraceStart", "TraceStop" }, entries.Select(e => e.LogSubtype));
            Assert.All(entries, e => Assert.Equal("active", e.Message));
            // The elapsed time is stored as text in CustomProperties under TraceMilliseconds,
            // hence the long.Parse.
            Assert.InRange(long.Parse(entries[1].CustomProperties.Value["TraceMilliseconds"]), 60, 5000);
        }

        [Fact]
        public void DesktopFrameworkTraceHandlerSendsToUdpTargetLikeTheDefaultOne()
        {
            // The socket is bound before the manager is created, so the first datagram from the
            // desktop defaults' UDP output to port 6111 is not lost.
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 6111));
            var configuration = CalviliaLoggingConfiguration.DesktopDefault;
            configuration.ChangeLoggingFolder(_dir.FullName);
            using var manager = new LoggingManager(configuration);
            // Activated because trace handlers drop messages while inactive.
            manager.CalviliaFrameworkLoggingTraceHandler.IsActive = true;

            manager.CalviliaFrameworkLoggingTraceHandler.Message("framework trace " + _tag);

            Assert.Contains("framework trace " + _tag, Receive(udp));
        }

        [Fact]
        public void FfmpegHandlerWritesToFolderUdpTargetAndSyslog()
        {
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 6111));
            // 514 is the standard syslog UDP port; the handler's syslog output is expected to send
            // its line here.
            using var syslog = new UdpClient(new IPEndPoint(IPAddress.Loopback, 514));
            using var manager = TempManager();
            // The handler named "FFMPEG" is created on the test folder and registered under that
            // name, which is the key used to look it up below.
            manager.OtherLoggingApplicationHandlers.Value.Add(new LoggingApplicationHandler("FFMPEG", _dir));

            manager.OtherLoggingApplicationHandlers.Value["FFMPEG"].Warn("ffmpeg " + _tag);

            // Split with a limit of 5 keeps any semicolons inside the JSON payload in field 4.
            // With one chunk, fields 2 and 3 are the chunk count and number, both "1"; with 10 to
            // 99 chunks the chunk test expects numbers like "01".
            var chunk = Receive(udp).Split(';', 5);
            Assert.Equal(new[] { "00000000000000000001", "1", "1" }, chunk[1..4]);
            Assert.Equal("FFMPEG", (string)JObject.Parse(chunk[4])["LogHandler"]);
            // In syslog, PRI equals facility × 8 + severity: User (1) × 8 + Warning (4) gives
            // <12>. It is followed by a BSD-style timestamp ("Mmm dd hh:mm:ss", with the day
            // padded by a space), a host, and a tag ending in a colon.
            Assert.Matches($"^<12>[A-Z][a-z]{{2}} [ 0-9]\\d \\d\\d:\\d\\d:\\d\\d \\S+ \\S+: .*WARN.*ffmpeg {_tag}$", Receive(syslog));
            Assert.Contains(manager.OtherLoggingApplicationHandlers.Value["FFMPEG"].GetAllLogEntries(), e => e.Message == "ffmpeg " + _tag);
        }

        [Fact]
        public void SyslogCloneHasItsOwnSettings()
        {
            var original = new LoggingOutputSyslogConfiguration();
            // DeepClone must copy the nested Enforcement, MessageCreation and MessageSend objects,
            // or the changes below would also show up on the original.
            var clone = (LoggingOutputSyslogConfiguration)original.DeepClone();

            clone.Enforcement.TruncateMessageTo = 80;
            clone.MessageCreation.Facility = Facility.Kernel;
            clone.MessageSend.Udp.Port = 1514;

            // The original keeps its defaults: truncation at 1024, facility User, and UDP port
            // 514.
            Assert.Equal(1024, original.Enforcement.TruncateMessageTo);
            Assert.Equal(Facility.User, original.MessageCreation.Facility);
            Assert.Equal(514, original.MessageSend.Udp.Port);
            // Values that were not changed (ReplaceInvalidCharacters, Server) are copied into the
            // clone, alongside the two changed ones.
            Assert.Equal((true, 80, Facility.Kernel, "127.0.0.1"), (clone.Enforcement.ReplaceInvalidCharacters, clone.Enforcement.TruncateMessageTo, clone.MessageCreation.Facility, clone.MessageSend.Udp.Server));
        }

        [Fact]
        public void ExceptionHandlerLogsWithReferenceIdAndRaisesCaptured()
        {
            using var manager = TempManager();
            IExceptionHandler handler = new ExceptionHandler();
            // After Initialize, the handler logs to the manager's
            // DefaultLoggingApplicationHandler, whose entries are read back at the end.
            handler.Initialize(manager);
            var captured = new List<ICapturedExceptionEventArgs>();
            // Captured events are gathered in raise order, which must match the order of the four
            // capture calls.
            handler.ExceptionCaptured += (_, e) => captured.Add(e);

            var error = new InvalidOperationException("disk full");
            // The anonymous context object is serialized to the JSON text {"File":"a.xml"} and
            // stored under StdkExceptionContext.
            handler.CaptureAsError(error, new { File = "a.xml" });
            // The returned exception carries only the given message, while the log entry keeps the
            // full IOException text, including the path.
            var shielded = handler.CaptureAsWarnAndShield("Saving failed", new IOException("/secret/path"));
            handler.CaptureAsFatal(new Exception("fatal"));
            // The same exception instance is captured again, and the assertions expect it to get
            // the same ReferenceId as the first capture.
            handler.CaptureAsError(error);

            Assert.Equal(new[] { ExceptionErrorLevel.Error, ExceptionErrorLevel.Warning, ExceptionErrorLevel.Fatal, ExceptionErrorLevel.Error },
                captured.Select(c => c.ExceptionErrorLevel));
            Assert.Equal(captured[0].ReferenceId, captured[3].ReferenceId);
            Assert.Equal("Saving failed", shielded.Message);
            // The shielded exception exposes the reference id through Data["StdkErrorGuid"], which
            // links it to the logged entry.
            Assert.Equal(captured[1].ReferenceId, shielded.Data["StdkErrorGuid"]);

            var logged = manager.DefaultLoggingApplicationHandler.GetAllLogEntries().ToList();
            Assert.Equal(new[] { "Error", "Warn", "Fatal", "Error" }, logged.Select(l => l.LogSubtype));
            Assert.Equal(captured[0].ReferenceId.ToString(), logged[0].CustomProperties.Value["StdkErrorGuid"]);
            Assert.Equal("{\"File\":\"a.xml\"}", logged[0].CustomProperties.Value["StdkExceptionContext"]);
            Assert.Equal("Saving failed", logged[1].Message);
            Assert.Contains("/secret/path", logged[1].Exception);
        }

        [Fact]
        public void ManagerFindsLatestEntriesAndExportsLogFiles()
        {
            using var manager = TempManager();
            manager.DefaultLoggingApplicationHandler.Info("first");
            manager.DefaultLoggingJournalHandler.UserAction("second");
            manager.DefaultLoggingSpyHandler.OutputMessage("third");

            // The latest entries are gathered across all handlers: with three entries written and
            // a limit of 2, the two newest come back with the older one first.
            Assert.Equal(new[] { "second", "third" }, manager.FindLatestLogEntries(2).Select(e => e.Message));

            // The export is disposable and maps handler property names to readable streams of
            // their logs.
            using var export = manager.ExportLogs();
            // The space after the colon shows that the export text is formatted differently from
            // the one-object-per-line files parsed elsewhere.
            Assert.Contains("\"Message\": \"second\"", new StreamReader(export["DefaultLoggingJournalHandler"]).ReadToEnd());
            Assert.Contains("\"Message\": \"first\"", new StreamReader(export["DefaultLoggingApplicationHandler"]).ReadToEnd());
        }

        [Fact]
        public void RollingLogIsReadBackFromOldestArchiveToCurrentFile()
        {
            // The files are written in a scrambled order; the reader must still put _Archive_000
            // first, then _Archive_001, then the current app.log.
            foreach (var (file, message) in new[] { ("app.log", "3"), ("app_Archive_000.log", "1"), ("app_Archive_001.log", "2") })
            {
                // Doubled braces are literal braces in the interpolated string, and the message
                // digit also sets the timestamp's day, so the timestamps rise 1, 2, 3.
                File.WriteAllText(Path.Combine(_dir.FullName, file), $"{{\"TimeStamp\":\"2026-01-0{message}T00:00:00+00:00\",\"Message\":\"{message}\",\"LogHandler\":\"H\"}}\n");
            }

            // The rolling configuration names only app.log; the archives are expected to be found
            // next to it by their _Archive_NNN names.
            using var handler = new LoggingApplicationHandler("H", new LoggingOutputConfiguration[] { new LoggingOutputRollingFlatFileConfiguration { LogDirectoryPath = _dir.FullName, LogFileName = "app.log" } });

            Assert.Equal(new[] { "1", "2", "3" }, handler.GetAllLogEntries().Select(e => e.Message));
        }

        [Fact]
        public void OutputAddedAfterFirstUseReceivesAndDisposedLoggerStops()
        {
            // Binding port 0 lets the OS pick a free port, which is then read back from
            // LocalEndPoint.
            using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var port = ((IPEndPoint)listener.Client.LocalEndPoint).Port;
            // Not in a using block, because the test disposes the handler itself and then checks
            // that nothing more is sent.
            var handler = new LoggingApplicationHandler("A", new LoggingOutputConfiguration[] { new LoggingOutputFlatFileConfiguration { LogDirectoryPath = _dir.FullName, LogFileName = "a.log" } });
            // Logging once first builds the logger, so the UDP output below is added to a logger
            // that is already in use.
            handler.Info("first");

            handler.AddOutputConfiguration(new LoggingOutputUdpConfiguration { TargetPort = port });
            handler.Info("second " + _tag);
            Assert.Contains("second " + _tag, Receive(listener));

            // The NLog logger is taken before Dispose so it can still be called afterwards.
            var logger = handler.NLogger.Value;
            handler.Dispose();
            logger.Info("after " + _tag);
            listener.Client.ReceiveTimeout = 1000;
            IPEndPoint from = null;
            // With a 1 s timeout and no datagram arriving, Receive throws a SocketException; the
            // "second" datagram was already consumed above.
            Assert.Throws<SocketException>(() => listener.Receive(ref from));
        }

        [Fact]
        public void FlatFileStorageSkipsBlankLines()
        {
            var path = Path.Combine(_dir.FullName, "flat.log");
            // The blank line and the whitespace-only line between the two entries must be skipped,
            // not parsed.
            File.WriteAllText(path, "{\"TimeStamp\":\"2026-01-01T00:00:00+00:00\",\"Message\":\"1\"}\n\n  \n{\"TimeStamp\":\"2026-01-02T00:00:00+00:00\",\"Message\":\"2\"}\n");
            var storage = new FlatFileQueryableLogStorageHandler(path);

            Assert.Equal(new[] { "1", "2" }, storage.GetAllLogEntries().Select(e => e.Message));
            // The range starts at noon of the first entry's day, so that entry (at midnight) falls
            // outside it and only "2" remains.
            Assert.Equal(new[] { "2" }, storage.FindLogEntriesByTimeStamp(new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc), DateTime.MaxValue).Select(e => e.Message));
        }

        [Fact]
        public void UdpOutputSplitsLargeMessagesIntoNumberedChunks()
        {
            using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var port = ((IPEndPoint)listener.Client.LocalEndPoint).Port;
            // MaxMessageSize is 200 bytes per datagram, header included, as the byte-count
            // assertion below checks.
            using var handler = new LoggingApplicationHandler("U", new LoggingOutputConfiguration[] { new LoggingOutputUdpConfiguration { TargetPort = port, MaxMessageSize = 200 } });

            // A message of about 1530 characters plus its JSON envelope needs at least 10 chunks
            // of 200 bytes, which the count range requires.
            handler.Info(_tag + new string('x', 1500));

            // Field 2 of any chunk holds the total count, so the first datagram tells how many
            // more to read.
            var first = Receive(listener, false).Split(';', 5);
            var count = int.Parse(first[2]);
            // The remaining count − 1 chunks are read, with the first one put in front, relying on
            // loopback delivering them in send order.
            var chunks = Enumerable.Range(1, count - 1).Select(_ => Receive(listener, false).Split(';', 5)).Prepend(first).ToList();
            Assert.InRange(count, 10, 99);
            Assert.All(chunks, c => Assert.True(Encoding.UTF8.GetByteCount(string.Join(";", c)) <= 200));
            // Fields 0 to 2 (including the count) are the same in every chunk of one message.
            Assert.All(chunks, c => Assert.Equal(first[0..3], c[0..3]));
            // The chunk numbers run "01" to the count, in order, two digits wide here because the
            // count is between 10 and 99.
            Assert.Equal(Enumerable.Range(1, count).Select(n => n.ToString("00")), chunks.Select(c => c[3]));
            // Concatenating the payload fields in chunk order must rebuild the original JSON
            // exactly, with the full message.
            Assert.Equal(_tag + new string('x', 1500), (string)JObject.Parse(string.Concat(chunks.Select(c => c[4])))["Message"]);
        }
    }
}
