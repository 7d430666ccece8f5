using System;
using System.Linq;
using AICommunicationSystem;
using AICommunicationSystem.IFR;
using Host;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>Issue 7: IFR startup and pushback, taxi clearance, runway crossing and the tower's departure decisions.</summary>
    public class IfrGroundTests : SceneTest
    {
        readonly Airport eghi;

        // EGHI: stands 1 and 2 off taxiway B, the GA ramp west of runway 02/20 (taxiway C crosses it).
        const double Stand1Lat = 50.951780, Stand1Lon = -1.350670, Stand2Lat = 50.952458, Stand2Lon = -1.350288;
        const double RampLat = 50.950609, RampLon = -1.359958, CrossLat = 50.950512, CrossLon = -1.357817;
        const double Hold20Lat = 50.957378, Hold20Lon = -1.351687, Runway20Lat = 50.954680, Runway20Lon = -1.354338;
        const double OnCrossLat = 50.950287, OnCrossLon = -1.356808, PastCrossLat = 50.950062, PastCrossLon = -1.355799;

        public IfrGroundTests()
        {
            eghi = Load("EGHI");
        }

        // An IFR departure; at EGHI from runway 20, the one the wind favours.
        Aircraft Traffic(string callsign, double lat, double lon, string profile = "JET_NARROW", string icao = "EGHI", string dest = "EGHH")
        {
            Aircraft aircraft = scene.AddIfrTraffic(callsign, icao, dest, lat, lon, profile, 0f);
            if (icao == "EGHI") aircraft.FlightPlan.planDepartRunway = "20";
            return aircraft;
        }

        // An arrival at 140 kt, miles out on final to runway 20.
        Aircraft Arrival(string callsign, float miles)
        {
            RunwayDetails runway = eghi.runwaysById["20"];
            float bearing = TransformUtilities.WorldCoordBearingBetween(runway.ReturnLandCoord(), runway.ReturnEndCoord());
            WorldCoordinate at = TransformUtilities.WorldCoordProjectionByBearingMeters(runway.ReturnLandCoord(), bearing + 180f, miles * 1852f);
            Aircraft aircraft = Traffic(callsign, at.latitude, at.longitude);
            aircraft.AircraftData.SetIsOnGround(false);
            aircraft.AircraftData.SetAirSpeedKnots(140f);
            aircraft.AircraftStateFlags.isLandingPhase = true;
            eghi.airportInstance.RunwayController.TryAddAircraftToApproaching("20", aircraft);
            return aircraft;
        }

        void Request(Aircraft aircraft, string call, float seconds = 8f)
        {
            scene.SubmitIfrRequest(aircraft, call);
            Run(seconds);
        }

        string Atc(string callsign) => said.LastOrDefault(s => s.StartsWith("ATC: " + callsign));

        [Fact]
        public void StartupAndPushbackApprovedThenHeldWhileTrafficPushesBehind()
        {
            Aircraft ezy = Traffic("EZY12", Stand2Lat, Stand2Lon);
            Request(ezy, "startup");
            Assert.Equal("ATC: EZY12, start up approved.", Atc("EZY12"));
            Request(ezy, "pushback");
            Assert.Equal("ATC: EZY12, pushback approved.", Atc("EZY12"));

            // EZY12 pushes back across the arc of stand 1.
            scene.MoveIfrTraffic(ezy, 50.952400, -1.350850, 2f);
            Aircraft bee = Traffic("BEE4", Stand1Lat, Stand1Lon);
            Request(bee, "pushback");
            Assert.Equal("ATC: BEE4, hold position, EZY12 pushing back behind you, expect pushback shortly.", Atc("BEE4"));
            Assert.True(bee.AircraftStateFlags.waitingPushbackClearance);

            // Once it has moved off, the waiting aircraft is called back.
            scene.MoveIfrTraffic(ezy, 50.952719, -1.353170, 10f);
            Run(8f);
            Assert.Equal("ATC: BEE4, pushback approved.", Atc("BEE4"));
            Assert.True(bee.AircraftStateFlags.hasPushbackClearance);
        }

        [Fact]
        public void PlayerMovingOffTheStandWithoutClearanceIsStoppedOnce()
        {
            PlayerAircraft player = scene.PlayerAircraft;
            player.SetAircraftPerformanceData(scene.CommonData.AircraftPerformance.AircraftPerformanceList.Find(a => a.configId == "JET_NARROW"));
            player.AircraftData.SetCallsign("G-BXYZ", scene.CommonData);
            player.AircraftStateFlags.isIfr = true;
            var sim = scene.Simulator;
            (sim.Latitude, sim.Longitude, sim.OnGround, sim.GroundSpeedKnots, sim.EnginesRunning) = (Stand1Lat, Stand1Lon, true, 5f, true);
            scene.Input.Handle("/com1 121.780");
            Run(8f);
            Assert.Equal("ATC: G-BXYZ, stop, you are not cleared to push back, hold position.", Atc("G-BXYZ"));
            Assert.True(player.AircraftStateFlags.wrongfulPushbackWarning);
        }

        [Fact]
        public void TaxiClearanceInIcaoPhrasingWithItsReadback()
        {
            Aircraft ezy = Traffic("EZY12", Stand1Lat, Stand1Lon);
            Request(ezy, "taxi");
            Assert.Equal("ATC: EZY12, taxi to holding point A, runway 20, via Enter taxiway B, A.", Atc("EZY12"));
            Assert.Contains("Traffic: Taxi to holding point A, runway 20, via Enter taxiway B, A, EZY12.", said);
            Assert.Equal("20", ezy.AircraftStateFlags.assignedRunway);
        }

        [Fact]
        public void TaxiClearanceInFaaPhrasing()
        {
            Airport kcrq = Load("KCRQ");
            Aircraft n123 = Traffic("N123AB", 33.131146, -117.277478, "GA_PISTON", "KCRQ", "KCRQ");
            Request(n123, "taxi");
            Assert.Equal($"ATC: N123AB, runway {n123.FlightPlan.planDepartRunway.TrimStart('0')} taxi via Enter taxiway C, A.", Atc("N123AB"));
        }

        [Fact]
        public void CrossingHeldForDepartingTrafficThenCleared()
        {
            Aircraft ga = Traffic("GBABC", RampLat, RampLon, "GA_PISTON");
            Request(ga, "taxi");
            Assert.Equal("ATC: GBABC, taxi via Enter taxiway C, A, hold short of runway 20.", Atc("GBABC"));

            // A departure rolling on the runway holds the crossing.
            Aircraft ezy = Traffic("EZY12", Runway20Lat, Runway20Lon);
            eghi.airportInstance.RunwayController.AddAircraftToTakeoffLandings("20", ezy);
            scene.MoveIfrTraffic(ga, CrossLat, CrossLon, 0f);
            Request(ga, "cross");
            Assert.Equal("ATC: GBABC, hold short of runway 20, departing traffic.", Atc("GBABC"));

            ezy.AircraftData.SetIsOnGround(false);
            Request(ga, "cross");
            Assert.Equal("ATC: GBABC, cross runway 20.", Atc("GBABC"));
            Assert.Empty(ga.TaxiReadback.runwayHoldShorts);
            Assert.Contains("20", ga.RunwayIdCrossingsIssued);
        }

        [Fact]
        public void CrossedAircraftLeavesTheRunwayListOnceAcross()
        {
            AirportRunwayController runways = eghi.airportInstance.RunwayController;
            Aircraft ga = Traffic("GBABC", RampLat, RampLon, "GA_PISTON");
            Request(ga, "taxi");
            scene.MoveIfrTraffic(ga, CrossLat, CrossLon, 0f);
            Request(ga, "cross");
            Assert.Contains(ga, runways.ReturnAllAircraftOnRunwayById("20", null));

            scene.MoveIfrTraffic(ga, OnCrossLat, OnCrossLon, 10f);
            Run(1f);
            Assert.Contains(ga, runways.ReturnAllAircraftOnRunwayById("20", null));
            scene.MoveIfrTraffic(ga, PastCrossLat, PastCrossLon, 10f);
            Run(1f);
            Assert.Empty(runways.ReturnAllAircraftOnRunwayById("20", null));
        }

        [Fact]
        public void CrossingHeldForAnArrivalAndForTrafficLinedUpAtTheCrossing()
        {
            AirportRunwayController runways = eghi.airportInstance.RunwayController;
            Aircraft ga = Traffic("GBABC", RampLat, RampLon, "GA_PISTON");
            Request(ga, "taxi");
            scene.MoveIfrTraffic(ga, CrossLat, CrossLon, 0f);
            Assert.False(runways.ReturnRunwayBlockedForCrossing("20", ga));

            Aircraft arrival = Arrival("BAW9", 3f);
            Assert.True(runways.ReturnRunwayBlockedForCrossing("20", ga));
            runways.TryRemoveAircraftApproaching("20", arrival);

            Aircraft lined = Traffic("EZY12", CrossLat, CrossLon + 0.0010);
            lined.AircraftStateFlags.lineupAndWaitInstruction = true;
            runways.AddAircraftOnRunwayById("20", lined);
            Assert.False(runways.ReturnRunwayBlockedForCrossing("20", ga));
            Request(ga, "cross");
            Assert.StartsWith("ATC: GBABC, hold short of runway 20", Atc("GBABC"));
            Assert.True(ga.AircraftStateFlags.isWaitingRunwayCrossing);
        }

        // An IFR departure at the holding point of runway 20, tuned to tower.
        Aircraft ReadyAtHoldingPoint(string callsign, string profile = "JET_NARROW")
        {
            Aircraft aircraft = Traffic(callsign, Hold20Lat, Hold20Lon, profile);
            aircraft.AircraftStateFlags.hasTaxiInstructions = true;
            aircraft.AircraftStateFlags.isWaitingRunwayHoldShort = true;
            aircraft.AircraftStateFlags.assignedRunway = "20";
            aircraft.SetControllerAI(scene.CommonData.OnFrequencyRequestByComm.Invoke(aircraft, "118.205"));
            return aircraft;
        }

        DepartureEvaluationService.DepartureEvaluationResult Evaluate(Aircraft aircraft) =>
            DepartureEvaluationService.EvaluateDeparture(aircraft, aircraft.TunedControllerAI, false);

        [Fact]
        public void ReadyForDepartureIsClearedForTakeoffWithTrafficOnFinal()
        {
            Aircraft ezy = ReadyAtHoldingPoint("EZY12");
            Arrival("BAW9", 6f);
            Request(ezy, "ready");
            Assert.Matches(@"^ATC: EZY12, Southampton Tower, .*runway 20, cleared for takeoff, traffic 6 mile final, (no delay|keep it rolling)\.$", Atc("EZY12"));
            Assert.True(ezy.AircraftStateFlags.hasTakeoffClearance);
        }

        [Fact]
        public void DepartureDecisions()
        {
            AirportRunwayController runways = eghi.airportInstance.RunwayController;
            Aircraft first = ReadyAtHoldingPoint("EZY12");
            Assert.Equal(DepartureEvaluationService.DepartureAction.ClearedForTakeoff, Evaluate(first).RecommendedAction);

            // Behind traffic rolling on the runway: hold short, naming it.
            DepartureEvaluationService.ApplyTakeoffClearanceFlags(first, first.TunedControllerAI, "20", Vector3.zero);
            scene.MoveIfrTraffic(first, Runway20Lat, Runway20Lon, 30f);
            Aircraft second = ReadyAtHoldingPoint("GBABC", "GA_PISTON");
            var hold = Evaluate(second);
            Assert.Equal(DepartureEvaluationService.DepartureAction.HoldShort, hold.RecommendedAction);
            Assert.Same(first, hold.OccupyingAircraft);
            DepartureEvaluationService.ApplyHoldShortFlags(second);

            // The medium jet airborne: its wake holds the light aircraft, which lines up and waits.
            first.AircraftData.SetIsOnGround(false);
            Assert.Equal(DepartureEvaluationService.DepartureAction.LineupAndWait, Evaluate(second).RecommendedAction);
            DepartureEvaluationService.ApplyLineupAndWaitFlags(second, second.TunedControllerAI, "20");
            Assert.False(Evaluate(second).CanProceed);
            Run(121f);
            Assert.Equal(DepartureEvaluationService.DepartureAction.ClearedForTakeoff, Evaluate(second).RecommendedAction);
            Assert.Contains("Caution wake turbulence.", new TakeoffClearanceScript(second, second.TunedControllerAI, false, true, runways.ReturnLastWakeOnRunwayById("20"))
                .GenerateScript().communications.OfType<AtcCommunication>().Single().transmission.ReturnRandomPhrase().text);
        }

        [Fact]
        public void DepartureHeldForAnArrivalOrRefusedAwayFromTheRunwayOrWithoutAPlan()
        {
            Aircraft ezy = ReadyAtHoldingPoint("EZY12");
            Aircraft arrival = Arrival("BAW9", 2f);
            Assert.False(Evaluate(ezy).CanProceed);
            eghi.airportInstance.RunwayController.TryRemoveAircraftApproaching("20", arrival);
            eghi.airportInstance.RunwayController.TryRemoveAircraftFromDepartureQueue("20", ezy);

            // A backtrack departure is told to backtrack, but not while an arrival is within 10 nm.
            Aircraft backtrack = ReadyAtHoldingPoint("GBABC", "GA_PISTON");
            backtrack.AircraftStateFlags.isBacktrackDeparture = true;
            Assert.Equal(DepartureEvaluationService.DepartureAction.Backtrack, Evaluate(backtrack).RecommendedAction);
            Arrival("BAW10", 8f);
            Assert.False(Evaluate(backtrack).CanProceed);

            Aircraft player = scene.PlayerAircraft;
            player.AircraftStateFlags.hasFlightPlan = false;
            player.AircraftStateFlags.assignedRunway = "20";
            Assert.IsType<NoFlightPlanScript>(Evaluate2(player).Script);
            player.AircraftStateFlags.hasFlightPlan = true;
            scene.CommonData.PlayerData.playerLatitude = Stand1Lat;
            scene.CommonData.PlayerData.playerLongitude = Stand1Lon;
            Assert.IsType<AircraftNotNearDepartureRunwayScript>(Evaluate2(player).Script);
        }

        [Fact]
        public void RemovedDepartureNoLongerHoldsTheNext()
        {
            Aircraft first = ReadyAtHoldingPoint("EZY12");
            DepartureEvaluationService.ApplyTakeoffClearanceFlags(first, first.TunedControllerAI, "20", Vector3.zero);
            Aircraft second = ReadyAtHoldingPoint("EZY13");
            Assert.Equal(DepartureEvaluationService.DepartureAction.HoldShort, Evaluate(second).RecommendedAction);

            first.Remove(true);
            Assert.Equal(DepartureEvaluationService.DepartureAction.ClearedForTakeoff, Evaluate(second).RecommendedAction);
        }

        DepartureEvaluationService.DepartureEvaluationResult Evaluate2(Aircraft aircraft) =>
            DepartureEvaluationService.EvaluateDeparture(aircraft, scene.CommonData.OnFrequencyRequestByComm.Invoke(scene.IfrTraffic["EZY12"], "118.205"), false);
    }
}
