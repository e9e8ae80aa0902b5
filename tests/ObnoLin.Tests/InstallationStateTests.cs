/*
 * Exercises InstallationState, which keeps identity, queued events and install receipts as files
 * in a folder, against a real HTTP listener on a loopback port. Prefixes registered once per
 * fixture send requests for the program's fixed HTTPS hosts to the current test's collector
 * through the static collector field. The serving thread records each JSON body with its request
 * path and replies with whatever the answer delegate returns, so a test sets answer before it
 * causes a send. Program reaches the store through a private static field, which UseStore sets by
 * reflection and TearDown clears.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using NUnit.Framework;

namespace PeldeNor.Tests
{
    public class InstallationStateTests
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// Static because the LocalCollector instances are registered once for the fixture, while
        /// the port changes with each test.
        /// </summary>
        private static string collector;
        private HttpListener listener;
        private string folder;
        // Status and body the collector answers with, from the request's body.
        private Func<Dictionary<string, object>, KeyValuePair<int, string>> answer;
        /// <summary>
        /// Filled by the serving thread under a lock on the list, and cleared before each test.
        /// </summary>
        private readonly List<Dictionary<string, object>> received = new List<Dictionary<string, object>>();

        private sealed class LocalCollector : IWebRequestCreate
        {
            /// <summary>
            /// Keeps the path and query of the HTTPS request and swaps scheme, host and port for
            /// the local collector.
            /// </summary>
            public WebRequest Create(Uri uri) { return WebRequest.CreateHttp(collector + uri.PathAndQuery); }
        }

        [OneTimeSetUp]
        public void SendTheFixedHostsToThisMachine()
        {
            // The program posts to its fixed HTTPS hosts; here those requests go to a local listener.
            WebRequest.RegisterPrefix("https://telemetry.example/", new LocalCollector());
            // Both hosts share the same creator, so telemetry and app requests reach the one
            // listener.
            WebRequest.RegisterPrefix("https://app.example/", new LocalCollector());
        }

        [SetUp]
        public void StartCollector()
        {
            received.Clear();
            folder = Path.Combine(Path.GetTempPath(), "obnolin-state-" + Guid.NewGuid().ToString("N"));
            // Binding port 0 makes the OS pick a free loopback port, which is read back and
            // released for HttpListener to take.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            collector = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Listen();
        }

        [TearDown]
        public void StopCollector()
        {
            // A test may already have stopped the listener.
            if (listener.IsListening) listener.Stop();
            // Detaches Program from this store before its folder is deleted.
            UseStore(null);
            Directory.Delete(folder, true);
        }

        private void Listen()
        {
            listener = new HttpListener();
            listener.Prefixes.Add(collector + "/");
            listener.Start();
            // A background thread, so it cannot keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    // GetContext blocks until a request arrives. Stopping the listener makes it
                    // throw, and the empty catch then ends the loop.
                    HttpListenerContext context = listener.GetContext();
                    string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    // Each request body must be a JSON object. The request path is added under
                    // 'path' so tests can check the endpoint.
                    var record = Json.Deserialize<Dictionary<string, object>>(body);
                    record["path"] = context.Request.Url.AbsolutePath;
                    lock (received) received.Add(record);
                    // The reply comes from the test's answer delegate, which is given the parsed
                    // body.
                    KeyValuePair<int, string> reply = answer(record);
                    byte[] bytes = Encoding.UTF8.GetBytes(reply.Value);
                    context.Response.StatusCode = reply.Key;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }
            catch (Exception) { }
        }

        private static void UseStore(InstallationState state)
        {
            // Sets Program's private static TelemetryStore field, the store its event calls use.
            // Null detaches it.
            typeof(Program).GetField("TelemetryStore", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, state);
        }

        private static KeyValuePair<int, string> Receipt(Dictionary<string, object> record)
        {
            // A 202 reply with a durably_received receipt. It echoes the request's event_id, or
            // 'receipt-1' when the body has none.
            return new KeyValuePair<int, string>(202, Json.Serialize(new Dictionary<string, object> {
                { "receipt", "durably_received" }, { "accepted", true }, { "event_id", record.ContainsKey("event_id") ? record["event_id"] : "receipt-1" } }));
        }

        private string[] Queued(string extension)
        {
            // Queued events are files in events-v2 whose extension shows their stage: .json still
            // waiting, .sent delivered, .rejected refused.
            string events = Path.Combine(folder, "events-v2");
            return Directory.Exists(events) ? Directory.GetFiles(events, "*" + extension) : new string[0];
        }

        [Test]
        public void EventsAreQueuedSentToTheCollectorAndMarkedSent()
        {
            answer = Receipt;
            var state = new InstallationState(folder);
            UseStore(state);
            // Observing an empty action emits one started event and one completed event.
            Program.ObserveVerification(delegate { });
            // Waits for the sends that start at once, so received is complete before it is read.
            state.WaitForImmediateEvents();
            Assert.That(received.Select(record => record["event_name"]), Is.EquivalentTo(new[] { "cue_install_verify_started", "cue_install_verify_completed" }));
            Assert.That(received[0]["path"], Is.EqualTo("/v2/telemetry/events"));
            Assert.That(Queued(".sent").Length, Is.EqualTo(2));
            Assert.That(Queued(".json"), Is.Empty);
        }

        [Test]
        public void EventIsKeptWhileTheCollectorIsDownAndFinishedWhenRejected()
        {
            var state = new InstallationState(folder);
            UseStore(state);
            listener.Stop();
            Program.ObserveVerification(delegate { });
            state.WaitForImmediateEvents();
            // A flush while the collector is down keeps both events as .json, so a failed
            // connection does not count as a refusal.
            state.FlushEvents();
            Assert.That(Queued(".json").Length, Is.EqualTo(2));
            Listen();
            // A 400 reply ends the event for good: it moves to .rejected with the status noted in
            // the file, and nothing stays queued.
            answer = record => new KeyValuePair<int, string>(400, "{}");
            state.FlushEvents();
            Assert.That(Queued(".json"), Is.Empty);
            Assert.That(Queued(".rejected").Length, Is.EqualTo(2));
            Assert.That(File.ReadAllText(Queued(".rejected")[0]), Does.Contain("http_400"));
        }

        [Test]
        public void InstallReceiptNeedsACampaignAndRetriesWithBackoffUntilAccepted()
        {
            var state = new InstallationState(folder);
            string attempt = Guid.NewGuid().ToString("D"), receipt = Path.Combine(folder, "install-success.json");
            // No stored identity with a campaign exists yet, so queuing the install receipt writes
            // no file.
            state.QueueInstallSuccess(attempt);
            Assert.That(File.Exists(receipt), Is.False);
            state.EnsureIdentity("summer-7");
            state.QueueInstallSuccess(attempt);
            // A 503 reply fails the send. The stored receipt then counts one attempt and schedules
            // the next one 50 to 60 seconds later.
            answer = record => new KeyValuePair<int, string>(503, "");
            state.SendInstallSuccess();
            var stored = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(receipt));
            // Milliseconds since the Unix epoch, the unit of next_attempt_at.
            long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
            Assert.That(stored["attempts"], Is.EqualTo(1));
            Assert.That(Convert.ToInt64(stored["next_attempt_at"]) - now, Is.InRange(50000L, 60000L));
            state.SendInstallSuccess();
            Assert.That(received.Count, Is.EqualTo(1), "the backoff holds the next try");
            Assert.That(received[0]["cid"], Is.EqualTo("summer-7"));
            // Setting next_attempt_at to 0 on disk lets the next call send at once instead of
            // waiting out the backoff.
            stored["next_attempt_at"] = 0;
            File.WriteAllText(receipt, Json.Serialize(stored));
            answer = Receipt;
            state.SendInstallSuccess();
            Assert.That(received.Count, Is.EqualTo(2));
            // An accepted receipt leaves install-success.done holding the reply's event_id. Here
            // that is the fallback 'receipt-1', because the body carried none.
            Assert.That(File.ReadAllText(Path.Combine(folder, "install-success.done")), Does.Contain("receipt-1"));
        }

        [Test]
        public void CampaignIdComesFromTheDownloadNameAndIsKeptOnce()
        {
            // The campaign is taken from the installer's file name: after 'Installer' and before
            // the ' (2)' copy suffix, or after 'cid-' in the dotted form.
            Assert.That(Program.ResolveCidFromCommandLineArgs(new[] { @"C:\Downloads\ObnoLin Installer summer-7 (2).exe" }), Is.EqualTo("summer-7"));
            Assert.That(Program.ResolveCidFromCommandLineArgs(new[] { "ObnoLin.cid-spring.exe" }), Is.EqualTo("spring"));
            // A name with no campaign gives null. So does a one-letter word together with an extra
            // --payload argument.
            Assert.That(Program.ResolveCidFromCommandLineArgs(new[] { "ObnoLin Installer.exe" }), Is.Null);
            Assert.That(Program.ResolveCidFromCommandLineArgs(new[] { "ObnoLin Installer a.exe", "--payload=ObnoLin Setup 0.5.0.exe" }), Is.Null);
            var state = new InstallationState(folder);
            Assert.That(state.EnsureIdentity("summer-7")["attribution_cid"], Is.EqualTo("summer-7"));
            // A second instance on the same folder keeps the first stored campaign and ignores the
            // new one.
            Assert.That(new InstallationState(folder).EnsureIdentity("autumn")["attribution_cid"], Is.EqualTo("summer-7"));
            // A stored identity with a field it may not hold is refused.
            string identity = Path.Combine(folder, "identity.json");
            var stored = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(identity));
            stored["note"] = 1;
            File.WriteAllText(identity, Json.Serialize(stored));
            // The invalid file makes EnsureIdentity throw instead of rebuilding it, even on the
            // instance that wrote it.
            Assert.That(Assert.Throws<IOException>(() => state.EnsureIdentity(null)).Message, Is.EqualTo("installation_identity_invalid"));
        }

        [Test]
        public void FirstInstallOutcomeIsKeptLoggedAndSent()
        {
            answer = Receipt;
            var state = new InstallationState(folder);
            string attempt = Guid.NewGuid().ToString("D");
            // Stores a failed first-run verify with failure code integrity. This writes the
            // attempt's log and sends cue_install_failed.
            state.CommitInstallOutcome(attempt, null, "full_ui", "full", "first_run", "verify", "failed", "integrity", 1200, "manual", null, null, 135, 40, true);
            state.WaitForImmediateEvents();
            Assert.That(received.Select(record => record["event_name"]), Has.Member("cue_install_failed"));
            // A later outcome for the same attempt does not replace the first one: the record
            // returned still says failed.
            var later = state.SaveInstallOutcome(attempt, null, "full_ui", "full", "first_run", "complete", "success", null, 1500, "manual");
            Assert.That(Json.Serialize(later), Does.Contain("\"failed\"").And.Not.Contain("\"success\""));
            Assert.That(File.ReadAllText(state.InstallLogPath(attempt)), Does.Contain("integrity"));
            // An attempt ID that is not a GUID gives null instead of a record.
            Assert.That(state.SaveInstallOutcome("not-an-attempt", null, "full_ui", "full", "first_run", "verify", "failed", null, 1, "manual"), Is.Null);
        }
    }
}
