/*
 * Starts the scene's toolbar WebSocket server, traffic map server and Simlink push on ports picked
 * free for each test. Each server is then driven through a small WebSocket client that records
 * every text message it receives. Each test sends text commands or changes scene state, then waits
 * for the message it expects. WaitFor consumes the client's unread messages in order, so each wait
 * only sees what arrived after the previous match. Scene time advances through the Until and Step
 * loops or through the client's step callback while it waits. The static ports and the static ATC
 * log are reset in the constructor because they outlive each scene.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Host;
using TrafficAI;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>The toolbar server, the traffic map server and the Simlink feed, through WebSocket clients on free ports.</summary>
    public class ServersTests : IDisposable
    {
        /// <summary>
        /// Built anew for every test, since xUnit creates one class instance per test;
        /// EngineHost.Reset in Dispose tears it down again.
        /// </summary>
        readonly Scene scene;

        public ServersTests()
        {
            // The ports are static and must be set before Scene.Build, so the servers it creates
            // bind the ports chosen here.
            ToolbarServer.Port = FreePort();
            TrafficMapHandler.TrafficMapPort = FreePort();
            TrafficMapHandler.SimlinkFallbackPorts = new[] { FreePort() };
            // The ATC log is static and outlives each scene; clearing it keeps earlier tests'
            // entries out of the atc_log replay.
            ToolbarServer.messages.Clear();
            scene = Scene.Build();
            // One engine frame starts the servers; the wait below then blocks until the toolbar
            // server reports that it is running.
            EngineHost.Step(0.1f);
            WaitUntilListening(scene.ToolbarServer);
        }

        // The server binds on its own thread; clients connect once it listens.
        internal static void WaitUntilListening(ToolbarServer server)
        {
            // Polls every 10 ms for up to ten seconds of wall time and returns either way, so a
            // server that never starts shows up later as a connect or WaitFor timeout.
            var clock = Stopwatch.StartNew();
            while (!server.IsToolbarServerRunning && clock.Elapsed < TimeSpan.FromSeconds(10))
                Thread.Sleep(10);
        }

        public void Dispose() => EngineHost.Reset();

        [Fact]
        public void ToolbarSendsStateToAConnectingClient()
        {
            // The default client step only sleeps, so no engine frames run here; this test relies
            // on the server answering a connect without them.
            using var client = new Client($"ws://127.0.0.1:{ToolbarServer.Port}/");
            // 'QueuedAction: ' with an empty action is taken as the last line of the state sent on
            // connect, so once it arrives every earlier line is already in Received and lines[0]
            // can check that the facility line comes first.
            client.WaitFor(m => m == "QueuedAction: ");
            string[] lines = client.Received.ToArray();
            Assert.Equal("Facility: Nothing Tuned", lines[0]);
            Assert.Contains("AutoTune: false", lines);
            Assert.Contains("AutoRespond: false", lines);
            Assert.Contains(lines, l => l.StartsWith("Actions: ["));
        }

        [Fact]
        public void ToolbarCommandsTuneCom1SetTogglesAndQueueTheActionAndMalformedOnesAreIgnored()
        {
            using var client = new Client($"ws://127.0.0.1:{ToolbarServer.Port}/");
            client.WaitFor(m => m == "QueuedAction: ");
            // The bare set_frequency and set_autorespond carry no value and 'yes' is not accepted
            // for set_autotune; the asserts below show these change nothing, while 'TRUE' is
            // accepted in upper case.
            client.Send("set_frequency");
            client.Send("set_frequency: 118.650");
            client.Send("set_action: Request Taxi");
            client.Send("set_autorespond");
            client.Send("set_autorespond: TRUE");
            client.Send("set_autotune:yes");
            // The test waits for a later 'AutoTune: false' line after the batch, then polls with
            // Until, which steps the engine, until the simulator's COM1 reads 118.650.
            client.WaitFor(m => m == "AutoTune: false");
            Until(() => scene.Simulator.Com1Mhz == "118.650");
            Assert.True(scene.CommonData.AutoRespond.Value);
            Assert.False(scene.CommonData.AutoTuneRadio.Value);
            // Exactly one 'AutoRespond: true' broadcast arrives, so the bare set_autorespond
            // produced none.
            Assert.Single(client.Received, m => m.StartsWith("AutoRespond: true"));

            // The player's submission of the chosen action reports it back as queued.
            scene.PlayerAircraft.awaitingFrequencyClear.SetValue(true);
            client.WaitFor(m => m == "QueuedAction: Request Taxi");
        }

        [Fact]
        public void ToolbarReplaysTheAtcLogAndSendsAirportData()
        {
            // The player airport carries one Ground and one Center comm; the frequencies reply
            // lists the Ground comm but leaves the airport's own Center comm out.
            scene.CommonData.AirportData.Airports.Add(new Airport
            {
                icaoId = "EGHH", isPlayerAirport = true, latitude = 50.78, longitude = -1.84, atisInformationLetter = "C",
                atis = new AirportATIS { text = "Bournemouth information Charlie" },
                comms = new List<CommDetails>
                {
                    new CommDetails("121.950") { commName = "Bournemouth Ground", frequency = Frequency.Ground },
                    new CommDetails("132.800") { commName = "London Control", frequency = Frequency.Center }
                }
            });
            // Added before connecting, so it only reaches the client through the atc_log replay.
            ToolbarServer.messages.Add(new ToolbarServer.ATCLogMessage("Player", "Ready to taxi"));
            using var client = new Client($"ws://127.0.0.1:{ToolbarServer.Port}/");
            client.WaitFor(m => m == "QueuedAction: ");
            // Invoking the log event with the ATC type broadcasts it live with an 'ATCTraffic: '
            // prefix; WaitFor consumes that copy, so the identical line awaited after atc_log can
            // only be the replayed one.
            scene.OnLogCommunication.Invoke("Taxi to holding point", UI.TransmissionLogType.ATC, false);
            client.WaitFor(m => m == "ATCTraffic: Taxi to holding point");
            // The replay sends the stored log in order: the entry added before connecting, then
            // the live one.
            client.Send("atc_log");
            client.WaitFor(m => m == "Player: Ready to taxi");
            client.WaitFor(m => m == "ATCTraffic: Taxi to holding point");
            client.Send("datis");
            // The fields are ICAO, ATIS letter and ATIS text joined by '|', all taken from the
            // airport added above; a DATIS_END line closes the reply.
            Assert.Equal("DATIS: EGHH|C|Bournemouth information Charlie", client.WaitFor(m => m.StartsWith("DATIS: ")));
            client.WaitFor(m => m == "DATIS_END:");
            client.Send("frequencies");
            // The reply is a JSON array of freq, name and type objects with the Ground comm first;
            // the Center entry carrying a cpdlc field is not the airport's London Control comm,
            // which is excluded.
            string frequencies = client.WaitFor(m => m.StartsWith("Frequencies: "));
            Assert.StartsWith("Frequencies: [{\"freq\":\"121.950\",\"name\":\"Bournemouth Ground\",\"type\":\"Ground\"}", frequencies);
            Assert.DoesNotContain("London Control", frequencies);
            Assert.Contains("\"type\":\"Center\",\"cpdlc\":", frequencies);

            // Outside every center the list ends with the airport's last comm.
            scene.Input.Handle("/place 33.1283 -117.2803");
            // The /place command takes effect over engine frames; 33.1283 is below 40, so the
            // check passes only once the move has been applied.
            Until(() => scene.PlayerAircraft.WorldPosition.worldCoord.latitude < 40);
            client.Send("frequencies");
            // With no center around the new position, the last entry is the airport's Ground comm.
            Assert.EndsWith("\"type\":\"Ground\"}]", client.WaitFor(m => m.StartsWith("Frequencies: ")));
        }

        [Fact]
        public void ToolbarFollowsTheTunedFacilityTheOfferedCallsAndThePilotsTypedCalls()
        {
            // Passing Step makes every WaitFor poll advance the engine, which the flight plan
            // import and the typed calls need to produce their broadcasts.
            using var client = new Client($"ws://127.0.0.1:{ToolbarServer.Port}/", Step);
            client.WaitFor(m => m == "QueuedAction: ");
            // Importing the plan tunes the departure airport's ground facility and offers its
            // first calls.
            scene.ImportFlightPlan(Path.Combine(Application.streamingAssetsPath, "EGHH-EGHI.pln"));
            client.WaitFor(m => m == "Facility: Bournemouth Ground");
            client.WaitFor(m => m == "Actions: [Request Taxi,Request Intersection Departure]");

            // The typed call is logged before the controller's reply, which changes the offered calls.
            scene.Input.Handle("Bournemouth ground, G-BXYZ, request taxi");
            client.WaitFor(m => m == "Player: Bournemouth ground, G-BXYZ, request taxi");
            client.WaitFor(m => m.StartsWith("ATC: G-BXYZ,"));
            client.WaitFor(m => m.StartsWith("Actions: [") && m.Contains("Taxi: Departure"));
            client.Send("atc_log");
            client.WaitFor(m => m == "Player: Bournemouth ground, G-BXYZ, request taxi");
            client.WaitFor(m => m.StartsWith("ATC: G-BXYZ,"));

            // The taxi clearance offers its readback, and the tower its own calls.
            scene.Input.Handle("G-BXYZ, request taxi for VFR departure");
            client.WaitFor(m => m == "Actions: [Taxi Readback]");
            // Tuning COM1 from the toolbar switches the facility to the tower and replaces the
            // offered calls with the tower's own.
            client.Send("set_frequency: 125.605");
            client.WaitFor(m => m == "Facility: Bournemouth Tower");
            client.WaitFor(m => m == "Actions: [Ready for Departure]");
        }

        [Fact]
        public void TrafficMapServesAircraftAndRemovesThemOnRequest()
        {
            PlaceTraffic("BAW12");
            // Starts the updater that pushes aircraft-update messages to connected map clients;
            // the client's Step keeps engine frames running while it waits.
            scene.AircraftManager.StartMapServerUpdater();
            using var client = new Client($"ws://127.0.0.1:{TrafficMapHandler.TrafficMapPort}/", Step);
            client.WaitFor(m => m.Contains("\"type\":\"aircraft-update\"") && m.Contains("\"callsign\":\"BAW12\""));

            // A non-JSON message goes first; the remove request after it is still handled, so a
            // bad message does not stop the connection's processing.
            client.Send("not json");
            client.Send("{\"type\":\"remove-aircraft\",\"callsign\":\"BAW12\"}");
            client.WaitFor(m => m == "{\"type\":\"aircraft-remove\",\"callsign\":\"BAW12\"}");
            // The remove request also drops the aircraft from the active runtime set, not only
            // from the map.
            Assert.Empty(scene.CommonData.ActiveAircraftRuntimeSet.Items);

            // Removing all aircraft sends clear-all to the map client.
            scene.AircraftManager.RemoveAllAircraft(false);
            client.WaitFor(m => m == "{\"type\":\"clear-all\"}");
        }

        [Fact]
        public void TrafficIsPushedToSimlink()
        {
            // The constructor put a free port first in SimlinkFallbackPorts, so the traffic
            // handler pushes to the stub started on it.
            int port = TrafficMapHandler.SimlinkFallbackPorts[0];
            string dir = Path.Combine(RepoRoot(), "stubs", "Simlink");
            // Runs the Node stub under stubs/Simlink with the port as its argument; standard
            // output is redirected so its first line can be read.
            using var simlink = Process.Start(new ProcessStartInfo("node", $"server.js {port}") { WorkingDirectory = dir, RedirectStandardOutput = true });
            try
            {
                simlink.StandardOutput.ReadLine(); // listening
                PlaceTraffic("DLH4");
                scene.AircraftManager.StartMapServerUpdater();
                using var http = new HttpClient();
                string state = "";
                // Polls the stub's /traffic state while stepping the engine until the callsign
                // appears; the assignment inside the condition keeps the last body for the asserts
                // below.
                Until(() => (state = http.GetStringAsync($"http://127.0.0.1:{port}/traffic").Result).Contains("\"callsign\":\"DLH4\""));
                // The key is the external id set by PlaceTraffic, 'ext-' plus the callsign, and
                // the latitude is the 50.78 it was placed at.
                Assert.Contains("\"key\":\"ext-DLH4\"", state);
                Assert.Contains("\"latitude\":50.78", state);
                Assert.Contains("\"include\":[\"telemetry.traffic\"]", state);
            }
            finally
            {
                // Killed in finally, so the Node process does not keep running or hold the port
                // after a failed assert.
                simlink.Kill();
            }
        }

        /// <summary>
        /// Components are added while the GameObject is inactive, so Unity delays their Awake until
        /// the private fields are injected by name; activating it then runs their startup with the
        /// references in place.
        /// </summary>
        void PlaceTraffic(string callsign)
        {
            var go = new GameObject(callsign);
            go.SetActive(false);
            var aircraft = go.AddComponent<Aircraft>();
            var logic = go.AddComponent<TrafficLogicController>();
            EngineHost.SetField(aircraft, "commonData", scene.CommonData);
            EngineHost.SetField(logic, "aircraft", aircraft);
            EngineHost.SetField(logic, "commonData", scene.CommonData);
            EngineHost.SetField(aircraft, "AILogicController", logic);
            go.SetActive(true);
            // Callsign, external id, type and position are set after activation; the map and
            // Simlink tests match on the callsign and the external id.
            aircraft.FlightPlan.planCallsign = callsign;
            aircraft.AircraftData.SetTrafficExternalId("ext-" + callsign);
            aircraft.AircraftData.SetIcaoType("A320");
            aircraft.WorldPosition.worldCoord = new WorldCoordinate(50.78, -1.84);
            scene.AircraftManager.AddAircraftToActiveList(aircraft);
        }

        /// <summary>
        /// Runs 0.1 s engine frames with 20 ms sleeps until the condition holds, failing the test
        /// after ten seconds of wall time; the condition is checked before the first frame, so one
        /// that already holds costs nothing.
        /// </summary>
        static void Until(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10), "timed out");
                Step();
            }
        }

        static void Step()
        {
            // The sleep gives the servers' own threads and the stub process time to react between
            // frames.
            EngineHost.Step(0.1f);
            Thread.Sleep(20);
        }

        static int FreePort()
        {
            // Port 0 lets the OS pick a free loopback port; the listener is stopped so a server
            // can bind that port afterwards.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// CallerFilePath fills in this source file's path at compile time; its directory is
        /// tests/Program.Tests, so two '..' steps give the repository root.
        /// </summary>
        static string RepoRoot([CallerFilePath] string file = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file), "..", ".."));

        /// <summary>A WebSocket client that keeps every text message it receives.</summary>
        sealed class Client : IDisposable
        {
            readonly ClientWebSocket socket = new ClientWebSocket();
            readonly Action step;
            /// <summary>
            /// Every message in arrival order, kept for asserts and timeout messages; WaitFor never
            /// drains it.
            /// </summary>
            public readonly ConcurrentQueue<string> Received = new ConcurrentQueue<string>();
            /// <summary>
            /// Messages WaitFor has not yet looked at; it dequeues non-matching ones too, so each
            /// wait sees only what came after the previous match.
            /// </summary>
            readonly ConcurrentQueue<string> unread = new ConcurrentQueue<string>();

            /// <summary>
            /// Connecting waits at most five seconds; a background thread then receives until the
            /// socket leaves the Open state, and as a background thread it never keeps the test
            /// process alive.
            /// </summary>
            public Client(string url, Action step = null)
            {
                // Without a step action the client just sleeps 20 ms between polls, for servers
                // that answer without engine frames.
                this.step = step ?? (() => Thread.Sleep(20));
                socket.ConnectAsync(new Uri(url), CancellationToken.None).Wait(5000);
                new Thread(Receive) { IsBackground = true }.Start();
            }

            void Receive()
            {
                // The buffer is 65536 bytes; a longer message arrives in several fragments, which
                // the inner loop appends until EndOfMessage.
                var buffer = new byte[1 << 16];
                try
                {
                    while (socket.State == WebSocketState.Open)
                    {
                        var text = new StringBuilder();
                        WebSocketReceiveResult result;
                        do
                        {
                            // Blocking on the task wraps a failure, such as the socket closing in
                            // Dispose, in an AggregateException, which ends the thread quietly.
                            result = socket.ReceiveAsync(buffer, CancellationToken.None).Result;
                            text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                        } while (!result.EndOfMessage);
                        // Both queues get the same text, so WaitFor's dequeuing never removes a
                        // message from Received.
                        Received.Enqueue(text.ToString());
                        unread.Enqueue(text.ToString());
                    }
                }
                catch (AggregateException) { }
            }

            /// <summary>
            /// Blocks until the whole text is sent as one final frame.
            /// </summary>
            public void Send(string text) => socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None).Wait();

            /// <summary>
            /// Returns the first unread message that matches, stepping between empty polls for up
            /// to ten seconds; the timeout lists everything received so far.
            /// </summary>
            public string WaitFor(Func<string, bool> match)
            {
                var clock = Stopwatch.StartNew();
                while (clock.Elapsed < TimeSpan.FromSeconds(10))
                {
                    while (unread.TryDequeue(out string message))
                    {
                        if (match(message))
                            return message;
                    }
                    step();
                }
                throw new TimeoutException("no matching message; received: " + string.Join(" | ", Received));
            }

            public void Dispose()
            {
                // Close is given one second before the socket is disposed; the receive loop stops
                // once the socket leaves the Open state.
                socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(1000);
                socket.Dispose();
            }
        }
    }
}
