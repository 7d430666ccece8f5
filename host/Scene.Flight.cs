/*
 * Sets the service addresses, build flags and GA aircraft types, then starts the simulator with an
 * initial aircraft and COM1. It builds the simulator link, METAR downloader, player aircraft and
 * flight-plan importer prefab, each inactive until its fields are set. BuildAirports runs at the
 * end because its loader needs OnLoadAirport, which is created earlier here. The console commands
 * then change the simulator's position, identity and radios, import a plan and print the flight as
 * the panels show it.
 */
using System;
using System.Globalization;
using System.Linq;
using Simulator;
using UnityEngine;

namespace Host
{
    /// <summary>The simulator's side, the SimConnect link, the player aircraft and the flight import.</summary>
    public partial class Scene
    {
        public FlightSimulator Simulator { get; private set; }
        public ServerCommunicator ServerCommunicator { get; private set; }
        public PlayerAircraft PlayerAircraft { get; private set; }
        public LoadAirportEvent OnLoadAirport { get; private set; }
        public AirportEvent OnDownloadMetarForAirport { get; private set; }
        public VoidEvent OnInitializeTrafficDataFeeder { get; private set; }
        public GameObject ImporterPrefab { get; private set; }
        /// <summary>COM1's title as the player aircraft raises it on each tune.</summary>
        public StringEvent OnSetRadioTitle1 { get; private set; }

        partial void BuildAirports();

        partial void BuildFlight()
        {
            // Both service addresses are WebServicesUrl plus a fixed path; the METAR one ends in a
            // slash and the parking one doesn't.
            MetarDownloader.MetarServiceUrl = WebServicesUrl + "/metar/";
            AirportGateController.ParkingServiceUrl = WebServicesUrl + "/ds/api/v2/parking";
            // The build the program ships with: VFR flights on.
            CommonData.VersionMaster.BuildVersion.Version = "1.0.0";
            CommonData.VersionMaster.BuildVersion.EnableVFR = true;
            // The four light types are appended to whatever the type table already holds.
            CommonData.AircraftTypes.AircraftTypeList.AddRange(GaTypes);
            // These three events are created here and handed to the importer, the METAR downloader
            // and the airport loader.
            OnLoadAirport = EngineHost.CreateAsset<LoadAirportEvent>();
            OnDownloadMetarForAirport = EngineHost.CreateAsset<AirportEvent>();
            OnInitializeTrafficDataFeeder = EngineHost.CreateAsset<VoidEvent>();
            // Errors print on one line with newlines replaced by spaces; the fatal argument and
            // the third one are ignored.
            CommonData.OnDisplayError.OnEvent += (message, fatal, flag) => Console.WriteLine("[Error] " + message.Replace("\n", " "));

            // The user aircraft parked on Bournemouth's GA ramp, COM1 on the ground frequency.
            Simulator = FlightSimulator.Start();
            Simulator.Title = "Cessna Skyhawk G1000";
            Simulator.AtcModel = "C172";
            Simulator.AtcType = "Cessna";
            Simulator.AtcId = "G-BXYZ";
            Simulator.Latitude = 50.780365;
            Simulator.Longitude = -1.854781;
            Simulator.AltitudeFeet = 38;
            Simulator.TrueHeading = 350;
            Simulator.SetCom1Mhz("121.960");

            var link = new GameObject("ServerCommunicator");
            link.SetActive(false);
            // The link gets only the player data and is activated once that is set.
            ServerCommunicator = link.AddComponent<ServerCommunicator>();
            EngineHost.SetField(ServerCommunicator, "playerData", CommonData.PlayerData);
            link.SetActive(true);

            // The downloader isn't kept in a property; only its onDownloadMetarForAirport field
            // ties it to the scene.
            var metar = new GameObject("MetarDownloader");
            metar.SetActive(false);
            EngineHost.SetField(metar.AddComponent<MetarDownloader>(), "onDownloadMetarForAirport", OnDownloadMetarForAirport);
            metar.SetActive(true);

            var player = new GameObject("PlayerAircraft");
            player.SetActive(false);
            PlayerAircraft = player.AddComponent<PlayerAircraft>();
            EngineHost.SetField(PlayerAircraft, "commonData", CommonData);
            EngineHost.SetField(PlayerAircraft, "onTryTuneFrequency", CommonData.OnTryTuneRadio);
            EngineHost.SetField(PlayerAircraft, "actionStack", CommonData.ActionStack);
            EngineHost.SetField(PlayerAircraft, "onFrequencyRequestByComm", CommonData.OnFrequencyRequestByComm);
            EngineHost.SetField(PlayerAircraft, "lockSpeechFile", CommonData.LockSpeechFile);
            OnSetRadioTitle1 = EngineHost.CreateAsset<StringEvent>();
            // Every COM1 title the aircraft raises is printed with a [Radio] prefix.
            OnSetRadioTitle1.OnEvent += title => Console.WriteLine("[Radio] COM1: " + title);
            EngineHost.SetField(PlayerAircraft, "onSetRadioTitle1", OnSetRadioTitle1);
            // The model the editor's debug flight draws.
            EngineHost.SetField(PlayerAircraft, "debugModel", new GameObject("DebugModel"));
            FillAssets(PlayerAircraft);
            player.SetActive(true);
            // Registration comes after activation, so the shared player data gets an aircraft
            // whose fields are all set.
            CommonData.PlayerData.RegisterPlayerAircraft(PlayerAircraft);

            // Each import takes a fresh importer; it removes itself when done.
            ImporterPrefab = EngineHost.CreatePrefab("MsfsFlightPlanImporter");
            // The importer gets the error, load-airport and METAR events created above, which is
            // why the prefab is built after them.
            var importer = ImporterPrefab.AddComponent<MsfsFlightPlanImporter>();
            EngineHost.SetField(importer, "commonData", CommonData);
            EngineHost.SetField(importer, "onDisplayError", CommonData.OnDisplayError);
            EngineHost.SetField(importer, "onLoadAirport", OnLoadAirport);
            EngineHost.SetField(importer, "onTryTuneFrequency", CommonData.OnTryTuneRadio);
            EngineHost.SetField(importer, "onDownloadMetarForAirport", OnDownloadMetarForAirport);
            EngineHost.SetField(importer, "onInitializeTrafficDataFeeder", OnInitializeTrafficDataFeeder);
            FillAssets(importer);

            BuildAirports();

            Commands["/place"] = ("lat lon [alt_ft hdg_true]: place the aircraft, on the ground unless alt is given", arg =>
            {
                // Two numbers place the aircraft on the ground and leave altitude and heading as
                // they were. "/place 50.7 -1.8" sets OnGround true, while "/place 50.7 -1.8 3000
                // 270" sets it false, 3000 ft and heading 270; tokens past the fourth are ignored.
                string[] p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (p.Length < 2 || !double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double latitude)
                    || !double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double longitude))
                {
                    Console.WriteLine("Usage: /place lat lon [alt_ft hdg_true]");
                    return;
                }
                Simulator.Latitude = latitude;
                Simulator.Longitude = longitude;
                Simulator.OnGround = p.Length < 3;
                if (p.Length > 2) Simulator.AltitudeFeet = float.Parse(p[2], CultureInfo.InvariantCulture);
                if (p.Length > 3) Simulator.TrueHeading = float.Parse(p[3], CultureInfo.InvariantCulture);
            });
            Commands["/identity"] = ("atcId atcModel atcType [title...]: the aircraft's identity as the simulator reports it", arg =>
            {
                // Splitting into at most four keeps spaces in the title: "N12 M20 Type Long Title"
                // gives the title "Long Title", and omitted fields are set to empty strings.
                string[] p = arg.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 0)
                {
                    Console.WriteLine("Usage: /identity atcId atcModel atcType [title...]");
                    return;
                }
                Simulator.AtcId = p[0];
                Simulator.AtcModel = p.Length > 1 ? p[1] : "";
                Simulator.AtcType = p.Length > 2 ? p[2] : "";
                Simulator.Title = p.Length > 3 ? p[3] : "";
            });
            Commands["/com1"] = ("mhz: tune COM1", arg =>
            {
                // The text is only checked as a number; the original string, such as "121.960", is
                // what gets tuned, so its trailing zero is kept.
                if (double.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) Simulator.SetCom1Mhz(arg);
                else Console.WriteLine("Usage: /com1 mhz");
            });
            Commands["/com2"] = ("mhz: tune COM2 (an airport's ATIS of the flight plan)", arg =>
            {
                if (double.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) Simulator.SetCom2Mhz(arg);
                else Console.WriteLine("Usage: /com2 mhz");
            });
            // A path with spaces works, since the whole argument after the command is taken as the
            // path.
            Commands["/import"] = ("path: import a .PLN flight plan", arg => ImportFlightPlan(arg));
            Commands["/flight"] = ("the flight as the panels show it: plan, runways, gate, COM1 and each airport's ATIS", arg => PrintFlight());
        }

        // The aircraft type table's light types (the rest of the table is traffic's).
        static readonly AircraftTypes.AircraftTypeData[] GaTypes =
        {
            GaType("C172", "Cessna 172 Skyhawk", 14000, 8.3f),
            GaType("P28A", "Piper PA-28 Cherokee", 14000, 7.3f),
            GaType("SR22", "Cirrus SR22", 17500, 7.9f),
            GaType("DA40", "Diamond DA40 DiamondStar", 16000, 8.1f),
        };

        /// <summary>
        /// Every GA type shares light wake, a 4500 ft cruise, 500 and 400 minimum runway lengths
        /// and the GA_PISTON profile; only code, name, ceiling and length vary.
        /// </summary>
        static AircraftTypes.AircraftTypeData GaType(string icao, string name, int ceiling, float length) => new AircraftTypes.AircraftTypeData
        {
            icao = icao, name = name, wake = AircraftData.WakeDesignation.Light, maxAltitudeFeet = ceiling, cruiseAltitudeFeet = 4500,
            minRunwayLengthTakeoff = 500, minRunwayLengthLanding = 400, lengthMeters = length, performanceProfile = "GA_PISTON"
        };

        void PrintFlight()
        {
            FlightPlan plan = PlayerAircraft.FlightPlan;
            // The plan line reads callsign, type and rules, then departure ICAO and runway, an
            // arrow, destination ICAO and runway, and the cruise level in feet.
            Console.WriteLine($"{plan.planCallsign} {plan.planAircraftType} {plan.planFlightRules} {plan.planDepartureIcao} {plan.planDepartRunway} -> {plan.planDestinationIcao} {plan.planDestRunway}, cruise {plan.planCruiseLevelFeet} ft");
            Console.WriteLine("Route: " + string.Join(", ", plan.route.Waypoints.Select(w => $"{w.nameId} {w.plannedAlt} ft")));
            Console.WriteLine($"Gate: {PlayerAircraft.AircraftData.AtGate?.GateNameNumberInternal ?? "none"}, COM1: {CommonData.PlayerData.comm1Value} {PlayerAircraft.TunedControllerAI?.CommDetails.commNameTitle ?? "nothing tuned"}");
            foreach (Airport airport in CommonData.AirportData.Airports)
            {
                // Only active runways are listed, with D for departure and A for arrival appended,
                // so a runway in both roles prints as "26DA".
                string active = string.Join(" ", airport.runways.Where(r => r.isActiveDeparture || r.isActiveArrival)
                    .Select(r => r.runwayIdentifier + (r.isActiveDeparture ? "D" : "") + (r.isActiveArrival ? "A" : "")));
                // An airport without ATIS prints nothing after the word ATIS.
                Console.WriteLine($"{airport.icaoId}: active {active}; ATIS {airport.atis?.text}");
            }
        }

        public void ImportFlightPlan(string path)
        {
            // Each call instantiates a new importer from the prefab and hands it the player
            // aircraft and the path.
            UnityEngine.Object.Instantiate(ImporterPrefab).GetComponent<MsfsFlightPlanImporter>().ImportFlightPlan(PlayerAircraft, path);
        }
    }
}
