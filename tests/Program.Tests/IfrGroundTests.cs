using System;
using System.IO;
using System.Linq;
using Host;
using TrafficAI;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>Issue 7: IFR startup and pushback, taxi clearance, runway crossing and the tower's departure decisions, for the player on its plan flown IFR beside traffic the program spawns.</summary>
    public class IfrGroundTests : SceneTest
    {
        // EGHI: stands 1 and 2 off taxiway B; the GA ramp west of runway 02/20, taxiway C crossing it at W2 - R2 - H2.
        const string Stand1 = "50.951780 -1.350670", Stand2 = "50.952458 -1.350288", EghiRamp = "50.950609 -1.359958";
        const string CrossingHold = "50.950512 -1.357817", OnCrossing = "50.950287 -1.356808", PastCrossing = "50.950062 -1.355799";
        // EGHH: the GA ramp and the holding point of runway 26.
        const string EghhRamp = "50.780365 -1.854781", Hold26 = "50.782224 -1.826816";

        string LastAtc => said.LastOrDefault(s => s.StartsWith("ATC"));

        // The player (identity "id type maker") at the position with COM1 tuned, the plan imported and flown IFR;
        // the schedule's traffic left out (the settings' densities at 0).
        void FlyIfr(string plan, string at, string com1, string identity = "G-BXYZ C172 Cessna")
        {
            foreach (IntValue density in scene.TrafficDensity) density.SetValue(0);
            foreach (string line in new[] { "/identity " + identity, "/place " + at, "/com1 " + com1, "/import " + Path.Combine(Application.streamingAssetsPath, plan) })
                scene.Input.Handle(line);
            RunUntilImported();
            Call("/ifr", 1f);
        }

        // At Bournemouth's holding point of runway 26 with its taxi clearance, on the tower.
        void AtHold26()
        {
            FlyIfr("EGHH-EGHI.pln", EghhRamp, "121.960");
            Call("Bournemouth ground, G-BXYZ, request taxi");
            Call("/menu Taxi Readback");
            Call("/place " + Hold26);
            Assert.Equal("ATC: G-BXYZ, contact Bournemouth Tower 125.605.", LastAtc);
            Call("Bournemouth Tower 125.605, G-BXYZ", 2f);
            Call("/com1 125.605", 2f);
        }

        [Fact]
        public void StartupApprovedThenTaxiClearanceInIcaoPhrasingWithItsReadback()
        {
            FlyIfr("EGHH-EGHI.pln", EghhRamp, "121.960");
            Call("Bournemouth ground, G-BXYZ, request startup");
            Assert.Equal("ATC: G-BXYZ, start up approved.", LastAtc);
            Call("Starting up, G-BXYZ");
            Call("Bournemouth ground, G-BXYZ, request taxi");
            Assert.Equal("ATC: G-BXYZ, taxi to holding point A, runway 26, via Enter taxiway A.", LastAtc);
            // A readback naming another runway is corrected.
            Call("Taxi to holding point A, runway 08, via A, G-BXYZ");
            Assert.Contains("runway 26", LastAtc);
            Call("/menu Taxi Readback");
            Assert.Equal("26", scene.PlayerAircraft.AircraftStateFlags.assignedRunway);
        }

        [Fact]
        public void TaxiClearanceInFaaPhrasing()
        {
            FlyIfr("KCRQ-KCRQ.pln", "33.131146 -117.277478", "121.800", "N123AB C172 Cessna");
            Call("Palomar ground, N123AB, request taxi");
            Assert.Equal($"ATC: N123AB, runway {scene.PlayerAircraft.FlightPlan.planDepartRunway.TrimStart('0')} taxi via Enter taxiway C, A.", LastAtc);
        }

        [Fact]
        public void PushbackApprovedThenTrafficHeldWhileThePlayerPushesBehind()
        {
            FlyIfr("EGHI-EGHH.pln", Stand2, "121.780", "G-BXYZ A320 Airbus");
            Aircraft ezy = Spawn(new TrafficFlightDB { Callsign = "EZY12", Registration = "G-EZAA", Type = "A320", OrigIcao = "EGHI", DestIcao = "EGHH",
                OrigLat = 50.951780, OrigLon = -1.350670, CruiseAlt = 6000, Route = "NORLA" }, true);
            Assert.Equal("Stand1", ezy.AircraftData.AtGate.GateNameNumberInternal);
            Call("Southampton ground, G-BXYZ, request pushback");
            Assert.Equal("ATC: G-BXYZ, pushback approved.", LastAtc);
            Call("Pushing back, G-BXYZ");

            // The player pushes back across stand 1's arc as EZY12 is sent off as the traffic manager sends a scheduled departure.
            scene.Simulator.GroundSpeedKnots = 2f;
            Call("/place 50.952401 -1.350792");
            scene.TrafficManager.OnDepartAircraft("EZY12");
            RunUntil(() => said.Contains("Traffic: Easy 12, request pushback."));
            Run(6f);
            Assert.Equal("ATC: Easy 12, hold position, G-BXYZ pushing back behind you, expect pushback shortly.", LastAtc);
            Assert.True(ezy.AircraftStateFlags.waitingPushbackClearance);
        }

        [Fact]
        public void PlayerMovingOffTheStandWithoutClearanceIsStoppedOnce()
        {
            FlyIfr("EGHI-EGHH.pln", Stand1, "121.780", "G-BXYZ A320 Airbus");
            (scene.Simulator.GroundSpeedKnots, scene.Simulator.EnginesRunning) = (5f, true);
            Run(8f);
            Assert.Equal("ATC: G-BXYZ, stop, you are not cleared to push back, hold position.", LastAtc);
            Assert.Single(said, s => s.StartsWith("ATC"));
        }

        [Fact]
        public void CrossingHeldForAnArrivalThenClearedAndReleasedOnceAcross()
        {
            FlyIfr("EGHI-EGHH.pln", EghiRamp, "121.780");
            AirportRunwayController runways = scene.CommonData.AirportData.ReturnAirportByIcao("EGHI").airportInstance.RunwayController;
            Call("Southampton ground, G-BXYZ, request taxi");
            Assert.Equal("ATC: G-BXYZ, taxi via Enter taxiway C, A, hold short of runway 20.", LastAtc);
            Call("/menu Taxi Readback");

            // An arrival 3 nm out holds the crossing; once it has landed and gone the player is cleared across.
            Call("/arrival BAW9 EGHI 3", 12f);
            Call("/place " + CrossingHold);
            Assert.StartsWith("ATC: G-BXYZ, hold short of runway 20, ", LastAtc);
            Call("Holding short of runway 20, G-BXYZ");
            Call("/arrival BAW9 EGHI 0");
            Assert.Equal("ATC: G-BXYZ, cross runway 20.", LastAtc);
            Assert.Contains(scene.PlayerAircraft, runways.ReturnAllAircraftOnRunwayById("20", null));

            Call("/place " + OnCrossing, 1f);
            Assert.Contains(scene.PlayerAircraft, runways.ReturnAllAircraftOnRunwayById("20", null));
            Call("/place " + PastCrossing, 1f);
            Assert.Empty(runways.ReturnAllAircraftOnRunwayById("20", null));
        }

        [Fact]
        public void ReadyForDepartureIsClearedForTakeoffWithTrafficOnFinal()
        {
            AtHold26();
            Call("/arrival BAW9 EGHH 6", 12f);
            Call("Bournemouth tower, G-BXYZ, ready for departure");
            Assert.Matches(@"^ATC: G-BXYZ, Bournemouth Tower, .*runway 26, cleared for takeoff, traffic 6 mile final, (no delay|keep it rolling)\.$", LastAtc);
            Assert.True(scene.PlayerAircraft.AircraftStateFlags.hasTakeoffClearance);
        }

        [Fact]
        public void ReadyForDepartureIsHeldForAnArrivalOnShortFinal()
        {
            AtHold26();
            Call("/arrival BAW9 EGHH 2", 12f);
            Call("Bournemouth tower, G-BXYZ, ready for departure");
            Assert.StartsWith("ATC: G-BXYZ, hold at holding point runway 26", LastAtc);
            Assert.False(scene.PlayerAircraft.AircraftStateFlags.hasTakeoffClearance);
        }
    }
}
