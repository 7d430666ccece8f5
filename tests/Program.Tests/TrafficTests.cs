/*
 * Runs the schedule-driven AI traffic around a flight plan from EGHH to EGHI. The tests check
 * which aircraft spawn, what the simulator is sent, and which states and radio calls the traffic
 * goes through. The constructor fixes simulated time, so the schedule window is known.
 * ImportAndRun imports the plan and steps quarter-second frames until a condition holds. Each test
 * then keeps stepping while watching Find's aircraft, the scene's speech events and the
 * simulator's injected objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Host;
using TrafficAI;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>AI traffic from the schedule: spawned at the player's airports, injected into the simulator, moved through its states.</summary>
    public class TrafficTests : SceneTest
    {
        public TrafficTests()
        {
            // Monday 10:03 UTC: the schedule's EZY45RT leaves Bournemouth at 10:05, EZY81KA is on its way to Southampton.
            DateTime now = DateTime.UtcNow.Date;
            // AddDays(1 - DayOfWeek) lands on this week's Monday, with Sunday as day 0: a
            // Wednesday (3) goes back two days, a Sunday forward one.
            scene.Simulator.ZuluTime = now.AddDays(1 - (int)now.DayOfWeek).AddHours(10).AddMinutes(3);
        }

        /// <summary>
        /// Only aircraft with a logic controller count; returns null when none has the callsign,
        /// and callers rely on Unity's bool conversion of the result.
        /// </summary>
        static Aircraft Find(string callsign) => UnityEngine.Object.FindObjectsOfType<Aircraft>().FirstOrDefault(a => a.HasLogicController && a.FlightPlan.planCallsign == callsign);

        void ImportAndRun(float seconds, Func<bool> until = null)
        {
            scene.ImportFlightPlan(Path.Combine(Application.streamingAssetsPath, "EGHH-EGHI.pln"));
            // Frames are 0.25 s of simulated time, so 60 s allows 240 frames; the condition is
            // checked before each frame.
            for (int i = 0; i * 0.25f < seconds && (until == null || !until()); i++)
            {
                Step();
                // After 50 quick frames each waits longer, so a slow machine's services get some 4 s to answer.
                if (i >= 50)
                    System.Threading.Thread.Sleep(18);
            }
        }

        [Fact]
        public void ScheduleWindowSpawnsParkedTrafficAndArrivalWithLiveries()
        {
            // Waits until all three callsigns exist and the simulator holds at least two injected
            // objects.
            ImportAndRun(60f, () => Find("EZY45RT") && Find("LOG72K") && Find("EZY81KA") && scene.Simulator.Objects.Count >= 2);

            Aircraft departure = Find("EZY45RT");
            Assert.Equal(FlightState.Parked, departure.AILogicController.CurrentFlightState);
            Assert.NotNull(departure.AircraftData.AtGate);
            Assert.Equal("FSLTL A320 EZY easyJet", departure.AircraftData.TrafficTitle);
            Assert.NotNull(Find("LOG72K"));
            Assert.NotNull(Find("EZY81KA"));
            // BEE3WA flies 05:00-05:30: outside the player's window (now -3 h to +18 h).
            Assert.Null(Find("BEE3WA"));
            // The livery title reaches the simulator, and the parked departure is injected on the
            // ground.
            Assert.Contains(scene.Simulator.Objects.Values, o => o.Title == "FSLTL A320 EZY easyJet" && o.OnGround);
        }

        [Fact]
        public void DensityZeroKeepsThatQueueEmpty()
        {
            // Density index 2 at zero keeps EZY81KA from spawning while EZY45RT still appears; the
            // extra Run gives the arrival more time to show up.
            scene.TrafficDensity[2].SetValue(0);
            ImportAndRun(60f, () => Find("EZY45RT") && Find("LOG72K"));
            Run(10f);

            Assert.NotNull(Find("EZY45RT"));
            Assert.Null(Find("EZY81KA"));
        }

        [Fact]
        public void DeparturePushesBackTaxisIsClearedAtTheHoldShortThenChecksInWithDeparture()
        {
            var atHold = new List<string>();
            var states = new List<FlightState>();
            ImportAndRun(60f, () => Find("EZY45RT"));
            Aircraft departure = Find("EZY45RT");
            // Where the aircraft is when it calls ready and when the tower clears it.
            scene.OnGenerateSpeechRequest.OnEvent += t =>
            {
                if (t.textSpeakPhrase.text.Contains("ready for departure") || t.textSpeakPhrase.text.Contains("cleared for takeoff"))
                    atHold.Add($"{departure.AILogicController.CurrentFlightState} {departure.AircraftStateFlags.isWaitingRunwayHoldShort}");
            };
            // Up to 1200 s of simulated time, stopping at the radar contact call; states records
            // each change of flight state once.
            for (float t = 0; t < 1200f && !said.Any(s => s.Contains("London Control, radar contact")); t += 0.25f)
            {
                Step();
                if (states.Count == 0 || states[^1] != departure.AILogicController.CurrentFlightState)
                    states.Add(departure.AILogicController.CurrentFlightState);
            }

            string[] calls = { "contact Bournemouth Tower", "ready for departure", "cleared for takeoff", "with you", "radar contact, climb to 6,000", "contact London Control" };
            // FindIndex gives the first spoken line holding each call, or -1; the assert needs
            // every call found and in ascending order, and on failure lists the lines mentioning
            // 45RT.
            int[] order = calls.Select(c => said.FindIndex(s => s.Contains(c))).ToArray();
            Assert.True(order.All(i => i >= 0) && order.SequenceEqual(order.OrderBy(i => i)), string.Join(" | ", said.Where(s => s.Contains("45RT"))));
            // The first three ready and cleared calls find the aircraft still in Taxi and waiting
            // at the hold short.
            Assert.All(atHold.Take(3), a => Assert.Equal("Taxi True", a));
            Assert.Equal(new[] { FlightState.Parked, FlightState.IFRClearance, FlightState.Pushback, FlightState.Taxi, FlightState.Takeoff, FlightState.Flight }, states);
            Assert.Contains(said, s => s.Contains("pushback approved"));
            // Once airborne, the injected object is off the ground with its strobe on, and runway
            // 26 no longer reports an aircraft taking off or landing.
            Assert.Contains(scene.Simulator.Objects.Values, o => o.Title == "FSLTL A320 EZY easyJet" && !o.OnGround && o.Lights["strobe"]);
            Assert.Null(departure.ReturnClosestAirport().airportInstance.RunwayController.ReturnHasAircraftTakingOffOrLanding("26"));
        }

        [Fact]
        public void DepartureHoldingShortKeepsItsPlaceWhenThePlayerMovesAndIsCleared()
        {
            ImportAndRun(60f, () => Find("EZY45RT"));
            Aircraft departure = Find("EZY45RT");
            // Steps until the departure is waiting at the hold short and has stopped, then records
            // that position.
            for (float t = 0; t < 1200f && !(departure.AircraftStateFlags.isWaitingRunwayHoldShort && departure.AILogicController.VelocityController.IsStopped); t += 0.25f)
                Step();
            WorldCoordinate held = departure.WorldPosition.worldCoord;
            // -1 marks not yet cleared; the handler sets it once, at the first takeoff clearance
            // for 45RT, to the distance from the held position.
            double movedWhenCleared = -1;
            scene.OnGenerateSpeechRequest.OnEvent += t =>
            {
                if (movedWhenCleared < 0 && t.textSpeakPhrase.text.Contains("45RT") && t.textSpeakPhrase.text.Contains("cleared for takeoff"))
                    movedWhenCleared = TransformUtilities.DistanceMeters(held, departure.WorldPosition.worldCoord);
            };
            // The player moves some 2 km north of its stand while the departure holds short.
            scene.Input.Handle("/place 50.798 -1.854781");
            for (float t = 0; t < 300f && movedWhenCleared < 0; t += 0.25f)
                Step();

            // Within 0 to 5 m the clearance came with the aircraft still where it held; a -1 from
            // no clearance within 300 s also fails here.
            Assert.InRange(movedWhenCleared, 0d, 5d);
        }

        [Fact]
        public void ArrivalCallsInLandsTaxisToItsGateAndTurnsAround()
        {
            // Runs until the arrival is in Flight, then checks its altitude is above 3000.
            ImportAndRun(60f, () => Find("EZY81KA") && Find("EZY81KA").AILogicController.CurrentFlightState == FlightState.Flight);
            Assert.True(Find("EZY81KA").AircraftData.Altitude > 3000f);
            var states = new HashSet<AircraftStateFlags.FlightState>();
            // Up to 1500 s, ending when the turnaround aircraft EZY82KA appears; the arrival may
            // be gone by then, so each frame checks it before reading its state.
            for (float t = 0; t < 1500f && !Find("EZY82KA"); t += 0.25f)
            {
                Step();
                Aircraft arrival = Find("EZY81KA");
                if (arrival)
                    states.Add(arrival.AircraftStateFlags.ReturnFlightState(arrival.AircraftData));
            }

            // Each call must appear in some spoken line; a failure lists the lines that mention
            // 81KA.
            foreach (string call in new[] { "ready for", "with you", "visual approach runway 20", "cleared to land", "vacate runway 20", "contact ground", "taxi to stand" })
                Assert.True(said.Any(s => s.Contains(call)), call + " not said: " + string.Join(" | ", said.Where(s => s.Contains("81KA"))));
            // Between touchdown and its taxi clearance it reads as landing.
            Assert.Contains(AircraftStateFlags.FlightState.Landing, states);
            // Parked at its gate, it turns around onto the registration's next leg.
            Aircraft next = Find("EZY82KA");
            Assert.Equal(FlightState.Parked, next.AILogicController.CurrentFlightState);
            // The next leg departs from EGHI, the arrival's destination.
            Assert.Equal("EGHI", next.FlightPlan.planDepartureIcao);
            Assert.NotNull(next.AircraftData.AtGate);
        }

        // One frame; web requests answer between frames.
        static void Step()
        {
            EngineHost.Step(0.25f);
            // The sleep is what leaves that gap; ImportAndRun lengthens it after its first 50
            // frames.
            System.Threading.Thread.Sleep(2);
        }
    }
}
