/*
 * Builds the AI traffic side. It fills CommonData's aircraft type and airline tables and marks
 * traffic and the application ready. It then assembles the aircraft manager object (manager,
 * spawner, sequencer, simulator injector), an AI aircraft prefab whose components reference each
 * other, and the traffic data feeder with its settings. The manager and feeder share one
 * turnaround event, and the feeder holds the manager. A SimClock advances the simulator's zulu
 * time by Unity's scaled frame time, which is why /fast also speeds up the simulator.
 */
using System;
using System.Globalization;
using System.Linq;
using TrafficAI;
using UnityEngine;

namespace Host
{
    /// <summary>AI traffic: the schedule feeder, the aircraft manager and spawner, the AI aircraft prefab and the simulator injector.</summary>
    public partial class Scene
    {
        public TrafficDataFeeder TrafficFeeder { get; private set; }
        public AIAircraftManager TrafficManager { get; private set; }
        public GameObject AIAircraftPrefab { get; private set; }
        public IntValue[] TrafficDensity { get; private set; }

        partial void BuildTraffic()
        {
            // The URL is static and is set before the feeder component exists.
            TrafficDataFeeder.TrafficDataUrl = WebServicesUrl;
            CommonData.AircraftTypes.AircraftTypeList.AddRange(AirlinerTypes);
            CommonData.AirlineCodes.AirlineCodeList.AddRange(new[]
            {
                new AirlineCodes.AirlineCode { icao = "EZY", callsign = "Easy" },
                new AirlineCodes.AirlineCode { icao = "LOG", callsign = "Loganair" },
                new AirlineCodes.AirlineCode { icao = "BEE", callsign = "Jersey" },
                new AirlineCodes.AirlineCode { icao = "RYR", callsign = "Ryanair" },
            });
            // Both flags are set before any traffic component is created, so they already read
            // true when those components start.
            CommonData.TrafficReadyForSpawning.SetValue(true);
            // The program reports itself ready once its scene is up; traffic then talks on frequency.
            CommonData.ApplicationReady.SetValue(true);
            // A single asset shared by the manager and the feeder below.
            var turnaround = EngineHost.CreateAsset<TrafficTurnaroundEvent>();

            var managerObject = new GameObject("AIAircraftManager");
            // The four components share this object, which is activated only after their fields
            // are set.
            managerObject.SetActive(false);
            var manager = TrafficManager = managerObject.AddComponent<AIAircraftManager>();
            var spawner = managerObject.AddComponent<AIAircraftSpawner>();
            var sequencer = managerObject.AddComponent<AIAircraftSequencer>();
            var injector = managerObject.AddComponent<SimInjector>();
            EngineHost.SetField(injector, "commonData", CommonData);
            EngineHost.SetField(sequencer, "commonData", CommonData);
            EngineHost.SetField(spawner, "aircraftManager", manager);
            EngineHost.SetField(spawner, "aircraftSequencer", sequencer);
            EngineHost.SetField(spawner, "commonData", CommonData);

            // The AI aircraft prefab: the aircraft, its state machine and movers, and its pushback tug.
            AIAircraftPrefab = EngineHost.CreatePrefab("AIAircraft");
            // The aircraft and its logic, spline and velocity controllers all sit on the prefab
            // root and are wired both ways: the aircraft holds its logic controller, and the logic
            // controller holds the aircraft and the movers.
            var aircraft = AIAircraftPrefab.AddComponent<Aircraft>();
            var logic = AIAircraftPrefab.AddComponent<TrafficLogicController>();
            var splines = AIAircraftPrefab.AddComponent<TrafficSplineController>();
            var velocity = AIAircraftPrefab.AddComponent<AircraftVelocityController>();
            var tugObject = new GameObject("PushbackTug");
            // Passing false keeps local values, so the tug starts at the identity transform under
            // the aircraft and is copied with the prefab.
            tugObject.transform.SetParent(AIAircraftPrefab.transform, false);
            var tug = tugObject.AddComponent<PushbackTugController>();
            EngineHost.SetField(aircraft, "commonData", CommonData);
            EngineHost.SetField(aircraft, "AILogicController", logic);
            EngineHost.SetField(logic, "aircraft", aircraft);
            EngineHost.SetField(logic, "commonData", CommonData);
            EngineHost.SetField(logic, "splineController", splines);
            EngineHost.SetField(logic, "velocityController", velocity);
            EngineHost.SetField(logic, "pushbackTugController", tug);
            EngineHost.SetField(logic, "taxiProfile", EngineHost.CreateAsset<TaxiProfile>());
            EngineHost.SetField(splines, "logicController", logic);
            EngineHost.SetField(velocity, "aircraft", aircraft);
            EngineHost.SetField(tug, "commonData", CommonData);
            EngineHost.SetField(tug, "simInjector", injector);
            EngineHost.SetField(tug, "tugModel", "Pushback Tug");

            EngineHost.SetField(manager, "commonData", CommonData);
            // The manager is given the prefab's Aircraft component, not its GameObject.
            EngineHost.SetField(manager, "aiAircraftPrefab", aircraft);
            EngineHost.SetField(manager, "simInjector", injector);
            EngineHost.SetField(manager, "aiAircraftSpawner", spawner);
            EngineHost.SetField(manager, "activeAircraftRuntimeSet", CommonData.ActiveAircraftRuntimeSet);
            EngineHost.SetField(manager, "onLoadAirport", OnLoadAirport);
            EngineHost.SetField(manager, "onTrafficTurnaround", turnaround);
            FillAssets(manager);
            managerObject.SetActive(true);

            // The settings panel's traffic values: on, parked/departure/arrival density 3 of 10, no en-route traffic, season by date.
            TrafficDensity = new[] { 3, 3, 3, 0 }.Select(v => EngineHost.CreateAsset<IntValue>(a => a.SetValue(v))).ToArray();
            var feederObject = new GameObject("TrafficDataFeeder");
            feederObject.SetActive(false);
            TrafficFeeder = feederObject.AddComponent<TrafficDataFeeder>();
            var models = feederObject.AddComponent<TrafficModelManager>();
            EngineHost.SetField(TrafficFeeder, "commonData", CommonData);
            EngineHost.SetField(TrafficFeeder, "airportData", CommonData.AirportData);
            EngineHost.SetField(TrafficFeeder, "onInitializeTrafficDataFeeder", OnInitializeTrafficDataFeeder);
            EngineHost.SetField(TrafficFeeder, "onTrafficTurnaround", turnaround);
            EngineHost.SetField(TrafficFeeder, "aiAircraftManager", manager);
            EngineHost.SetField(TrafficFeeder, "trafficModelManager", models);
            EngineHost.SetField(TrafficFeeder, "activeTrafficEnabledSetting", EngineHost.CreateAsset<BoolValue>(a => a.SetValue(true)));
            EngineHost.SetField(TrafficFeeder, "activeTrafficGroundDensitySetting", TrafficDensity[0]);
            EngineHost.SetField(TrafficFeeder, "activeTrafficDepartureDensitySetting", TrafficDensity[1]);
            EngineHost.SetField(TrafficFeeder, "activeTrafficArrivalDensitySetting", TrafficDensity[2]);
            EngineHost.SetField(TrafficFeeder, "activeTrafficEnrouteDensitySetting", TrafficDensity[3]);
            EngineHost.SetField(TrafficFeeder, "trafficSeasonIndexSetting", EngineHost.CreateAsset<IntValue>(a => a.SetValue(-1)));
            EngineHost.SetField(TrafficFeeder, "trafficReadyForSpawning", CommonData.TrafficReadyForSpawning);
            FillAssets(TrafficFeeder);
            feederObject.SetActive(true);

            Commands["/zulu"] = ("DAY HH:MM: set the simulator's clock (day 0 = Sunday)", arg =>
            {
                string[] p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Both fields must parse: the day as an integer and the time as hours:minutes
                // under the invariant culture. Anything else prints the usage.
                if (p.Length < 2 || !int.TryParse(p[0], out int dayOfWeek) || !TimeSpan.TryParseExact(p[1], "hh\\:mm", CultureInfo.InvariantCulture, out TimeSpan time))
                {
                    Console.WriteLine("Usage: /zulu DAY HH:MM (day 0 = Sunday)");
                    return;
                }
                DateTime now = Simulator.ZuluTime;
                // The day is taken relative to the current simulator week, which starts on Sunday.
                // If now is Wednesday (3) and the day is 1, the date moves back two days to
                // Monday. The day is not range-checked, so 7 gives the following Sunday and -1 the
                // previous Saturday.
                DateTime day = now.Date.AddDays(dayOfWeek - (int)now.DayOfWeek);
                // Any seconds in the old time are dropped: the result is midnight of that day plus
                // HH:MM.
                Simulator.ZuluTime = day + time;
            });
            Commands["/fast"] = ("N: run the loop's clock (and the simulator's) N times faster", arg =>
            {
                // Parsing uses the invariant culture, so "2.5" works in every locale.
                // Time.timeScale scales the Time.deltaTime that SimClock adds to the simulator's
                // time.
                if (float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float scale)) Time.timeScale = scale;
                else Console.WriteLine("Usage: /fast N");
            });
            Commands["/ai"] = ("the AI aircraft: state, position, and the simulator's objects", arg => PrintTraffic());
            // The clock is created active with its simulator already set.
            new GameObject("SimClock").AddComponent<SimClock>().simulator = Simulator;
        }

        void PrintTraffic()
        {
            // Unity's null check on TrafficFeeder gives an empty list when the feeder is missing
            // or destroyed. Otherwise every active Aircraft with a logic controller is printed; a
            // missing gate or tuned controller prints blank.
            foreach (Aircraft ac in TrafficFeeder ? UnityEngine.Object.FindObjectsOfType<Aircraft>().Where(a => a.HasLogicController) : Enumerable.Empty<Aircraft>())
                Console.WriteLine($"[Traffic] {ac.FlightPlan.planCallsign} {ac.AircraftData.IcaoType} {ac.FlightPlan.planDepartureIcao}-{ac.FlightPlan.planDestinationIcao} " +
                    $"{ac.AILogicController.CurrentFlightState}/{ac.AILogicController.Substate} {ac.AircraftData.Altitude:F0} ft {ac.AircraftData.GroundSpeedKnots:F0} kt " +
                    $"gate {ac.AircraftData.AtGate?.GateNameNumberInternal} on {ac.TunedControllerAI?.CommDetails.commNameTitle}");
            // After the aircraft, every simulator object is printed using its own ToString.
            foreach (var o in Simulator.Objects.Values)
                Console.WriteLine("[Sim] " + o);
        }

        // The airliner types of the aircraft type table.
        static readonly AircraftTypes.AircraftTypeData[] AirlinerTypes =
        {
            Airliner("A320", "Airbus A320", AircraftData.WakeDesignation.Medium, 39000, 37.6f, "JET_NARROW"),
            Airliner("A319", "Airbus A319", AircraftData.WakeDesignation.Medium, 39000, 33.8f, "JET_NARROW"),
            Airliner("B738", "Boeing 737-800", AircraftData.WakeDesignation.Medium, 41000, 39.5f, "JET_NARROW"),
            Airliner("E195", "Embraer 195", AircraftData.WakeDesignation.Medium, 41000, 38.7f, "JET_NARROW"),
            Airliner("DH8D", "De Havilland Dash 8-400", AircraftData.WakeDesignation.Medium, 27000, 32.8f, "TURBOPROP"),
        };

        /// <summary>
        /// Every type shares a 33000 ft cruise altitude and the same runway minimums of 1500 and
        /// 1300. The profile string names a configId from Scene.Planning's PerformanceProfiles:
        /// DH8D, for example, names TURBOPROP.
        /// </summary>
        static AircraftTypes.AircraftTypeData Airliner(string icao, string name, AircraftData.WakeDesignation wake, int ceiling, float length, string profile) => new AircraftTypes.AircraftTypeData
        {
            icao = icao, name = name, wake = wake, maxAltitudeFeet = ceiling, cruiseAltitudeFeet = 33000,
            minRunwayLengthTakeoff = 1500, minRunwayLengthLanding = 1300, lengthMeters = length, performanceProfile = profile
        };

        /// <summary>The simulator's clock runs with the loop's (scaled) time.</summary>
        public class SimClock : MonoBehaviour
        {
            public global::Simulator.FlightSimulator simulator;

            /// <summary>
            /// The clock advances by scaled frame time, so it stands still at timeScale 0 and runs
            /// N times faster after /fast N.
            /// </summary>
            void Update() => simulator.ZuluTime += TimeSpan.FromSeconds(Time.deltaTime);
        }
    }
}
