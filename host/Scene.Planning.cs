using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Splines;

namespace Host
{
    /// <summary>Issue 6: flight planning, the vector path builder, the flight splines and the performance table.</summary>
    public partial class Scene
    {
        public FlightPlanningUtilities FlightPlanningUtilities { get; private set; }
        public FlightSplineDB FlightSplineDB { get; private set; }
        public PlayerAircraftFlightSpline PlayerFlightSpline { get; private set; }

        partial void BuildPlanning()
        {
            CommonData.AircraftPerformance.AircraftPerformanceList.AddRange(PerformanceProfiles);

            var planning = new GameObject("FlightPlanningUtilities");
            planning.SetActive(false);
            FlightPlanningUtilities = planning.AddComponent<FlightPlanningUtilities>();
            EngineHost.SetField(FlightPlanningUtilities, "commonData", CommonData);
            EngineHost.SetField(FlightPlanningUtilities, "onDisplayError", CommonData.OnDisplayError);
            EngineHost.SetField(planning.AddComponent<VectorPathGenerator>(), "commonData", CommonData);
            planning.SetActive(true);

            var splines = new GameObject("FlightSplineDB");
            FlightSplineDB = splines.AddComponent<FlightSplineDB>();

            var playerSpline = new GameObject("PlayerAircraftFlightSpline");
            playerSpline.SetActive(false);
            PlayerFlightSpline = playerSpline.AddComponent<PlayerAircraftFlightSpline>();
            EngineHost.SetField(PlayerFlightSpline, "playerAircraft", PlayerAircraft);
            EngineHost.SetField(PlayerFlightSpline, "updateInterval", 1f);
            playerSpline.SetActive(true);

            Commands["/takeoffclearance"] = ("the tower's takeoff clearance for the player (as its script completes)", arg =>
                new AICommunicationSystem.TakeoffClearanceScript(PlayerAircraft, null, false, false, AircraftData.WakeDesignation.Medium).OnScriptComplete());
            Commands["/ifrplan"] = ("DEP DEST [cruise_ft [type]]: an IFR plan between two airports as AI traffic gets one, with its spline", arg =>
            {
                string[] p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                FlightPlanningUtilities.StartCoroutine(BuildIfrPlan(p[0], p[1], p.Length > 2 ? p[2] : "6000", p.Length > 3 ? p[3] : "JET_NARROW", aircraft => PrintPlan(aircraft)));
            });
            Commands["/splines"] = ("the flight splines in FlightSplineDB", arg =>
            {
                foreach (FlightSpline spline in FlightSplineDB.Splines)
                    PrintSpline(spline);
            });
        }

        /// <summary>
        /// Builds an IFR plan as AI traffic gets one: runways, the SID and STAR for them, the approach,
        /// the traffic route markers, the join to the approach and the altitude passes; then the flight
        /// spline from the departure runway. The aircraft is handed over once the spline is built.
        /// </summary>
        public IEnumerator BuildIfrPlan(string departureIcao, string destinationIcao, string cruiseFeet, string profile, Action<Aircraft> onBuilt)
        {
            foreach (string icao in new[] { departureIcao, destinationIcao })
            {
                if (!CommonData.AirportData.ReturnHasAirportLoaded(icao)) OnLoadAirport.Invoke(icao, true, "", true, icao == destinationIcao);
                while (!CommonData.AirportData.ReturnHasAirportLoaded(icao)) yield return null;
            }
            Airport departure = CommonData.AirportData.ReturnAirportByIcao(departureIcao);
            Airport destination = CommonData.AirportData.ReturnAirportByIcao(destinationIcao);

            var go = new GameObject("IFR_" + departureIcao + destinationIcao);
            go.SetActive(false);
            Aircraft aircraft = go.AddComponent<Aircraft>();
            EngineHost.SetField(aircraft, "commonData", CommonData);
            go.SetActive(true);
            aircraft.SetAircraftPerformanceData(CommonData.AircraftPerformance.AircraftPerformanceList.Find(a => a.configId == profile));
            aircraft.AircraftData.SetIsOnGround(true);

            FlightPlan plan = aircraft.FlightPlan;
            plan.planCallsign = go.name;
            plan.planDepartureIcao = departureIcao;
            plan.planDestinationIcao = destinationIcao;
            plan.planCruiseLevelFeet = cruiseFeet;
            plan.planDepartRunway = departure.GetDepartureRunwayForAircraft(aircraft, CommonData.PlayerData);
            plan.planDestRunway = destination.GetArrivalRunwayForAircraft(aircraft);
            RunwayDetails runway = departure.runwaysById[plan.planDepartRunway];
            aircraft.transform.position = aircraft.WorldPosition.SetPositionToWorldCoord(runway.ReturnStartCoord(false));
            PlanIfrRoute(aircraft, departure, destination);

            yield return FlightSplineGenerator.GenerateFlightSplineCoroutine(aircraft, departure.elevationFeet, false, data =>
            {
                var spline = new FlightSpline(data);
                FlightSplineDB.AddSpline(spline);
                IfrSplines[aircraft] = spline;
            });
            onBuilt(aircraft);
        }

        /// <summary>
        /// For the plan's runways: the SID and STAR, the approach, the traffic route markers, the join
        /// to the approach and the altitude passes.
        /// </summary>
        public void PlanIfrRoute(Aircraft aircraft, Airport departure, Airport destination)
        {
            FlightPlan plan = aircraft.FlightPlan;
            string departureIcao = departure.icaoId, destinationIcao = destination.icaoId;

            Sid sid = departure.sids.Find(s => s.runwayTransitions.Exists(t => t.runwayIdentifier == plan.planDepartRunway));
            if (sid != null)
            {
                plan.plannedSid = sid.name;
                plan.planHasSid = true;
                ProcedureDataExtractor.GenerateSidBasedOnFlightPlan(plan, CommonData, aircraft.AircraftPerformanceData);
            }
            Star star = destination.stars.FirstOrDefault(s => s.runwayTransitions.Count == 0 || s.runwayTransitions.Exists(t => t.runwayIdentifier == plan.planDestRunway));
            if (star != null)
            {
                plan.plannedStar = star.name;
                plan.planHasStar = true;
                ProcedureDataExtractor.GenerateStarBasedOnFlightPlan(plan, CommonData);
            }
            ProcedureDataExtractor.GenerateApproachFromRunwayFacilities(plan.planDestRunway, plan, destination, CommonData);

            FlightPlanningUtilities utilities = FlightPlanningUtilities;
            utilities.CreateTrafficRouteWaypoints(plan, departure.WorldCoord, destination.WorldCoord, destination);
            utilities.PruneErroneousWaypoints(plan, CommonData);
            utilities.ConnectDestAirportToLastFixInRoute(aircraft, destination, plan);
            utilities.TrySetAltsAcrossAllFlightSegments(plan, false);
            utilities.TryCopyAltsFromStartToEndFixes(plan, false);
            utilities.CalculateSidAltitudes(plan, departure, aircraft.AircraftPerformanceData);
            utilities.AdjustTODWaypointRouteWaypoints(plan, aircraft.TopOfDescent);
            plan.InitializeFlightPlan(departureIcao, destinationIcao, departure.region, destination.region, departure);
        }

        /// <summary>The splines built by /ifrplan, by aircraft.</summary>
        public readonly Dictionary<Aircraft, FlightSpline> IfrSplines = new Dictionary<Aircraft, FlightSpline>();

        void PrintPlan(Aircraft aircraft)
        {
            FlightPlan plan = aircraft.FlightPlan;
            Console.WriteLine($"[Plan] {plan.planDepartureIcao} {plan.planDepartRunway} -> {plan.planDestinationIcao} {plan.planDestRunway}, SID {plan.plannedSid}, STAR {plan.plannedStar}, approach {plan.approachNameRaw}, cruise {plan.planCruiseLevelFeet} ft, squawk {plan.squawkCode}");
            foreach (Waypoint w in plan.ReturnCompletePath().Waypoints)
            {
                string segment = w.isSid ? "SID" : w.isStar ? "STAR" : w.isApproach ? "APP" : w.isRoute ? "RTE" : "VEC";
                Console.WriteLine($"[Plan]   {segment,-4} {w.nameId,-16} {w.plannedAlt,6} ft {w.altitudeRestrictionType}");
            }
            if (IfrSplines.TryGetValue(aircraft, out FlightSpline spline)) PrintSpline(spline);
        }

        static void PrintSpline(FlightSpline spline)
        {
            if (spline.IsEmpty) return;
            Spline s = spline.Spline;
            s.TryGetFloatData("horizontalSpeed", out SplineData<float> speed);
            s.TryGetFloatData("verticalSpeed", out SplineData<float> vertical);
            Console.WriteLine($"[Spline] {s.Count} knots, {spline.SplineLength / 0.1f / 1852f:F1} nm, arrival={spline.ContainsArrival}, waypoints={string.Join(" ", spline.WaypointIDs)}");
            for (int i = 0; i < s.Count; i++)
            {
                Vector3 knot = s[i].Position;
                Console.WriteLine($"[Spline]   knot {i,2}: alt {knot.y / 0.1f * 3.28084f,6:F0} ft, speed {speed[i].Value / 0.514444f,5:F0} kt, vs {vertical[i].Value * 196.85f,6:F0} fpm");
            }
        }

        // The performance table by aircraft class (AircraftTypes' performanceProfile names one).
        static readonly AircraftPerformance.AircraftPerformanceData[] PerformanceProfiles =
        {
            Profile("GA_PISTON", true, false, 6f, 55f, 40, 3f, 1.5f, 75f, 110f, 110f, 80f, 60f, 700f, 500f, 400f, 25f, 10f, 300f, 2f),
            Profile("TURBOPROP", false, true, 15f, 110f, 50, 5f, 2f, 170f, 270f, 250f, 160f, 115f, 1500f, 1500f, 800f, 25f, 12f, 1000f, 2.5f),
            Profile("JET_NARROW", false, true, 20f, 150f, 50, 8f, 3f, 280f, 280f, 290f, 180f, 140f, 2500f, 2000f, 800f, 25f, 15f, 1800f, 3f),
            Profile("JET_WIDE", false, true, 35f, 160f, 55, 10f, 3f, 300f, 290f, 300f, 180f, 145f, 2000f, 2000f, 800f, 25f, 15f, 2500f, 3f),
        };

        static AircraftPerformance.AircraftPerformanceData Profile(string id, bool isGA, bool canUseGates, float radius, float takeoffKnots, int occupancySeconds,
            float finalNm, float baseNm, float climbKnots, float cruiseKnots, float descentKnots, float approachKnots, float landingKnots,
            float climbFpm, float descentFpm, float approachFpm, float bank, float pitch, float takeoffMeters, float braking) => new AircraftPerformance.AircraftPerformanceData
        {
            configId = id, isGA = isGA, canUseGates = canUseGates, simRadius = radius,
            takeoff = new AircraftPerformance.TakeoffData { speed = takeoffKnots, expectedRunwayOccupancySeconds = occupancySeconds },
            arrivalLegs = new AircraftPerformance.ArrivalLegs { finalLegDistance = finalNm, baseLegDistance = baseNm },
            climbSpeedKnots = climbKnots, cruiseSpeedKnots = cruiseKnots, descentSpeedKnots = descentKnots, approachSpeedKnots = approachKnots,
            landingSpeedKnots = landingKnots, climbRateFpm = climbFpm, descentRateFpm = descentFpm, approachRateFpm = approachFpm,
            maxBankDegrees = bank, maxPitchDegrees = pitch, takeoffDistanceMeters = takeoffMeters, brakingDeceleration = braking
        };
    }
}
