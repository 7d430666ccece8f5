/*
 * Registers the aircraft performance table and builds the planning objects.
 * FlightPlanningUtilities and VectorPathGenerator share one inactive object that is activated only
 * after both hold CommonData. The flight spline store is created with nothing injected. The
 * player's spline follower receives the player aircraft and an update interval of 1. /splines
 * prints every stored spline through PrintSpline, which converts world units into nautical miles,
 * feet, knots and feet per minute.
 */
using System;
using UnityEngine;
using UnityEngine.Splines;

namespace Host
{
    /// <summary>Flight planning, the vector path builder, the flight splines and the performance table.</summary>
    public partial class Scene
    {
        public FlightPlanningUtilities FlightPlanningUtilities { get; private set; }
        public FlightSplineDB FlightSplineDB { get; private set; }
        public PlayerAircraftFlightSpline PlayerFlightSpline { get; private set; }

        partial void BuildPlanning()
        {
            // The profiles are appended to the shared performance list before any planning
            // component is activated.
            CommonData.AircraftPerformance.AircraftPerformanceList.AddRange(PerformanceProfiles);

            var planning = new GameObject("FlightPlanningUtilities");
            planning.SetActive(false);
            FlightPlanningUtilities = planning.AddComponent<FlightPlanningUtilities>();
            EngineHost.SetField(FlightPlanningUtilities, "commonData", CommonData);
            EngineHost.SetField(FlightPlanningUtilities, "onDisplayError", CommonData.OnDisplayError);
            EngineHost.SetField(planning.AddComponent<VectorPathGenerator>(), "commonData", CommonData);
            planning.SetActive(true);

            var splines = new GameObject("FlightSplineDB");
            // This object is left active from the start and receives no injected fields.
            FlightSplineDB = splines.AddComponent<FlightSplineDB>();

            var playerSpline = new GameObject("PlayerAircraftFlightSpline");
            playerSpline.SetActive(false);
            PlayerFlightSpline = playerSpline.AddComponent<PlayerAircraftFlightSpline>();
            EngineHost.SetField(PlayerFlightSpline, "playerAircraft", PlayerAircraft);
            EngineHost.SetField(PlayerFlightSpline, "updateInterval", 1f);
            playerSpline.SetActive(true);

            Commands["/splines"] = ("the flight splines in FlightSplineDB", arg =>
            {
                foreach (FlightSpline spline in FlightSplineDB.Splines)
                    PrintSpline(spline);
            });
        }

        static void PrintSpline(FlightSpline spline)
        {
            // Empty splines produce no output at all, not even a header line.
            if (spline.IsEmpty) return;
            Spline s = spline.Spline;
            s.TryGetFloatData("horizontalSpeed", out SplineData<float> speed);
            s.TryGetFloatData("verticalSpeed", out SplineData<float> vertical);
            // Length is divided by 0.1 and then by metres per nautical mile, so one world unit
            // counts as ten metres; a length of 0.1 × NmToMeters prints as 1.0 nm.
            Console.WriteLine($"[Spline] {s.Count} knots, {spline.SplineLength / 0.1f / Constants.NmToMeters:F1} nm, arrival={spline.ContainsArrival}, waypoints={string.Join(" ", spline.WaypointIDs)}");
            for (int i = 0; i < s.Count; i++)
            {
                Vector3 knot = s[i].Position;
                // Altitude uses the same factor: knot.y = 100 gives 100 / 0.1 × 3.28084 ≈ 3281 ft.
                // Vertical speed is not rescaled, and 196.85 is the feet per minute in one metre
                // per second, so 5 prints as 984 fpm.
                Console.WriteLine($"[Spline]   knot {i,2}: alt {knot.y / 0.1f * 3.28084f,6:F0} ft, speed {speed[i].Value / TransformUtilities.KnotsToMeterPerSecond,5:F0} kt, vs {vertical[i].Value * 196.85f,6:F0} fpm");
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

        /// <summary>
        /// All nineteen values after the id are positional and most are floats, so swapping two
        /// arguments still compiles; the table above must keep this order. TURBOPROP, for example,
        /// gets climbSpeedKnots 170, cruiseSpeedKnots 270, climbRateFpm 1500 and
        /// takeoffDistanceMeters 1000.
        /// </summary>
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
