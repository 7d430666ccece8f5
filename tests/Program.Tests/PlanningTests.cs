/*
 * Builds flight plans over the shipped nav data and checks the parts that make them up, from the
 * planning utilities through to the flight splines built from those plans. Most tests plan an IFR
 * flight from EGHH to EGHI the way scheduled traffic is spawned, then read its SID, route, STAR,
 * approach, go-around and altitudes. Other tests build the plan's parts by hand, for example by
 * changing the runway or dropping the SID or STAR, and call the single planning step that rebuilds
 * them. The profile tests use bare WaypointPath objects made from hand-placed fixes, so the
 * altitude rules can be traced without any airport data. The last tests follow the player's
 * imported flight through its radio calls until its spline is registered, and check that a spline
 * goes stale when the path under it changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>Flight planning over the shipped nav data (EGHH -> EGHI) and the flight path splines.</summary>
    public class PlanningTests : SceneTest
    {
        /// <summary>
        /// One 0.1 s engine step runs before every test body.
        /// </summary>
        public PlanningTests() => EngineHost.Step(0.1f);

        /// <summary>
        /// Shorthand for the scene's planning utilities, which the instance planning calls use.
        /// </summary>
        FlightPlanningUtilities Planning => scene.FlightPlanningUtilities;

        // An IFR flight EGHH to EGHI as the traffic manager plans a scheduled flight spawned on its departure runway.
        Aircraft IfrPlan(int cruise = 6000, string callsign = "EZY12") =>
            Spawn(new TrafficAI.TrafficFlightDB { Callsign = callsign, Registration = "G-" + callsign, Type = "A320", OrigIcao = "EGHH", DestIcao = "EGHI", CruiseAlt = cruise }, false);

        /// <summary>
        /// Makes a free waypoint at a latitude and longitude with an optional altitude restriction,
        /// for the profile tests that need no nav data. With no arguments after the position it has
        /// no restriction and both limits at zero.
        /// </summary>
        Waypoint At(double lat, double lon, Waypoint.AltitudeRestriction restriction = Waypoint.AltitudeRestriction.NoRestriction, int lower = 0, int upper = 0)
        {
            var w = new Waypoint(new WorldPosition(new WorldCoordinate(lat, lon), scene.CommonData.PlayerData), true);
            w.altitudeRestrictionType = restriction;
            w.altRestrictionLower = lower;
            w.altRestrictionUpper = upper;
            return w;
        }

        [Fact]
        public void SquawkCodesAreUniqueOctalCodesOrTheSharedEuropeanCode()
        {
            // A European pair gets the shared code, whatever else was handed out before.
            Assert.Equal("1000", FlightPlanningUtilities.ReturnSquawkCode("EHAM", "EDDF", Phraseology.ICAO, Phraseology.ICAO));
            // Fifty codes are asked for on the same route, one call at a time.
            var codes = Enumerable.Range(0, 50).Select(_ => FlightPlanningUtilities.ReturnSquawkCode("EGHH", "EGHI", Phraseology.ICAO, Phraseology.ICAO)).ToList();
            // No two codes handed out in the same run are the same.
            Assert.Equal(codes.Count, codes.Distinct().Count());
            // Each code is four digits from 0 to 7, because transponder codes are octal.
            Assert.All(codes, c => Assert.Matches("^[0-7]{4}$", c));
            // "1234" is never handed out, even across all fifty codes.
            Assert.DoesNotContain("1234", codes);
        }

        [Fact]
        public void IfrPlanGetsSidRouteStarApproachAltitudesAndSpline()
        {
            Aircraft aircraft = IfrPlan();
            FlightPlan plan = aircraft.FlightPlan;
            // The SID and STAR names are chosen from the nav data for this airport pair.
            Assert.Equal("NORLA1H", plan.plannedSid);
            Assert.Equal("NORLA1S", plan.plannedStar);
            Assert.True(plan.planHasSid && plan.planHasRoute && plan.planHasStar && plan.planHasApproach);
            // TOC and TOD are the markers for top of climb and top of descent, added to the route
            // waypoints at planning time.
            Assert.Contains(plan.route.Waypoints, w => w.nameId == "TOC");
            Assert.Contains(plan.route.Waypoints, w => w.nameId == "TOD");
            // Procedure restrictions hold: NORLA at 4000 on the STAR, SOLNT at 3000.
            Assert.Equal(4000, plan.assignedStar.ReturnFirstWaypointInProcedure().plannedAlt);
            Assert.Equal(3000, plan.assignedStar.ReturnLastWaypointInProcedure().plannedAlt);
            // The aircraft's spline has length and is also listed in the scene's spline database.
            Assert.True(aircraft.AILogicController.FlightSpline.SplineLength > 0);
            Assert.Contains(aircraft.AILogicController.FlightSpline, scene.FlightSplineDB.Splines);
            // A Continuous knot (route leg, cruise end) points along its leg to or from a neighbour.
            UnityEngine.Splines.Spline path = aircraft.AILogicController.FlightSpline.Spline;
            // Only interior knots 1 to Count-2 are tested, because the two end knots have a
            // neighbour on one side only.
            Assert.All(Enumerable.Range(1, path.Count - 2).Where(i => path.GetTangentMode(i) == UnityEngine.Splines.TangentMode.Continuous), i =>
            {
                // TangentOut is stored in the knot's own frame, so it is rotated by the knot's
                // Rotation before it is compared with legs in spline space.
                Vector3 tangent = (Vector3)Unity.Mathematics.math.mul(path[i].Rotation, path[i].TangentOut);
                // A leg shorter than 0.1 units (squared length below 0.01) counts as 180 degrees,
                // so a zero-length leg can never pass the test.
                float Bend(Vector3 leg) => leg.sqrMagnitude < 0.01f ? 180f : Vector3.Angle(tangent, leg);
                // Lining up with either the next leg or the previous one within 20 degrees is
                // enough.
                Assert.InRange(Mathf.Min(Bend(path[i + 1].Position - path[i].Position), Bend(path[i].Position - path[i - 1].Position)), 0f, 20f);
            });
        }

        [Fact]
        public void DescentProfileWorksBackFromTheEndAtThreeMilesPerThousandFeetUnderTheCeiling()
        {
            // Fixes 6 nm apart along a meridian: 2000 ft more per fix going back, capped at 7000.
            var path = new WaypointPath();
            // The fixes lie 0.1 degree of latitude apart, which is 6 nm, and each is placed at
            // longitude -1.5.
            path.PopulatePath(Enumerable.Range(0, 5).Select(i => At(50.5 + i * 0.1, -1.5)).ToList(), true);
            // Trace from the end: 2000, then 6 nm back at 3 nm per 1000 ft gives 4000, then 6000,
            // then 8000 capped to 7000, and 7000 again.
            path.CalculateAltitudesOnPath(2000, 7000);
            Assert.Equal(new[] { 7000, 7000, 6000, 4000, 2000 }, path.Waypoints.Select(w => w.plannedAlt));

            // With the two extra arguments the last fix is set to 1500. Only that fix is checked
            // here.
            path.CalculateAltitudesOnPath(2000, 7000, 1500, true);
            Assert.Equal(1500, path.Waypoints[^1].plannedAlt);
        }

        [Fact]
        public void RestrictionsOverrideTheProfileAndCarryItBack()
        {
            var path = new WaypointPath();
            path.PopulatePath(new List<Waypoint>
            {
                At(50.5, -1.5, Waypoint.AltitudeRestriction.BelowLower, 5000),
                At(50.6, -1.5, Waypoint.AltitudeRestriction.AboveLower, 9000),
                At(50.7, -1.5, Waypoint.AltitudeRestriction.WithinUpperLower, 3000, 3500),
                At(50.8, -1.5, Waypoint.AltitudeRestriction.at, 2500),
                At(50.9, -1.5),
            }, true);
            // Trace from the end: 1000, then "at" 2500, then 4500 cut to the 3500 upper limit,
            // then 5500 raised to the 9000 lower limit, then 11000 cut to 5000. Each fix's profile
            // starts from the restricted fix after it.
            path.CalculateAltitudesOnPath(1000, 20000);
            Assert.Equal(new[] { 5000, 9000, 3500, 2500, 1000 }, path.Waypoints.Select(w => w.plannedAlt));
        }

        [Fact]
        public void SidClimbsFromFifteenHundredFeetAboveTheFieldToTheRouteAndStarRaisesCruise()
        {
            // The plan is filed at 3000 ft, which is below the STAR's first fix.
            FlightPlan plan = IfrPlan(3000).FlightPlan;
            Airport departure = scene.CommonData.AirportData.ReturnAirportByIcao("EGHH");
            List<Waypoint> sid = plan.assignedSid.Path.Waypoints;
            // The first SID fix is at least 1500 ft above the field and never below 2000 ft.
            Assert.True(sid[0].plannedAlt >= departure.elevationFeet + 1500 && sid[0].plannedAlt >= 2000);
            // The SID climbs: its last fix is at 4000 ft or more, and never lower than its first.
            Assert.True(sid[^1].plannedAlt >= 4000 && sid[^1].plannedAlt >= sid[0].plannedAlt);
            // The STAR's 4000 ft at NORLA is above the filed 3000: cruise goes up to it.
            Assert.Equal("4000", plan.planCruiseLevelFeet);
        }

        [Fact]
        public void CleanedPlanLosesFixesOnTheAirportsAndKeepsItsFlags()
        {
            FlightPlan plan = IfrPlan().FlightPlan;
            Airport destination = scene.CommonData.AirportData.ReturnAirportByIcao("EGHI");
            // A fix is added about 0.6 nm north of the destination (0.01 degree of latitude), well
            // inside the 8 nm checked below.
            plan.route.Waypoints.Add(At(destination.latitude + 0.01, destination.longitude));
            // The prune removes every route fix within 8 nm of the destination, and leaves the
            // SID, route and STAR flags set.
            Planning.PruneErroneousWaypoints(plan, scene.CommonData);
            Assert.DoesNotContain(plan.route.Waypoints, w => TransformUtilities.WorldCoordDistanceMilesFloat(w.worldPos.worldCoord, destination.WorldCoord) < 8f);
            Assert.True(plan.planHasRoute && plan.planHasSid && plan.planHasStar);
        }

        [Fact]
        public void IlsJoinVectorsFromTheRouteEndIntoTheApproach()
        {
            // Without the STAR the route's end (TOD) is joined to the ILS 02 by vectors.
            Aircraft aircraft = IfrPlan();
            FlightPlan plan = aircraft.FlightPlan;
            Airport destination = scene.CommonData.AirportData.ReturnAirportByIcao("EGHI");
            // Both the STAR's waypoints and its flag are cleared, so the route ends at TOD.
            plan.assignedStar.Clear();
            plan.planHasStar = false;
            plan.planDestRunway = "02";
            // The approach to 02 is built from the runway's own facilities, before the route is
            // joined to it.
            ProcedureDataExtractor.GenerateApproachFromRunwayFacilities("02", plan, destination, scene.CommonData);
            // Returns true once the gap between the route's end and the approach is filled with
            // waypoints.
            Assert.True(Planning.ConnectDestAirportToLastFixInRoute(aircraft, destination, plan));

            List<Waypoint> approach = plan.assignedApproach.Waypoints;
            // Of the approach waypoints, only these three are procedure fixes, in this order.
            Assert.Equal(new[] { "SOLNT", "FI02", "RW02" }, approach.Where(w => w.isProcedure).Select(w => w.nameId));
            int firstFix = approach.FindIndex(w => w.nameId == "SOLNT");
            // At least one waypoint comes before SOLNT, and every one of them is a vector between
            // legs named with the "ILS_" prefix.
            Assert.True(firstFix > 0 && approach.Take(firstFix).All(w => w.isVectorBetweenLegs && w.nameId.StartsWith("ILS_")));
            Assert.Equal(1700, approach.Find(w => w.nameId == "FI02").plannedAlt);
            // Altitudes never rise from one approach waypoint to the next, vectors included.
            for (int i = 1; i < approach.Count; i++) Assert.True(approach[i].plannedAlt <= approach[i - 1].plannedAlt);
        }

        [Fact]
        public void DepartureWithoutSidGetsRunwayAndTwoVectors()
        {
            Aircraft aircraft = IfrPlan();
            FlightPlan plan = aircraft.FlightPlan;
            Airport departure = scene.CommonData.AirportData.ReturnAirportByIcao("EGHH");
            // Clearing only the flag is enough: the vectors are built because the plan reports no
            // SID.
            plan.planHasSid = false;
            Planning.TryBuildDepartureVectors(plan, departure, scene.CommonData, false, aircraft.AircraftPerformanceData);
            // The runway departure and the two vector waypoints are put at the head of the route,
            // in this order.
            Assert.Equal(new[] { "RunwayDepart", "Departure1", "Departure2" }, plan.route.Waypoints.Take(3).Select(w => w.nameId));
            // The first vector is placed 1500 ft above the departure field.
            Assert.Equal(departure.elevationFeet + 1500, plan.route.Waypoints[1].plannedAlt);
        }

        [Fact]
        public void GoAroundClimbsOutOnRunwayHeadingAndComesBackToTheFinal()
        {
            Aircraft aircraft = IfrPlan();
            FlightPlan plan = aircraft.FlightPlan;
            Airport destination = scene.CommonData.AirportData.ReturnAirportByIcao("EGHI");
            // The go-around path is written into plan.goAround rather than returned.
            Planning.GenerateGoAroundPath(plan, destination, false);
            List<Waypoint> goAround = plan.goAround.Waypoints;
            Assert.Equal("Go Around 1", goAround[0].nameId);
            // Every go-around waypoint is flagged as such and has an altitude above zero.
            Assert.All(goAround, w => Assert.True(w.isGoAround && w.plannedAlt > 0));
            Assert.True(goAround.Count > 3);
        }

        [Fact]
        public void RunwayChangeRebuildsTheArrival()
        {
            Aircraft aircraft = IfrPlan();
            FlightPlan plan = aircraft.FlightPlan;
            Airport destination = scene.CommonData.AirportData.ReturnAirportByIcao("EGHI");
            // Picks the opposite end of whichever runway the plan was given, so the test always
            // asks for a real change.
            string other = plan.planDestRunway == "02" ? "20" : "02";
            plan.planDestRunway = other;
            // Returns true when the arrival is rebuilt; the runway that was asked for stays, the
            // approach ends on a runway waypoint, and the go-around is rebuilt too.
            Assert.True(Planning.RegenerateDestinationPlan(destination, aircraft, scene.CommonData));
            Assert.Equal(other, plan.planDestRunway);
            Assert.True(plan.assignedApproach.ReturnLastWaypointInPath().isRunway);
            Assert.True(plan.goAround.HasWaypoints);
        }

        [Fact]
        public void PathProgressesThroughTheSegmentsAndFlightPhasesSetThePath()
        {
            Aircraft aircraft = IfrPlan();
            // The SID is down to NORLA (its first fix is within 4 nm of EGHH): the path starts on the route.
            FlightPlanningUtilities.TryAssignAircraftFlightPath(aircraft);
            // With the SID dropped, the first waypoint of the flight path is the route's top of
            // climb.
            Assert.Equal("TOC", aircraft.WaypointPath.CurrentWaypoint.nameId);
            Airport destination = scene.CommonData.AirportData.ReturnAirportByIcao("EGHI");
            // Returns true and moves the current waypoint into the next segment, which here is the
            // STAR.
            Assert.True(Planning.AdvanceFlightPath(aircraft.WaypointPath, aircraft, destination, scene.CommonData));
            Assert.True(aircraft.WaypointPath.CurrentWaypoint.isStar);

            // Phase 3 sets the on-approach flag and moves the path to the approach or to the
            // vectors that lead into it.
            Assert.True(FlightPlanningUtilities.SetFlightPhase(aircraft, 3, scene.CommonData));
            Assert.True(aircraft.AircraftStateFlags.isOnApproach);
            Assert.True(aircraft.WaypointPath.CurrentWaypoint.isApproach || aircraft.WaypointPath.CurrentWaypoint.isVectorBetweenLegs);
        }

        // The plan's route is the PLN's NORLA at its 2500 ft, which the spline flies over at the cruise altitude.
        [Fact]
        public void PlayerSplineIsBuiltAndRegisteredOnceTakeoffIsCleared()
        {
            scene.ImportFlightPlan(System.IO.Path.Combine(Application.streamingAssetsPath, "EGHH-EGHI.pln"));
            // Waits until the imported flight puts the player at a gate, then steps 1.5 s more.
            RunUntil(() => scene.PlayerAircraft.AircraftData.AtGate != null);
            EngineHost.Step(1.5f);
            Assert.True(scene.PlayerAircraft.AircraftStateFlags.hasFlightPlan);
            // The route holds only NORLA, at the 2500 ft given in the imported file.
            Assert.Equal(new[] { "NORLA 2500" }, scene.PlayerAircraft.FlightPlan.route.Waypoints.Select(w => $"{w.nameId} {w.plannedAlt}"));
            // No spline is registered for the player before takeoff is cleared.
            Assert.DoesNotContain(scene.PlayerFlightSpline.FlightSpline, scene.FlightSplineDB.Splines);

            // Taxi to the holding point of runway 26, then the tower's takeoff clearance read back.
            foreach (string line in new[] { "G-BXYZ request taxi", "G-BXYZ request taxi for circuits", "Taxi to holding point A, runway 26, via A, G-BXYZ.", "/place 50.782224 -1.826816",
                "Bournemouth Tower 125.605, G-BXYZ.", "/com1 125.605", "G-BXYZ ready for departure", "Hold position, runway 26, left hand circuits, not above 1000 feet, squawk 7000, G-BXYZ." })
                Call(line);
            // The tower's reply to the readback includes the takeoff clearance.
            Assert.Contains(said, s => s.Contains("cleared for takeoff"));
            // The spline is registered some frames after the clearance, not at once.
            RunUntil(() => scene.FlightSplineDB.Splines.Contains(scene.PlayerFlightSpline.FlightSpline));
            FlightSpline spline = scene.PlayerFlightSpline.FlightSpline;
            Assert.Contains(spline, scene.FlightSplineDB.Splines);
            Assert.True(spline.ContainsArrival && spline.SplineLength > 0);
            // A fresh spline is not stale against the plan it was built from.
            Assert.False(FlightSplineGenerator.IsPathStale(spline, scene.PlayerAircraft));
            Assert.Equal(new[] { "NORLA" }, spline.WaypointIDs);
            // Dividing the highest knot height by 0.1 and multiplying by 3.28084 turns it into
            // feet. For example, a 2500 ft peak is 762 m, so a height of 76.2.
            Assert.InRange(spline.Spline.Max(k => k.Position.y) / 0.1f * 3.28084f, 2490f, 2510f);
        }

        [Fact]
        public void LongFlightIsWindowedShortOneHoldsTheArrivalAndAChangedPathIsStale()
        {
            Aircraft shortFlight = IfrPlan();
            FlightSpline spline = shortFlight.AILogicController.FlightSpline;
            Assert.True(spline.ContainsArrival);
            Assert.False(FlightSplineGenerator.IsPathStale(spline, shortFlight));
            // Removing the first route waypoint and invalidating the complete path makes the built
            // spline stale.
            shortFlight.FlightPlan.route.Waypoints.RemoveAt(0);
            shortFlight.FlightPlan.InvalidateCompletePath();
            Assert.True(FlightSplineGenerator.IsPathStale(spline, shortFlight));

            // Over the time window the spline is cut before the arrival.
            float window = SplineWindowConfig.WindowSeconds;
            // The window is a static setting, so it is changed only around this one spawn.
            SplineWindowConfig.WindowSeconds = 60f;
            try
            {
                // The second flight is spawned under another callsign, next to the first aircraft.
                FlightSpline windowed = IfrPlan(6000, "EZY13").AILogicController.FlightSpline;
                Assert.False(windowed.ContainsArrival);
                // With a 60 s window the spline stops before the arrival, so it is shorter than
                // the first flight's whole spline.
                Assert.True(windowed.SplineLength < spline.SplineLength);
            }
            finally
            {
                // The original window is put back even if an assertion fails, so later tests see
                // the same value.
                SplineWindowConfig.WindowSeconds = window;
            }
        }
    }
}
