using System;
using System.IO;
using System.Linq;
using Host;
using TrafficAI;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>IFR startup and pushback, taxi clearance, runway crossing and the tower's departure decisions, for the player on its plan flown IFR beside traffic the program spawns.</summary>
    public class IfrGroundTests : SceneTest
    {
        // EGHI: stands 1 and 2 off taxiway B; the GA ramp west of runway 02/20, taxiway C crossing it at W2 - R2 - H2.
        const string Stand1 = "50.951780 -1.350670", Stand2 = "50.952458 -1.350288", EghiRamp = "50.950609 -1.359958";
        const string CrossingHold = "50.950512 -1.357817", OnCrossing = "50.950287 -1.356808", PastCrossing = "50.950062 -1.355799";
        // EGHH: the GA ramp and the holding point of runway 26, and the grass beside it (clear of traffic taxiing to it).
        const string EghhRamp = "50.780365 -1.854781", Hold26 = "50.782224 -1.826816", BesideHold26 = "50.783000 -1.826800";

        string LastAtc => said.LastOrDefault(s => s.StartsWith("ATC"));

        string PlayerAtc => said.LastOrDefault(s => s.StartsWith("ATC: G-BXYZ"));

        // The program's A320 departure, parked at the stand, sent off as the traffic manager sends a scheduled departure.
        Aircraft Depart(string callsign, string from, string to, double lat, double lon)
        {
            Aircraft aircraft = Spawn(new TrafficFlightDB { Callsign = callsign, Registration = "G-EZ" + callsign[^2..], Type = "A320", OrigIcao = from, DestIcao = to,
                OrigLat = lat, OrigLon = lon, CruiseAlt = 6000, Route = "NORLA" }, true);
            scene.TrafficManager.OnDepartAircraft(callsign);
            return aircraft;
        }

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
    
        [Fact]
        public void ReadyAwayFromTheRunwayOrWithoutAFlightPlanIsRefused()
        {
            FlyIfr("EGHH-EGHI.pln", EghhRamp, "121.960");
            Call("Bournemouth ground, G-BXYZ, request taxi");
            Call("/menu Taxi Readback");
            Call("/com1 125.605", 2f);
            Call("Bournemouth tower, G-BXYZ, ready for departure");
            Assert.Equal("ATC: G-BXYZ, Bournemouth Tower, you are not at runway 26, report ready when at the holding point runway 26.", LastAtc);

            // At the holding point, the plan lost to a failed import.
            Call("/place " + Hold26, 1f);
            Call("/import /nonexistent/plan.pln", 2f);
            Call("Bournemouth tower, G-BXYZ, ready for departure");
            Assert.Equal("ATC: G-BXYZ, Bournemouth Tower, I have no flight plan on file for you, file a flight plan and call again.", LastAtc);
        }

        [Fact]
        public void ReadyBehindARollingDepartureIsHeldThenLinedUpInItsWakeThenClearedWithTheCaution()
        {
            // The player waits beside the holding point, tuned to the tower, as the program's A320 leaves stand 1.
            FlyIfr("EGHH-EGHI.pln", EghhRamp, "121.960");
            Call("Bournemouth ground, G-BXYZ, request taxi");
            Call("/menu Taxi Readback");
            Call("/place " + BesideHold26, 1f);
            Call("/com1 125.605", 1f);
            Aircraft ezy = Depart("EZY45RT", "EGHH", "EGHI", 50.783903, -1.836291);
            RunUntil(() => ezy.AircraftStateFlags.hasTakeoffClearance);
            float cleared = Time.time;
            // Its clearance is spoken, though the player's runway is locked.
            Run(4f);
            Assert.Contains(said, s => s.StartsWith("ATC: Easy 45RT, Bournemouth Tower, ") && s.EndsWith(", runway 26, cleared for takeoff."));

            // Ready as it lines up: held short. Once it rolls, the player lines up behind it and is cleared only when the
            // light aircraft is two minutes behind its medium wake, with the caution.
            Call("Bournemouth tower, G-BXYZ, ready for departure");
            string held = PlayerAtc;
            Assert.Equal("ATC: G-BXYZ, hold at holding point runway 26, departing traffic.", held);
            Call("Holding short runway 26, G-BXYZ");
            RunUntil(() => PlayerAtc != held);
            Assert.Equal("ATC: G-BXYZ, runway 26, line up and wait.", PlayerAtc);
            Call("/menu Readback");
            RunUntil(() => PlayerAtc.Contains("cleared for takeoff"));
            Assert.EndsWith(", runway 26, cleared for takeoff. Caution wake turbulence.", PlayerAtc);
            Assert.InRange(Time.time - cleared, 120f, 130f);
        }

        [Fact]
        public void CrossingHeldForADepartureOnTheRunwayThenClearedOnceItIsAirborne()
        {
            // The player at the crossing asks for taxi as the program's A320 lines up on runway 20.
            FlyIfr("EGHI-EGHH.pln", CrossingHold, "121.780");
            Aircraft ezy = Depart("EZY12", "EGHI", "EGHH", 50.951780, -1.350670);
            RunUntil(() => ezy.AILogicController.Substate == "ThrottleUpHoldState");
            Call("Southampton ground, G-BXYZ, request taxi");
            Call("/menu Taxi Readback");
            string held = PlayerAtc;
            Assert.Equal("ATC: G-BXYZ, hold short of runway 20, departing traffic.", held);
            Call("Holding short of runway 20, G-BXYZ", 1f);
            RunUntil(() => PlayerAtc != held);
            Assert.Equal("ATC: G-BXYZ, cross runway 20.", PlayerAtc);
            Assert.False(ezy.AircraftData.IsOnGround);
        }
    }
}
