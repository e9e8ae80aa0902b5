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
        private static string collector;
        private HttpListener listener;
        private string folder;
        // Status and body the collector answers with, from the request's body.
        private Func<Dictionary<string, object>, KeyValuePair<int, string>> answer;
        private readonly List<Dictionary<string, object>> received = new List<Dictionary<string, object>>();

        private sealed class LocalCollector : IWebRequestCreate
        {
            public WebRequest Create(Uri uri) { return WebRequest.CreateHttp(collector + uri.PathAndQuery); }
        }

        [OneTimeSetUp]
        public void SendTheFixedHostsToThisMachine()
        {
            // The program posts to its fixed HTTPS hosts; here those requests go to a local listener.
            WebRequest.RegisterPrefix("https://telemetry.example/", new LocalCollector());
            WebRequest.RegisterPrefix("https://app.example/", new LocalCollector());
        }

        [SetUp]
        public void StartCollector()
        {
            folder = Path.Combine(Path.GetTempPath(), "obnolin-state-" + Guid.NewGuid().ToString("N"));
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            collector = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            listener = new HttpListener();
            listener.Prefixes.Add(collector + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        [TearDown]
        public void StopCollector()
        {
            if (listener.IsListening) listener.Stop();
            UseStore(null);
            Directory.Delete(folder, true);
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    var record = Json.Deserialize<Dictionary<string, object>>(body);
                    record["path"] = context.Request.Url.AbsolutePath;
                    lock (received) received.Add(record);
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
            typeof(Program).GetField("TelemetryStore", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, state);
        }

        private static KeyValuePair<int, string> Receipt(Dictionary<string, object> record)
        {
            return new KeyValuePair<int, string>(202, Json.Serialize(new Dictionary<string, object> {
                { "receipt", "durably_received" }, { "accepted", true }, { "event_id", record.ContainsKey("event_id") ? record["event_id"] : "receipt-1" } }));
        }

        private string[] Queued(string extension)
        {
            string events = Path.Combine(folder, "events-v2");
            return Directory.Exists(events) ? Directory.GetFiles(events, "*" + extension) : new string[0];
        }

        [Test]
        public void EventsAreQueuedSentToTheCollectorAndMarkedSent()
        {
            answer = Receipt;
            var state = new InstallationState(folder);
            UseStore(state);
            Program.ObserveVerification(delegate { });
            state.WaitForImmediateEvents();
            Assert.That(received.Select(record => record["event_name"]), Is.EquivalentTo(new[] { "cue_install_verify_started", "cue_install_verify_completed" }));
            Assert.That(received[0]["path"], Is.EqualTo("/v2/telemetry/events"));
            Assert.That(Queued(".sent").Length, Is.EqualTo(2));
            Assert.That(Queued(".json"), Is.Empty);
        }
    }
}
