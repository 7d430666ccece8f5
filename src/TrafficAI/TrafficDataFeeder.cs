/*
 * Loads scheduled flights from a remote traffic-data service and feeds them to the AI aircraft
 * manager as ground, departure, arrival and enroute traffic. Initialize reads the density
 * settings, waits on the model probe, and starts the exclusion load and a time-window data
 * request. The response is filtered, grouped per registration into time-ordered legs, and narrowed
 * to groups that use the player's airports or cross the player's route. Update runs two timers:
 * UpdateTrafficAsync (20 s, 5 s on the first cycle) fills four priority queues and moves aircraft
 * into or out of the sim, while ProcessQueuesAsync (0.1 s) releases at most one flight per queue.
 * The queues, their id sets and the group list are shared with worker threads under
 * trafficQueueLock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;

namespace TrafficAI
{
    public class TrafficDataFeeder : MonoBehaviour
    {
        [SerializeField] private SessionInformationAsset sessionAsset;
        /// <summary>
        /// Supplies almost all live inputs read here: sim day-of-week and seconds of day, the
        /// player's position, altitude and flight plan, airline and aircraft-type lookups, and the
        /// TrafficLoadingComplete flag that loading code sets.
        /// </summary>
        [SerializeField] private CommonData commonData;
        [SerializeField] private AirportData airportData;

        /// <summary>
        /// OnEnable wires these events: onInitializeTrafficDataFeeder runs Initialize,
        /// onResetTraffic runs ResetTrafficNewFlight, onDepartTrafficAircraft runs
        /// AddToDepartureQueue and onTrafficTurnaround runs CheckTurnaround. OnDisable unwires
        /// them.
        /// </summary>
        [SerializeField] private VoidEvent onInitializeTrafficDataFeeder;
        [SerializeField] private VoidEvent onResetTraffic;
        [SerializeField] private StringEvent onDepartTrafficAircraft;
        [SerializeField] private TrafficTurnaroundEvent onTrafficTurnaround;

        [Space]
        [SerializeField] private AIAircraftManager aiAircraftManager;

        [SerializeField] private TrafficModelManager trafficModelManager;

        [Space]
        [SerializeField] private BoolValue activeTrafficEnabledSetting;
        /// <summary>
        /// The four density settings are used as indexes into the queueAllocationPerDensityBlock
        /// tables. Each table has 11 entries, so valid values are 0 to 10, and any other value
        /// throws on lookup in Initialize or in the change handlers.
        /// </summary>
        [SerializeField] private IntValue activeTrafficGroundDensitySetting;
        [SerializeField] private IntValue activeTrafficDepartureDensitySetting;
        [SerializeField] private IntValue activeTrafficArrivalDensitySetting;
        [SerializeField] private IntValue activeTrafficEnrouteDensitySetting;
        [SerializeField] private IntValue trafficSeasonIndexSetting;
        /// <summary>
        /// UpdateTrafficAsync does nothing until this is true, on top of its initialized, enabled
        /// and data-state checks.
        /// </summary>
        [SerializeField] private BoolValue trafficReadyForSpawning;

        [SerializeField] private BoolValue IsSimconnectEnababled;

        [Header("Traffic Model Mapping Debug")]
        [SerializeField] private string airlineop;
        [SerializeField] private string aircrafttype;
        [SerializeField] private string aircraftreg;
        [SerializeField] private string iataFlightNumber;
        [SerializeField] private string liveryOutput;

        /// <summary>
        /// isInitialized is set once the first LoadTrafficData attempt returns, whether it
        /// succeeded or not. The loaded and failed flags are both cleared at the start of each
        /// load, and UpdateTrafficAsync skips its work while both are false.
        /// </summary>
        public bool isInitialized { get; private set; }
        public bool isTrafficDataLoaded { get; private set; }
        public bool isTrafficDataFailed { get; private set; }

        /// <summary>
        /// The raw flights from the service. A first load replaces the list and later loads append
        /// to it. GroupFlightsByRegistration turns it into trafficFlightByRegistrations.
        /// </summary>
        private List<TrafficFlightDB> trafficFlights = new List<TrafficFlightDB>();
        /// <summary>
        /// One entry per normalized registration, with its legs in time order. LoadTrafficDataAsync
        /// rebuilds it and then swaps in the FilterCrossingPlans result, so it holds only groups
        /// that are relevant to the player.
        /// </summary>
        private List<TrafficFlightByRegistration> trafficFlightByRegistrations = new List<TrafficFlightByRegistration>();
        private List<TrafficExclusion> trafficExclusions = new List<TrafficExclusion>();
        /// <summary>
        /// The ICAO codes excluded for the running sim version. LoadAirportExclusionsAsync fills it
        /// without duplicates and nothing in this class removes entries. Flights that start or end
        /// at one of these airports are dropped at load time.
        /// </summary>
        private List<string> trafficExclusionsIcaos = new List<string>();

        /// <summary>
        /// The 960 seconds (16 minutes) after a scheduled departure during which
        /// RequestAirportTraffic still injects the aircraft as taxiing rather than parked.
        /// </summary>
        private const int midTaxiInjectionWindowSeconds = 960;

        /// <summary>Base address of the traffic-data service.</summary>
        public static string TrafficDataUrl = "https://traffic-data.example";

        /// <summary>
        /// One client is shared by all requests. The static constructor builds it, and its timeout
        /// is what PostTrafficRequestAsync reports as a TaskCanceledException.
        /// </summary>
        private static readonly System.Net.Http.HttpClient s_httpClient;

        /// <summary>
        /// These tables map a density setting (index 0 to 10) to the maximum aircraft count for
        /// that category. For example, ground setting 4 gives a limit of 30 and departure setting 4
        /// gives 7. Index 0 gives 0, and a zero limit turns that category off throughout the class.
        /// </summary>
        private static readonly int[] queueAllocationPerDensityBlockGround = { 0, 5, 10, 20, 30, 40, 55, 70, 85, 105, 200 };
        private static readonly int[] queueAllocationPerDensityBlockDeparture = { 0, 1, 2, 5, 7, 10, 14, 18, 22, 25, 30 };
        private static readonly int[] queueAllocationPerDensityBlockArrival = { 0, 1, 2, 5, 7, 10, 14, 18, 22, 25, 30 };
        private static readonly int[] queueAllocationPerDensityBlockEnroute = { 0, 5, 10, 20, 30, 40, 55, 70, 85, 105, 200 };

        /// <summary>
        /// UpdateTrafficAsync runs on the 20-second cycle and ProcessQueuesAsync on the 0.1-second
        /// cycle. The 0.1-second cycle lets each queue release up to about ten flights a second.
        /// </summary>
        private const float cycleTrafficUpdateSeconds = 20f;
        private const float cycleProcessQueueSeconds = 0.1f;

        /// <summary>
        /// These are Time.time thresholds checked in Update. Both start at 0, so the first frame
        /// runs both tasks.
        /// </summary>
        private float nextUpdateTime;
        private float nextQueueProcessTime;

        /// <summary>
        /// FilterCrossingPlans reuses this buffer on every call and returns a copy of it, so
        /// clearing it on the next call does not touch the list the caller kept.
        /// </summary>
        private List<TrafficFlightByRegistration> crossingPlansBuffer = new List<TrafficFlightByRegistration>();

        /// <summary>
        /// Builds the shared client once per process. The handler decompresses gzip and deflate
        /// responses, and the header added below asks the service to send them compressed. A
        /// 5-minute timeout bounds each large range request.
        /// </summary>
        static TrafficDataFeeder()
        {
            var httpClient = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
            });
            httpClient.Timeout = TimeSpan.FromMinutes(5);
            s_httpClient = httpClient;
            s_httpClient.DefaultRequestHeaders.AcceptEncoding.ParseAdd("gzip, deflate");
        }

        /// <summary>
        /// A debug helper. It re-initializes matching with both flags false, then matches one
        /// livery from the inspector fields, taking the cargo flag from the airline-code lookup, as
        /// the real injection path does.
        /// </summary>
        public void CheckModels()
        {
            trafficModelManager.MatchingInitialize(false, false, commonData);
            var outputmodel = trafficModelManager.MatchLiveries(airlineop, aircrafttype, aircraftreg, iataFlightNumber, commonData.AirlineCodes.ReturnIsCargoByIcao(airlineop, aircraftreg), commonData);
            if (outputmodel == null)
            {
                liveryOutput = "No Match";
            }
            else
            {
                liveryOutput = outputmodel.title;
            }
        }

        /// <summary>
        /// Writes one log line per active aircraft, giving its ICAO callsign, type and the traffic
        /// title it was given.
        /// </summary>
        public void DisplayAllAircraftLiveries()
        {
            foreach (Aircraft aircraft in aiAircraftManager.ActiveAircraft)
            {
                EventLogger.Log($"{aircraft.AircraftData.CallsignIcao} {aircraft.AircraftData.IcaoType} : {aircraft.AircraftData.TrafficTitle}");
            }
        }

        /// <summary>
        /// Guards the four queues, their four id sets, and changes to the
        /// trafficFlightByRegistrations list. RequestAirportTraffic and RequestEnrouteAircraft use
        /// these from a worker thread while the main thread dequeues from them.
        /// </summary>
        private readonly object trafficQueueLock = new object();

        /// <summary>
        /// Priorities differ by queue. Ground is keyed by wrapped seconds until the scheduled time,
        /// and departure by seconds until departure (or by current week seconds when
        /// AddToDepartureQueue adds the entry). Arrivals and enroute are keyed by miles from the
        /// player, and enroute keys are updated with ChangePriority.
        /// </summary>
        private PriorityQueue<QueuedTrafficFlight, int> queuedTrafficFlightsGround = new PriorityQueue<QueuedTrafficFlight, int>();
        private PriorityQueue<string, int> queuedTrafficFlightsDeparture = new PriorityQueue<string, int>();
        private PriorityQueue<QueuedTrafficFlight, float> queuedTrafficFlightsArrivals = new PriorityQueue<QueuedTrafficFlight, float>();
        private PriorityQueue<QueuedTrafficFlight, float> queuedTrafficFlightsEnroute = new PriorityQueue<QueuedTrafficFlight, float>();

        /// <summary>
        /// Each set mirrors the ids in its queue so duplicate checks avoid scanning the queue. Ids
        /// are added next to every Enqueue and removed next to every Dequeue, and ResetTraffic
        /// clears each set together with its queue.
        /// </summary>
        private HashSet<string> queuedGroundFlightIds = new HashSet<string>(StringComparer.Ordinal);
        private HashSet<string> queuedDepartureFlightIds = new HashSet<string>(StringComparer.Ordinal);
        private HashSet<string> queuedArrivalFlightIds = new HashSet<string>(StringComparer.Ordinal);
        private HashSet<string> queuedEnrouteFlightIds = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// These are the live caps taken from the density tables. Scans use 0 to skip a category,
        /// and ProcessQueuesAsync compares active plus pending counts against them.
        /// </summary>
        private int activeTrafficGroundDensityLimit = 0;
        private int activeTrafficDepartureDensityLimit = 0;
        private int activeTrafficArrivalDensityLimit = 0;
        private int activeTrafficEnrouteDensityLimit = 0;

        /// <summary>
        /// Stays true until the first UpdateTrafficAsync passes its checks, and becomes true again
        /// after each reset. While it is true, Update schedules the next traffic update 5 seconds
        /// out instead of 20.
        /// </summary>
        public bool IsInitialPopulation => firstTrafficInjectionCycle;

        private bool firstTrafficInjectionCycle = true;

        private bool isTrafficActive = false;
        /// <summary>
        /// Makes sure the load-failure error is raised only once. None of the reset methods here
        /// clear it.
        /// </summary>
        private bool shownTrafficErrorMessage = false;

        /// <summary>
        /// The sim week-seconds of the last load. -1 forces UpdateTrafficAsync to load on its next
        /// pass, and otherwise it reloads once more than an hour has passed.
        /// </summary>
        private int lastTrafficDataLoad = -1;
        /// <summary>
        /// The upper ends of the windows already requested, for non-player and player airports. -1
        /// means nothing has been loaded, which makes LoadTrafficData do a full load instead of an
        /// append.
        /// </summary>
        private int secondsOfLoadedData = -1;
        private int secondsOfLoadedDataPlayer = -1;

        /// <summary>
        /// Scans the registration groups that touch one airport and queues at most one flight per
        /// group, either as an airborne arrival or as a ground aircraft (parked, or taxiing if it
        /// departed recently). Each queued or livery-less group is flagged IgnoreFlightGroup, so
        /// later scans skip it until a reset or a removal clears the flag. UpdateTrafficAsync runs
        /// it on a worker thread.
        /// </summary>
        public void RequestAirportTraffic(Airport anAirport)
        {
            // The underway flag stops a second scan of the same airport from starting while one is
            // running. It is cleared at the end of the method.
            if (anAirport.isTrafficInjectionUnderway) return;
            anAirport.isTrafficInjectionUnderway = true;

            var airportIcao = anAirport.icaoId;

            if (activeTrafficGroundDensityLimit == 0 && activeTrafficArrivalDensityLimit == 0) return;

            // Converts sim time to seconds into the week. For example, day 2 at 3600 seconds of
            // day gives 2 × 86400 + 3600 = 176400. Every comparison against OrigZuluSecs and
            // DestZuluSecs uses this scale.
            var simZuluSeconds = (commonData.PlayerData.simDayOfWeekNum * TimeConstants.OneDayInSeconds) + commonData.PlayerData.simZuluSecondsOfDay;

            float distanceToAirport = TransformUtilities.WorldCoordDistanceMilesFloat(commonData.PlayerData.PlayerWorldCoord, anAirport.WorldCoord);

            // A leg is the current one when its departure is not in the future and its arrival is,
            // using the half-week rule of IsZuluInFuture, so a leg that crosses the week boundary
            // still counts.
            bool IsFlightCurrentlyScheduledFlight(TrafficFlightDB f)
            {
                return !IsZuluInFuture(f.OrigZuluSecs, simZuluSeconds) && IsZuluInFuture(f.DestZuluSecs, simZuluSeconds);
            }

            // Computes the fraction of a leg flown, handling the week wrap. For example, orig
            // 604000, dest 1000 and now 600 give duration 604800 − 604000 + 1000 = 1800 and
            // elapsed 1400 after wrapping, so progress is about 0.78. A zero or negative duration
            // reports false with progress 0.
            bool TryGetFlightProgress(TrafficFlightDB f, out float progress)
            {
                float duration = f.DestZuluSecs < f.OrigZuluSecs ? TimeConstants.OneWeekInSeconds - f.OrigZuluSecs + f.DestZuluSecs : f.DestZuluSecs - f.OrigZuluSecs;
                if (duration <= 0f)
                {
                    progress = 0f;
                    return false;
                }

                float elapsed = (simZuluSeconds - f.OrigZuluSecs) % TimeConstants.OneWeekInSeconds;
                if (elapsed < 0f) elapsed += TimeConstants.OneWeekInSeconds;
                progress = elapsed / duration;
                return true;
            }

            // The scan works on a snapshot, so groups replaced by a reload during the scan are not
            // seen. The group objects and their flights are still shared and are changed in place
            // below.
            List<TrafficFlightByRegistration> flightGroups;
            // The groups are copied under the lock, because the main thread regroups them after a
            // load while this runs on a worker thread.
            lock (trafficQueueLock)
                flightGroups = trafficFlightByRegistrations.ToList();

            foreach (var trafficFlightByRegistration in flightGroups)
            {
            // A group is considered only if one of its legs touches the player's plan airports, it
            // has not been flagged to ignore, and one of its legs starts or ends at this airport.
            if (trafficFlightByRegistration.VisitsPlayerAirport && !trafficFlightByRegistration.IgnoreFlightGroup && trafficFlightByRegistration.Flights.Exists(aFlight => aFlight.OrigIcao == airportIcao || aFlight.DestIcao == airportIcao))
            {
                // The index of the airborne leg, or -1. Any airborne leg starts the group on the
                // arrival path, which the mid-taxi check below can override.
                var currentLeg = trafficFlightByRegistration.Flights.FindIndex(IsFlightCurrentlyScheduledFlight);
                var isSpawningInAtDestination = currentLeg > -1;
                var targetTrafficFlight = (TrafficFlightDB)null;
                var isMidTaxiTurnaround = false;

                // Check for a flight from our airport whose departure time has just passed (mid-taxi injection)
                if (activeTrafficGroundDensityLimit > 0 && !anAirport.isInitialTrafficInserted)
                {
                    // The mid-taxi check runs only while ground traffic is on and this airport's
                    // initial population has not finished. It walks the time-ordered legs from the
                    // end and takes the first departure from here that left within the window and
                    // is not in the manager's skipped list.
                    for (var i = trafficFlightByRegistration.Flights.Count - 1; i >= 0; i--)
                    {
                        var flight = trafficFlightByRegistration.Flights[i];
                        if (flight.OrigIcao != airportIcao || flight.DestIcao == airportIcao) continue;
                        if (aiAircraftManager.midTaxiInjectionSkipped.Contains(flight.Callsign)) continue;

                        // Departure time passed within the mid-taxi window - flight is still taxiing
                        if (IsZuluPastWithin(flight.OrigZuluSecs, simZuluSeconds, midTaxiInjectionWindowSeconds))
                        {
                            // Example: a departure at 1000 with now at 1500 has 500 seconds
                            // elapsed, which is within 960, so this leg is injected on the ground
                            // as a mid-taxi turnaround and the arrival path is cancelled.
                            targetTrafficFlight = flight;
                            isMidTaxiTurnaround = true;
                            isSpawningInAtDestination = false;
                            currentLeg = -1;
                            break;
                        }
                    }
                }

                // On the arrival path, the airborne leg is kept only if it ends at this airport
                // and arrival density is on. Otherwise the whole group is skipped for this scan.
                if (!isMidTaxiTurnaround && isSpawningInAtDestination)
                {
                    targetTrafficFlight = trafficFlightByRegistration.Flights[currentLeg];

                    if (targetTrafficFlight.DestIcao != airportIcao || activeTrafficArrivalDensityLimit == 0) continue;

                    // Set destination to waypoint for location of uninjected departing aircraft if available
                    if (currentLeg > 0)
                    {
                        // This overwrites DestLat and DestLon on the shared flight object, so
                        // later reads of this leg, including the queued copy's position, use the
                        // earlier leg's origin position at this airport.
                        var departingTrafficFlight = trafficFlightByRegistration.Flights[currentLeg - 1];
                        if (departingTrafficFlight.OrigIcao == airportIcao)
                        {
                            targetTrafficFlight.DestLat = departingTrafficFlight.OrigLat;
                            targetTrafficFlight.DestLon = departingTrafficFlight.OrigLon;
                        }
                    }
                }

                // The ground path applies when no leg is airborne. It needs ground density on, an
                // airport still in its initial population, and at least one leg.
                if (!isMidTaxiTurnaround && !isSpawningInAtDestination)
                {
                    // Skip ground traffic if ground density is off or initial injection is done
                    if (activeTrafficGroundDensityLimit == 0 || anAirport.isInitialTrafficInserted || trafficFlightByRegistration.Flights.Count == 0) continue;

                    // Use the first flight if it starts in the future at our airport
                    var firstTrafficFlight = trafficFlightByRegistration.Flights[0];
                    // If the earliest leg departs here in the future, that leg is used. Its
                    // destination is moved to the next leg's origin, which is an in-place change
                    // like the one on the arrival path.
                    if (firstTrafficFlight.OrigIcao == airportIcao && IsZuluInFuture(firstTrafficFlight.OrigZuluSecs, simZuluSeconds))
                    {
                        targetTrafficFlight = firstTrafficFlight;
                        if (trafficFlightByRegistration.Flights.Count > 1)
                        {
                            targetTrafficFlight.DestLat = trafficFlightByRegistration.Flights[1].OrigLat;
                            targetTrafficFlight.DestLon = trafficFlightByRegistration.Flights[1].OrigLon;
                        }
                    }
                    else
                    {
                        // Look for a flight already at our airport that arrived in the past that is not turning around - step back to the last one in trafficFlightByRegistration.Flights
                        for (var i = trafficFlightByRegistration.Flights.Count - 1; i >= 0; i--)
                        {
                            // Searching from the end, this takes the last leg in time order that
                            // arrived here, has already landed, and is not a same-airport leg.
                            // That aircraft will be placed as parked at its destination.
                            var flight = trafficFlightByRegistration.Flights[i];
                            if (flight.DestIcao == airportIcao && !IsZuluInFuture(flight.DestZuluSecs, simZuluSeconds)
                                && flight.OrigIcao != flight.DestIcao)
                            {
                                targetTrafficFlight = flight;
                                break;
                            }
                        }
                    }
                }

                if (targetTrafficFlight != null)
                {
                    // True only when the target ended here, was not a same-airport leg, and its
                    // arrival time is not in the future. This chooses the destination or origin
                    // coordinates, time and wording below.
                    var isAtDestination = targetTrafficFlight.DestIcao == airportIcao && targetTrafficFlight.DestIcao != targetTrafficFlight.OrigIcao && !IsZuluInFuture(targetTrafficFlight.DestZuluSecs, simZuluSeconds);
                    var flightId = targetTrafficFlight.Callsign;
                    bool alreadyQueued;
                    // Checks the queue that matches the path. Arrivals look in the arrival ids and
                    // everything else in the ground ids, mid-taxi included.
                    lock (trafficQueueLock)
                        alreadyQueued = isSpawningInAtDestination ? queuedArrivalFlightIds.Contains(flightId) : queuedGroundFlightIds.Contains(flightId);

                    // A flight is queued only if no aircraft with this external id exists, no
                    // earlier insertion attempt is recorded for its category, and it is not
                    // already queued.
                    if (aiAircraftManager.GetAircraftByExternalId(flightId) == null)
                    {
                        if ((isSpawningInAtDestination && !aiAircraftManager.insertTriedArrival.Contains(flightId) && !alreadyQueued) ||
                            (!isSpawningInAtDestination && !aiAircraftManager.insertTriedGround.Contains(flightId) && !alreadyQueued))
                        {
                            var distanceFromPlayerToTraffic = 0f;
                            var distanceFromPlayerThreshold = 0f;
                            var flightCoord = WorldCoordinate.invalidCoord;
                            var progress = 0f;

                            if (isSpawningInAtDestination)
                            {
                                // The bool result is not checked. A zero-length leg leaves
                                // progress at 0, which places the aircraft at its origin.
                                TryGetFlightProgress(targetTrafficFlight, out progress);

                                flightCoord = TransformUtilities.LerpWorldCoordsDouble(new WorldCoordinate(targetTrafficFlight.OrigLat, targetTrafficFlight.OrigLon), new WorldCoordinate(targetTrafficFlight.DestLat, targetTrafficFlight.DestLon), progress);
                                distanceFromPlayerToTraffic = TransformUtilities.WorldCoordDistanceMilesFloat(flightCoord, commonData.PlayerData.PlayerWorldCoord);
                                // Arrivals may be 300 miles away when the player is above 19200
                                // and 145 miles otherwise. Ground candidates are measured by the
                                // airport's distance from the player against 145 miles.
                                distanceFromPlayerThreshold = commonData.PlayerData.altitude > 19200f ? 300f : 145f;
                            }
                            else
                            {
                                distanceFromPlayerThreshold = 145f;
                                distanceFromPlayerToTraffic = distanceToAirport;
                            }

                            // Use different criteria for arrivals and those at origin
                            if (distanceFromPlayerToTraffic > distanceFromPlayerThreshold)
                            {
                                // Candidates past the threshold are skipped without being flagged,
                                // so a later scan can pick them up once the player is closer.
                                continue;
                            }

                            var isCargo = false;

                            // When there is no operator and the callsign is not just the
                            // registration (dashes ignored on both sides), the first three
                            // callsign characters are tried as an airline code. Example: callsign
                            // XYZ123 with registration X-YZ12 tries XYZ, and a non-empty telephony
                            // result sets Operator to XYZ on the shared flight.
                            if (string.IsNullOrEmpty(targetTrafficFlight.Operator) && targetTrafficFlight.Callsign.Replace("-", "") != targetTrafficFlight.Registration.Replace("-", ""))
                            {
                                // Operator is null but the callsign doesn't match the registration - pull from callsign instead if 3-letter callsign matches an ICAO code
                                var callsignPrefix = targetTrafficFlight.Callsign.Length >= 3 ? targetTrafficFlight.Callsign.Substring(0, 3) : targetTrafficFlight.Callsign;
                                var callsignForIcao = commonData.AirlineCodes.ReturnTrafficCallsignByIcao(callsignPrefix, commonData.PlayerData);

                                if (!string.IsNullOrEmpty(callsignForIcao))
                                {
                                    targetTrafficFlight.Operator = callsignPrefix;
                                }
                            }

                            // The first livery attempt uses the operator as resolved above, which
                            // may still be empty, with cargo status taken from the operator and
                            // registration.
                            isCargo = commonData.AirlineCodes.ReturnIsCargoByIcao(targetTrafficFlight.Operator, targetTrafficFlight.Registration);
                            var theLivery = trafficModelManager.MatchLiveries(targetTrafficFlight.Operator, targetTrafficFlight.Type, targetTrafficFlight.Registration, targetTrafficFlight.Flight, isCargo, commonData);

                            // Second pass: retry using the 3-letter ICAO prefix from the callsign only when the operator doesn't already appear in the callsign
                            if (theLivery == null && !string.IsNullOrEmpty(targetTrafficFlight.Operator) && (targetTrafficFlight.Callsign?.IndexOf(targetTrafficFlight.Operator, StringComparison.OrdinalIgnoreCase) ?? -1) < 0)
                            {
                                // The second pass runs only when the first found nothing and the
                                // operator is not part of the callsign. Example: operator ABC with
                                // callsign XYZ12 gives IndexOf −1, so matching is retried with XYZ
                                // and cargo status for XYZ.
                                var callsignPrefix = targetTrafficFlight.Callsign.Length >= 3 ? targetTrafficFlight.Callsign.Substring(0, 3) : targetTrafficFlight.Callsign;
                                theLivery = trafficModelManager.MatchLiveries(callsignPrefix, targetTrafficFlight.Type, targetTrafficFlight.Registration, targetTrafficFlight.Flight, commonData.AirlineCodes.ReturnIsCargoByIcao(callsignPrefix, targetTrafficFlight.Registration), commonData);
                            }

                            // Without a livery, the group is flagged to be ignored, so it is not
                            // retried until ResetTraffic or an aircraft removal for that
                            // registration clears the flag.
                            if (theLivery == null)
                            {
                                var aircraftActivity = isAtDestination ? "arrival" : "departure";
                                EventLogger.Log($"[Traffic] No livery found for {aircraftActivity} {targetTrafficFlight.Callsign} ({targetTrafficFlight.Type}) at {(isAtDestination ? targetTrafficFlight.DestIcao : targetTrafficFlight.OrigIcao)}", true);
                                trafficFlightByRegistration.IgnoreFlightGroup = true;
                            }
                            // For arrivals
                            else if (isSpawningInAtDestination)
                            {
                                // Prioritize arrivals closest to the player
                                var remainingDistanceMiles = TransformUtilities.WorldCoordDistanceMilesFloat(
                                    flightCoord,
                                    new WorldCoordinate(targetTrafficFlight.DestLat, targetTrafficFlight.DestLon));

                                // Logs progress as a percentage with one decimal and the
                                // straight-line miles from the interpolated position to the
                                // (possibly moved) destination.
                                EventLogger.Log($"[Traffic] {targetTrafficFlight.Callsign} arrival with livery {theLivery.title} -> {targetTrafficFlight.DestIcao} : {progress * 100f:0.0}% complete - {(int)remainingDistanceMiles}nm remaining");

                                lock (trafficQueueLock)
                                {
                                    // The arrival entry stores leg progress as its elapsed
                                    // fraction, with the parked, departing and mid-taxi flags all
                                    // false. Its priority is the distance from the player.
                                    queuedTrafficFlightsArrivals.Enqueue(new QueuedTrafficFlight(flightId, targetTrafficFlight, theLivery, progress, false, false, false, false), distanceFromPlayerToTraffic);
                                    queuedArrivalFlightIds.Add(flightId);
                                }

                                // Flagging the group after it is queued keeps one aircraft per
                                // registration in the scans.
                                trafficFlightByRegistration.IgnoreFlightGroup = true;
                            }
                            // For spawning in at origin
                            else
                            {
                                // The log tells a mid-taxi injection apart from a parked one, and
                                // names the airport where the aircraft is placed.
                                EventLogger.Log($"[Traffic] {targetTrafficFlight.Callsign} {(isMidTaxiTurnaround ? "mid-taxi" : "parked")} with {theLivery.title} at its {(isAtDestination ? "destination" : "origin")} {(isAtDestination ? targetTrafficFlight.DestIcao : targetTrafficFlight.OrigIcao)}");

                                // The scheduled time used is the arrival if the aircraft is parked
                                // at its destination and the departure otherwise.
                                var zuluSecs = isAtDestination ? targetTrafficFlight.DestZuluSecs : targetTrafficFlight.OrigZuluSecs;
                                // This is seconds until that time, wrapped forward. Example: time
                                // 1000 with now 1500 gives −500, which wraps to 604300. A time
                                // that has just passed therefore sorts close to a week away.
                                var queueDeficitMinutes = WrapKey(zuluSecs, simZuluSeconds);

                                lock (trafficQueueLock)
                                {
                                    // Elapsed fraction is 1.0 when parked at the destination and
                                    // 0.0 otherwise. IsParked is true and IsDeparting is false,
                                    // and the mid-taxi flag is passed through.
                                    queuedTrafficFlightsGround.Enqueue(new QueuedTrafficFlight(flightId, targetTrafficFlight, theLivery, isAtDestination ? 1.0 : 0.0, isAtDestination, true, false, isMidTaxiTurnaround), queueDeficitMinutes);
                                    queuedGroundFlightIds.Add(flightId);
                                }

                                trafficFlightByRegistration.IgnoreFlightGroup = true;
                            }
                        }
                    }
                }
            }
            }

            // The airport is marked as initially populated only once data is loaded and the player
            // is within 40 miles. Until then, ground and mid-taxi scans for it repeat every cycle.
            if (isTrafficDataLoaded)
            {
                if (distanceToAirport <= 40f)
                {
                    anAirport.isInitialTrafficInserted = true;
                }
            }

            // Clears the reentry guard so the next cycle can scan this airport again.
            anAirport.isTrafficInjectionUnderway = false;
        }

        /// <summary>
        /// Finds airborne legs of groups that do not use the player's airports and queues those
        /// near the player, keyed by distance. For flights already queued, it refreshes their
        /// priority instead. UpdateTrafficAsync runs it on a worker thread after the airport scans.
        /// </summary>
        public void RequestEnrouteAircraft()
        {
            // An enroute limit of 0 (density setting 0) turns enroute traffic off completely.
            if (activeTrafficEnrouteDensityLimit == 0) return;

            var simZuluSeconds = (commonData.PlayerData.simDayOfWeekNum * TimeConstants.OneDayInSeconds) + commonData.PlayerData.simZuluSecondsOfDay;
            var departureIcao = commonData.PlayerData.playerAircraft.FlightPlan.planDepartureIcao;
            var destinationIcao = commonData.PlayerData.playerAircraft.FlightPlan.planDestinationIcao;

            bool IsFlightCurrentlyScheduledFlight(TrafficFlightDB f)
            {
                return !IsZuluInFuture(f.OrigZuluSecs, simZuluSeconds) && IsZuluInFuture(f.DestZuluSecs, simZuluSeconds);
            }

            List<TrafficFlightByRegistration> flightGroups;
            lock (trafficQueueLock)
                flightGroups = trafficFlightByRegistrations.ToList();

            foreach (var trafficFlightByRegistration in flightGroups)
            {
            // Only groups that do not use the player's airports and are not flagged to ignore are
            // scanned. The airport scans handle groups that do use them.
            if (!trafficFlightByRegistration.VisitsPlayerAirport && !trafficFlightByRegistration.IgnoreFlightGroup)
            {
                // Because the legs are in time order, the first leg that is airborne now is
                // chosen.
                var currentLeg = trafficFlightByRegistration.Flights.FirstOrDefault(f => IsFlightCurrentlyScheduledFlight(f));
                if (currentLeg != null)
                {
                    // Uses the same wrap-aware duration as the airport scan. A leg with no
                    // positive duration is skipped.
                    double legDuration = currentLeg.DestZuluSecs < currentLeg.OrigZuluSecs ? TimeConstants.OneWeekInSeconds - currentLeg.OrigZuluSecs + currentLeg.DestZuluSecs : currentLeg.DestZuluSecs - currentLeg.OrigZuluSecs;
                    if (legDuration <= 0d) continue;

                    double legElapsed = (simZuluSeconds - currentLeg.OrigZuluSecs) % TimeConstants.OneWeekInSeconds;
                    if (legElapsed < 0d) legElapsed += TimeConstants.OneWeekInSeconds;
                    // This skips a leg that departs exactly now. Together with the progress check
                    // below, it keeps legs between 5% and 100% flown, so aircraft just after
                    // takeoff are left out.
                    if (legElapsed <= 0d) continue;
                    var legProgress = legElapsed / legDuration;
                    if (legProgress <= 0.05 || legProgress >= 1.0) continue;

                    var flightId = currentLeg.Callsign;
                    bool alreadyQueued;
                    lock (trafficQueueLock)
                        alreadyQueued = queuedEnrouteFlightIds.Contains(flightId);

                    // A flight is queued only if no aircraft with this id exists, no enroute
                    // insertion has been tried, and it is not queued yet. Otherwise the else
                    // branch below refreshes its priority.
                    if (aiAircraftManager.GetAircraftByExternalId(flightId) == null && !aiAircraftManager.insertTriedEnroute.Contains(flightId) && !alreadyQueued)
                    {
                        WorldCoordinate flightCoord;
                        // A midpoint at 0,0 is treated as missing, and the position is
                        // interpolated straight from origin to destination.
                        if (currentLeg.MIDLat == 0 && currentLeg.MIDLon == 0)
                        {
                            flightCoord = TransformUtilities.LerpWorldCoordsDouble(
                                new WorldCoordinate(currentLeg.OrigLat, currentLeg.OrigLon),
                                new WorldCoordinate(currentLeg.DestLat, currentLeg.DestLon),
                                legProgress);
                        }
                        else if (legProgress >= 0.5)
                        {
                            // With a midpoint, each half of the progress covers one half of the
                            // route. Example: progress 0.7 gives (0.7 − 0.5) × 2 = 0.4 of the way
                            // from the midpoint to the destination.
                            flightCoord = TransformUtilities.LerpWorldCoordsDouble(
                                new WorldCoordinate(currentLeg.MIDLat, currentLeg.MIDLon),
                                new WorldCoordinate(currentLeg.DestLat, currentLeg.DestLon),
                                (legProgress - 0.5) * 2);
                        }
                        else
                        {
                            // In the first half, progress 0.2 maps to 0.4 of the way from the
                            // origin to the midpoint.
                            flightCoord = TransformUtilities.LerpWorldCoordsDouble(
                                new WorldCoordinate(currentLeg.OrigLat, currentLeg.OrigLon),
                                new WorldCoordinate(currentLeg.MIDLat, currentLeg.MIDLon),
                                legProgress * 2);
                        }

                        // This first distance uses the estimated position and serves only as a
                        // rough filter before the route waypoints are built.
                        var distanceFromPlayerToTraffic = TransformUtilities.WorldCoordDistanceMilesFloat(flightCoord, commonData.PlayerData.PlayerWorldCoord);

                        // Use 5x distance criteria for enroute
                        float distanceFromPlayerThreshold = commonData.PlayerData.altitude > 19200f ? 300f : 145f;

                        // The rough check lets through anything within five times the final
                        // threshold, for example 725 miles at or below 19200. This avoids building
                        // route waypoints for far-off flights.
                        if (distanceFromPlayerToTraffic > distanceFromPlayerThreshold * 5d) continue;

                        // Rebuild waypoints from the route when raw waypoints are missing
                        if (currentLeg.Route != "" && currentLeg.RawWaypointList.Count == 0)
                        {
                            // The rebuilt waypoints are saved on the shared leg, so later cycles
                            // reuse them instead of resolving the route again.
                            currentLeg.RawWaypointList = aiAircraftManager.GetWorldCoordsForRoute(currentLeg.Route, currentLeg.OrigLat, currentLeg.OrigLon, currentLeg.DestLat, currentLeg.DestLon);
                        }

                        // Use the position along the actual route when waypoints are available
                        if (currentLeg.RawWaypointList.Count > 0)
                        {
                            // When route waypoints exist, the position along the actual track
                            // replaces the estimate, and the distance is measured again from
                            // there.
                            flightCoord = currentLeg.ReturnPositionAtPercentageTrack(legProgress);
                            distanceFromPlayerToTraffic = TransformUtilities.WorldCoordDistanceMilesFloat(flightCoord, commonData.PlayerData.PlayerWorldCoord);
                        }

                        // The final test uses the normal threshold of 145 or 300 miles, based on
                        // the player's altitude.
                        if (distanceFromPlayerToTraffic > distanceFromPlayerThreshold) continue;

                        var isCargo = false;

                        // Uses the same three-letter operator fallback as the airport scan, but
                        // here the callsign and registration are compared as they are, without
                        // removing dashes.
                        if (string.IsNullOrEmpty(currentLeg.Operator) && currentLeg.Callsign != currentLeg.Registration)
                        {
                            // Operator is null but the callsign doesn't match the registration - fallback to ICAO prefix
                            var callsignPrefix = currentLeg.Callsign.Length >= 3 ? currentLeg.Callsign.Substring(0, 3) : currentLeg.Callsign;
                            var callsignForIcao = commonData.AirlineCodes.ReturnTrafficCallsignByIcao(callsignPrefix, commonData.PlayerData);
                            if (!string.IsNullOrEmpty(callsignForIcao))
                            {
                                currentLeg.Operator = callsignPrefix;
                            }
                        }

                        // Livery matching mirrors the airport path: the operator first, then the
                        // callsign prefix when the operator is not part of the callsign.
                        isCargo = commonData.AirlineCodes.ReturnIsCargoByIcao(currentLeg.Operator, currentLeg.Registration);
                        var theLivery = trafficModelManager.MatchLiveries(currentLeg.Operator, currentLeg.Type, currentLeg.Registration, currentLeg.Flight, isCargo, commonData);

                        // Second pass: retry using the 3-letter ICAO prefix when the operator doesn't already appear in the callsign
                        if (theLivery == null && !string.IsNullOrEmpty(currentLeg.Operator) && (currentLeg.Callsign?.IndexOf(currentLeg.Operator, StringComparison.OrdinalIgnoreCase) ?? -1) < 0)
                        {
                            // The prefix is the first three characters, or the whole callsign if
                            // it is shorter.
                            var callsignPrefix = currentLeg.Callsign.Length >= 3 ? currentLeg.Callsign.Substring(0, 3) : currentLeg.Callsign;
                            theLivery = trafficModelManager.MatchLiveries(callsignPrefix, currentLeg.Type, currentLeg.Registration, currentLeg.Flight, commonData.AirlineCodes.ReturnIsCargoByIcao(callsignPrefix, currentLeg.Registration), commonData);
                        }

                        // An unmatched livery flags the group to be ignored, so it is not retried
                        // every 20 seconds.
                        if (theLivery == null)
                        {
                            EventLogger.Log($"[Traffic] No livery found for enroute traffic {currentLeg.Callsign} of type {currentLeg.Type} from {currentLeg.OrigIcao} to {currentLeg.DestIcao}", true);
                            trafficFlightByRegistration.IgnoreFlightGroup = true;
                        }
                        else
                        {
                            EventLogger.Log($"[Traffic] Enroute traffic {currentLeg.Callsign} with livery {theLivery.title} from {currentLeg.OrigIcao} to {currentLeg.DestIcao}");

                            lock (trafficQueueLock)
                            {
                                // The elapsed fraction is the leg progress. Distance from the
                                // player is the priority, so a later ChangePriority can reorder
                                // it.
                                queuedTrafficFlightsEnroute.Enqueue(new QueuedTrafficFlight(flightId, currentLeg, theLivery, legProgress, false, false, false, false), distanceFromPlayerToTraffic);
                                queuedEnrouteFlightIds.Add(flightId);
                            }

                            // Flagging the group keeps the same registration from being queued
                            // again on the next pass.
                            trafficFlightByRegistration.IgnoreFlightGroup = true;
                        }
                    }
                    else
                    {
                        // This branch also runs for flights that already exist or were tried, but
                        // only ids still in the enroute queue are changed.
                        lock (trafficQueueLock)
                        {
                            if (queuedEnrouteFlightIds.Contains(flightId))
                            {
                                // The refreshed priority comes from a straight
                                // origin-to-destination position, ignoring the midpoint and route
                                // waypoints used when the flight was queued.
                                var traffic = TransformUtilities.LerpWorldCoordsDouble(new WorldCoordinate(currentLeg.OrigLat, currentLeg.OrigLon), new WorldCoordinate(currentLeg.DestLat, currentLeg.DestLon), legProgress);
                                var distanceFromPlayerToTraffic = TransformUtilities.WorldCoordDistanceMilesFloat(traffic, commonData.PlayerData.PlayerWorldCoord);
                                queuedTrafficFlightsEnroute.ChangePriority(f => f.FlightId == flightId, distanceFromPlayerToTraffic);
                            }
                        }
                    }
                }
            }
            }
        }

        /// <summary>
        /// Runs from the initialize event. It caches the enabled state and density caps, starts
        /// livery matching for the current sim, and hands off to a coroutine that waits for the
        /// model probe before loading data.
        /// </summary>
        public void Initialize()
        {
            isTrafficActive = activeTrafficEnabledSetting.Value;
            // With traffic disabled, loading is reported complete at once, but the caps and the
            // data load below still proceed.
            if (!isTrafficActive)
            {
                commonData.TrafficLoadingComplete.SetValue(true);
            }
            // Table lookups turn settings into caps. For example, arrival setting 2 gives 2 and
            // enroute setting 2 gives 10.
            activeTrafficGroundDensityLimit = queueAllocationPerDensityBlockGround[activeTrafficGroundDensitySetting.Value];
            activeTrafficDepartureDensityLimit = queueAllocationPerDensityBlockDeparture[activeTrafficDepartureDensitySetting.Value];
            activeTrafficArrivalDensityLimit = queueAllocationPerDensityBlockArrival[activeTrafficArrivalDensitySetting.Value];
            activeTrafficEnrouteDensityLimit = queueAllocationPerDensityBlockEnroute[activeTrafficEnrouteDensitySetting.Value];

            // Matching must be initialized before the coroutine counts liveries of each author.
            trafficModelManager.MatchingInitialize(IsSimconnectEnababled.Value, commonData.PlayerData.simIs2024, commonData);
            StartCoroutine(InitializeContinueAfterModelProbe());
        }

        /// Waits for the BravoATG model probe (only on 2024, only
        /// when there's no other community traffic source) before counting
        /// liveries and kicking off the traffic data load.
        private IEnumerator InitializeContinueAfterModelProbe()
        {
            // These three counts are summed as the community liveries. Their total decides whether
            // the coroutine waits on the probe.
            var fsltlModels = trafficModelManager.CountLiveriesOfType(ModelAuthor.FSLTL);
            var aigModels = trafficModelManager.CountLiveriesOfType(ModelAuthor.AIG);
            var fstrafficlModels = trafficModelManager.CountLiveriesOfType(ModelAuthor.JF);
            int communityCount = fsltlModels + aigModels + fstrafficlModels;
            // Only wait for the probe when there's no community traffic
            // source to fall back on.
            if (communityCount == 0 && commonData.PlayerData.simIs2024)
            {
                // Waits for the probe for at most 18 seconds of real time, checking once per
                // frame. It stops as soon as the status is no longer NotStarted or Probing.
                var deadline = Time.realtimeSinceStartup + 18f;
                while (trafficModelManager.BravoATGStatus == TrafficModelManager.BravoATGProbeStatus.NotStarted
                    || trafficModelManager.BravoATGStatus == TrafficModelManager.BravoATGProbeStatus.Probing)
                {
                    if (Time.realtimeSinceStartup > deadline)
                    {
                        EventLogger.Log("[Traffic] BravoATG probe didn't settle within 18s — proceeding without it", true);
                        break;
                    }
                    yield return null;
                }
            }

            var is2024 = commonData.PlayerData.simIs2024 == true;
            // Probe liveries are counted only on the 2024 sim. On other sims the count is 0.
            var bravoAtgModels = is2024 ? trafficModelManager.CountLiveriesOfType(ModelAuthor.BravoATG) : 0;

            // With no liveries of any kind, a warning is raised and loading is marked complete.
            // The coroutine then stops, so no exclusions or data are loaded and isInitialized
            // stays false, which keeps UpdateTrafficAsync idle.
            if (communityCount == 0 && bravoAtgModels == 0)
            {
                EventLogger.Log("No traffic liveries found, traffic will not be displayed.", true);
                commonData.TrafficLoadingComplete.SetValue(true);

                commonData.OnDisplayWarning.Invoke(is2024
                    ? "No traffic liveries found, traffic will not be displayed.\nYou must have at least one of FSLTL, AIG, FS Traffic or BravoATG models installed."
                    : "No traffic liveries found, traffic will not be displayed.\nYou must have at least one of FSLTL, AIG or FS Traffic models installed.");
                yield break;
            }

            // Log the available liveries once the BravoATG probe has settled
            StartCoroutine(LogAvailableLiveriesWhenProbeSettles(fsltlModels, aigModels, fstrafficlModels, is2024));

            // The log records the raw setting indexes (0 to 10), not the caps taken from the
            // tables.
            EventLogger.Log($"[Traffic] Settings: Parked-{activeTrafficGroundDensitySetting.Value} Departure-{activeTrafficDepartureDensitySetting.Value} Arrival-{activeTrafficArrivalDensitySetting.Value} Enroute-{activeTrafficEnrouteDensitySetting.Value}", true);
            // This only starts the exclusion coroutine, so the data load below does not wait for
            // it. The exclusion filter in LoadTrafficDataAsync uses whatever ICAOs have arrived by
            // the time the response is handled.
            LoadAirportExclusions();
            // The week-seconds value here sets the centre of the first load window.
            var simZuluSeconds = (commonData.PlayerData.simDayOfWeekNum * TimeConstants.OneDayInSeconds) + commonData.PlayerData.simZuluSecondsOfDay;

            // LoadTrafficData is async void, so only exceptions thrown before its first await
            // reach this catch.
            try
            {
                LoadTrafficData(simZuluSeconds);
            }
            catch (Exception e)
            {
                EventLogger.Log($"Load Traffic Data failed: {e}");
            }
        }

        /// <summary>
        /// Writes the livery counts to the log once the probe settles or 15 seconds pass, without
        /// holding up the data load.
        /// </summary>
        private IEnumerator LogAvailableLiveriesWhenProbeSettles(int fsltlModels, int aigModels, int fstrafficlModels, bool is2024)
        {
            if (is2024)
            {
                var deadline = Time.realtimeSinceStartup + 15f;
                while (trafficModelManager.BravoATGStatus == TrafficModelManager.BravoATGProbeStatus.NotStarted
                    || trafficModelManager.BravoATGStatus == TrafficModelManager.BravoATGProbeStatus.Probing)
                {
                    if (Time.realtimeSinceStartup > deadline) break;
                    yield return null;
                }
                // Counted after the wait, so the log shows the probe's result rather than the
                // count from before the probe finished.
                var bravoAtgModels = trafficModelManager.CountLiveriesOfType(ModelAuthor.BravoATG);
                EventLogger.Log($"[Traffic] Available liveries {fsltlModels} FSLTL, {aigModels} AIG, {fstrafficlModels} FS Traffic and {bravoAtgModels} BravoATG", true);
            }
            else
            {
                EventLogger.Log($"[Traffic] Available liveries {fsltlModels} FSLTL, {aigModels} AIG, {fstrafficlModels} FS Traffic", true);
            }
        }

        public void LoadAirportExclusions()
        {
            StartCoroutine(LoadAirportExclusionsAsync());
        }

        /// <summary>
        /// Fetches the exclusion list with a GET request and polls each frame until it finishes. On
        /// failure the previous list is kept and only the response code is logged.
        /// </summary>
        private IEnumerator LoadAirportExclusionsAsync()
        {
            var trafficExclusionsUrl = TrafficDataUrl + "/ds/api/v2/exclusions";
            var www = new UnityEngine.Networking.UnityWebRequest(trafficExclusionsUrl, "GET");
            www.downloadHandler = new UnityEngine.Networking.DownloadHandlerBuffer();
            www.SendWebRequest();

            while (!www.isDone)
            {
                yield return null;
            }

            if (www.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
            {
                EventLogger.Log($"Could not load traffic exclusion data : {www.responseCode}");
                yield break;
            }
            else
            {
                var trafficExclusionsJson = www.downloadHandler.text;
                // A successful response replaces trafficExclusions. The ICAO list below is only
                // added to, so exclusions from earlier loads remain in force.
                trafficExclusions = JsonConvert.DeserializeObject<List<TrafficExclusion>>(trafficExclusionsJson);
                EventLogger.Log($"[Exclusions] {string.Join(", ", trafficExclusions.Select(e => $"{e.Icao} (2020: {e.Msfs2020}, 2024: {e.Msfs2024})"))}");
                trafficExclusions.ForEach((exclusion) =>
                {
                    // Empty ICAOs and ones already present are skipped, and each remaining entry
                    // is kept only if it is flagged for the running sim version.
                    if (!string.IsNullOrEmpty(exclusion.Icao) && !trafficExclusionsIcaos.Contains(exclusion.Icao))
                    {
                        if (commonData.PlayerData.simIs2024)
                        {
                            if (exclusion.Msfs2024)
                            {
                                trafficExclusionsIcaos.Add(exclusion.Icao);
                            }
                        }
                        else
                        {
                            if (exclusion.Msfs2020)
                            {
                                trafficExclusionsIcaos.Add(exclusion.Icao);
                            }
                        }
                    }
                });
            }
            yield return null;
        }

        /// <summary>
        /// Works out which time windows to request and runs the load. The first call
        /// (secondsOfLoadedData −1) covers now −2 h to +4 h for non-player airports and −3 h to +18
        /// h for player airports. Later calls append the next hour after each stored upper end.
        /// </summary>
        private async void LoadTrafficData(int simSecondsInWeek)
        {
            // Append mode applies whenever an earlier window has been recorded.
            // ResetTrafficNewFlight sets the marker back to −1 so the next load is a full one.
            var appendTrafficData = secondsOfLoadedData != -1;

            if (!appendTrafficData)
            {
                secondsOfLoadedData = simSecondsInWeek;
                secondsOfLoadedDataPlayer = secondsOfLoadedData;
            }

            var originIcao = commonData.PlayerData.playerAircraft.FlightPlan.planDepartureIcao;
            var destinationIcao = commonData.PlayerData.playerAircraft.FlightPlan.planDestinationIcao;

            var lowerSimZuluSeconds = secondsOfLoadedData;
            var lowerSimZuluSecondsPlayer = secondsOfLoadedDataPlayer;
            if (!appendTrafficData)
            {
                // Example: at 100000 a first load asks for 92800 to 114400 for non-player airports
                // and 89200 to 164800 for player airports.
                lowerSimZuluSeconds = secondsOfLoadedData - (2 * TimeConstants.OneHourInSeconds);
                lowerSimZuluSecondsPlayer = secondsOfLoadedDataPlayer - (3 * TimeConstants.OneHourInSeconds);
            }

            // In append mode each window is one hour long, starting at the previous upper end. For
            // example, 114400 gives 114400 to 118000.
            var upperSimZuluSeconds = lowerSimZuluSeconds + TimeConstants.OneHourInSeconds;
            var upperSimZuluSecondsPlayer = lowerSimZuluSecondsPlayer + TimeConstants.OneHourInSeconds;
            if (!appendTrafficData)
            {
                upperSimZuluSeconds = secondsOfLoadedData + (4 * TimeConstants.OneHourInSeconds);
                upperSimZuluSecondsPlayer = secondsOfLoadedDataPlayer + (18 * TimeConstants.OneHourInSeconds);
            }

            // Clearing both flags makes UpdateTrafficAsync stand by until this load either
            // succeeds or fails.
            isTrafficDataFailed = false;
            isTrafficDataLoaded = false;

            await LoadTrafficDataAsync(simSecondsInWeek, lowerSimZuluSeconds, upperSimZuluSeconds, originIcao, destinationIcao, lowerSimZuluSecondsPlayer, upperSimZuluSecondsPlayer, append: appendTrafficData);

            // This covers the current window so it won't be loaded again
            secondsOfLoadedData = upperSimZuluSeconds;
            // The windows move forward even when the load failed, so that hour is not requested
            // again.
            secondsOfLoadedDataPlayer = upperSimZuluSecondsPlayer;

            // When a first load fails, the failed flag stays set, UpdateTrafficAsync shows the
            // error once, and TrafficLoadingComplete is set there.
            if (isTrafficDataFailed)
            {
                EventLogger.Log("Traffic data failed to load!", true);
                if (appendTrafficData)
                {
                    // Data from earlier loads is kept, so traffic continues to run on it and the
                    // error that says traffic will not be displayed is not shown
                    isTrafficDataFailed = false;
                    isTrafficDataLoaded = true;
                }
            }

            // Initialization counts as done after the first attempt, whatever its result, which
            // lets UpdateTrafficAsync start running.
            isInitialized = true;

            // Recording the load time starts the one-hour count used in UpdateTrafficAsync to
            // decide the next append.
            lastTrafficDataLoad = simSecondsInWeek;
        }

        /// <summary>
        /// Posts one range request, or up to three when a window crosses the start or end of the
        /// week. It then merges, filters, groups and narrows the flights, and finally sets
        /// isTrafficDataLoaded and TrafficLoadingComplete. Any failed request sets
        /// isTrafficDataFailed and returns before grouping.
        /// </summary>
        private async System.Threading.Tasks.Task LoadTrafficDataAsync(int simSecondsInWeek, long lowerSimZuluSeconds, long upperSimZuluSeconds, string orig, string dest, long lowerSimZuluSecondsPlayer, long upperSimZuluSecondsPlayer, bool append = false)
        {
            // Detect if the window wraps past end-of-week and we need to fetch a second chunk at the beginning to cover the overflow
            var doAppendUpper = upperSimZuluSeconds > TimeConstants.OneWeekInSeconds;
            // Example of a wrap: an upper end of 620000 is capped at 604800 in the first request,
            // and a second request asks for 0 to 15200. A lower end of −5000 starts the first
            // request at 0, and a third request asks for 599800 to 604800.
            var doAppendLower = lowerSimZuluSeconds < 0;
            var doAppendUpperPlayer = upperSimZuluSecondsPlayer > TimeConstants.OneWeekInSeconds;
            var doAppendLowerPlayer = lowerSimZuluSecondsPlayer < 0;
            // The size before this load, used only for the count logged at the end.
            var startFlightCount = this.trafficFlights.Count;

            // Bounds of −1 are sent when enroute density is 0, so no flights are requested for
            // non-player airports, and neither wrap request is made for them.
            if (activeTrafficEnrouteDensitySetting.Value == 0)
            {
                // Don't need to load non-player airport flights if there is no enroute traffic
                lowerSimZuluSeconds = -1;
                upperSimZuluSeconds = -1;
                doAppendUpper = false;
                doAppendLower = false;
            }

            // The same applies to player-airport flights when both ground and arrival densities
            // are 0.
            if (activeTrafficGroundDensitySetting.Value == 0 && activeTrafficArrivalDensitySetting.Value == 0)
            {
                // Don't need to load player airport flights if there is no ground or arrival traffic
                lowerSimZuluSecondsPlayer = -1;
                upperSimZuluSecondsPlayer = -1;
                doAppendUpperPlayer = false;
                doAppendLowerPlayer = false;
            }

            // Each request body carries the session id, the two windows and the player's plan
            // airports, built as a JSON object by string formatting.
            var sessionId = sessionAsset.SessionId;

            // The low_end and high_end values are clamped to 0 and the week length whenever the
            // extra wrap requests will cover the rest.
            var jsonString = new StringBuilder($"{{\"session_id\":\"{sessionId}\"");
            jsonString.Append($",\"low_end\":{(doAppendLower ? 0 : lowerSimZuluSeconds)}");
            jsonString.Append($",\"high_end\":{(doAppendUpper ? TimeConstants.OneWeekInSeconds : upperSimZuluSeconds)}");

            jsonString.Append($",\"orig\":\"{orig}\"");
            jsonString.Append($",\"dest\":\"{dest}\"");

            jsonString.Append($",\"low_end_player\":{(doAppendLowerPlayer ? 0 : lowerSimZuluSecondsPlayer)}");
            jsonString.Append($",\"high_end_player\":{(doAppendUpperPlayer ? TimeConstants.OneWeekInSeconds : upperSimZuluSecondsPlayer)}");

            jsonString.Append($"}}");

            var isWinter = false;
            // The season setting picks the summer or winter dataset. Any other value picks by sim
            // day of year, with days 80 to 279 counting as summer.
            switch(trafficSeasonIndexSetting.Value)
            {
                case (int)SeasonChoice.Summer:
                    isWinter = false;
                    break;
                case (int)SeasonChoice.Winter:
                    isWinter = true;
                    break;
                default:
                    if (commonData.PlayerData.simDayOfYearNum >= 80 && commonData.PlayerData.simDayOfYearNum < 280)  // From 21 March to 6th Oct is summer
                    {
                        isWinter = false;
                    }
                    else
                    {
                        isWinter = true;
                    }
                    break;
            }

            // The season is part of the endpoint path, and the same URL is used for all wrap
            // requests.
            string dsUrl = TrafficDataUrl + "/ds/api/v3/range" + (isWinter ? "/winter" : "/summer");

            EventLogger.Log($"[Traffic] Data load Player Airports - {lowerSimZuluSecondsPlayer} to {upperSimZuluSecondsPlayer} {(isWinter ? $"(Winter data)" : $"(Summer Data)")}");
            EventLogger.Log($"[Traffic] Data load Non-Player Airports - {lowerSimZuluSeconds} to {upperSimZuluSeconds} {(isWinter ? $"(Winter data)" : $"(Summer Data)")}");

            // PostTrafficRequestAsync returns null for a non-success status, a timeout or any
            // exception. In that case nothing is merged and the earlier groups stay in use.
            var fetchedFlights = await PostTrafficRequestAsync(dsUrl, jsonString.ToString());
            if (fetchedFlights == null)
            {
                isTrafficDataFailed = true;
                EventLogger.Log($"Traffic data could not be loaded, traffic will not be displayed. {(isWinter ? $"(Winter data)" : $"(Summer Data)")}", true);
                return;
            }

            // Load Additional Flights
            if (append)
            {
                // Appending keeps flights from earlier windows. Replacing discards them and uses
                // the fetched list as the new collection.
                this.trafficFlights.AddRange(fetchedFlights);
            }
            else
            {
                this.trafficFlights = fetchedFlights;
            }

            // Append upper chunk at the beginning when window wraps past end-of-week
            if (doAppendUpper || doAppendUpperPlayer)
            {
                // In this request, a category that does not wrap at the top gets a 0 to 0 range
                // while the other covers its spill into the start of the week.
                jsonString = new StringBuilder($"{{\"session_id\":\"{sessionId}\"");
                jsonString.Append($",\"low_end\":0");
                // The overflow is the part of the upper end beyond one week. For example, 620000
                // gives 15200.
                jsonString.Append($",\"high_end\":{(doAppendUpper ? upperSimZuluSeconds - TimeConstants.OneWeekInSeconds : 0)}");

                jsonString.Append($",\"orig\":\"{orig}\"");
                jsonString.Append($",\"dest\":\"{dest}\"");

                jsonString.Append($",\"low_end_player\":0");
                jsonString.Append($",\"high_end_player\":{(doAppendUpperPlayer ? upperSimZuluSecondsPlayer - TimeConstants.OneWeekInSeconds : 0)}");

                jsonString.Append($"}}");

                var upperFetchedFlights = await PostTrafficRequestAsync(dsUrl, jsonString.ToString());
                // If this request fails, flights from the first request are already in
                // trafficFlights but are not regrouped, because the method returns before
                // grouping.
                if (upperFetchedFlights == null)
                {
                    isTrafficDataFailed = true;
                    EventLogger.Log($"Traffic data could not be loaded (upper end past wrap), traffic will not be displayed. {(isWinter ? $"(Winter data)" : $"(Summer Data)")}", true);
                    return;
                }
                this.trafficFlights.AddRange(upperFetchedFlights);
            }

            // Append lower chunk at the end when window wraps past zero
            if (doAppendLower || doAppendLowerPlayer)
            {
                // This request covers the end of the week for windows that started below zero. A
                // category without that wrap gets a range of one week to one week.
                jsonString = new StringBuilder($"{{\"session_id\":\"{sessionId}\"");
                // Example: a lower end of −5000 becomes 604800 − 5000 = 599800.
                jsonString.Append($",\"low_end\":{(doAppendLower ? TimeConstants.OneWeekInSeconds + lowerSimZuluSeconds : TimeConstants.OneWeekInSeconds)}");
                jsonString.Append($",\"high_end\":{TimeConstants.OneWeekInSeconds}");

                jsonString.Append($",\"orig\":\"{orig}\"");
                jsonString.Append($",\"dest\":\"{dest}\"");

                jsonString.Append($",\"low_end_player\":{(doAppendLowerPlayer ? TimeConstants.OneWeekInSeconds + lowerSimZuluSecondsPlayer : TimeConstants.OneWeekInSeconds)}");
                jsonString.Append($",\"high_end_player\":{TimeConstants.OneWeekInSeconds}");

                jsonString.Append($"}}");

                var lowerFetchedFlights = await PostTrafficRequestAsync(dsUrl, jsonString.ToString());
                if (lowerFetchedFlights == null)
                {
                    isTrafficDataFailed = true;
                    EventLogger.Log($"Traffic data could not be loaded (lower end past wrap), traffic will not be displayed. {(isWinter ? $"(Winter data)" : $"(Summer Data)")}", true);
                    return;
                }
                // Merged flights are filtered below together with the rest.
                this.trafficFlights.AddRange(lowerFetchedFlights);
            }

            // Remove our aircraft
            if (commonData.PlayerData.playerAircraft != null)
            {
                // Flights that carry the player's own callsign are removed so the player does not
                // appear as traffic.
                this.trafficFlights.RemoveAll(aFlight => aFlight.Callsign == commonData.PlayerData.playerAircraft.FlightPlan.planCallsign);
            }

            // Collect flights whose arrival was between one and two days ago

            var ctdFlights = new List<TrafficFlightDB>();
            // WrapKey(now, arrival) is the time since arrival, wrapped. Example: arrival at 10000
            // with now at 110000 gives 100000, which lies between one and two days, so that flight
            // is collected.
            foreach (var flight in this.trafficFlights)
            {
                var secsToDep = WrapKey(simSecondsInWeek, flight.DestZuluSecs);
                if ((secsToDep > TimeConstants.OneDayInSeconds) && (secsToDep < TimeConstants.TwoDaysInSeconds))
                {
                    ctdFlights.Add(flight);
                }
                // If aircraft insert while data is still being refreshed, flights may not have all update and need to allow depart as if from start of previous week
                if (flight.OrigZuluSecs > flight.DestZuluSecs + TimeConstants.OneDayInSeconds && simSecondsInWeek < TimeConstants.OneDayInSeconds)
                {
                    // Example: orig 600000, dest 3600 and now 20000 pass the check (600000 > 90000
                    // and now < 86400), so orig becomes −4800 and the leg now starts before its
                    // arrival without wrapping.
                    flight.OrigZuluSecs = flight.OrigZuluSecs - TimeConstants.OneWeekInSeconds;
                }
            }

            // Removal is done after the loop, because a List cannot be changed while a foreach is
            // walking it.
            foreach (var ctdFlight in ctdFlights)
            {
                this.trafficFlights.Remove(ctdFlight);
            }
            // Subtracting this count from postExclusionCount gives how many flights the airport
            // exclusion filter removed.
            var preExclusionCount = this.trafficFlights.Count;

            // A flight is dropped if either end is at an excluded airport. The lambda parameter
            // shadows the field name but refers to one flight.
            this.trafficFlights.RemoveAll(trafficFlights =>
            trafficExclusionsIcaos.Contains(trafficFlights.OrigIcao) || trafficExclusionsIcaos.Contains(trafficFlights.DestIcao));

            // On a replacing load startFlightCount is the size of the old list, so the logged
            // figure is a net change rather than a count of new flights.
            var postExclusionCount = this.trafficFlights.Count;

            // Group flights by registration
            GroupFlightsByRegistration(simSecondsInWeek);

            // Remove traffic that doesn't cross our path - after grouping so we can account for multi-leg flights
            trafficFlightByRegistrations = FilterCrossingPlans();

            var ctdsRemoved = preExclusionCount - postExclusionCount;
            var flightsAppended = postExclusionCount - startFlightCount;

            EventLogger.Log($"[Traffic] Data load - {(append ? "Appended" : "Loaded")} {flightsAppended} flights and filtered to {trafficFlightByRegistrations.Count} by reg flight groups for traffic {(ctdsRemoved > 0 ? $" (CTD excluding {ctdsRemoved} flight)" : "")}{(isWinter ? $"(Winter data)" : $"(Summer Data)")}", true);

            // These are set only after grouping and the crossing filter, so UpdateTrafficAsync
            // never sees the loaded flag while the groups are still being built.
            isTrafficDataLoaded = true;
            commonData.TrafficLoadingComplete.SetValue(true);
        }

        /// <summary>
        /// Posts the JSON body and deserializes a list of flights. Every failure path returns null
        /// instead of throwing, and callers treat null as a failed load.
        /// </summary>
        private async Task<List<TrafficFlightDB>> PostTrafficRequestAsync(string url, string jsonBody)
        {
            var content = new System.Net.Http.StringContent(jsonBody, Encoding.UTF8, "application/json");
            try
            {
                // The using declaration disposes the response when the method exits, after the
                // body has been read.
                using var response = await s_httpClient.PostAsync(url, content);

                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }

                var responseText = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<List<TrafficFlightDB>>(responseText);
            }
            catch (TaskCanceledException)
            {
                // HttpClient signals its 5-minute timeout as a TaskCanceledException. This catch
                // comes before the general one so the timeout gets its own message.
                EventLogger.Log("Traffic request timed out after 5 minutes", true);
                return null;
            }
            catch (Exception e)
            {
                EventLogger.Log("Exception during traffic data request: " + e.Message, true);
                return null;
            }
        }

        /// <summary>
        /// Keeps the groups that use the player's plan airports, plus those with a leg that crosses
        /// or comes near the player's route. The route is modelled as two segments, departure to
        /// mid-waypoint and mid-waypoint to arrival, on the x/z plane. Groups with an empty
        /// registration are then dropped.
        /// </summary>
        public List<TrafficFlightByRegistration> FilterCrossingPlans()
        {
            crossingPlansBuffer.Clear();

            // Cache player and airport positions to avoid repeated calculations
            var departureAirport = airportData.Airports.FirstOrDefault(anAirport => anAirport.icaoId == commonData.PlayerData.playerAircraft.FlightPlan.planDepartureIcao);
            var arrivalAirport = airportData.Airports.FirstOrDefault(anAirport => anAirport.icaoId == commonData.PlayerData.playerAircraft.FlightPlan.planDestinationIcao);
            // If either plan airport is not in the airport list, the current list object itself is
            // returned without filtering.
            if (departureAirport == null || arrivalAirport == null)
            {
                return trafficFlightByRegistrations;
            }

            // Positions are transformed relative to the player and flattened to x and z, so the
            // crossing tests are done in 2D.
            var playerPlanLineStart = TransformUtilities.TransformCoord(departureAirport.WorldCoord, commonData.PlayerData);
            var playerPlanLineStart2 = new Vector2(playerPlanLineStart.x, playerPlanLineStart.z);
            var playerPlanLineEnd = TransformUtilities.TransformCoord(arrivalAirport.WorldCoord, commonData.PlayerData);
            var playerPlanLineEnd2 = new Vector2(playerPlanLineEnd.x, playerPlanLineEnd.z);
            var playerWaypointPath = commonData.PlayerData.playerAircraft.FlightPlan.ReturnCompletePath(false, false, false, false);
            // The middle waypoint of the complete path splits the route. Example: 9 waypoints give
            // index 4.
            var playerMidIndex = playerWaypointPath.Waypoints.Count / 2;
            var playerMidPointWp = playerWaypointPath.ReturnWaypointAtIndex(playerMidIndex);
            // An invalid middle waypoint falls back to the arrival point, which turns the second
            // segment into a single point.
            var playerMidPointPt = playerMidPointWp.Equals(Waypoint.invalidWaypoint) ? playerPlanLineEnd : TransformUtilities.TransformCoord(playerMidPointWp.worldPos.worldCoord, commonData.PlayerData);
            var playerMidPoint2 = new Vector2(playerMidPointPt.x, playerMidPointPt.z);

            // The nearness tolerance is six times the 145- or 300-mile threshold in nautical
            // miles, converted to meters. For example, it is 870 nautical miles at or below 19200.
            var trafficCrossed = (commonData.PlayerData.altitude > 19200f ? 300f : 145f) * Constants.NmToMeters * 6f;

            foreach (var plan in trafficFlightByRegistrations)
            {
                // Groups that use a player airport are kept without any geometry test.
                if (plan.VisitsPlayerAirport)
                {
                    // The aircraft has a leg into/out of the player airport - always add this
                    crossingPlansBuffer.Add(plan);
                }
                else
                {
                    foreach (var flight in plan.Flights)
                    {
                        // A leg without a route string or without a midpoint is tested as one
                        // straight line. Other legs are tested as two segments through their
                        // midpoint.
                        if (string.IsNullOrEmpty(flight.Route) || (flight.MIDLat == 0 && flight.MIDLon == 0))
                        {
                            var origTraffic = TransformUtilities.TransformCoord(new WorldCoordinate(flight.OrigLat, flight.OrigLon), commonData.PlayerData);
                            var origTraffic2 = new Vector2(origTraffic.x, origTraffic.z);
                            var destTraffic = TransformUtilities.TransformCoord(new WorldCoordinate(flight.DestLat, flight.DestLon), commonData.PlayerData);
                            var destTraffic2 = new Vector2(destTraffic.x, destTraffic.z);

                            // A single matching leg is enough. The break stops testing the rest of
                            // the legs so the group is added only once.
                            if (MathUtilities.ReturnLinesIntersectOrClose(playerPlanLineStart2, playerMidPoint2, origTraffic2, destTraffic2, trafficCrossed) || MathUtilities.ReturnLinesIntersectOrClose(playerMidPoint2, playerPlanLineEnd2, origTraffic2, destTraffic2, trafficCrossed))
                            {
                                crossingPlansBuffer.Add(plan);
                                break;
                            }
                        }
                        else
                        {
                            var origTraffic = TransformUtilities.TransformCoord(new WorldCoordinate(flight.OrigLat, flight.OrigLon), commonData.PlayerData);
                            var origTraffic2 = new Vector2(origTraffic.x, origTraffic.z);
                            var midTraffic = TransformUtilities.TransformCoord(new WorldCoordinate(flight.MIDLat, flight.MIDLon), commonData.PlayerData);
                            var midTraffic2 = new Vector2(midTraffic.x, midTraffic.z);
                            var destTraffic = TransformUtilities.TransformCoord(new WorldCoordinate(flight.DestLat, flight.DestLon), commonData.PlayerData);
                            var destTraffic2 = new Vector2(destTraffic.x, destTraffic.z);
                            // Each of the two traffic segments is tested against each of the two
                            // player segments, giving four tests.
                            if (MathUtilities.ReturnLinesIntersectOrClose(playerPlanLineStart2, playerMidPoint2, origTraffic2, midTraffic2, trafficCrossed) ||
                                MathUtilities.ReturnLinesIntersectOrClose(playerPlanLineStart2, playerMidPoint2, midTraffic2, destTraffic2, trafficCrossed) ||
                                MathUtilities.ReturnLinesIntersectOrClose(playerMidPoint2, playerPlanLineEnd2, origTraffic2, midTraffic2, trafficCrossed) ||
                                MathUtilities.ReturnLinesIntersectOrClose(playerMidPoint2, playerPlanLineEnd2, midTraffic2, destTraffic2, trafficCrossed))
                            {
                                crossingPlansBuffer.Add(plan);
                                break;
                            }
                        }
                    }
                }
            }

            // Removing groups with an empty registration at this point also drops player-airport
            // groups that have none.
            crossingPlansBuffer.RemoveAll(aPlan => string.IsNullOrEmpty(aPlan.Registration));

            // Returns a new list, because the buffer is cleared on the next call.
            return crossingPlansBuffer.ToList();
        }

        #nullable enable
        /// <summary>
        /// Gives the key used for grouping. Example: "ab-12 " becomes "AB12". Null or empty input
        /// returns null, and the caller skips the flight.
        /// </summary>
        private string? NormalizeReg(string? reg)
        {
            if (string.IsNullOrEmpty(reg)) return null;
            return reg.Trim().ToUpperInvariant().Replace("-", "");
        }

        /// <summary>
        /// True if any leg departs from or arrives at the player's departure or destination airport.
        /// </summary>
        private bool CheckPlayerAirportInFlights(IEnumerable<TrafficFlightDB> flights)
        {
            if (flights is null) return false;

            // Each step of the chain is null-checked, so an incomplete player aircraft or flight
            // plan leads to false rather than an exception.
            var flightPlanDeparture = commonData?.PlayerData?.playerAircraft?.FlightPlan?.planDepartureIcao;
            var flightPlanDestination = commonData?.PlayerData?.playerAircraft?.FlightPlan?.planDestinationIcao;

            // With neither plan airport known, no group counts as using a player airport.
            if (string.IsNullOrEmpty(flightPlanDeparture) && string.IsNullOrEmpty(flightPlanDestination)) return false;

            foreach (var flight in flights)
            {
                if (flight is null) continue;

                // Comparisons ignore case. A leg matches if either of its ends equals either of
                // the player's plan airports.
                if (!string.IsNullOrEmpty(flightPlanDeparture) && (string.Equals(flight.OrigIcao, flightPlanDeparture, StringComparison.OrdinalIgnoreCase) || string.Equals(flight.DestIcao, flightPlanDeparture, StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
                if (!string.IsNullOrEmpty(flightPlanDestination) && (string.Equals(flight.OrigIcao, flightPlanDestination, StringComparison.OrdinalIgnoreCase) || string.Equals(flight.DestIcao, flightPlanDestination, StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True if the scheduled zulu time lies within the next half week.
        /// </summary>
        private bool IsZuluInFuture(int zuluSecs, int nowZuluSecs)
        {
            // Example: now 1000 with a time of 5000 gives 4000, which is in the future. A time of
            // 500 gives −500, wrapped to 604300, which is more than half a week ahead and so is
            // treated as past.
            var zuluSeconds = (zuluSecs - nowZuluSecs) % TimeConstants.OneWeekInSeconds;
            if (zuluSeconds < 0) zuluSeconds += TimeConstants.OneWeekInSeconds;
            // A time exactly equal to now is not in the future, so a leg departing this second
            // already counts as departed.
            return zuluSeconds > 0 && zuluSeconds < TrafficSpawnConstants.HalfWeekInSeconds;
        }

        /// <summary>
        /// True if the scheduled zulu time passed within the given window before now.
        /// </summary>
        private bool IsZuluPastWithin(int zuluSecs, int nowZuluSecs, int windowSecs)
        {
            // Example: a time of 1000 with now 1500 gives 500 elapsed. A time of 2000 wraps to
            // 604300 and falls outside any short window.
            var elapsed = (nowZuluSecs - zuluSecs) % TimeConstants.OneWeekInSeconds;
            if (elapsed < 0) elapsed += TimeConstants.OneWeekInSeconds;
            // Zero elapsed is excluded, so a departure exactly now is not treated as mid-taxi.
            return elapsed > 0 && elapsed <= windowSecs;
        }

        /// <summary>
        /// Wrap a week-zulu second value into a 0..604799 range starting at pivotZuluSecs.
        /// </summary>
        private int WrapKey(int zuluSecs, int pivotZuluSecs)
        {
            // Example: a time of 1000 with pivot 604000 gives −603000, which % leaves negative,
            // and adding a week gives 1800.
            var adjustedZuluSeconds = zuluSecs - pivotZuluSecs;
            adjustedZuluSeconds %= TimeConstants.OneWeekInSeconds;
            // C# % keeps the sign of the dividend, so a negative remainder needs one week added to
            // land in range.
            if (adjustedZuluSeconds < 0)
            {
                adjustedZuluSeconds += TimeConstants.OneWeekInSeconds;
            }
            return adjustedZuluSeconds;
        }

        /// <summary>
        /// Order flights within an aircraft by departure time (closest first) then arrival time (closest first).
        /// </summary>
        private IOrderedEnumerable<TrafficFlightDB> OrderFlightsByTime(IEnumerable<TrafficFlightDB> flights, int currentZuluSecs)
        {
            // Sorting by wrapped departure, then wrapped arrival, then callsign (null sorts as
            // empty) gives a stable order for legs with equal times.
            return flights.OrderBy(f => WrapKey(f.OrigZuluSecs, currentZuluSecs)).ThenBy(f => WrapKey(f.DestZuluSecs, currentZuluSecs)).ThenBy(f => f.Callsign ?? string.Empty);
        }

        // Group flights again by aircraft registration
        public void GroupFlightsByRegistration(int simSecondsInWeek)
        {
            // The shared list is emptied under the lock so that a worker-thread snapshot sees
            // either the old groups or none.
            lock (trafficQueueLock)
                trafficFlightByRegistrations.Clear();

            // Dictionary for fast access, the dictionary is only used to speed up the search  
            var dict = new Dictionary<string, TrafficFlightByRegistration>(StringComparer.OrdinalIgnoreCase);

            // Groups are rebuilt from scratch, so IgnoreFlightGroup flags set during earlier scans
            // do not carry over to the new group objects.
            foreach (var flight in trafficFlights)
            {
                // Flights whose registration is empty after normalizing are left out of every
                // group.
                var regKey = NormalizeReg(flight.Registration);
                if (string.IsNullOrEmpty(regKey)) continue;

                // Registrations are already upper-cased by NormalizeReg, so the case-insensitive
                // dictionary only merges keys that are already equal.
                if (!dict.TryGetValue(regKey, out var group))
                {
                    group = new TrafficFlightByRegistration
                    {
                        Registration = regKey,
                        Flights = new List<TrafficFlightDB>(),
                        IgnoreFlightGroup = false,
                        VisitsPlayerAirport = false
                    };

                    dict.Add(regKey, group);
                }

                group.Flights.Add(flight);
            }

            foreach (var kvp in dict)
            {
                // Update the flag and aircraft flights time-ordered (closest departure, then closest arrival)
                var visits = CheckPlayerAirportInFlights(kvp.Value.Flights);
                // Legs are sorted once here against the load time. The scans and CheckTurnaround
                // depend on this order.
                var sortedFlights = OrderFlightsByTime(kvp.Value.Flights, simSecondsInWeek).ToList(); // Sort now once

                // Save changes back
                kvp.Value.VisitsPlayerAirport = visits;
                kvp.Value.Flights = sortedFlights;
            }

            // The groups are published in ordinal registration order, so scans go through them in
            // the same order on every load.
            lock (trafficQueueLock)
                trafficFlightByRegistrations.AddRange(
                dict.Values.OrderBy(g => g.Registration, StringComparer.Ordinal)
                );
        }

        /// <summary>
        /// Called when a traffic aircraft ends a leg. It finds the next leg of the same
        /// registration that departs from where the aircraft is, then resets the aircraft's plan,
        /// identity, times and positions to that leg and restarts it at Parked. Without such a leg
        /// the aircraft is left unchanged.
        /// </summary>
        public void CheckTurnaround(Aircraft anAircraft)
        {
            // The tail number must equal the normalized registration stored on the group. The
            // lookup below is an exact, case-sensitive match.
            var reg = anAircraft.AircraftData.TailNumber;
            var planDestination = anAircraft.FlightPlan.planDestinationIcao;

            var simSeconds = (commonData.PlayerData.simDayOfWeekNum * TimeConstants.OneDayInSeconds) + commonData.PlayerData.simZuluSecondsOfDay;

            var group = trafficFlightByRegistrations.FirstOrDefault(f => f.Registration == reg);
            if (group == null) return;
            // A group with one leg has nothing to turn around into.
            if (group.Flights.Count <= 1) return;

            TrafficFlightDB nextTrafficFlight = null;

            // Search list (sorted by time) for next matching flight
            for (var i = 0; i < group.Flights.Count; i++)
            {
                var flight = group.Flights[i];
                // The first leg in time order that departs from this aircraft's destination, has a
                // future departure and is not a same-airport leg is taken.
                if (flight.OrigIcao == planDestination && IsZuluInFuture(flight.OrigZuluSecs, simSeconds) && flight.OrigIcao != flight.DestIcao)
                {
                    nextTrafficFlight = flight;
                    break;
                }
            }

            if (nextTrafficFlight == null)
                return;

            anAircraft.AircraftData.SetTrafficAtDestination(false);

            // reset the aircraft state and phase
            anAircraft.ResetAircraftState();

            // The old plan, route, approach, SID, STAR and go-around are cleared before the new
            // leg's data is written, so no part of the previous leg is left.
            anAircraft.FlightPlan.ResetFlightPlan();
            anAircraft.FlightPlan.route.ClearPath();
            anAircraft.FlightPlan.assignedApproach.ClearPath();
            anAircraft.FlightPlan.assignedSid.Clear();
            anAircraft.FlightPlan.assignedStar.Clear();
            anAircraft.FlightPlan.goAround.ClearPath();

            anAircraft.FlightPlan.planDepartureIcao = nextTrafficFlight.OrigIcao;
            anAircraft.FlightPlan.planDestinationIcao = nextTrafficFlight.DestIcao;

            // These flags mark whether the new leg's ends are one of the player's plan airports.
            anAircraft.AircraftData.SetTrafficDepartureIsPlayerAirport(anAircraft.FlightPlan.planDepartureIcao == commonData.PlayerData.playerAircraft.FlightPlan.planDepartureIcao
                || anAircraft.FlightPlan.planDepartureIcao == commonData.PlayerData.playerAircraft.FlightPlan.planDestinationIcao);
            anAircraft.AircraftData.SetTrafficDestinationIsPlayerAirport(anAircraft.FlightPlan.planDestinationIcao == commonData.PlayerData.playerAircraft.FlightPlan.planDepartureIcao
                || anAircraft.FlightPlan.planDestinationIcao == commonData.PlayerData.playerAircraft.FlightPlan.planDestinationIcao);


            // The object name follows Type_Callsign_Origin_Destination.
            var newName = $"{nextTrafficFlight.Type}_{nextTrafficFlight.Callsign}_{nextTrafficFlight.OrigIcao}_{nextTrafficFlight.DestIcao}";
            anAircraft.gameObject.name = newName;

            anAircraft.FlightPlan.planCallsign = nextTrafficFlight.Callsign;
            anAircraft.FlightPlan.planFlightNumber = nextTrafficFlight.Flight;
            anAircraft.AircraftData.SetCallsignIcao(string.IsNullOrEmpty(nextTrafficFlight.Operator) ? "" : nextTrafficFlight.Operator);

            // This might not be the best place for this to be done, but it catches the case where a turnaround needs a new callsign to be displayed
            if (!string.IsNullOrEmpty(nextTrafficFlight.Callsign) && nextTrafficFlight.Callsign.Length > 3 && !string.IsNullOrEmpty(nextTrafficFlight.Operator))
            {
                // The flight number is the callsign after its first three characters. For example,
                // XYZ123 gives 123. This is done only when an operator exists and the callsign is
                // longer than three characters.
                anAircraft.AircraftData.SetFlightNumber(nextTrafficFlight.Callsign.Substring(3, nextTrafficFlight.Callsign.Length - 3));
            }

            // The cruise level comes from the type lookup, given the leg's cruise altitude, and is
            // stored as text.
            anAircraft.FlightPlan.planCruiseLevelFeet = commonData.AircraftTypes.ReturnCruiseAltbyIcao(nextTrafficFlight.Type, nextTrafficFlight.CruiseAlt).ToString();
            anAircraft.FlightPlan.planMaxCeilingFeet = commonData.AircraftTypes.ReturnMaxAltbyIcao(nextTrafficFlight.Type);

            anAircraft.AircraftData.SetZuluDepartTime(nextTrafficFlight.OrigZuluSecs);
            anAircraft.AircraftData.SetZuluArrivalTime(nextTrafficFlight.DestZuluSecs);

            // A zero in either coordinate skips the parking update, so the previous parking
            // position stays in place.
            if (nextTrafficFlight.OrigLat != 0 && nextTrafficFlight.OrigLon != 0)
            {
                var originParkingPosition = new WorldCoordinate(nextTrafficFlight.OrigLat, nextTrafficFlight.OrigLon);
                var distantAirport = commonData.AirportData.ReturnAirportByIcao(anAircraft.FlightPlan.planDepartureIcao);
                // An unknown airport gives a distance of 0, so the raw parking coordinate is kept.
                var distanceToAirport = distantAirport == null ? 0d : TransformUtilities.WorldCoordDistanceKilometers(originParkingPosition, distantAirport.WorldCoord);

                // A parking point more than 11 km from its airport is swapped for the airport's
                // position and marked as inaccurate. This code only ever clears the accuracy flag
                // and never sets it.
                anAircraft.FlightPlan.TrafficDepartureParkPosition = distanceToAirport > 11d ? distantAirport.WorldCoord : originParkingPosition;
                if (distanceToAirport > 11d)
                {
                    anAircraft.FlightPlan.TrafficDepartureParkPositionAccurate = false;
                }
            }
            if (nextTrafficFlight.DestLat != 0 && nextTrafficFlight.DestLon != 0)
            {
                var destParkingPosition = new WorldCoordinate(nextTrafficFlight.DestLat, nextTrafficFlight.DestLon);
                var distantAirport = commonData.AirportData.ReturnAirportByIcao(anAircraft.FlightPlan.planDestinationIcao);
                var distanceToAirport = distantAirport == null ? 0d : TransformUtilities.WorldCoordDistanceKilometers(destParkingPosition, distantAirport.WorldCoord);

                anAircraft.FlightPlan.TrafficDestinationParkPosition = distanceToAirport > 11d ? distantAirport.WorldCoord : destParkingPosition;
                if (distanceToAirport > 11d)
                {
                    anAircraft.FlightPlan.TrafficDestinationParkPositionAccurate = false;
                }
            }

            // The climb and descent positions from the previous leg are cleared. TOC and TOD are
            // set below only when the new leg has non-zero coordinates.
            anAircraft.AircraftData.SetTrafficClimbPosition(WorldCoordinate.invalidCoord);
            anAircraft.AircraftData.SetTrafficDescendPosition(WorldCoordinate.invalidCoord);

            if (nextTrafficFlight.TOCLat != 0 && nextTrafficFlight.TOCLon != 0)
            {
                anAircraft.FlightPlan.TrafficTOCPosition = new WorldCoordinate(nextTrafficFlight.TOCLat, nextTrafficFlight.TOCLon);
            }
            if (nextTrafficFlight.TODLat != 0 && nextTrafficFlight.TODLon != 0)
            {
                anAircraft.FlightPlan.TrafficTODPosition = new WorldCoordinate(nextTrafficFlight.TODLat, nextTrafficFlight.TODLon);
            }

            // Without an operator the tail number is used as the callsign. Otherwise the callsign
            // is the airline telephony lookup for the operator.
            if (string.IsNullOrEmpty(anAircraft.AircraftData.CallsignIcao))
            {
                anAircraft.AircraftData.SetCallsign(anAircraft.AircraftData.TailNumber, commonData);
            }
            else
            {
                anAircraft.AircraftData.SetCallsign(commonData.AirlineCodes.ReturnTrafficCallsignByIcao(anAircraft.AircraftData.CallsignIcao, commonData.PlayerData), commonData);
            }

            if (!string.IsNullOrEmpty(nextTrafficFlight.Route))
            {
                anAircraft.FlightPlan.planRouteRaw = nextTrafficFlight.Route;
                anAircraft.FlightPlan.planRouteRawWaypoints = aiAircraftManager.GetWaypointsForRoute(nextTrafficFlight.Route, nextTrafficFlight.OrigLat, nextTrafficFlight.OrigLon, nextTrafficFlight.DestLat, nextTrafficFlight.DestLon);


                // The midpoint is set only for legs that have a route string.
                anAircraft.SetMidPointPosition(new WorldCoordinate(nextTrafficFlight.MIDLat, nextTrafficFlight.MIDLon));
            }
            anAircraft.AircraftStateFlags.hasFlightPlan = true;

            // Start cycle again with parked
            anAircraft.AILogicController.PushFlightState(FlightState.Parked);
            // The turnaround counter goes up after the Parked state is pushed, and it is not reset
            // here.
            anAircraft.AircraftStateFlags.turnaroundCount++;

            // Time to departure is shown as wrapped seconds, so a departure that has just passed
            // shows as close to a week away.
            var depDiff = TimeSpan.FromSeconds(WrapKey(anAircraft.AircraftData.zuluDepartTimeSeconds, simSeconds));
            EventLogger.Log($"[Traffic Turnaround]: {anAircraft.FlightPlan.planCallsign} departs to {anAircraft.FlightPlan.planDestinationIcao} in {depDiff.Hours:D2}h:{depDiff.Minutes:D2}m:{depDiff.Seconds:D2}s", true);

            // Duplicate callsigns after a turnaround are only logged, not removed.
            if (aiAircraftManager.CountActiveAircaftWithCallsign(anAircraft.FlightPlan.planCallsign) > 1)
            {
                EventLogger.Log($"[Traffic Turnaround]: Duplicate aircraft after turnaround - {anAircraft.FlightPlan.planCallsign}");
            }
        }

        /// <summary>
        /// Changes to the enabled setting call this. An unchanged value does nothing, and a change
        /// clears all aircraft and queues, while the loaded flight data stays.
        /// </summary>
        public void ToggleTrafficOnState(bool state)
        {
            if (isTrafficActive == state)
            {
                return;
            }

            isTrafficActive = state;
            ResetTraffic();
        }

        /// <summary>
        /// A density change that leaves the cap the same does nothing. Otherwise traffic is reset,
        /// and only after that is the new cap stored.
        /// </summary>
        public void OnTrafficGroundDensityChange(int density)
        {
            var oldQueueT = activeTrafficGroundDensityLimit;
            var newQueueT = queueAllocationPerDensityBlockGround[density];
            if (oldQueueT == newQueueT)
            {
                return;
            }

            // The reset clears queues that were filled under the old cap, so the new cap starts
            // from empty.
            ResetTraffic();
            activeTrafficGroundDensityLimit = newQueueT;
        }

        /// <summary>
        /// Works the same way as the ground handler, using the departure table and cap.
        /// </summary>
        public void OnTrafficDepartureDensityChange(int density)
        {
            var oldQueueT = activeTrafficDepartureDensityLimit;
            var newQueueT = queueAllocationPerDensityBlockDeparture[density];
            if (oldQueueT == newQueueT)
            {
                return;
            }

            ResetTraffic();
            activeTrafficDepartureDensityLimit = newQueueT;
        }

        /// <summary>
        /// Works the same way, using the arrival table and cap.
        /// </summary>
        public void OnTrafficArrivalDensityChange(int density)
        {
            var oldQueueA = activeTrafficArrivalDensityLimit;
            var newQueueA = queueAllocationPerDensityBlockArrival[density];
            if (oldQueueA == newQueueA)
            {
                return;
            }

            ResetTraffic();
            activeTrafficArrivalDensityLimit = newQueueA;
        }

        /// <summary>
        /// Works the same way, using the enroute table and cap.
        /// </summary>
        public void OnTrafficEnrouteDensityChange(int density)
        {
            var oldQueueT = activeTrafficEnrouteDensityLimit;
            var newQueueT = queueAllocationPerDensityBlockEnroute[density];
            if (oldQueueT == newQueueT)
            {
                return;
            }

            ResetTraffic();
            activeTrafficEnrouteDensityLimit = newQueueT;
        }

        /// <summary>
        /// Clears the traffic that has been placed but keeps the loaded data. It removes all
        /// aircraft, reopens initial population at the player airports, clears every group's ignore
        /// flag, and empties the queues with their id sets, so the next scans start over.
        /// </summary>
        private void ResetTraffic()
        {
            aiAircraftManager.RemoveAllAircraft(true);

            // Only airports marked as player airports get their injection flags cleared.
            var testAirports = airportData.Airports.Where(anAirport => anAirport.isPlayerAirport).ToList();
            foreach (var testAirport in testAirports.ToList())
            {
                testAirport.isInitialTrafficInserted = false;
                testAirport.isTrafficInjectionUnderway = false;
            }

            // Clearing the ignore flags makes every group eligible for the next airport and
            // enroute scans.
            foreach (var aTrafficFlightByReg in trafficFlightByRegistrations)
            {
                aTrafficFlightByReg.IgnoreFlightGroup = false;
            }

            // Each queue is emptied under the lock together with its id set, so the two never
            // disagree.
            lock (trafficQueueLock)
            {
                queuedTrafficFlightsGround.EmptyQueue();
                queuedTrafficFlightsDeparture.EmptyQueue();
                queuedTrafficFlightsArrivals.EmptyQueue();
                queuedTrafficFlightsEnroute.EmptyQueue();

                queuedGroundFlightIds.Clear();
                queuedDepartureFlightIds.Clear();
                queuedArrivalFlightIds.Clear();
                queuedEnrouteFlightIds.Clear();
            }

            // Going back to the first cycle makes the next traffic update come 5 seconds after the
            // current one.
            firstTrafficInjectionCycle = true;
        }

        /// <summary>
        /// Runs on the reset event before a new flight. On top of ResetTraffic, it drops all flight
        /// data, clears the load markers so the next load is a full one, marks loading as
        /// incomplete and clears the manager's insertion-attempt lists.
        /// </summary>
        private void ResetTrafficNewFlight()
        {
            ResetTraffic();
            isTrafficDataFailed = false;
            isTrafficDataLoaded = false;
            isInitialized = false;
            firstTrafficInjectionCycle = true;
            trafficFlights.Clear();
            lock (trafficQueueLock)
                trafficFlightByRegistrations.Clear();
            // Setting these back to −1 makes the next LoadTrafficData do a full, non-append load,
            // and makes UpdateTrafficAsync load as soon as it runs.
            secondsOfLoadedData = -1;
            secondsOfLoadedDataPlayer = -1;
            lastTrafficDataLoad = -1;

            // Setting this false tells listeners that traffic must load again.
            commonData.TrafficLoadingComplete.SetValue(false);
            aiAircraftManager.RemoveAllAircraft(true);
            aiAircraftManager.ResetInsertTryLists();
        }

        /// <summary>
        /// Handles the depart event. An id that is already queued is ignored.
        /// </summary>
        private void AddToDepartureQueue(string id)
        {
            lock (trafficQueueLock)
            {
                if (queuedDepartureFlightIds.Contains(id))
                    return;

                // The priority is the current week-seconds, unlike UpdateTrafficAsync, which
                // enqueues with the seconds left until departure.
                queuedTrafficFlightsDeparture.Enqueue(id, (commonData.PlayerData.simDayOfWeekNum * TimeConstants.OneDayInSeconds) + commonData.PlayerData.simZuluSecondsOfDay);
                queuedDepartureFlightIds.Add(id);
            }
        }

        /// <summary>
        /// Subscribes the setting and event handlers and the manager's removal callback. OnDisable
        /// removes each of them.
        /// </summary>
        private void OnEnable()
        {
            activeTrafficEnabledSetting.OnValueChanged += ToggleTrafficOnState;
            activeTrafficGroundDensitySetting.OnValueChanged += OnTrafficGroundDensityChange;
            activeTrafficDepartureDensitySetting.OnValueChanged += OnTrafficDepartureDensityChange;
            activeTrafficArrivalDensitySetting.OnValueChanged += OnTrafficArrivalDensityChange;
            activeTrafficEnrouteDensitySetting.OnValueChanged += OnTrafficEnrouteDensityChange;

            onInitializeTrafficDataFeeder.OnEvent += Initialize;
            onDepartTrafficAircraft.OnEvent += AddToDepartureQueue;
            onResetTraffic.OnEvent += ResetTrafficNewFlight;
            onTrafficTurnaround.OnEvent += CheckTurnaround;

            // The removal callback is attached only when a manager has been assigned.
            if (aiAircraftManager != null)
            {
                aiAircraftManager.OnAircraftRemoved += ReleaseRegistrationOnAircraftRemoved;
            }
        }

        private void OnDisable()
        {
            activeTrafficEnabledSetting.OnValueChanged -= ToggleTrafficOnState;
            activeTrafficGroundDensitySetting.OnValueChanged -= OnTrafficGroundDensityChange;
            activeTrafficDepartureDensitySetting.OnValueChanged -= OnTrafficDepartureDensityChange;
            activeTrafficArrivalDensitySetting.OnValueChanged -= OnTrafficArrivalDensityChange;
            activeTrafficEnrouteDensitySetting.OnValueChanged -= OnTrafficEnrouteDensityChange;

            onInitializeTrafficDataFeeder.OnEvent -= Initialize;
            onDepartTrafficAircraft.OnEvent -= AddToDepartureQueue;
            onResetTraffic.OnEvent -= ResetTrafficNewFlight;
            onTrafficTurnaround.OnEvent -= CheckTurnaround;

            if (aiAircraftManager != null)
            {
                aiAircraftManager.OnAircraftRemoved -= ReleaseRegistrationOnAircraftRemoved;
            }
        }

        /// <summary>
        /// When an aircraft is removed, the ignore flag on its registration's group is cleared so
        /// later scans can place that aircraft again.
        /// </summary>
        private void ReleaseRegistrationOnAircraftRemoved(Aircraft aircraft)
        {
            if (aircraft == null || aircraft.AircraftData == null)
            {
                return;
            }

            var registration = aircraft.AircraftData.TailNumber;
            if (string.IsNullOrEmpty(registration))
            {
                return;
            }

            // The search stops at the first group whose registration exactly equals the tail
            // number.
            for (var i = 0; i < trafficFlightByRegistrations.Count; i++)
            {
                var group = trafficFlightByRegistrations[i];
                if (group == null || group.Registration != registration)
                {
                    continue;
                }
                group.IgnoreFlightGroup = false;
                return;
            }
        }

        /// <summary>
        /// Each frame, Update starts a traffic update when its time comes and processes the queues
        /// every 0.1 seconds.
        /// </summary>
        private void Update()
        {
            if (Time.time >= nextUpdateTime)
            {
                // The update is started without waiting for it. The next time is set straight
                // away, so frames keep running while the update is busy.
                _ = UpdateTrafficAsync();
                // The interval is 5 seconds while the first cycle is pending and 20 seconds after
                // that.
                nextUpdateTime = Time.time + (firstTrafficInjectionCycle ? 5f : cycleTrafficUpdateSeconds);
            }
            if (Time.time >= nextQueueProcessTime)
            {
                // Despite its name this call is synchronous and runs on the main thread under the
                // queue lock.
                ProcessQueuesAsync();
                nextQueueProcessTime = Time.time + cycleProcessQueueSeconds;
            }
        }

        /// <summary>
        /// Runs every 20 seconds. When data is loaded, it reloads hourly and runs the airport and
        /// enroute scans on a worker thread. It then moves aircraft into or out of the sim by
        /// distance, sets lights and forced parking updates, and queues due departures. After that
        /// it reports failure or completion.
        /// </summary>
        private async Task UpdateTrafficAsync()
        {
            // It returns early unless it is initialized, traffic is enabled, a load has finished
            // with success or failure, and spawning is allowed.
            if (!isInitialized || !isTrafficActive || ((!isTrafficDataLoaded && !isTrafficDataFailed) || !trafficReadyForSpawning.Value)) return;

            var simSecondsInWeek = (commonData.PlayerData.simDayOfWeekNum * TimeConstants.OneDayInSeconds) + commonData.PlayerData.simZuluSecondsOfDay;

            // The first pass that gets through clears the first-cycle flag and starts the
            // manager's map server updater once.
            if (firstTrafficInjectionCycle)
            {
                firstTrafficInjectionCycle = false;
                aiAircraftManager.StartMapServerUpdater();
            }

            if (isTrafficDataLoaded)
            {
                EventLogger.Log($"[Traffic] Counts - Flights: {trafficFlights.Count} - By Reg: {trafficFlightByRegistrations.Count}");

                // Ensure closest airport is updated for future events
                commonData.PlayerData.playerAircraft.ReturnClosestAirport();

                // Reloads when more than an hour has passed. Example: last load at 100000 and now
                // 103700 gives 3700, which triggers an append load.
                if (lastTrafficDataLoad == -1 || WrapKey(simSecondsInWeek, lastTrafficDataLoad) > TimeConstants.OneHourInSeconds)
                {
                    try
                    {
                        LoadTrafficData(simSecondsInWeek);
                    }
                    catch (Exception e)
                    {
                        EventLogger.Log($"[Traffic] Load Traffic Data Async task failed: {e}");
                    }
                }

                // These log lines compare each queue's length with active and pending counts and
                // the cap.
                EventLogger.Log($"[Traffic] Ground traffic queue: Count: {queuedTrafficFlightsGround.Count} - active: {aiAircraftManager.ActiveGroundAircraftCount} - pending active: {aiAircraftManager.insertTriedGround.Count} - limt: {activeTrafficGroundDensityLimit}");
                EventLogger.Log($"[Traffic] Departure traffic queue: Count: {queuedTrafficFlightsDeparture.Count} - active: {aiAircraftManager.ActiveGroundTaxiingAircraftCount} - pending active: {aiAircraftManager.insertTriedGround.Count} - limt: {activeTrafficDepartureDensityLimit}");
                EventLogger.Log($"[Traffic] Arrival traffic queue: Count: {queuedTrafficFlightsArrivals.Count} - active: {aiAircraftManager.ActiveAirbouneArrivalAircraftCount} - pending active: {aiAircraftManager.insertTriedArrival.Count} - limt: {activeTrafficArrivalDensityLimit}");
                EventLogger.Log($"[Traffic] Enroute traffic queue: Count: {queuedTrafficFlightsEnroute.Count} - active: {aiAircraftManager.ActiveAirbouneEnrouteAircraftCount} - pending active: {aiAircraftManager.insertTriedEnroute.Count} - limt: {activeTrafficEnrouteDensityLimit}");

                // Both scans get the player's origin and destination airports, fetched here on the
                // main thread.
                var orignAirport = commonData.PlayerData.playerAircraft.ReturnOriginAirport();
                var destAirport = commonData.PlayerData.playerAircraft.ReturnDestinationAirport();

                try
                {
                    // The airport and enroute scans run on a worker thread, which is why queue
                    // and flight group access is locked. They still read Unity-side shared data.
                    await Task.Run(() =>
                    {
                        RequestAirportTraffic(orignAirport);
                        RequestAirportTraffic(destAirport);
                    });
                }
                catch (Exception e)
                {
                    EventLogger.Log($"[Traffic] RequestAirportTraffic Async tasks failed: {e}");
                }

                try
                {
                    await Task.Run(() =>
                    {
                        RequestEnrouteAircraft();
                    });
                }
                catch (Exception e)
                {
                    EventLogger.Log($"[Traffic] RequestEnrouteAircraft Async task failed: {e}");
                }

                // Update list of aircraft in sim based on player proximity
                for (var i = 0; i < aiAircraftManager.ActiveAircraft.Count; i++)
                {
                    // The manager's list is walked by index, because the removal calls below may
                    // change it.
                    var aircraft = aiAircraftManager.ActiveAircraft[i];
                    var distanceFromPlayerToTraffic = TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, commonData.PlayerData.PlayerWorldCoord);

                    // Arrival forced parking position update
                    if (!commonData.PlayerData.isOnGround && (commonData.PlayerData.playerAircraft.AircraftStateFlags.isLandingPhase || commonData.PlayerData.playerAircraft.AircraftStateFlags.isOnApproach) && distanceFromPlayerToTraffic < 10f)
                    {
                        // While the player is airborne on approach or landing, a parked aircraft
                        // within 10 miles gets one forced position update. A second one follows
                        // within 5 miles, and each is recorded on the aircraft so it happens only
                        // once.
                        if (aircraft.AILogicController.CurrentFlightState.Equals(FlightState.Parked))
                        {
                            if (!aircraft.AircraftData.isArrival10UpdateDone)
                            {
                                aircraft.AircraftData.SetIsArrival10UpdateDone(true);
                                EventLogger.Log($"[Traffic] Force update parked position at 10nm for {aircraft.FlightPlan.planCallsign}");
                                if (aircraft.AircraftData.InSim)
                                {
                                    aircraft.AircraftData.TrafficInjector.UpdateAircraft(aircraft.AircraftData.SimObjectId, aircraft, isParked: true);
                                }
                            }
                        }
                    }
                    // The 5-mile pass works like the 10-mile one, using its own flag.
                    if (!commonData.PlayerData.isOnGround && (commonData.PlayerData.playerAircraft.AircraftStateFlags.isLandingPhase || commonData.PlayerData.playerAircraft.AircraftStateFlags.isOnApproach) && distanceFromPlayerToTraffic < 5f)
                    {
                        if (aircraft.AILogicController.CurrentFlightState.Equals(FlightState.Parked))
                        {
                            if (!aircraft.AircraftData.isArrival5UpdateDone)
                            {
                                aircraft.AircraftData.SetIsArrival5UpdateDone(true);
                                EventLogger.Log($"[Traffic] Force update parked position at 5nm for {aircraft.FlightPlan.planCallsign}");
                                if (aircraft.AircraftData.InSim)
                                {
                                    aircraft.AircraftData.TrafficInjector.UpdateAircraft(aircraft.AircraftData.SimObjectId, aircraft, isParked: true);
                                }
                            }
                        }
                    }

                    // Lights update
                    if (aircraft.AircraftData.InSim)
                    {
                        // Airborne aircraft get nav, beacon and strobe lights switched on once.
                        // Parked aircraft on the ground get them switched off once.
                        if (!aircraft.AircraftData.IsOnGround)
                        {
                            if (!aircraft.AircraftData.isPrimaryLightOn)
                            {
                                aircraft.AircraftData.TrafficInjector.UpdateAircraftNavLights(aircraft, true);
                                aircraft.AircraftData.TrafficInjector.UpdateAircraftBeaconLights(aircraft, true);
                                aircraft.AircraftData.TrafficInjector.UpdateAircraftStrobeLights(aircraft, true);

                                aircraft.AircraftData.SetIsPrimaryLightOn(true);
                            }
                        }
                        else
                        {
                            if (aircraft.AILogicController.CurrentFlightState == FlightState.Parked && aircraft.AircraftData.isPrimaryLightOn)
                            {
                                aircraft.AircraftData.TrafficInjector.UpdateAircraftNavLights(aircraft, false);
                                aircraft.AircraftData.TrafficInjector.UpdateAircraftBeaconLights(aircraft, false);
                                aircraft.AircraftData.TrafficInjector.UpdateAircraftStrobeLights(aircraft, false);

                                aircraft.AircraftData.SetIsPrimaryLightOn(false);
                            }
                        }
                    }

                    // Check if out of sim distance - remove from sim but keep as AI aircraft
                    var playerAircraftRemovalThreshold = commonData.PlayerData.altitude > 19200f ? 105f : 55f;
                    // Aircraft leave the sim beyond 45 miles on the ground and beyond 55 or 105
                    // miles in the air. They remain AI aircraft and can be injected again later.
                    if (distanceFromPlayerToTraffic > (aircraft.AircraftData.IsOnGround ? 45f : playerAircraftRemovalThreshold) && aircraft.AircraftData.InSim)
                    {
                        aiAircraftManager.RemoveAircraftFromSim(aircraft);
                    }

                    // Check if can and should continue aicraft in sim
                    var playerAircraftInjectionThreshold = commonData.PlayerData.altitude > 19200f ? 100f : 50f;
                    // Re-injection needs the aircraft to be within 40 miles on the ground or 50 or
                    // 100 miles in the air, so an aircraft between 40 and 45 miles on the ground
                    // is neither removed nor injected. It also needs the aircraft to be out of the
                    // sim and not mid-injection, with the sim connected and the aircraft not
                    // waiting to spawn.
                    if (distanceFromPlayerToTraffic < (aircraft.AircraftData.IsOnGround ? 40f : playerAircraftInjectionThreshold)
                        && !aircraft.AircraftData.InSim
                        && !aircraft.AircraftData.InjectingSim
                        && Singleton<ServerCommunicator>.exists
                        && Singleton<ServerCommunicator>.main.IsSimConnected
                        && aircraft.AILogicController != null
                        && aircraft.AILogicController.CurrentLogicState is not TrafficWaitingForSpawnState)
                    {
                        // Passing null for the last argument injects the aircraft from the feeder
                        // path.
                        aircraft.AircraftData.TrafficInjector.TryInjectAircraftFromFeeder(aircraft, commonData.PlayerData.simIs2024, null);
                    }

                    // Check if too far away from player - remove globally
                    var playerAircraftAbsoluteRemovalThreshold = commonData.PlayerData.altitude > 19200f ? 305f : 150f;
                    // Aircraft that are waiting to spawn are never removed globally here.
                    if (aircraft.AILogicController.CurrentLogicState is not TrafficWaitingForSpawnState)
                    {
                        // Global removal happens beyond 150 miles on the ground, or 150 or 305
                        // miles in the air.
                        if (distanceFromPlayerToTraffic > (aircraft.AircraftData.IsOnGround ? 150f : playerAircraftAbsoluteRemovalThreshold))
                        {
                            aiAircraftManager.RemoveAircraft(aircraft, false, true);
                        }
                    }
                }

                // Departure queue
                if (activeTrafficGroundDensityLimit > 0 && activeTrafficDepartureDensityLimit > 0)
                {
                    // Departures are queued only when both ground and departure caps are above
                    // zero.
                    for (var i = 0; i < aiAircraftManager.ActiveAircraft.Count; i++)
                    {
                        var aircraft = aiAircraftManager.ActiveAircraft[i];

                        // The id set is checked under the lock so an aircraft already queued for
                        // departure is not added twice.
                        bool alreadyQueued;
                        lock (trafficQueueLock)
                            alreadyQueued = queuedDepartureFlightIds.Contains(aircraft.AircraftData.TrafficExternalId);

                        // Candidates are on the ground, not parked at their destination, and have
                        // a taxi path.
                        if (aircraft.AircraftData.IsOnGround && !aircraft.AircraftData.TrafficAtDestination && !aircraft.AircraftStateFlags.hasNoTaxiPath)
                        {
                            if (aircraft.AILogicController.CurrentFlightState.Equals(FlightState.Parked) && alreadyQueued == false)
                            {
                                // Seconds until departure, wrapped. Example: departure at 5000
                                // with now at 4000 gives 1000. A departure that has just passed
                                // wraps to close to a week and does not qualify.
                                var depDiff = WrapKey(aircraft.AircraftData.zuluDepartTimeSeconds, simSecondsInWeek);

                                // Under 1200 seconds (20 minutes) before departure from a player
                                // airport, a pushback tug is spawned once and nav lights are
                                // switched on.
                                if (depDiff < 1200 && !aircraft.AILogicController.PushbackTugController.tugSpawnedFlag && aircraft.AircraftData.TrafficDepartureIsPlayerAirport)
                                {
                                    aircraft.AILogicController.PushbackTugController.SpawnTug();
                                    // Make taxiing aircraft's lights on while we wait for tug &/or taxi
                                    aircraft.AircraftData.TrafficInjector.UpdateAircraftNavLights(aircraft, true);
                                }

                                // Under 20 seconds before departure, the aircraft is queued with
                                // those remaining seconds as its priority.
                                if (depDiff < 20)
                                {

                                    lock (trafficQueueLock)
                                    {
                                        queuedTrafficFlightsDeparture.Enqueue(aircraft.AircraftData.TrafficExternalId, depDiff);
                                        queuedDepartureFlightIds.Add(aircraft.AircraftData.TrafficExternalId);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // A failed first load raises the error once. A failed append has already been turned
            // back into a loaded state in LoadTrafficData.
            if (isTrafficDataFailed && !shownTrafficErrorMessage)
            {
                commonData.OnDisplayError.Invoke("Traffic data failed to load and will not be displayed for this flight.", false, false);
                shownTrafficErrorMessage = true;
            }

            // Loading is marked complete after every pass that has a load result, successful or
            // failed.
            if ((isTrafficDataLoaded || isTrafficDataFailed))
            {
                commonData.TrafficLoadingComplete.SetValue(true);
            }

            if (Application.isEditor)
            {
                // Only in the editor, aircraft sharing a tail number are found and all but the
                // first of each are removed.
                var dups = aiAircraftManager.ActiveAircraft.GroupBy(a => a.AircraftData.TailNumber).Where(g => g.Count() > 1).ToList();
                if (dups.Count > 0)
                {
                    EventLogger.Log($"[Traffic] Duplicate aircraft exist {string.Join(",", dups.Select(g => g.Key).ToList())}");
                    // remove all but one for each key
                    foreach (var group in dups)
                    {
                        var toRemove = group.Skip(1);
                        foreach (var aircraft in toRemove)
                            aiAircraftManager.RemoveAircraft(aircraft, false, true);
                    }
                }
            }
        }

        /// <summary>
        /// Releases at most one flight per queue per call, each under its cap, holding the queue
        /// lock for the whole time. Ground, arrival and enroute caps count active plus pending
        /// insertions. Departure checks only taxiing aircraft.
        /// </summary>
        private void ProcessQueuesAsync()
        {
            lock (trafficQueueLock)
            {
                // Ground/Departing aircraft queue - 1 per process cycle
                if (queuedTrafficFlightsDeparture.Count > 0)
                {
                    // Departure releases depend only on the number of taxiing aircraft, not on
                    // pending insertions.
                    if (aiAircraftManager.ActiveGroundTaxiingAircraftCount < activeTrafficDepartureDensityLimit)
                    {
                        // The id is taken off the queue even when the aircraft turns out to be
                        // missing or not parked, so it is dropped rather than retried.
                        var depFlightId = queuedTrafficFlightsDeparture.Dequeue();
                        queuedDepartureFlightIds.Remove(depFlightId);

                        var depAircraft = aiAircraftManager.GetAircraftByExternalId(depFlightId);

                        // Only an aircraft that still exists and is in the parked logic state is
                        // told to depart.
                        if (depAircraft != null
                            && depAircraft.AILogicController != null
                            && depAircraft.AILogicController.CurrentLogicState is TrafficParkedState)
                        {
                            aiAircraftManager.OnDepartAircraft(depFlightId, true);
                        }
                    }
                }

                // Ground queue - 1 per process cycle
                if (queuedTrafficFlightsGround.Count > 0 && aiAircraftManager.ActiveGroundAircraftCount + aiAircraftManager.insertTriedGround.Count < activeTrafficGroundDensityLimit)
                {
                    // With a ground cap of 20, 15 active and 4 pending, one more flight is
                    // released. At 16 active and 4 pending, none is.
                    var groundFlight = queuedTrafficFlightsGround.Dequeue();
                    queuedGroundFlightIds.Remove(groundFlight.FlightId);

                    aiAircraftManager.OnInjectAircraftFromTrafficFlight(groundFlight.TrafficFlight, groundFlight.Livery, groundFlight.TimeElapsedPercent, groundFlight.IsAtDestination, groundFlight.IsParked, groundFlight.IsDeparting, groundFlight.IsMidTaxiInjection);
                }

                // Arrival queue - 1 per process cycle
                if (queuedTrafficFlightsArrivals.Count > 0 && aiAircraftManager.ActiveAirbouneArrivalAircraftCount + aiAircraftManager.insertTriedArrival.Count < activeTrafficArrivalDensityLimit)
                {
                    // The arrival check counts pending arrival insertions so that repeated ticks
                    // do not go over the cap.
                    var arrivalFlight = queuedTrafficFlightsArrivals.Dequeue();
                    queuedArrivalFlightIds.Remove(arrivalFlight.FlightId);

                    aiAircraftManager.OnInjectAircraftFromTrafficFlight(arrivalFlight.TrafficFlight, arrivalFlight.Livery, arrivalFlight.TimeElapsedPercent, arrivalFlight.IsAtDestination, arrivalFlight.IsParked, arrivalFlight.IsDeparting, arrivalFlight.IsMidTaxiInjection);
                }

                // Enroute queue - 1 per process cycle
                if (queuedTrafficFlightsEnroute.Count > 0 && aiAircraftManager.ActiveAirbouneEnrouteAircraftCount + aiAircraftManager.insertTriedEnroute.Count < activeTrafficEnrouteDensityLimit)
                {
                    // Enroute flights are released in priority order, which is their distance from
                    // the player when queued or last refreshed.
                    var enrouteFlight = queuedTrafficFlightsEnroute.Dequeue();
                    queuedEnrouteFlightIds.Remove(enrouteFlight.FlightId);

                    aiAircraftManager.OnInjectAircraftFromTrafficFlight(enrouteFlight.TrafficFlight, enrouteFlight.Livery, enrouteFlight.TimeElapsedPercent, enrouteFlight.IsAtDestination, enrouteFlight.IsParked, enrouteFlight.IsDeparting, enrouteFlight.IsMidTaxiInjection);
                }
            }
        }

        /// <summary>
        /// Stops the probe wait, the livery logging and the exclusion load if they are still
        /// running when the application quits.
        /// </summary>
        private void OnApplicationQuit()
        {
            StopAllCoroutines();
        }
    }
}
