/*
 * Checks features that need a whole scene but no flight: the parking and runway tables loaded at
 * build, the editor-only debug clock, the donut dragged, thrown and eaten through the toolbar's
 * websocket, and the Christmas decorations. Each test builds its own scene through Scene.Build and
 * steps the engine by hand with EngineHost.Step. Dispose resets EngineHost and clears the editor
 * flag, because both are static and would otherwise carry into the next test.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using EasterEggs;
using Host;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Program.Tests
{
    /// <summary>The imported tables, the editor's debug clock, the donuts and the Christmas decorations.</summary>
    public class ExtrasTests : IDisposable
    {
        public void Dispose()
        {
            EngineHost.IsEditor = false;
            EngineHost.Reset();
        }

        [Fact]
        public void ImportedTablesFeedTransitionLevelRunwaysAndParking()
        {
            CommonData data = Scene.Build().CommonData;
            Assert.Contains(data.AirportParking.AirportParkingList, p => p.airportICAO == "EGHH" && p.aircraftOpeartor == "RYR" && p.aircraftType == "B738");

            // No published level: the ATIS works it out from the altitude and the QNH, 6000 ft + 28 ft/hPa * 10 hPa, up to FL70.
            var airport = new Airport { icaoId = "EGHH", region = Phraseology.ICAO, runways = new List<RunwayDetails>() };
            StringUtilities.ParseMetarToAtis("EGHH 141050Z 26010KT 9999 FEW030 08/04 Q1003", 0, "1050", new List<int>(), airport, data.PhoneticAlphabet, data);
            // 6000 + 28 × 10 gives 6280 ft, and the expected 7000 is the level above it.
            Assert.Equal(7000, airport.transitionLevel);

            // Runway 20's displaced threshold of 400 ft extends its length.
            var southampton = new Airport { icaoId = "EGHI", latitude = 50.9503, longitude = -1.3568, approaches = new List<Approach>(), runways = new List<RunwayDetails>
            {
                new RunwayDetails { runwayIdentifier = "02", latitudeCenter = 50.9503, longitudeCenter = -1.3568, latitudeStart = 50.942997, longitudeStart = -1.360905 },
                new RunwayDetails { runwayIdentifier = "20", latitudeCenter = 50.9503, longitudeCenter = -1.3568, latitudeStart = 50.957603, longitudeStart = -1.352696 }
            } };
            southampton.SetExtraRunwayDetails(data);
            // Both runways share one centre and mirror each other's start points, so their base
            // lengths match. The 400 ft displacement shows as 6053 − 5653 on runway 20 alone.
            Assert.Equal(new[] { 5653, 6053 }, southampton.runways.Select(r => r.lengthFeetExtended));
        }

        [Fact]
        public void DebugClockRunsOnlyInTheEditorAndRestoresOnQuit()
        {
            EngineHost.IsEditor = true;
            PlayerData player = Scene.Build().CommonData.PlayerData;
            // The simulator is stopped before the clock is set by hand, so the editor frames start
            // from 86390.
            Simulator.FlightSimulator.Stop();
            player.simZuluSecondsOfDay = 86390;
            int day = player.simDayOfWeekNum;
            // The editor's frames run without exceptions (the player's debug flight has its model).
            var log = new System.IO.StringWriter();
            System.IO.TextWriter console = Console.Out;
            // Console output of the 25 frames is captured so that a printed exception fails the
            // test. The original writer is put back before the asserts.
            Console.SetOut(log);
            for (int i = 0; i < 25; i++)
                EngineHost.Step(1f);
            Console.SetOut(console);
            Assert.DoesNotContain("Exception", log.ToString());
            Assert.Equal((day + 1) % 7, player.simDayOfWeekNum);
            // 25 one-second frames from 86390 pass midnight: 86390 + 25 = 86415, which wraps to 15
            // and moves the day on by one. The range 10 to 20 leaves room for frame timing.
            Assert.InRange(player.simZuluSecondsOfDay, 10, 20);
            EngineHost.Quit();
            // Quit puts back the clock and day held before the editor frames ran.
            Assert.Equal(86390, player.simZuluSecondsOfDay);
            Assert.Equal(day, player.simDayOfWeekNum);

            EngineHost.Reset();
            EngineHost.IsEditor = false;
            player = Scene.Build().CommonData.PlayerData;
            Simulator.FlightSimulator.Stop();
            player.simZuluSecondsOfDay = 1000;
            EngineHost.Step(5f);
            EngineHost.Step(5f);
            // Outside the editor, two 5-second steps leave the clock at the value set.
            Assert.Equal(1000, player.simZuluSecondsOfDay);
        }

        [Fact]
        public void DonutIsDraggedThrownAndEatenBiteByBite()
        {
            // Port 0 lets the OS pick a free port. The listener is stopped at once so the toolbar
            // server can bind that port, which is set before Scene.Build.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            ToolbarServer.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Scene scene = Scene.Build();
            EngineHost.Step(0.1f);
            ServersTests.WaitUntilListening(scene.ToolbarServer);
            using var toolbar = new ClientWebSocket();
            toolbar.ConnectAsync(new Uri($"ws://127.0.0.1:{ToolbarServer.Port}/"), CancellationToken.None).Wait(5000);
            ConcurrentQueue<string> received = Listen(toolbar);
            // The queued-action message shows the socket is being served before the donut is
            // spawned. Eventually waits up to about 5 s for it.
            Assert.True(Eventually(() => received.Contains("QueuedAction: ")));

            DonutController donut = scene.DonutSpawner.SpawnDonut();
            Image image = donut.GetComponent<Image>();
            EngineHost.Step(0.5f);
            Vector2 at = donut.transform.position;
            Assert.True(at.y < 900f);

            // A long press drags the donut; the release throws it with the last frame's movement.
            Assert.Equal(donut.gameObject, EngineHost.PointerDown(at));
            EngineHost.PointerMove(new Vector2(500, 500));
            EngineHost.Step(0.2f);
            Assert.Equal(new Vector3(500, 500, 0), donut.transform.position);
            EngineHost.PointerUp(new Vector2(510, 500));
            // The release point is 10 px right of the last drag position, and that final movement
            // gives an x velocity of 300.
            Assert.Equal(300f, donut.GetComponent<Rigidbody2D>().velocity.x);
            // A sprite name ending in 0 means no bite yet; after each bite the name ends in that
            // bite's number.
            Assert.EndsWith(" 0", image.sprite.name);

            // Taps bite it: one sprite per bite, and the last bite eats it.
            for (int bite = 1; bite <= 4; bite++)
            {
                Vector2 now = donut.transform.position;
                EngineHost.PointerDown(now);
                EngineHost.Step(0.02f);
                EngineHost.PointerUp(now);
                if (bite < 4)
                    Assert.EndsWith(" " + bite, image.sprite.name);
            }
            // One more frame lets the destruction after the fourth bite take effect. Assert.False
            // relies on Unity's test that is false for a destroyed object.
            EngineHost.Step(0.02f);
            Assert.False(donut);
            // There must be exactly four Donut: messages, one per tap, with none for the drag
            // press.
            Assert.True(Eventually(() => received.Count(m => m == "Donut:") == 4));
        }

        [Fact]
        public void OrnamentsSpinAndFallAndTheSnowMelts()
        {
            Scene scene = Scene.Build();
            GameObject[] decorations = scene.Christmas();
            GameObject snow = decorations[0];
            GameObject ornament = decorations[1];
            EngineHost.Step(0.1f);
            Assert.NotNull(ornament.GetComponent<Image>().sprite);
            Assert.NotEqual(0f, ornament.GetComponent<Rigidbody2D>().angularVelocity);
            Assert.True(ornament.transform.position.y < 1000f);

            for (int i = 0; i < 12; i++)
                EngineHost.Step(1f);
            // After 12 s the snow is fading but still exists, while the ornament has already been
            // destroyed; 5 s later the snow is gone too.
            Assert.True(snow.GetComponent<Image>().color.a < 1f && snow);
            Assert.False(ornament);
            for (int i = 0; i < 5; i++)
                EngineHost.Step(1f);
            Assert.False(snow);
        }

        /// <summary>Keeps a receive pending, as the toolbar does, so the server's pings are answered.</summary>
        static ConcurrentQueue<string> Listen(ClientWebSocket socket)
        {
            var messages = new ConcurrentQueue<string>();
            // Reads on a background thread so the test can keep stepping the engine. IsBackground
            // lets the process end while the thread is still blocked in a receive, and the empty
            // catch ends the loop once a receive fails.
            new Thread(() =>
            {
                var buffer = new byte[4096];
                try
                {
                    while (true)
                    {
                        WebSocketReceiveResult result = socket.ReceiveAsync(buffer, CancellationToken.None).Result;
                        // Each receive becomes one queue entry, so a message matches whole only
                        // when it arrives in one receive of at most 4096 bytes.
                        messages.Enqueue(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
            return messages;
        }

        static bool Eventually(Func<bool> condition)
        {
            // Polls every 20 ms for up to 250 tries, about 5 s, then checks once more so a
            // condition that turned true during the last sleep still counts.
            for (int i = 0; i < 250 && !condition(); i++)
                Thread.Sleep(20);
            return condition();
        }
    }
}
