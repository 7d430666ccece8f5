/*
 * Checks the path from a .PLN file into the scene: the parser's fields, and its handling of older
 * and broken files. It also covers the import that loads both airports, picks runways, writes ATIS
 * and parks the player, and the wind rules that choose an airport's active runway. The last test
 * checks the phases of the gate search for traffic. Load raises the scene's OnLoadAirport event
 * and reads the airport back from AirportData, so the wind and gate tests work on a loaded airport
 * without importing a plan.
 */
using System;
using System.IO;
using System.Linq;
using Host;
using Models;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>The .PLN import through the simulator stand-in, the airports' active runways, ATIS and gates.</summary>
    public class FlightTests : SceneTest
    {
        public FlightTests() => EngineHost.Step(0.1f);

        static string SamplePlan => Path.Combine(Application.streamingAssetsPath, "EGHH-EGHI.pln");

        Airport Load(string icao)
        {
            // The airport is read back by ICAO right after the invoke, with no frames run in
            // between.
            scene.OnLoadAirport.Invoke(icao, false, "", false, false);
            return scene.CommonData.AirportData.ReturnAirportByIcao(icao);
        }

        [Fact]
        public void ImportLoadsBothAirportsPicksRunwaysBuildsAtisAndTakesTheGate()
        {
            scene.ImportFlightPlan(SamplePlan);
            RunUntilImported();

            FlightPlan plan = scene.PlayerAircraft.FlightPlan;
            Assert.Equal("C172", plan.planAircraftType);
            Assert.Equal("G-BXYZ", plan.planCallsign);
            Assert.Equal("2500", plan.planCruiseLevelFeet);
            Assert.Equal("26", plan.planDepartRunway);
            Assert.Equal("20", plan.planDestRunway);
            Airport departure = scene.CommonData.AirportData.ReturnAirportByIcao("EGHH");
            Assert.StartsWith("EGHH ATIS A ", departure.atis.text);
            Assert.StartsWith("EGHI ATIS A ", scene.CommonData.AirportData.ReturnAirportByIcao("EGHI").atis.text);
            Assert.Equal("GA", scene.PlayerAircraft.AircraftData.AtGate.gateName);
            Assert.True(scene.PlayerAircraft.AircraftStateFlags.isVfr);
            // Runway 26 offers this aircraft exactly one intersection departure, from taxiway B.
            IntersectionDeparturePoint intersection = departure.airportInstance.IntersectionManager.GetIntersectionsForAircraft("26", scene.PlayerAircraft).Single();
            Assert.Equal("B", intersection.taxiwayIcao);
        }

        [Fact]
        public void ImportOfAMissingFileEndsInTheError()
        {
            string error = null;
            // The handler keeps the last message shown. The error is awaited with RunUntil rather
            // than checked at once, and the plan flag must stay unset afterwards.
            scene.CommonData.OnDisplayError.OnEvent += (message, fatal, flag) => error = message;
            scene.ImportFlightPlan("/nonexistent/plan.pln");
            RunUntil(() => error != null);
            Assert.Equal("Specified PLN file not found:\n/nonexistent/plan.pln", error);
            Assert.False(scene.PlayerAircraft.AircraftStateFlags.hasFlightPlan);
        }

        /// <summary>
        /// Wind from 340 is 80° off runway 26 (260°) and 100° off 08 (080°), so 08 gets a tailwind
        /// either way and 26 is kept. Only the speed, 12 against 30 kt, moves 26 from LowCrosswind
        /// to Crosswind. Calm air leaves the choice to the airport's simbriefRunway.
        /// </summary>
        [Theory]
        [InlineData("EGHH 141050Z 26012KT 9999 FEW035 12/06 Q1015", "08 Tailwind, 26 Headwind", "26")]
        [InlineData("EGHH 141050Z 08012KT 9999 FEW035 12/06 Q1015", "08 Headwind, 26 Tailwind", "08")]
        [InlineData("EGHH 141050Z 34012KT 9999 FEW035 12/06 Q1015", "08 Tailwind, 26 LowCrosswind", "26")]
        [InlineData("EGHH 141050Z 34030KT 9999 FEW035 12/06 Q1015", "08 Tailwind, 26 Crosswind", "26")]
        [InlineData("EGHH 141050Z 00000KT 9999 FEW035 12/06 Q1015", "Low wind using simbrief 08", "08")]
        public void WindPicksTheActiveRunway(string metar, string verdict, string active)
        {
            Airport airport = Load("EGHH");
            airport.metar = metar;
            airport.simbriefRunway = "08";
            // The simbriefRunway is set before the runways are defined, because the calm case
            // falls back to it.
            airport.DefineRunwaysFromMetar(scene.CommonData);

            Assert.Contains("[AirportOps] EGHH: " + verdict, log.ToString());
            // The same single runway must be active both for departures and for arrivals.
            Assert.Equal(new[] { active }, airport.runways.Where(r => r.isActiveDeparture).Select(r => r.runwayIdentifier));
            Assert.Equal(new[] { active }, airport.runways.Where(r => r.isActiveArrival).Select(r => r.runwayIdentifier));
        }

        [Fact]
        public void PlanParserReadsRunwaysWaypointsAndRejectsBrokenPlans()
        {
            MsfsPlnParser.PlnData sample = MsfsPlnParser.ParsePlnFile(SamplePlan);
            Assert.True(sample.isValid);
            // The parser keeps the cruise altitude as the file's text, 2500.000, while the
            // imported plan in the first test holds 2500.
            Assert.Equal(("EGHH", "EGHI", "26", "20", "2500.000"), (sample.departureIcao, sample.destinationIcao, sample.departureRunway, sample.destinationRunway, sample.cruiseAltitude));
            Assert.Equal("NORLA", sample.waypoints.Single().fixId);
            Assert.Equal(50.865, double.Parse(sample.waypoints[0].lat, System.Globalization.CultureInfo.InvariantCulture), 3);

            string Plan(string body) => WriteTemp("<SimBase.Document><FlightPlan.FlightPlan>" + body + "</FlightPlan.FlightPlan></SimBase.Document>");
            MsfsPlnParser.PlnData older = MsfsPlnParser.ParsePlnFile(Plan(
                "<DepartureID>EGHH</DepartureID><DestinationID>EGHI</DestinationID><DeparturePosition>08</DeparturePosition>" +
                "<ATCWaypoint id=\"EGHH\"><ATCWaypointType>Airport</ATCWaypointType></ATCWaypoint>" +
                "<ATCWaypoint id=\"BAD\"><ATCWaypointType>User</ATCWaypointType><WorldPosition>nowhere</WorldPosition></ATCWaypoint>" +
                "<ATCWaypoint id=\"EGHI\"><ATCWaypointType>Airport</ATCWaypointType><RunwayNumberFP>2</RunwayNumberFP><RunwayDesignatorFP>LEFT</RunwayDesignatorFP></ATCWaypoint>"));
            // In the older tags, DeparturePosition gives 08 directly, and RunwayNumberFP 2 with
            // designator LEFT gives 02L. The user waypoint with an unreadable WorldPosition is
            // counted as skipped, and airport waypoints do not enter the list, which leaves it
            // empty.
            Assert.Equal(("08", "02L", 1, 0), (older.departureRunway, older.destinationRunway, older.skippedWaypoints, older.waypoints.Count));

            // A plan without a destination, an empty document and text that is not XML all come
            // back as invalid results rather than throwing.
            Assert.False(MsfsPlnParser.ParsePlnFile(Plan("<DepartureID>EGHH</DepartureID>")).isValid);
            Assert.False(MsfsPlnParser.ParsePlnFile(WriteTemp("<SimBase.Document/>")).isValid);
            Assert.False(MsfsPlnParser.ParsePlnFile(WriteTemp("not xml")).isValid);
        }

        [Fact]
        public void GateSearchWidensFromExactSpotToDistanceToAnyFittingGate()
        {
            Airport airport = Load("EGHH");
            AirportGateController gates = airport.airportInstance.GateController;
            GateDetails ramp = airport.gates.Single(g => g.gateName == "GA");

            Aircraft Traffic(float radius, bool canUseGates)
            {
                var go = new GameObject("traffic");
                // The traffic object is kept inactive and given only a parking radius and a
                // performance record with canUseGates and simRadius. Its private commonData field
                // is set by name through EngineHost.SetField.
                go.SetActive(false);
                Aircraft aircraft = go.AddComponent<Aircraft>();
                EngineHost.SetField(aircraft, "commonData", scene.CommonData);
                aircraft.AircraftData.setParkingRadius(scene.CommonData, (int)radius);
                aircraft.SetAircraftPerformanceData(new AircraftPerformance.AircraftPerformanceData { canUseGates = canUseGates, simRadius = radius });
                return aircraft;
            }

            int Phase(Aircraft aircraft, WorldCoordinate at, out GateDetails gate)
            {
                // justReturnGate and compareIsAccurate are passed true, and the phase in which the
                // gate was found comes back through the out parameter.
                gate = gates.AssignGateByPositionTraffic(aircraft, scene.CommonData, false, false, at, out int phase, justReturnGate: true, compareIsAccurate: true);
                return phase;
            }

            Aircraft light = Traffic(10, false);
            Assert.Equal(1, Phase(light, ramp.WorldCoord, out GateDetails exact));
            Assert.Same(ramp, exact);
            // 0.00045° of latitude is about 50 m, since one degree of latitude spans about 111 km.
            var fiftyMetresOff = new WorldCoordinate(ramp.WorldCoord.latitude + 0.00045, ramp.WorldCoord.longitude);
            Assert.Equal(3, Phase(light, fiftyMetresOff, out GateDetails near));
            Assert.Same(ramp, near);
            // Far from any stand, the search widens to phase 6 and still returns the GA ramp for
            // this light aircraft.
            Assert.Equal(6, Phase(light, new WorldCoordinate(50.9, -1.6), out GateDetails anywhere));
            Assert.Same(ramp, anywhere);
            // An aircraft of radius 24 that may use gates, placed away from the ramp, is given a
            // stand of type Gate in phase 5.
            Assert.Equal(5, Phase(Traffic(24, true), new WorldCoordinate(50.79, -1.80), out GateDetails stand));
            Assert.Equal(GateDetails.GateType.Gate, stand.gateType);
        }

        static string WriteTemp(string text)
        {
            // Each call makes a new temporary file, so the plans never share a path.
            string path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            return path;
        }
    }
}
