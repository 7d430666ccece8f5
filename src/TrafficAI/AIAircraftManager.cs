/*
 * Keeps the set of AI traffic aircraft for the simulation. It builds each aircraft from a
 * traffic-feed record or a debug request, plans its SID, route, STAR and approach, hands it to the
 * spawner or to the flight state machine, and tears it down again. Feed injection starts in
 * OnInjectAircraftFromTrafficFlight, whose coroutine creates the aircraft and registers it in
 * aircraftRefs. Parked aircraft get a gate and join the active list at once, and may chain into
 * SetupTrafficDepartAsync for a mid-taxi start; airborne ones continue in InAirTrafficPlanAsync.
 * The id dictionary, the active list (mirrored into a runtime set), the blacklist and the
 * insert-tried sets are shared by these coroutines, and RemoveAircraft undoes all of an aircraft's
 * registrations in one call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using UnityEngine;

namespace TrafficAI
{
    /// <summary>
    /// A scene component. Start must have run before any injection method, because they parent new
    /// aircraft under holders created there and pass on the spline pool built there.
    /// </summary>
    public class AIAircraftManager : MonoBehaviour
    {
        /// <summary>
        /// Aircraft that are live in the scene and counted by the properties below. Parked traffic
        /// is added as soon as it gets a gate, and departing airborne traffic once its flight
        /// spline is ready. The list changes only through AddActiveAircraft, RemoveActiveAircraft
        /// and ClearActiveAircraft, which keeps the runtime set identical to it.
        /// </summary>
        private List<Aircraft> activeAircraft = new List<Aircraft>();
        /// <summary>
        /// External ids that both injection coroutines refuse at once. RemoveAircraft adds to it
        /// unless told not to, and a duplicate tail number adds the new id. It is emptied only by
        /// ResetInsertTryLists and RemoveAllAircraft, so a blacklisted flight can come back only
        /// after one of those runs.
        /// </summary>
        private HashSet<string> blacklistAircraftById = new HashSet<string>();
        /// <summary>
        /// Maps TrafficExternalId to aircraft. Feed traffic is entered right after instantiation,
        /// before any airport load. An aircraft can therefore be here while still missing from
        /// activeAircraft, for example airborne traffic waiting in the spawner. A second injection
        /// of the same callsign is rejected because of this entry. Debug aircraft are never
        /// entered, so lookups by id do not find them.
        /// </summary>
        private Dictionary<string, Aircraft> aircraftRefs = new Dictionary<string, Aircraft>();
        /// <summary>
        /// Raised by RemoveAircraft after every registration has been undone but before the
        /// GameObject is destroyed, so handlers still receive a live object.
        /// </summary>
        public event Action<Aircraft> OnAircraftRemoved;
        
        /// <summary>
        /// Wraps the live list rather than copying it, so the view changes as aircraft are added or
        /// removed. Callers that remove aircraft while iterating, like RemoveAllAircraft, take a
        /// ToList copy first. A new wrapper is allocated on every read.
        /// </summary>
        public ReadOnlyCollection<Aircraft> ActiveAircraft => new ReadOnlyCollection<Aircraft>(activeAircraft);
        public int ActiveAircraftCount => activeAircraft.Count;

        /// <summary>
        /// Counts active aircraft flagged as on the ground, whatever their flight state, so parked,
        /// pushing and taxiing aircraft are all included.
        /// </summary>
        public int ActiveGroundAircraftCount
        {
            get
            {
                int count = 0;
                for (int i = 0; i < activeAircraft.Count; i++)
                {
                    if (activeAircraft[i].AircraftData.IsOnGround)
                        count++;
                }
                return count;
            } 
        }
        
        /// <summary>
        /// Ground aircraft minus those in the Parked state. An aircraft sitting at a gate is left
        /// out, while one in pushback or taxi counts.
        /// </summary>
        public int ActiveGroundTaxiingAircraftCount
        {
            get
            {
                int count = 0;
                for (int i = 0; i < activeAircraft.Count; i++)
                {
                    Aircraft ac = activeAircraft[i];
                    if (ac.AircraftData.IsOnGround && ac.AILogicController.CurrentFlightState != FlightState.Parked)
                        count++;
                }
                return count;
            }
        }
        
        /// <summary>
        /// Counts airborne inbound traffic to a player airport that is in the late part of its
        /// flight. It must not be enroute traffic, its top state must be Flight, and its substate
        /// name must be DescendFlightState or LandFlightState. An arrival still climbing or
        /// cruising in Flight is not counted. The substate is matched as an exact string.
        /// </summary>
        public int ActiveAirbouneArrivalAircraftCount
        {
            get
            {
                int count = 0;
                for (int i = 0; i < activeAircraft.Count; i++)
                {
                    Aircraft ac = activeAircraft[i];
                    if (!ac.AircraftData.IsOnGround 
                        && !ac.AircraftData.IsEnrouteTraffic 
                        && ac.AILogicController.CurrentFlightState == FlightState.Flight
                        && ac.AircraftData.TrafficDestinationIsPlayerAirport)
                    {
                        string state = ac.AILogicController.Substate;
                        if (state == "DescendFlightState"
                            || state == "LandFlightState")
                        {
                            count++;
                        }
                    }
                }
                return count;
            }
        }
        
        /// <summary>
        /// Airborne aircraft whose data marks them as enroute traffic, regardless of flight state
        /// or destination.
        /// </summary>
        public int ActiveAirbouneEnrouteAircraftCount
        {
            get
            {
                int count = 0;
                for (int i = 0; i < activeAircraft.Count; i++)
                {
                    Aircraft ac = activeAircraft[i];
                    if (!ac.AircraftData.IsOnGround && ac.AircraftData.IsEnrouteTraffic)
                        count++;
                }
                return count;
            }
        }

        /// <summary>
        /// Collaborators assigned in the inspector. commonData supplies player, airport, airline
        /// and aircraft-type data to nearly every method. The spawner, the map handler and the
        /// runtime set are told about additions and removals.
        /// </summary>
        [SerializeField] private CommonData commonData;
        [SerializeField] private Aircraft aiAircraftPrefab;
        [Space(10)]                       
        [SerializeField] SimInjector simInjector;
        [SerializeField] AIAircraftSpawner aiAircraftSpawner;
        [SerializeField] TrafficMapHandler trafficMapHandler;
        [SerializeField] ActiveAircraftRuntimeSet activeAircraftRuntimeSet;
        [Space(10)]                       
        [SerializeField] LoadAirportEvent onLoadAirport;

        [SerializeField] public TrafficTurnaroundEvent onTrafficTurnaround;

        /// <summary>
        /// Static, so it is shared by every instance of this class. It rises by one for each debug
        /// aircraft and for each feed aircraft that either gets a gate or starts airborne planning.
        /// Debug aircraft take its current value, as a string, for their external id.
        /// </summary>
        private static int aiAircraftCount = 0;
        /// <summary>
        /// Holders created in Start: AITraffic is the root, ActiveTraffic parents every aircraft,
        /// and Splines parents the pooled spline containers. The Tugs holder is public.
        /// </summary>
        private Transform trafficHolderBase;
        private Transform trafficHolderActive;
        private Transform trafficSplineHolder;
        public Transform trafficTugHolder;
        /// <summary>
        /// Re-entry guard for ActionBlockedAircraftRemoval. It is true only while that method runs,
        /// and its finally block resets it.
        /// </summary>
        public bool AircraftBlockRemovalUnderway;

        /// <summary>
        /// Callsigns for which an injection has been started, split by kind. Ground holds parked
        /// starts, and taxi holds parked starts that will go on as mid-taxi departures. Arrival and
        /// enroute split airborne starts by whether either end of the flight matches a player
        /// airport. The sets are filled before the coroutine runs and cleared per id by
        /// CleanUpInsertTryLists on most exits. A successful gate assignment drops only the ground
        /// entry, and a successful mid-taxi start drops the taxi entry.
        /// </summary>
        public HashSet<string> insertTriedGround = new HashSet<string>();
        public HashSet<string> insertTriedArrival = new HashSet<string>();
        public HashSet<string> insertTriedEnroute = new HashSet<string>();
        public HashSet<string> insertTriedTaxi = new HashSet<string>();
        /// <summary>
        /// Ids whose mid-taxi placement failed in SetupTrafficDepartAsync; those aircraft are
        /// removed without being blacklisted. Only ResetInsertTryLists clears this set.
        /// </summary>
        public HashSet<string> midTaxiInjectionSkipped = new HashSet<string>();
        /// <summary>
        /// Created in Start from the spline holder and commonData, handed to each aircraft's
        /// InitializeTraffic, and cleared in OnDestroy.
        /// </summary>
        private SplineContainerPool splineContainerPool;

        [Serializable] class debugAircraftType
        {
            // for debug only
            string icao;
            string livery;
            debugAircraftType[] possibleDebugAircraft = new debugAircraftType[]
            {
                new debugAircraftType("DAL", "FSLTL A319 DAL Delta"),
                new debugAircraftType("AAL", "FSLTL_FAIB_A21N_American"),
                new debugAircraftType("ASA", "FSLTL A319 DAL Delta"),
                new debugAircraftType("UAL", "FSLTL A319 DAL Delta"),
            };

            debugAircraftType(string icao, string livery)
            {
                this.icao = icao;
                this.livery = livery;
            }
        }

        /// <summary>
        /// Forgets an id in the four per-kind insert-tried sets, so a later attempt is not seen as
        /// already tried. midTaxiInjectionSkipped and the blacklist are left alone; only
        /// ResetInsertTryLists clears those.
        /// </summary>
        public void CleanUpInsertTryLists(string aircraftID)
        {
            insertTriedArrival.Remove(aircraftID);
            insertTriedEnroute.Remove(aircraftID);
            insertTriedGround.Remove(aircraftID);
            insertTriedTaxi.Remove(aircraftID);
        }
        
        /// <summary>
        /// Full reset of every attempt record, including the blacklist, so any id that was refused
        /// or removed before can be injected again.
        /// </summary>
        public void ResetInsertTryLists()
        {
            insertTriedArrival.Clear();
            insertTriedEnroute.Clear();
            insertTriedGround.Clear();
            insertTriedTaxi.Clear();
            midTaxiInjectionSkipped.Clear();
            blacklistAircraftById.Clear();
        }
        
        /// <summary>
        /// Clears all traffic. Spawn intents and map-server data go first, then each active
        /// aircraft through RemoveAircraft without blacklisting. The loop walks a ToList copy
        /// because RemoveAircraft takes each aircraft out of activeAircraft, which would change the
        /// wrapper under the enumerator. Afterwards the blacklist, the id dictionary and the active
        /// list are emptied, which also drops ids of aircraft that were only in aircraftRefs. With
        /// deleteFromSim false, the sim objects are left in place.
        /// </summary>
        public void RemoveAllAircraft(bool deleteFromSim = true)
        {
            aiAircraftSpawner.RemoveAllTrafficSpawnIntent();
            trafficMapHandler.DeleteAllDataFromApiSync();

            foreach (var Aircraft in ActiveAircraft.ToList())
                RemoveAircraft(Aircraft, false, deleteFromSim);

            blacklistAircraftById.Clear();
            aircraftRefs.Clear();
            ClearActiveAircraft();
        }

        /// <summary>
        /// Does nothing for an aircraft that is not in the sim. Otherwise it asks the injector to
        /// delete the sim object, then marks the aircraft as out of the sim with object id -1, so a
        /// second call does nothing.
        /// </summary>
        public void RemoveAircraftFromSim(Aircraft aircraft)
        {
            if (!aircraft.AircraftData.InSim)
                return;

            simInjector.RemoveAircraft(aircraft.AircraftData.SimObjectId);
            aircraft.AircraftData.SetInSim(false);
            aircraft.AircraftData.SetSimObjectId(-1);
        }

        /// <summary>
        /// Clears a taxi blockage that starts at the given aircraft by removing one aircraft. Each
        /// aircraft's holdingForTaxiAircraft names the aircraft it waits for. The method follows
        /// that link for up to 10 steps and removes the first non-player aircraft that waits on
        /// nobody and has not requested takeoff. Example: A waits for B, B waits for C, and C waits
        /// for nobody with no takeoff request, so C is removed. Player aircraft stop the walk and
        /// are never removed here.
        /// </summary>
        public void ActionBlockedAircraftRemoval(Aircraft aircraft)
        {
            // A nested call made while a resolution is already running returns at once, so only
            // one removal chain is worked at a time.
            if (AircraftBlockRemovalUnderway)
                return;

            AircraftBlockRemovalUnderway = true;
            try
            {
                // With no blocker recorded, a non-player aircraft that has waited more than 600
                // seconds removes itself. A shorter wait, or a player aircraft, only logs.
                Aircraft spotted = aircraft.AircraftStateFlags.holdingForTaxiAircraft;
                if (spotted == null)
                {
                    if (!aircraft.IsPlayer && aircraft.AircraftStateFlags.waitingForTaxiAircraftTime > 600f)
                    {
                        EventLogger.Log($"[Blocked Aircraft] {aircraft.FlightPlan.planCallsign} removed — stuck for {aircraft.AircraftStateFlags.waitingForTaxiAircraftTime:F0}s with no identified blocker", true);
                        RemoveAircraft(aircraft, true, true);
                    }
                    else
                    {
                        EventLogger.Log($"[Blocked Aircraft] {aircraft.FlightPlan.planCallsign} has no blocking chain (holdingForTaxiAircraft is null, wait={aircraft.AircraftStateFlags.waitingForTaxiAircraftTime:F0}s)", true);
                    }
                    return;
                }

                // Walk the chain to find the terminal aircraft (one not itself blocked)
                Aircraft terminal = aircraft;
                // Caps the walk at 10 links. visited starts with the origin, so a chain that leads
                // back to it is caught as a cycle.
                int maxSteps = 10;
                var visited = new HashSet<Aircraft> { aircraft };
                while (terminal != null && maxSteps-- > 0)
                {
                    spotted = terminal.AircraftStateFlags.holdingForTaxiAircraft;
                    // A missing link or a player blocker ends the walk without any removal. The
                    // log after the loop then reports the last aircraft reached.
                    if (spotted == null || spotted.IsPlayer) break;

                    // Cycle detection before stepping into spotted
                    if (!visited.Add(spotted))
                    {
                        // We have circular deadlock — find any non-player, non-departing member to remove
                        Aircraft cycleVictim = null;
                        Aircraft node = spotted;
                        // The inner walk starts at the repeated aircraft and follows links for at
                        // most visited.Count + 1 steps, stopping when it comes back to that start.
                        // It picks the first non-player aircraft with no takeoff request. Example:
                        // the chain A→B→C→B gives visited {A, B, C}, so up to four steps try B,
                        // then C.
                        int cycleSteps = visited.Count + 1;
                        while (cycleSteps-- > 0)
                        {
                            if (node == null) break;
                            if (!node.IsPlayer && !node.AircraftStateFlags.takeoffRequestSubmitted)
                            {
                                cycleVictim = node;
                                break;
                            }
                            node = node.AircraftStateFlags.holdingForTaxiAircraft;
                            if (node == spotted) break;
                        }
                        if (cycleVictim != null)
                        {
                            EventLogger.Log($"[Blocked Aircraft] {cycleVictim.FlightPlan.planCallsign} removed — circular deadlock detected in chain from {aircraft.FlightPlan.planCallsign}", true);
                            RemoveAircraft(cycleVictim, true, true);
                        }
                        else
                        {
                            EventLogger.Log($"[Blocked Aircraft] Circular deadlock detected from {aircraft.FlightPlan.planCallsign} but all participants are player or departing — cannot resolve", true);
                        }
                        return;
                    }

                    // A blocker that waits on nobody but has requested takeoff is treated as
                    // departing and kept. The walk moves on to it, and the next pass ends on its
                    // null link, which leads to the unresolved log.
                    if (spotted.AircraftStateFlags.holdingForTaxiAircraft == null && !spotted.AircraftStateFlags.takeoffRequestSubmitted)
                    {
                        EventLogger.Log($"[Blocked Aircraft] {spotted.FlightPlan.planCallsign} removed as blocking other aircraft for over 5 minutes", true);
                        RemoveAircraft(spotted, true, true);
                        return;
                    }

                    terminal = spotted;
                }

                // loop exited without resolving the chain
                string exCallsign = terminal?.FlightPlan?.planCallsign ?? "unknown";
                // Reached when the walk hit a player, ended on a departing aircraft, or used up
                // the 10-step cap. These values are only logged; nothing is removed.
                bool exDeparting = terminal?.AircraftStateFlags?.takeoffRequestSubmitted ?? false;
                bool exPlayer = terminal?.IsPlayer ?? false;
                EventLogger.Log($"[Blocked Aircraft] Could not resolve chain for {aircraft.FlightPlan.planCallsign} — terminal={exCallsign} departing={exDeparting} player={exPlayer}", true);
            }
            finally
            {
                // Cleared in finally, so an exception during a removal cannot leave the guard set
                // and block every later call.
                AircraftBlockRemovalUnderway = false;
            }
        }

        /// <summary>
        /// Returns the fraction of the scheduled flight already elapsed, on a weekly clock in
        /// seconds. The elapsed time and the flight time are both taken modulo a week and raised by
        /// a week when negative, because C# % keeps the sign of the dividend. A flight that departs
        /// late in the week and arrives early in the next therefore still gets a positive duration.
        /// Example: depart 3600, arrive 9000 and now 5400 gives 1800 / 5400 ≈ 0.33. A zero duration
        /// returns 0. The result is not clamped, so after the scheduled arrival it goes above 1.
        /// </summary>
        public float CalculateRoutePercent(Aircraft aircraft)
        {
            float CurrentTime = (commonData.PlayerData.simDayOfWeekNum * TimeConstants.OneDayInSeconds + commonData.PlayerData.simZuluSecondsOfDay - aircraft.AircraftData.zuluDepartTimeSeconds) % TimeConstants.OneWeekInSeconds;

            if (CurrentTime < 0) CurrentTime += TimeConstants.OneWeekInSeconds;

            float flightTime = (aircraft.AircraftData.zuluArrivalTimeSeconds - aircraft.AircraftData.zuluDepartTimeSeconds) % TimeConstants.OneWeekInSeconds;

            if (flightTime < 0) flightTime += TimeConstants.OneWeekInSeconds;
            
            if (flightTime <= 0)
                return 0;

            return CurrentTime / flightTime;
        }

        /// <summary>
        /// Counts airborne active aircraft that have the same assigned runway as the given one and
        /// lie within rangeMiles of it. The given aircraft is itself in the list, so if it is
        /// airborne it counts itself at distance zero. Runway strings are compared with !=, so two
        /// aircraft with no assigned runway also match each other.
        /// </summary>
        public int CountInAirTrafficWithinRange(Aircraft aircraft, float rangeMiles)
        {
            string rwy = aircraft.AircraftStateFlags.assignedRunway;
            WorldCoordinate worldCoordinates = aircraft.WorldPosition.worldCoord;
            
            int count = 0;
            
            for (int i = 0; i < activeAircraft.Count; i++)
            {
                Aircraft other = activeAircraft[i];
                
                if (other.AircraftData.IsOnGround)
                    continue;

                if (other.AircraftStateFlags.assignedRunway != rwy)
                    continue;

                if (TransformUtilities.WorldCoordDistanceMilesFloat(worldCoordinates, other.WorldPosition.worldCoord) <= rangeMiles)
                    count++;
            }

            return count;
        }

        /// <summary>
        /// Distance from the aircraft's world coordinate to the player's world coordinate, in miles
        /// as TransformUtilities computes it.
        /// </summary>
        public float AircraftDistanceToPlayerMilesFloat(Aircraft aircraft)
        {
            return TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, commonData.PlayerData.PlayerWorldCoord);
        }

        /// <summary>
        /// Undoes every registration of an aircraft and destroys it. Controller, taxi map, spline
        /// and tug links go first while the aircraft is still intact. Airport registrations, the
        /// spawn intent and insert-tried entries follow. The sim object is deleted only when
        /// deleteFromSim is set, and then the id dictionary, active list and map-server entry are
        /// cleared. addToBlacklist stops the same id from being injected again until a reset. The
        /// removal event fires last, just before Destroy.
        /// </summary>
        public void RemoveAircraft(Aircraft aircraft, bool addToBlacklist = true, bool deleteFromSim = true)
        {
            // Unregister from tuned controller AI before destroying the aircraft
            if (aircraft.TunedControllerAI)
                aircraft.TunedControllerAI.UnregisterAircraft(aircraft);

            // Clean up taxi map registration
            if (aircraft.AILogicController)
            {
                aircraft.AILogicController.UnregisterAircraftTaxiMap();
                aircraft.AILogicController.ClearFlightSpline();
                // The tug is removed only when the aircraft has a pushback tug controller; the
                // taxi map and flight spline are cleared whenever the logic controller exists.
                if (aircraft.AILogicController.PushbackTugController)
                    aircraft.AILogicController.PushbackTugController.RemoveTug();
            }

            if (aircraft.HasRegisteredAirport)
                aircraft.UnRegisterWithAirport();

            // Every loaded airport instance is asked to unregister the aircraft, not only the
            // airport found through HasRegisteredAirport.
            UnregisterAircaftFromAirportInstances(aircraft);

            aiAircraftSpawner.RemoveTrafficSpawnIntent(aircraft);

            CleanUpInsertTryLists(aircraft.AircraftData.TrafficExternalId);

            // & evaluates both operands. The sim removal runs only when the aircraft is in the sim
            // and the caller allowed deletion, and RemoveAircraftFromSim checks InSim again.
            if (aircraft.AircraftData.InSim & deleteFromSim)
                RemoveAircraftFromSim(aircraft);

            aircraftRefs.Remove(aircraft.AircraftData.TrafficExternalId);
            RemoveActiveAircraft(aircraft);
            
            // The map-server entry is keyed by the plan callsign, not by the external id used in
            // aircraftRefs.
            trafficMapHandler.DeleteDataFromApiSync(aircraft.FlightPlan.planCallsign);

            if (addToBlacklist)
                blacklistAircraftById.Add(aircraft.AircraftData.TrafficExternalId);

            OnAircraftRemoved?.Invoke(aircraft);

            // Unity's overloaded null comparison treats an already destroyed aircraft as null, so
            // a second teardown skips Destroy.
            if (aircraft != null && aircraft.gameObject != null)
                Destroy(aircraft.gameObject);
        }

        /// <summary>
        /// Visits every known airport and skips those without a loaded instance. It does not check
        /// whether an instance ever registered the aircraft.
        /// </summary>
        public void UnregisterAircaftFromAirportInstances(Aircraft aircraft)
        {
            foreach(Airport airport in commonData.AirportData.Airports)
            {
                if (airport.airportInstance == null)
                    continue;

                airport.airportInstance.UnregisterAircraft(aircraft);
            }
        }

        /// <summary>
        /// Public entry to AddActiveAircraft, so the runtime set stays in step. The departing
        /// branch of InAirTrafficPlanAsync calls it from its spline callback.
        /// </summary>
        public void AddAircraftToActiveList(Aircraft aircraft)
        {
            AddActiveAircraft(aircraft);
        }

        /// <summary>
        /// Returns null when the dictionary is empty or the id is absent. Because the emptiness
        /// check comes first, a null id returns null on an empty dictionary, but otherwise makes
        /// ContainsKey throw.
        /// </summary>
        public Aircraft GetAircraftByExternalId(string externalId)
        {
            if (aircraftRefs == null) return null;
            if (aircraftRefs.Count == 0)
                return null;

            if (!aircraftRefs.ContainsKey(externalId)) 
                return null;

            return aircraftRefs[externalId];
        }

        /// <summary>
        /// Builds the holder hierarchy (AITraffic with ActiveTraffic, Splines and Tugs under it)
        /// and the spline pool. The injection methods parent to these holders and pass on the pool,
        /// so they rely on Start having run.
        /// </summary>
        private void Start()
        {
            trafficHolderBase = new GameObject("AITraffic").transform;
            trafficHolderActive = new GameObject("ActiveTraffic").transform;
            trafficSplineHolder = new GameObject("Splines").transform;
            trafficTugHolder = new GameObject("Tugs").transform;
            
            trafficHolderActive.SetParent(trafficHolderBase);
            trafficSplineHolder.SetParent(trafficHolderBase);
            trafficTugHolder.SetParent(trafficHolderBase);

            splineContainerPool = new SplineContainerPool(trafficSplineHolder, commonData);
        }

        /// <summary>
        /// Releases pooled spline containers. The null-conditional covers a component destroyed
        /// before Start ran.
        /// </summary>
        private void OnDestroy()
        {
            splineContainerPool?.ClearAll();
        }

        /// <summary>
        /// Creates a test aircraft at a scene position in the requested flight state. It places the
        /// aircraft and loads a debug flight path for the nearest airport; if that load fails, it
        /// copies the player's plan (when there is one) and picks runways. It then sets a random
        /// debug identity, performance data and flight state, injects into a connected sim when
        /// possible, and registers the aircraft with the active list and the nearest airport. Debug
        /// aircraft are not put in aircraftRefs, so id lookups and the blacklist do not apply to
        /// them.
        /// </summary>
        public Aircraft OnInjectDebugAircraft(Vector3 injectPos, FlightState flightState, bool debugIgnoreComms)
        {
            Aircraft aircraft = Instantiate(aiAircraftPrefab);
            aircraft.transform.SetParent(trafficHolderActive, true);

            aircraft.transform.position = injectPos;
            // The position is first set raw, then converted to a world coordinate relative to the
            // player and applied again through WorldPosition, which returns the scene position for
            // that coordinate.
            WorldCoordinate worldCoordinate = TransformUtilities.InverseTransformCoord(injectPos, commonData.PlayerData);
            aircraft.transform.position = aircraft.WorldPosition.SetPositionToWorldCoord(worldCoordinate);

            // The nearest airport decides the debug flight path file, the runway choice and the
            // airport registration at the end.
            Airport closestAirport = aircraft.ReturnClosestAirport();

            // some debug stuff
            List<string> validIcaoCodes = new List<string>() { "DAL", "EZY" };
            // Random.Range with int arguments excludes the maximum, so the ICAO index is 0 or 1
            // and the flight number runs from 100 to 9998.
            string debugIcaoCode = validIcaoCodes[UnityEngine.Random.Range(0, validIcaoCodes.Count)];
            string debugFlightNumber = UnityEngine.Random.Range(100, 9999).ToString();
            string debugCallsign = commonData.AirlineCodes.CallsignsByIcao[debugIcaoCode];
            string flightPathFileUsed = FlightPlanDebugLoader.LoadFlightPathJson(closestAirport.icaoId);
            bool loadedDebugPlanSuccessfully = true;

            // Fallback when the debug route cannot be parsed. The player's plan is copied only if
            // the player has one, and its airports are then replaced by the first two loaded
            // airports, so that branch needs at least two. The destination runway falls back to
            // the departure runway when only one airport is loaded.
            if (!FlightPlanParser.LoadRouteData(flightPathFileUsed, aircraft, commonData))
            {
                loadedDebugPlanSuccessfully = false;
                PlayerAircraft player = FindObjectOfType<PlayerAircraft>();

                if (player && player.AircraftStateFlags.hasFlightPlan)
                {
                    aircraft.CopyFlightPlan(player.FlightPlan);

                    aircraft.FlightPlan.planDepartureIcao = commonData.AirportData.Airports[0].icaoId;
                    aircraft.FlightPlan.planDestinationIcao = commonData.AirportData.Airports[1].icaoId;
                }

                string runwayIdentifier = closestAirport.GetDepartureRunwayForAircraft(aircraft, commonData.PlayerData);
                aircraft.FlightPlan.planDepartRunway = runwayIdentifier;
                aircraft.FlightPlan.planDestRunway = commonData.AirportData.Airports.Count > 1 ? commonData.AirportData.Airports[1].runways[0].runwayIdentifier : runwayIdentifier;
            }

            // Parked and Pushback starts get a tug. Pushback and Taxi starts also get a taxi path
            // to the departure runway, and the flag passed is true only for Taxi.
            if (flightState == FlightState.Parked || flightState == FlightState.Pushback)
            {
                aircraft.AILogicController.PushbackTugController.SpawnTug();
            }

            if (flightState == FlightState.Pushback || flightState == FlightState.Taxi)
            {
                bool isTaxiNextState = flightState == FlightState.Taxi;
                aircraft.AILogicController.GenerateTaxiPathToRunway(aircraft.FlightPlan.planDepartRunway, isTaxiNextState, false);
            }
            else if (flightState == FlightState.Takeoff)
            {
                // Takeoff starts are moved to the departure runway's start only when the debug
                // plan loaded. A runway id that the nearest airport does not know makes the method
                // return null.
                if (loadedDebugPlanSuccessfully)
                {
                    string rwyIdentifier = aircraft.FlightPlan.planDepartRunway;
                    if (!closestAirport.runwaysById.TryGetValue(rwyIdentifier, out RunwayDetails rwy))
                        return null;

                    Vector3 runwayStartPos = rwy.ReturnStartPos(commonData.PlayerData, aircraft.AircraftStateFlags.assignedExtendedThreshold);
                    aircraft.transform.position = runwayStartPos;
                    WorldCoordinate debugCoords = TransformUtilities.InverseTransformCoord(injectPos, commonData.PlayerData);
                    aircraft.WorldPosition.SetPositionToWorldCoord(debugCoords);
                }
            }

            aircraft.AircraftData.SetCallsignIcao(debugIcaoCode);
            aircraft.AircraftData.SetCallsign(debugCallsign, commonData);
            aircraft.AircraftData.SetFlightNumber(debugFlightNumber);
            // Debug aircraft are marked as on the ground whatever flight state was requested, and
            // they all get the same fixed traffic title.
            aircraft.AircraftData.SetIsOnGround(true);

            aircraft.AircraftData.SetTrafficTitle("JustFlight_AI_CRJ-1000_White");

            aircraft.gameObject.name = "AIAircraft_" + debugIcaoCode + debugFlightNumber;
                
            string performanceProfile = commonData.AircraftTypes.ReturnPerformanceProfile(aircraft.AircraftData.IcaoType);
            // The performance data is the first profile whose configId matches the type's profile
            // name; List.Find returns null when none matches.
            aircraft.SetAircraftPerformanceData(commonData.AircraftPerformance.AircraftPerformanceList.Find(aProfile => aProfile.configId == performanceProfile));

            // The external id is the current static counter as a string, for example "7". The
            // counter is incremented only at the end, after registration.
            aircraft.AircraftData.SetTrafficExternalId(string.Format("{0}", aiAircraftCount));
            
            aircraft.AircraftData.SetInSim(false);
            aircraft.AircraftStateFlags.hasFlightPlan = true;

            aircraft.AircraftData.DefineAircraftInjectorManager(this, simInjector);

            aircraft.InitializeTraffic(trafficSplineHolder, splineContainerPool);
            aircraft.AILogicController.SetDebugIgnoreCommsState(debugIgnoreComms);
            aircraft.AILogicController.PushFlightState(flightState);

            // Sim injection happens only when the server communicator exists and reports a
            // connected sim. Otherwise the aircraft stays out of the sim, as set above.
            if (Singleton<ServerCommunicator>.exists && Singleton<ServerCommunicator>.main.IsSimConnected)
                simInjector.TryInjectAircraftFromFeeder(aircraft, commonData.PlayerData.simIs2024);

            AddActiveAircraft(aircraft);
            // The aircraft joins the active list before the nearest airport instance registers it.
            closestAirport.airportInstance.RegisterAircraft(aircraft);
            aiAircraftCount++;
            return aircraft;
        }

        /// <summary>
        /// Starts departure setup as a coroutine for a normal departure, not a mid-taxi one. The
        /// caller does not wait for the result.
        /// </summary>
        public void OnDepartAircraft(string aircraftId, bool withPushback = true)
        {
            StartCoroutine(SetupTrafficDepartAsync(aircraftId, withPushback));
        }

        /// <summary>
        /// Turns a known ground aircraft into a departure. It makes sure both airports are loaded,
        /// checks that the aircraft is at its departure airport, chooses runways, derives climb and
        /// descent points, builds SID, route, STAR and approach, and fills altitudes. It then
        /// either places the aircraft mid-taxi or pushes IFRClearance. The id must be in
        /// aircraftRefs. Unlike InAirTrafficPlanAsync, its early exits log and leave the aircraft
        /// in place, and its airport waits have no time limit.
        /// </summary>
        public IEnumerator SetupTrafficDepartAsync(string aircraftId, bool withPushback = true, bool isMidTaxiInjection = false)
        {
            aircraftRefs.TryGetValue(aircraftId, out Aircraft aircraft);

            if (aircraft == null)
                yield break;

            // This flag is set further down when no departure runway is found, so later departure
            // attempts for the same aircraft stop here at once.
            if (aircraft.AircraftStateFlags.hasNoTaxiPath)
                yield break;

            if (!commonData.AirportData.AirportsByIcao.ContainsKey(aircraft.FlightPlan.planDestinationIcao))
            {
                // Requests an airport load with its scenery code (empty when there is none) and
                // polls once per frame until ReturnHasAirportLoaded reports it.
                onLoadAirport.Invoke(aircraft.FlightPlan.planDestinationIcao, true, 
                    string.IsNullOrEmpty(aircraft.FlightPlan.planDestinationSceneryCode) ? "" : aircraft.FlightPlan.planDestinationSceneryCode, 
                    true, false);

                while (!commonData.AirportData.ReturnHasAirportLoaded(aircraft.FlightPlan.planDestinationIcao))
                    yield return null;
            }

            if (!commonData.AirportData.AirportsByIcao.ContainsKey(aircraft.FlightPlan.planDepartureIcao))
            {
                onLoadAirport.Invoke(aircraft.FlightPlan.planDepartureIcao, true,
                    string.IsNullOrEmpty(aircraft.FlightPlan.planDepartureSceneryCode) ? "" : aircraft.FlightPlan.planDepartureSceneryCode,
                    true, false);

                while (!commonData.AirportData.ReturnHasAirportLoaded(aircraft.FlightPlan.planDepartureIcao))
                    yield return null;
            }

            // Checked again after the waits, because the loops end on ReturnHasAirportLoaded while
            // the rest of the method reads from AirportsByIcao.
            if (!commonData.AirportData.AirportsByIcao.ContainsKey(aircraft.FlightPlan.planDepartureIcao))
            {
                EventLogger.Log("Aircraft " + aircraft.gameObject.name + " no departure airport data available! Aborting departure!", false);
                yield break;
            }

            if (!commonData.AirportData.AirportsByIcao.ContainsKey(aircraft.FlightPlan.planDestinationIcao))
            {
                EventLogger.Log("Aircraft " + aircraft.gameObject.name + " no destination airport data available! Aborting departure!", false);
                yield break;
            }

            Airport departureAirport = commonData.AirportData.ReturnAirportByIcao(aircraft.FlightPlan.planDepartureIcao);

            // Departure setup goes on only if the aircraft's nearest airport is its planned
            // departure airport.
            if (aircraft.ReturnClosestAirport().icaoId != aircraft.FlightPlan.planDepartureIcao)
            {
                EventLogger.Log("Aircraft " + aircraft.gameObject.name + " is not at departure airport! Aborting departure!", false);
                yield break;
            }

            Airport destinationAirport = commonData.AirportData.ReturnAirportByIcao(aircraft.FlightPlan.planDestinationIcao);

            aircraft.FlightPlan.planOriginAirportAltitude = departureAirport.elevationFeet;
            aircraft.FlightPlan.planDestinationAirportAltitude = destinationAirport.elevationFeet;

            // A blank departure runway is chosen asynchronously here so the SID search below has a
            // runway. The callback writes the result into the local before it is stored.
            if (aircraft.FlightPlan.planDepartRunway == "")
            {
                string selectedRunway = null;
                yield return departureAirport.GetDepartureRunwayForAircraftAsync(aircraft, commonData.PlayerData,
                    r => selectedRunway = r, false);
                aircraft.FlightPlan.planDepartRunway = selectedRunway;
            }
            // This doesn't take into account the arrival runway so it might screw you over if it selects something off the map, but occasionally coincides with player

            // Use actual distance to better differentiate short and long haul flights
            double distanceBetweenAirports = TransformUtilities.WorldCoordDistanceKilometers(departureAirport.WorldCoord, destinationAirport.WorldCoord);

            // The two bearings point from the aircraft to the destination and back; (b + 180) %
            // 360 turns 270 into 90, for example. Top of climb is projected along the first
            // bearing from the aircraft, and top of descent along the second from the destination.
            // Both use a distance chosen from the airport separation: under 50 km gives 10 km,
            // under 200 km gives 50 km, under 500 km gives 150 km, and anything else 250 km.
            // Example: airports 300 km apart use 150000 m.
            float bearingAircraftToDestination = TransformUtilities.WorldCoordBearingBetween(aircraft.WorldPosition.worldCoord, destinationAirport.WorldCoord);
            float bearingDestinationToAircraft = (bearingAircraftToDestination + 180) % 360;
            
            float projectionDistanceMeters = 250000;
            projectionDistanceMeters = distanceBetweenAirports < 500 ? 150000 : projectionDistanceMeters;
            projectionDistanceMeters = distanceBetweenAirports < 200 ? 50000 : projectionDistanceMeters;
            projectionDistanceMeters = distanceBetweenAirports < 50 ? 10000 : projectionDistanceMeters;
            
            // Feed-supplied top-of-climb and top-of-descent points take priority. The projections
            // are used only when the plan holds WorldCoordinate.invalidCoord.
            WorldCoordinate TOCProjection = aircraft.FlightPlan.TrafficTOCPosition.Equals(WorldCoordinate.invalidCoord) ? TransformUtilities.WorldCoordProjectionByBearingMeters(aircraft.WorldPosition.worldCoord,
                bearingAircraftToDestination, projectionDistanceMeters) : aircraft.FlightPlan.TrafficTOCPosition;

            WorldCoordinate TODProjection = aircraft.FlightPlan.TrafficTODPosition.Equals(WorldCoordinate.invalidCoord) ? TransformUtilities.WorldCoordProjectionByBearingMeters(destinationAirport.WorldCoord,
                bearingDestinationToAircraft, projectionDistanceMeters) : aircraft.FlightPlan.TrafficTODPosition;

            aircraft.AircraftData.SetTrafficClimbPosition(TOCProjection);
            aircraft.AircraftData.SetTrafficDescendPosition(TODProjection);

            // The arrival runway is required. Without it the departure is abandoned, because STAR
            // and approach generation need it.
            aircraft.FlightPlan.planDestRunway = destinationAirport.GetArrivalRunwayForAircraft(aircraft);
            
            if(string.IsNullOrEmpty(aircraft.FlightPlan.planDestRunway))
            {
                EventLogger.Log("Aircraft " + aircraft.gameObject.name + " could not find arrival runway! Aborting departure.", false);
                yield break;
            }

            // Raw route waypoints from the feed are parsed into the plan's route. Their first and
            // last fixes then anchor the SID and STAR searches in place of the projected points.
            bool hasWPsInPlanRoute = aircraft.FlightPlan.planRouteRawWaypoints.Count > 0;
            Waypoint firstWaypointFromPlan = Waypoint.invalidWaypoint;
            Waypoint lastWaypointFromPlan = Waypoint.invalidWaypoint;

            if (hasWPsInPlanRoute)
            {
                FlightPlanParser.ExtractRouteData(aircraft.FlightPlan.planRouteRaw, aircraft, commonData);

                firstWaypointFromPlan = aircraft.FlightPlan.route.ReturnFirstWaypointInPath();
                lastWaypointFromPlan = aircraft.FlightPlan.route.ReturnLastWaypointInPath();
            }

            // for SID/STAR, use flight plan if it has one to determine "nearest" route waypoint, otherwise fallback to TOC/TOD positions
            WorldCoordinate positionForSidDeterminationCoord = firstWaypointFromPlan != Waypoint.invalidWaypoint ? aircraft.FlightPlan.route.ReturnFirstWaypointInPath().worldPos.worldCoord : aircraft.AircraftData.TrafficClimbPosition;
            WorldCoordinate positionForStarDeterminationCoord = lastWaypointFromPlan != Waypoint.invalidWaypoint ? aircraft.FlightPlan.route.ReturnLastWaypointInPath().worldPos.worldCoord : aircraft.AircraftData.TrafficDescendPosition;

            // SID, STAR and approach are each tried only when the runway they need is set. Each
            // sets its own planHas flag, and the check below aborts only when all three are
            // missing.
            if (!string.IsNullOrEmpty(aircraft.FlightPlan.planDepartRunway))
            {
                GenerateSIDFromPosition(aircraft, positionForSidDeterminationCoord);
            }

            if (!string.IsNullOrEmpty(aircraft.FlightPlan.planDestRunway))
            {
                GenerateSTARFromPosition(aircraft, positionForStarDeterminationCoord);
            }
            
            if (!string.IsNullOrEmpty(aircraft.FlightPlan.planDestRunway))
            {
                ProcedureDataExtractor.GenerateApproachFromRunwayFacilities(aircraft.FlightPlan.planDestRunway, aircraft.FlightPlan, destinationAirport, commonData);
            }

            if (!aircraft.FlightPlan.planHasSid && !aircraft.FlightPlan.planHasRoute && !aircraft.FlightPlan.planHasStar)
            {
                // We have nothing, abort injection
                EventLogger.Log($"[Traffic] {aircraft.gameObject.name} has no SID, Route or STAR. Aborting injection.", false);
                yield break;
            }
            
            // Without feed waypoints, route waypoints are built between the projected top of climb
            // and top of descent towards the destination.
            if(!hasWPsInPlanRoute)
            {
                Singleton<FlightPlanningUtilities>.main.CreateTrafficRouteWaypoints(aircraft.FlightPlan, TOCProjection, TODProjection, destinationAirport);
            }

            // we call this one now on departure and "in-air" traffic to prevent broken waypoints/a large backlog of waypoints causing issues at inject
            Singleton<FlightPlanningUtilities>.main.PruneErroneousWaypoints(aircraft.FlightPlan, commonData);
            
            // A false result from linking the destination to the route's last fix aborts before
            // the later steps run on that route.
            if (!Singleton<FlightPlanningUtilities>.main.ConnectDestAirportToLastFixInRoute(aircraft, destinationAirport,  aircraft.FlightPlan))
            {
                EventLogger.Log($"[Traffic] Aircraft {aircraft.gameObject.name} would cause fatal in ConnectDestAirportToLastFixInRoute", true);
                yield break;
            }

            // fallback to ensure we don't end up having null/0 altitudes when injecting traffic (for example, custom scenery and/or bad XP landing vectors)
            Singleton<FlightPlanningUtilities>.main.TrySetAltsAcrossAllFlightSegments(aircraft.FlightPlan, aircraft.IsPlayer);
            Singleton<FlightPlanningUtilities>.main.TryCopyAltsFromStartToEndFixes(aircraft.FlightPlan, aircraft.IsPlayer);
            Singleton<FlightPlanningUtilities>.main.CalculateSidAltitudes(aircraft.FlightPlan, departureAirport, aircraft.AircraftPerformanceData);

            // Runs after the altitude passes above, so the top-of-descent adjustment works on
            // filled segment and SID altitudes.
            Singleton<FlightPlanningUtilities>.main.AdjustTODWaypointRouteWaypoints(aircraft.FlightPlan, aircraft.TopOfDescent);

            // The departure runway is requested again and replaces any earlier choice. An empty
            // answer marks the aircraft as having no taxi path and stops here.
            string runwayIdentifier = null;
            yield return commonData.AirportData.ReturnAirportByIcao(aircraft.FlightPlan.planDepartureIcao).GetDepartureRunwayForAircraftAsync(aircraft, commonData.PlayerData, r => runwayIdentifier = r, false);

            if (string.IsNullOrEmpty(runwayIdentifier))
            {
                EventLogger.Log($"[Traffic] {aircraft.gameObject.name} failed to find a nearby runway! Aborting departure!", false);
                aircraft.AircraftStateFlags.hasNoTaxiPath = true;
                yield break;
            }

            aircraft.FlightPlan.planDepartRunway = runwayIdentifier;

            // State flags for an IFR departure; skipPushback is simply the inverse of
            // withPushback.
            aircraft.AircraftStateFlags.skipPushback = !withPushback;
            aircraft.AircraftStateFlags.isIfr = true;
            aircraft.AircraftStateFlags.hasFlightPlan = true;
            aircraft.AircraftStateFlags.SetIfrType(aircraft.FlightPlan);

            // Transition levels are copied only when the airport reports one of 0 or more;
            // otherwise the plan keeps its current values. The in-air path uses a positive level
            // and writes default values instead.
            if (destinationAirport.transitionLevel >= 0)
            {
                aircraft.FlightPlan.planDestinationTransitionAltitude = destinationAirport.transitionLevel.ToString();
            }

            if (departureAirport.transitionLevel >= 0)
            {
                aircraft.FlightPlan.planOriginTransitionAltitude = departureAirport.transitionLevel.ToString();
            }

            // Region and InitializeFlightPlan run after all procedures and runways are set, using
            // both airports' regions and the departure airport.
            aircraft.AircraftData.SetRegion(departureAirport.region, commonData);
            aircraft.FlightPlan.InitializeFlightPlan(aircraft.FlightPlan.planDepartureIcao, aircraft.FlightPlan.planDestinationIcao, departureAirport.region, destinationAirport.region, departureAirport);

            // For mid-taxi starts, MidTaxiInjector compares the scheduled departure time with the
            // current time of week (day × OneDayInSeconds + seconds of day). On success the taxi
            // entry is cleared and lights are forced on. On failure the id is recorded as skipped
            // and the aircraft is removed without blacklisting. Either way the IFRClearance push
            // below is skipped.
            if (isMidTaxiInjection)
            {
                int currentZuluSeconds = (commonData.PlayerData.simDayOfWeekNum * TimeConstants.OneDayInSeconds) + commonData.PlayerData.simZuluSecondsOfDay;
                if (MidTaxiInjector.TryInjectMidTaxi(aircraft, departureAirport,
                    aircraft.FlightPlan.planDepartRunway,
                    aircraft.AircraftData.zuluDepartTimeSeconds,
                    currentZuluSeconds))
                {
                    insertTriedTaxi.Remove(aircraftId);
                    StartCoroutine(EnforceMidTaxiLights(aircraft));
                    yield break;
                }
                else
                {
                    midTaxiInjectionSkipped.Add(aircraftId);
                    RemoveAircraft(aircraft, false);
                    yield break;
                }
            }

            aircraft.AILogicController.PushFlightState(FlightState.IFRClearance);
        }

        /// <summary>
        /// Turns on beacon, nav and taxi lights for a mid-taxi aircraft once it exists in the sim.
        /// It waits at most 60 seconds of game time for InSim, then sends the three light updates
        /// once and again on each of the next three frames, four times in all. The null checks use
        /// Unity's destroyed-object comparison, so removing the aircraft during any wait ends the
        /// coroutine.
        /// </summary>
        private IEnumerator EnforceMidTaxiLights(Aircraft aircraft)
        {
            if (aircraft == null) yield break;

            // Wait up to 60 s for the aircraft to be in the sim (bounded to avoid dangling coroutines)
            float waitStart = Time.time;
            while (aircraft != null && !aircraft.AircraftData.InSim && (Time.time - waitStart) < 60f)
                yield return null;

            if (aircraft == null || !aircraft.AircraftData.InSim) yield break;

            // Uses the injector stored on the aircraft by DefineAircraftInjectorManager, not this
            // manager's own field.
            SimInjector injector = aircraft.AircraftData.TrafficInjector;
            if (injector == null) yield break;

            injector.UpdateAircraftBeaconLights(aircraft, true);
            injector.UpdateAircraftNavLights(aircraft, true);
            injector.UpdateAircraftTaxiLights(aircraft, true);

            // 3 retries over 3 frames to ensure lights apply after sim object fully initialises
            for (int i = 0; i < 3; i++)
            {
                yield return null;
                if (aircraft == null || !aircraft.AircraftData.InSim) yield break;
                injector.UpdateAircraftBeaconLights(aircraft, true);
                injector.UpdateAircraftNavLights(aircraft, true);
                injector.UpdateAircraftTaxiLights(aircraft, true);
            }
        }

        /// <summary>
        /// Starts airborne planning for an aircraft already in aircraftRefs. isDeparting chooses
        /// between a takeoff start and a spawn at routePercentage.
        /// </summary>
        public void OnInAirPlanAircraft(string aircraftId, double routePercentage, bool isDeparting)
        {
            StartCoroutine(InAirTrafficPlanAsync(aircraftId, routePercentage, isDeparting));
        }

        /// <summary>
        /// Plans an airborne or departing aircraft and hands it on. After the blacklist and object
        /// checks it loads both airports and derives runways, climb and descent points and
        /// procedures as the departure path does. It also adds departure vectors, then generates a
        /// flight spline. Most failures after the airport loads remove the aircraft with
        /// blacklisting, so the same id is not tried again until a reset.
        /// </summary>
        public IEnumerator InAirTrafficPlanAsync(string aircraftId, double routePercentage, bool isDeparting)
        {
            if (blacklistAircraftById.Contains(aircraftId))
            {
                EventLogger.Log($"[Traffic] {aircraftId} on block list!", false);
                CleanUpInsertTryLists(aircraftId);
                yield break;
            }
            
            aircraftRefs.TryGetValue(aircraftId, out Aircraft aircraft);

            if (aircraft == null)
            {
                EventLogger.Log($"[Traffic] {aircraftId} object can't be found!", false);
                CleanUpInsertTryLists(aircraftId);
                yield break;
            }

            if (aircraft.FlightPlan == null)
            {
                EventLogger.Log($"[Traffic] {aircraftId} has no FlightPlan! Aborting.", false);
                CleanUpInsertTryLists(aircraftId);
                yield break;
            }

            // A missing controller or spawner exits without clearing the insert-tried sets, unlike
            // the checks above.
            if (aircraft.AILogicController == null)
            {
                EventLogger.Log($"[Traffic] {aircraftId} has no AILogicController!", false);
                yield break;
            }

            if (aiAircraftSpawner == null)
            {
                EventLogger.Log($"[Traffic] {aircraftId} has no AIAircraftSpanwer!", false);
                yield break;
            }

            // load destination and departure airports if they are not loaded yet
            float timeout = 20f;
            // One 20-second budget covers both airport loads, because startTime is taken only
            // once; a slow destination load leaves less time for the departure load. A wait that
            // times out falls through to the checks below, which then remove the aircraft.
            float startTime = Time.time;

            if (!commonData.AirportData.AirportsByIcao.ContainsKey(aircraft.FlightPlan.planDestinationIcao))
            {
                onLoadAirport.Invoke(aircraft.FlightPlan.planDestinationIcao, true, 
                    string.IsNullOrEmpty(aircraft.FlightPlan.planDestinationSceneryCode) ? "" : aircraft.FlightPlan.planDestinationSceneryCode, 
                    true, false);

                while (!commonData.AirportData.ReturnHasAirportLoaded(aircraft.FlightPlan.planDestinationIcao))
                {
                    if (Time.time - startTime >= timeout) break;
                    yield return null;
                }
            }

            if (!commonData.AirportData.AirportsByIcao.ContainsKey(aircraft.FlightPlan.planDepartureIcao))
            {
                onLoadAirport.Invoke(aircraft.FlightPlan.planDepartureIcao, true, 
                    string.IsNullOrEmpty(aircraft.FlightPlan.planDepartureSceneryCode) ? "" : aircraft.FlightPlan.planDepartureSceneryCode, 
                    true, false);

                while (!commonData.AirportData.ReturnHasAirportLoaded(aircraft.FlightPlan.planDepartureIcao))
                {
                    if (Time.time - startTime >= timeout) break;
                    yield return null;
                }
            }

            // From this point on, a failure removes the aircraft and blacklists its id.
            if (!commonData.AirportData.AirportsByIcao.ContainsKey(aircraft.FlightPlan.planDepartureIcao))
            {
                EventLogger.Log($"[Traffic] {aircraft.gameObject.name} no departure airport data available! Aborting departure!", false);
                RemoveAircraft(aircraft, true);
                yield break;
            }

            if (!commonData.AirportData.AirportsByIcao.ContainsKey(aircraft.FlightPlan.planDestinationIcao))
            {
                EventLogger.Log($"[Traffic] {aircraft.gameObject.name} no destination airport data available! Aborting departure!", false);
                RemoveAircraft(aircraft, true);
                yield break;
            }
            
            Airport depAirport = commonData.AirportData.ReturnAirportByIcao(aircraft.FlightPlan.planDepartureIcao);
            Airport destAirport = commonData.AirportData.ReturnAirportByIcao(aircraft.FlightPlan.planDestinationIcao);
            
            if (depAirport == null || destAirport == null)
            {
                EventLogger.Log($"[Traffic] {aircraft.gameObject.name} airport object(s) could not be found after supposedly loading!", false);
                RemoveAircraft(aircraft, true);
                yield break;
            }
            
            aircraft.FlightPlan.planOriginAirportAltitude = depAirport.elevationFeet;
            aircraft.FlightPlan.planDestinationAirportAltitude = destAirport.elevationFeet;

            if (string.IsNullOrEmpty(aircraft.FlightPlan.planDepartRunway))
            {
                // Uses the synchronous runway lookup, whereas the departure path uses the
                // asynchronous one.
                aircraft.FlightPlan.planDepartRunway = depAirport.GetDepartureRunwayForAircraft(aircraft, commonData.PlayerData);
            }

            // The aircraft is first moved to the departure airport, so the bearing below runs from
            // that airport to the destination, whatever the aircraft's feed position.
            aircraft.transform.position = aircraft.WorldPosition.SetPositionToWorldCoord(depAirport.WorldCoord);
            
            double distanceBetweenAirports = TransformUtilities.WorldCoordDistanceKilometers(depAirport.WorldCoord, destAirport.WorldCoord);

            float bearingAircraftToDestination = TransformUtilities.WorldCoordBearingBetween(aircraft.WorldPosition.worldCoord, destAirport.WorldCoord);
            float bearingDestinationToAircraft = (bearingAircraftToDestination + 180) % 360;

            // Same distance bands as in SetupTrafficDepartAsync: 10, 50, 150 or 250 km for
            // separations under 50, under 200, under 500 and above.
            float projectionDistanceMeters = 250000;
            projectionDistanceMeters = distanceBetweenAirports < 500 ? 150000 : projectionDistanceMeters;
            projectionDistanceMeters = distanceBetweenAirports < 200 ? 50000 : projectionDistanceMeters;
            projectionDistanceMeters = distanceBetweenAirports < 50 ? 10000 : projectionDistanceMeters;

            WorldCoordinate TOCProjection = aircraft.FlightPlan.TrafficTOCPosition.Equals(WorldCoordinate.invalidCoord) ? TransformUtilities.WorldCoordProjectionByBearingMeters(aircraft.WorldPosition.worldCoord,
                bearingAircraftToDestination, projectionDistanceMeters) : aircraft.FlightPlan.TrafficTOCPosition;

            WorldCoordinate TODProjection = aircraft.FlightPlan.TrafficTODPosition.Equals(WorldCoordinate.invalidCoord) ? TransformUtilities.WorldCoordProjectionByBearingMeters(destAirport.WorldCoord,
                bearingDestinationToAircraft, projectionDistanceMeters) : aircraft.FlightPlan.TrafficTODPosition;

            aircraft.AircraftData.SetTrafficClimbPosition(TOCProjection);
            aircraft.AircraftData.SetTrafficDescendPosition(TODProjection);

            aircraft.FlightPlan.planDestRunway = destAirport.GetArrivalRunwayForAircraft(aircraft);
            
            if(string.IsNullOrEmpty(aircraft.FlightPlan.planDestRunway))
            {
                EventLogger.Log("[Traffic] " + aircraft.gameObject.name + " could not find arrival runway! Aborting injection.", false);
                RemoveAircraft(aircraft, true);
                yield break;
            }

            // The arrival runway also becomes the assigned runway that
            // CountInAirTrafficWithinRange compares.
            aircraft.AircraftStateFlags.assignedRunway = aircraft.FlightPlan.planDestRunway;

            // The null-conditional gives false when the raw waypoint list is null, so such a plan
            // is treated as having no feed route.
            bool hasWPsInPlanRoute = aircraft.FlightPlan.planRouteRawWaypoints?.Count > 0;

            if (hasWPsInPlanRoute)
            {
                FlightPlanParser.ExtractRouteData(aircraft.FlightPlan.planRouteRaw, aircraft, commonData);
            }

            // Falls back to the projected climb and descent points when there are no raw waypoints
            // or when parsing left the route empty.
            bool useTocTodPositions = !hasWPsInPlanRoute || aircraft.FlightPlan.route == null || aircraft.FlightPlan.route.Waypoints.Count == 0;

            // for SID/STAR, use flight plan if it has one to determine "nearest" route waypoint, otherwise fallback to TOC/TOD positions
            WorldCoordinate positionForSidDeterminationCoord = useTocTodPositions ? aircraft.AircraftData.TrafficClimbPosition : aircraft.FlightPlan.route.ReturnFirstWaypointInPath().worldPos.worldCoord;
            WorldCoordinate positionForStarDeterminationCoord = useTocTodPositions ? aircraft.AircraftData.TrafficDescendPosition : aircraft.FlightPlan.route.ReturnLastWaypointInPath().worldPos.worldCoord;

            if (!string.IsNullOrEmpty(aircraft.FlightPlan.planDepartRunway))
            {
                GenerateSIDFromPosition(aircraft, positionForSidDeterminationCoord);
            }

            if (!string.IsNullOrEmpty(aircraft.FlightPlan.planDestRunway))
            {
                GenerateSTARFromPosition(aircraft, positionForStarDeterminationCoord);
            }

            if (!string.IsNullOrEmpty(aircraft.FlightPlan.planDestRunway))
            {
                ProcedureDataExtractor.GenerateApproachFromRunwayFacilities(aircraft.FlightPlan.planDestRunway, aircraft.FlightPlan, destAirport, commonData);
            }

            if (!aircraft.FlightPlan.planHasSid && !aircraft.FlightPlan.planHasRoute && !aircraft.FlightPlan.planHasStar)
            {
                // We have nothing, abort injection
                EventLogger.Log($"[Traffic] {aircraft.gameObject.name} has no SID, Route or STAR. Aborting injection.", false);
                RemoveAircraft(aircraft, true);
                yield break;
            }

            if (!hasWPsInPlanRoute)
            {
                Singleton<FlightPlanningUtilities>.main.CreateTrafficRouteWaypoints(aircraft.FlightPlan, TOCProjection, TODProjection, destAirport);
            }

            // we call this one here to prevent broken waypoints/a large backlog of waypoints causing issues at inject (matters for traffic that spawn inbound)
            Singleton<FlightPlanningUtilities>.main.PruneErroneousWaypoints(aircraft.FlightPlan, commonData);
            
            // Approach generation runs again here, after pruning, on the reduced route.
            if (!string.IsNullOrEmpty(aircraft.FlightPlan.planDestRunway))
            {
                ProcedureDataExtractor.GenerateApproachFromRunwayFacilities(aircraft.FlightPlan.planDestRunway, aircraft.FlightPlan, destAirport, commonData);
            }

            if (!Singleton<FlightPlanningUtilities>.main.ConnectDestAirportToLastFixInRoute(aircraft, destAirport,  aircraft.FlightPlan))
            {
                EventLogger.Log($"[Traffic] Aircraft {aircraft.gameObject.name} would cause fatal in ConnectDestAirportToLastFixInRoute", true);
                RemoveAircraft(aircraft, true);
                yield break;
            }
            
            // fallback to ensure we don't end up having null/0 altitudes when injecting traffic (for example, custom scenery and/or bad XP landing vectors)
            Singleton<FlightPlanningUtilities>.main.TrySetAltsAcrossAllFlightSegments(aircraft.FlightPlan, aircraft.IsPlayer);
            // Departure vectors are built only on this path, from the departure airport, the
            // assigned extended threshold and the performance data.
            Singleton<FlightPlanningUtilities>.main.TryBuildDepartureVectors(aircraft.FlightPlan, depAirport, 
                commonData, aircraft.AircraftStateFlags.assignedExtendedThreshold, 
                aircraft.AircraftPerformanceData);
            Singleton<FlightPlanningUtilities>.main.TryCopyAltsFromStartToEndFixes(aircraft.FlightPlan, aircraft.IsPlayer);

            Singleton<FlightPlanningUtilities>.main.CalculateSidAltitudes(aircraft.FlightPlan, depAirport, aircraft.AircraftPerformanceData);
            Singleton<FlightPlanningUtilities>.main.AdjustTODWaypointRouteWaypoints(aircraft.FlightPlan, aircraft.TopOfDescent);

            // Sync path position to actual spawn coords before takeoff spline is generated
            aircraft.WaypointPath?.ProgressPath(aircraft, aircraft.transform.position, aircraft.AircraftData.Altitude, commonData.PlayerData);

            aircraft.AircraftStateFlags.isIfr = true;
            aircraft.AircraftStateFlags.hasFlightPlan = true;
            
            aircraft.AircraftStateFlags.SetIfrType(aircraft.FlightPlan);

            // take transition level as provided by flight plan, if it is not available it will set defaults
            if (destAirport.transitionLevel > 0)
            {
                aircraft.FlightPlan.planDestinationTransitionAltitude = destAirport.transitionLevel.ToString();
            }
            else
            {
                //Fallback for transition levels, better than leaving it blank.
                aircraft.FlightPlan.planDestinationTransitionAltitude = (int) destAirport.region == 0 ? "18000" : "10000";
            }

            // Same rule for the origin: a positive airport transition level is used; otherwise
            // "18000" when the region's numeric value is 0, and "10000" for any other region.
            if (depAirport.transitionLevel > 0)
            {
                aircraft.FlightPlan.planOriginTransitionAltitude = depAirport.transitionLevel.ToString();
            }
            else
            {
                //Fallback for transition levels, better than leaving it blank.
                aircraft.FlightPlan.planOriginTransitionAltitude = (int) depAirport.region == 0 ? "18000" : "10000";
            }

            aircraft.AircraftData.SetRegion(depAirport.region, commonData);
            aircraft.FlightPlan.InitializeFlightPlan(aircraft.FlightPlan.planDepartureIcao, aircraft.FlightPlan.planDestinationIcao, depAirport.region, destAirport.region, depAirport);

            // Departing traffic is placed at the runway centre when that runway is found, then
            // gets its flight spline. The callback places it at 0 % of the spline, pushes Takeoff,
            // and only then adds it to the active list. The callback runs when the spline
            // coroutine finishes, not at this point.
            if (isDeparting)
            {
                RunwayDetails departureRunway = depAirport.runways.Find(runway => runway.runwayIdentifier == aircraft.FlightPlan.planDepartRunway);
                
                if (departureRunway != null)
                {
                    aircraft.transform.position = aircraft.WorldPosition.SetPositionToWorldCoord(departureRunway.ReturnCenterCoord());
                }

                StartCoroutine(FlightSplineGenerator.GenerateFlightSplineCoroutine(aircraft, aircraft.AircraftData.Altitude, false, (splineData) =>
                {
                    aircraft.AILogicController.UpdateFlightSpline(splineData);
                    FlightController.PositionAircraftAtPercentage(aircraft, aircraft.AILogicController.FlightSpline, 0, false);
                    aircraft.AILogicController.PushFlightState(FlightState.Takeoff);
                    AddAircraftToActiveList(aircraft);
                }));
            }
            else
            {
                // Other airborne traffic waits in WaitingForSpawn while the spawner holds an
                // intent with the spline and routePercentage. It is not added to the active list
                // here.
                StartCoroutine(FlightSplineGenerator.GenerateFlightSplineCoroutine(aircraft, aircraft.AircraftData.Altitude, false, (splineData) =>
                {
                    FlightSpline spline = new FlightSpline(splineData);
                    aircraft.AILogicController.PushFlightState(FlightState.WaitingForSpawn);

                    AircraftDistanceToPlayerMilesFloat(aircraft);

                    aiAircraftSpawner.CreateTrafficSpawnIntent(new AIAircraftSpawner.AircraftSpawnData(aircraft, spline, routePercentage));
                }));
            }
        }

        /// <summary>
        /// Records the attempt, keyed by callsign, before starting the creation coroutine. Parked
        /// starts go into the ground set, and mid-taxi starts into the taxi set as well. An
        /// airborne start is enroute when neither end of the flight matches the player's departure
        /// or destination; otherwise it is an arrival. Example: with a player plan from A to B, a
        /// flight from C to B is an arrival and a flight from C to D is enroute.
        /// </summary>
        public void OnInjectAircraftFromTrafficFlight(TrafficFlightDB aircraftDefinition, Livery livery, double routePercentage, bool atDestination = false, bool isParked = false, bool isDeparting = false, bool isMidTaxiInjection = false)
        {
            if(isParked)
            {
                insertTriedGround.Add(aircraftDefinition.Callsign);
                if (isMidTaxiInjection)
                    insertTriedTaxi.Add(aircraftDefinition.Callsign);
            }
            else
            {
                FlightPlan playerFP = commonData.PlayerData.playerAircraft.FlightPlan;

                if (aircraftDefinition.OrigIcao != playerFP.planDepartureIcao && aircraftDefinition.OrigIcao != playerFP.planDestinationIcao
                    && aircraftDefinition.DestIcao != playerFP.planDepartureIcao && aircraftDefinition.DestIcao != playerFP.planDestinationIcao)
                {
                        insertTriedEnroute.Add(aircraftDefinition.Callsign);
                }
                else
                {
                    insertTriedArrival.Add(aircraftDefinition.Callsign);
                }
            }

            StartCoroutine(OnInjectAircraftFromTrafficFlightAsync(aircraftDefinition, livery, routePercentage, atDestination, isParked, isDeparting, isMidTaxiInjection));
        }

        /// <summary>
        /// Builds one feed aircraft. It rejects ids that are already known, blacklisted, or whose
        /// tail number is already active, then creates and registers the object and fills identity,
        /// size and schedule data. It loads both airports, picks the airport to place the aircraft
        /// at, and resolves park, top-of-climb and top-of-descent points. It then either assigns a
        /// gate and parks the aircraft, or hands it to InAirTrafficPlanAsync. Every exit after
        /// creation and before parking destroys the object, removes its id and clears its
        /// insert-tried entries.
        /// </summary>
        public IEnumerator OnInjectAircraftFromTrafficFlightAsync(TrafficFlightDB aircraftDefinition, Livery livery, double routePercentage, bool atDestination, bool isParked, bool isDeparting, bool isMidTaxiInjection = false)
        {
            string aircraftId = aircraftDefinition.Callsign;

            if (aircraftRefs.ContainsKey(aircraftId))
            {
                EventLogger.Log("Aircraft " + aircraftId + " found in aircraftRefs!", false);
                CleanUpInsertTryLists(aircraftId);
                yield break;
            }

            if (blacklistAircraftById.Contains(aircraftId))
            {
                EventLogger.Log("Aircraft " + aircraftId + " on block list!", false);
                CleanUpInsertTryLists(aircraftId);
                yield break;
            }

            // Guard against duplicate registration of an aircraft with the same tail number
            if (ActiveAircraft.Any(a => a.AircraftData.TailNumber == aircraftDefinition.Registration.Replace("-", "")))
            {
                // The new id is also blacklisted, so later injections of it are refused at once.
                EventLogger.Log("Duplicate Aircraft " + aircraftId + " " + aircraftDefinition.Registration + " added to block list!", false);
                CleanUpInsertTryLists(aircraftId);
                blacklistAircraftById.Add(aircraftId);
                yield break;
            }

            Aircraft newAircraft = Instantiate(aiAircraftPrefab);
            // Entered before the first yield, so a second injection of the same callsign started
            // while this one waits for airports hits the aircraftRefs check above.
            aircraftRefs.Add(aircraftId, newAircraft);

            newAircraft.transform.SetParent(trafficHolderActive, true);
            // Parked aircraft start on the ground with gear down, and airborne ones with neither.
            newAircraft.AircraftData.SetIsOnGround(isParked);
            newAircraft.AircraftData.SetIsGearDown(isParked);
            newAircraft.AircraftData.SetTrafficExternalId(aircraftId);
            newAircraft.AircraftData.SetTrafficTitle(livery.title);
            newAircraft.AircraftData.SetTrafficModelAuthor(livery.modelAuthor);
            newAircraft.AircraftData.SetTaxiUsesLandingLight(livery.taxiUsesLandingLight);

            if (commonData.PlayerData.simIs2024)
                newAircraft.AircraftData.SetTrafficLivery(livery.livery2024);

            newAircraft.AircraftData.SetParkingOffsetX(livery.parkingX);
            newAircraft.AircraftData.SetCGHeight(livery.staticCG);
            newAircraft.AircraftData.SetStaticPitch(livery.staticPitch);
            newAircraft.AircraftData.SetParkingOffsetZ(0.0f);

            // Set the aircraft length before scaling the debug model to it
            float injLength = commonData.AircraftTypes.ReturnLengthByIcao(aircraftDefinition.Type);
            // A length of zero or less from the type table falls back to a size by performance
            // profile, so medium_jet gives 39, for example. The length is set before
            // ScaleDebugModelToAircraftLength reads it.
            if (injLength <= 0f)
            {
                injLength = ReturnFallbackLengthByProfile(commonData.AircraftTypes.ReturnPerformanceProfile(aircraftDefinition.Type));
            }
            newAircraft.AircraftData.SetAircraftLength(injLength);
            newAircraft.ScaleDebugModelToAircraftLength();
            newAircraft.AircraftData.SetWakeTurbulenceDesignation(commonData.AircraftTypes.ReturnWakebyIcao(aircraftDefinition.Type));

            newAircraft.FlightPlan.planDepartureIcao = aircraftDefinition.OrigIcao;
            newAircraft.FlightPlan.planDestinationIcao = aircraftDefinition.DestIcao;
            
            // Each end of the flight is compared with both ends of the player's plan. The
            // destination flag is what ActiveAirbouneArrivalAircraftCount checks.
            newAircraft.AircraftData.SetTrafficDepartureIsPlayerAirport(newAircraft.FlightPlan.planDepartureIcao == commonData.PlayerData.playerAircraft.FlightPlan.planDepartureIcao
                || newAircraft.FlightPlan.planDepartureIcao == commonData.PlayerData.playerAircraft.FlightPlan.planDestinationIcao);
            newAircraft.AircraftData.SetTrafficDestinationIsPlayerAirport(newAircraft.FlightPlan.planDestinationIcao == commonData.PlayerData.playerAircraft.FlightPlan.planDepartureIcao
                || newAircraft.FlightPlan.planDestinationIcao == commonData.PlayerData.playerAircraft.FlightPlan.planDestinationIcao);

            string aircraftName = aircraftDefinition.Type + "_" + aircraftDefinition.Callsign + "_" + aircraftDefinition.OrigIcao + "_" + aircraftDefinition.DestIcao;
            newAircraft.gameObject.name = aircraftName;
            newAircraft.AircraftData.DefineAircraftInjectorManager(this, simInjector);

            // Hyphens are stripped before the registration is stored, so tail-number comparisons
            // use the stripped form. The duplicate check above also compared the stripped form.
            aircraftDefinition.Registration = aircraftDefinition.Registration.Replace("-", "");
            newAircraft.AircraftData.SetTailNumber(aircraftDefinition.Registration);

            newAircraft.FlightPlan.planCallsign = aircraftDefinition.Callsign;

            // A feed flight carrying the player's own callsign is dropped before any airport load.
            if(newAircraft.FlightPlan.planCallsign == commonData.PlayerData.playerAircraft.FlightPlan.planCallsign)
            {
                EventLogger.Log("Traffic aircraft " + newAircraft.FlightPlan.planCallsign + " matches player aircraft - ignore!", false);
                GameObject.Destroy(newAircraft.gameObject);
                aircraftRefs.Remove(aircraftId);
                CleanUpInsertTryLists(aircraftId);
                yield break;
            }

            newAircraft.FlightPlan.planFlightNumber = aircraftDefinition.Flight;

            // derive airline from callsign. e.g. AAL123 -> AAL & 123
            if (string.IsNullOrEmpty(aircraftDefinition.Operator) && !string.IsNullOrEmpty(aircraftDefinition.Callsign))
            {
                // An operator is derived only when the feed gave none, the callsign is not part of
                // the registration, and its third character is not a digit. Example: AAL123 with
                // registration N123AA gives AAL and then flight number 123. N512AB as both
                // callsign and registration gives no operator, so the tail number becomes the
                // spoken callsign below.
                if (!aircraftDefinition.Registration.Contains(aircraftDefinition.Callsign))
                {
                    if (aircraftDefinition.Callsign.Length >= 3 && !char.IsDigit(aircraftDefinition.Callsign[2]))
                    {
                        aircraftDefinition.Operator = aircraftDefinition.Callsign.Substring(0, 3);
                    }
                }
            }

            if (!string.IsNullOrEmpty(aircraftDefinition.Callsign) && !string.IsNullOrEmpty(aircraftDefinition.Operator))
            {
                // The flight number is everything after the first three characters, and it is set
                // only when an operator exists. A callsign of exactly three characters sets none,
                // which leads to the tail-number fallback below.
                if (aircraftDefinition.Callsign.Length > 3)
                {
                    newAircraft.AircraftData.SetFlightNumber(
                        aircraftDefinition.Callsign.Substring(3, aircraftDefinition.Callsign.Length - 3));
                }
            }

            newAircraft.AircraftData.SetCallsignIcao(string.IsNullOrEmpty(aircraftDefinition.Operator) ? "" : aircraftDefinition.Operator);
            newAircraft.AircraftData.SetIcaoType(aircraftDefinition.Type);
            newAircraft.AircraftData.SetAirframeName(commonData.AircraftTypes.ReturnNameByIcao(aircraftDefinition.Type));

            // Without an operator or a flight number, the tail number is used as the callsign.
            // Otherwise the airline's radio callsign is looked up, again with the tail number as
            // fallback when that lookup is empty.
            if (string.IsNullOrEmpty(newAircraft.AircraftData.CallsignIcao) || string.IsNullOrEmpty(newAircraft.AircraftData.FlightNumber))
            {
                string trafficTailSign = newAircraft.AircraftData.TailNumber;
                string cleansedCallsign = trafficTailSign.Replace("-", "");
                if (trafficTailSign.StartsWith("VH-"))
                    cleansedCallsign = trafficTailSign.Replace("VH-", "");

                newAircraft.AircraftData.SetCallsign(cleansedCallsign, commonData);
            }
            else
            {
                newAircraft.AircraftData.SetCallsign(commonData.AirlineCodes.ReturnTrafficCallsignByIcao(newAircraft.AircraftData.CallsignIcao, commonData.PlayerData), commonData);
                if (string.IsNullOrEmpty(newAircraft.AircraftData.Callsign))
                {
                    string trafficTailSign = newAircraft.AircraftData.TailNumber;
                    string cleansedCallsign = trafficTailSign.Replace("-", "");
                    if (trafficTailSign.StartsWith("VH-"))
                        cleansedCallsign = trafficTailSign.Replace("VH-", "");

                    newAircraft.AircraftData.SetCallsign(cleansedCallsign, commonData);
                }
            }

            newAircraft.AircraftData.setParkingRadius(commonData, 15);
            newAircraft.AircraftData.SetMinRunwayLengthTakeoff(commonData.AircraftTypes.ReturnMinRunwayLengthTakeoff(newAircraft.AircraftData.IcaoType ?? ""));
            newAircraft.AircraftData.SetMinRunwayLengthLanding(commonData.AircraftTypes.ReturnMinRunwayLengthLanding(newAircraft.AircraftData.IcaoType ?? ""));
            newAircraft.AircraftData.SetIsCargo(commonData.AirlineCodes.ReturnIsCargoByIcao(newAircraft.AircraftData.CallsignIcao, newAircraft.AircraftData.TailNumber));

            // Both airports are loaded before placement. The waits poll each frame with no time
            // limit.
            if (!commonData.AirportData.AirportsByIcao.ContainsKey(newAircraft.FlightPlan.planDestinationIcao))
            {
                onLoadAirport.Invoke(newAircraft.FlightPlan.planDestinationIcao, true, 
                    string.IsNullOrEmpty(newAircraft.FlightPlan.planDestinationSceneryCode) ? "" : newAircraft.FlightPlan.planDestinationSceneryCode, 
                    true, false);

                while (!commonData.AirportData.ReturnHasAirportLoaded(newAircraft.FlightPlan.planDestinationIcao))
                    yield return null;
            }

            if (!commonData.AirportData.AirportsByIcao.ContainsKey(newAircraft.FlightPlan.planDepartureIcao))
            {
                onLoadAirport.Invoke(newAircraft.FlightPlan.planDepartureIcao, true, 
                    string.IsNullOrEmpty(newAircraft.FlightPlan.planDepartureSceneryCode) ? "" : newAircraft.FlightPlan.planDepartureSceneryCode, 
                    true, false);

                while (!commonData.AirportData.ReturnHasAirportLoaded(newAircraft.FlightPlan.planDepartureIcao))
                    yield return null;
            }

            string icaoToLookup = newAircraft.FlightPlan.planDepartureIcao;

            // If the player is already at the aircraft's destination, look up destination ICAO
            if (commonData.PlayerData.IsAirportSameAsPlayer(newAircraft.FlightPlan.planDestinationIcao))
            {
                // The aircraft is then placed at the destination airport and flagged as being
                // there, which later selects the destination coordinates and park position.
                icaoToLookup = newAircraft.FlightPlan.planDestinationIcao;
                newAircraft.AircraftData.SetTrafficAtDestination(true);
            }

            Airport airport = commonData.AirportData.ReturnAirportByIcao(icaoToLookup);

            if (airport == null)
            {
                EventLogger.Log("Aircraft " + newAircraft.FlightPlan.planCallsign + " can't find nearest airport!", false);
                GameObject.Destroy(newAircraft.gameObject);
                aircraftRefs.Remove(aircraftId);
                CleanUpInsertTryLists(aircraftId);
                yield break;
            }

            // Ground traffic is created only at an airport marked as a player airport.
            if (newAircraft.AircraftData.IsOnGround && !airport.isPlayerAirport)
            {
                EventLogger.Log("Aircraft " + newAircraft.FlightPlan.planCallsign + " can't park at non player airport!", false);
                GameObject.Destroy(newAircraft.gameObject);
                aircraftRefs.Remove(aircraftId);
                CleanUpInsertTryLists(aircraftId);
                yield break;
            }

            newAircraft.AircraftData.SetRegion(airport.region, commonData);

            string performanceProfile = commonData.AircraftTypes.ReturnPerformanceProfile(newAircraft.AircraftData.IcaoType);
            newAircraft.SetAircraftPerformanceData(commonData.AircraftPerformance.AircraftPerformanceList.Find(aProfile => aProfile.configId == performanceProfile));

            newAircraft.FlightPlan.planCruiseLevelFeet = commonData.AircraftTypes.ReturnCruiseAltbyIcao(aircraftDefinition.Type, aircraftDefinition.CruiseAlt).ToString();
            newAircraft.FlightPlan.planMaxCeilingFeet = commonData.AircraftTypes.ReturnMaxAltbyIcao(aircraftDefinition.Type);

            // The scheduled times, in seconds, are what CalculateRoutePercent and the mid-taxi
            // check work from.
            newAircraft.AircraftData.SetZuluDepartTime(aircraftDefinition.OrigZuluSecs);
            newAircraft.AircraftData.SetZuluArrivalTime(aircraftDefinition.DestZuluSecs);
            
            // A feed route is resolved into raw waypoints now, using the feed's airport
            // coordinates to choose between idents that appear more than once.
            if (!string.IsNullOrEmpty(aircraftDefinition.Route))
            {
                newAircraft.FlightPlan.planRouteRaw = aircraftDefinition.Route;
                newAircraft.FlightPlan.planRouteRawWaypoints = GetWaypointsForRoute(
                    aircraftDefinition.Route,
                    aircraftDefinition.OrigLat, aircraftDefinition.OrigLon,
                    aircraftDefinition.DestLat, aircraftDefinition.DestLon);
                newAircraft.SetMidPointPosition(new WorldCoordinate(aircraftDefinition.MIDLat, aircraftDefinition.MIDLon));
            }

            // A feed park coordinate more than 11 km from the departure airport, or any coordinate
            // at an airport with ForceGates, is not used as is. Instead, an active aircraft of the
            // same type using that airport is copied, with one of the same operator preferred, and
            // its park position on the side that touches this airport is taken. With no such
            // aircraft the airport reference point is used, and the position is marked inaccurate.
            // A zero latitude or longitude skips all of this.
            if (aircraftDefinition.OrigLat != 0 && aircraftDefinition.OrigLon != 0)
            {
                // Check if this coordinates are where they should be at our airport, if they are not, its probably bugged, so we just have the AI do as they please
                WorldCoordinate originalTrafficFlightCoords = new WorldCoordinate(aircraftDefinition.OrigLat, aircraftDefinition.OrigLon);
                Airport depAirport = commonData.AirportData.ReturnAirportByIcao(newAircraft.FlightPlan.planDepartureIcao);

                // An airport missing from the data gives distance 0, so the feed coordinate is
                // then kept.
                double distanceFromTFRFileCoord = depAirport == null ? 0 : TransformUtilities.WorldCoordDistanceKilometers(originalTrafficFlightCoords, depAirport.WorldCoord);
                
                if (depAirport != null && depAirport.ForceGates)
                    distanceFromTFRFileCoord = double.MaxValue;  // Small airports
                
                if (distanceFromTFRFileCoord > 11)
                {
                    // Search existing traffic flights to see if I can find an aircraft of the same type / callsign at the airport, to use as reference point for
                    // where to park these traffic flights. This way, it'll look more sensible because they'll string in with the existing ones instead of
                    // taxiing to a random gate or getting stopped by existing aircraft along the way.

                    List<Aircraft> callsignTypeMatch = activeAircraft.FindAll(activeAircraft => activeAircraft.AircraftData.IcaoType == aircraftDefinition.Type &&
                        (activeAircraft.FlightPlan.planDestinationIcao == depAirport.icaoId || activeAircraft.FlightPlan.planDepartureIcao == depAirport.icaoId));

                    List<Aircraft> typeMatch = callsignTypeMatch.FindAll(possibleAircraft => possibleAircraft.AircraftData.CallsignIcao == aircraftDefinition.Operator);

                    if (typeMatch.Count > 0)
                    {
                        // The reference aircraft's park position is taken from the side of its
                        // plan that touches this airport. If its destination is this airport, that
                        // is its destination park position, as in the destination block below.
                        if (typeMatch[0].FlightPlan.planDestinationIcao ==  depAirport.icaoId)
                            newAircraft.FlightPlan.TrafficDepartureParkPosition = typeMatch[0].FlightPlan.TrafficDestinationParkPosition;
                        else
                            newAircraft.FlightPlan.TrafficDepartureParkPosition = typeMatch[0].FlightPlan.TrafficDepartureParkPosition;
                    }
                    else if (callsignTypeMatch.Count > 0)
                    {
                        if (callsignTypeMatch[0].FlightPlan.planDestinationIcao ==  depAirport.icaoId)
                            newAircraft.FlightPlan.TrafficDepartureParkPosition = callsignTypeMatch[0].FlightPlan.TrafficDestinationParkPosition;
                        else
                            newAircraft.FlightPlan.TrafficDepartureParkPosition = callsignTypeMatch[0].FlightPlan.TrafficDepartureParkPosition;
                    }
                    else
                    {
                        newAircraft.FlightPlan.TrafficDepartureParkPosition = depAirport.WorldCoord;
                    }
                    
                    // These flags indicate to the code later that we need to carefully separate traffic on the same route from each other
                    // Else, TrafficDepartureParkPosition may have been explicitly smartly placed, so we don't bother with it later
                    newAircraft.FlightPlan.TrafficDepartureParkPositionAccurate = false;
                }
                else
                {
                    newAircraft.FlightPlan.TrafficDepartureParkPosition = originalTrafficFlightCoords;
                }
            }

            // The destination park position follows the same rules, using the destination airport.
            if (aircraftDefinition.DestLat != 0 && aircraftDefinition.DestLon != 0)
            {
                WorldCoordinate originalTrafficFlightCoords = new WorldCoordinate(aircraftDefinition.DestLat, aircraftDefinition.DestLon);
                Airport destAirport = commonData.AirportData.ReturnAirportByIcao(newAircraft.FlightPlan.planDestinationIcao);

                double distanceFromTFRFileCoord = destAirport == null ? 0 : TransformUtilities.WorldCoordDistanceKilometers(originalTrafficFlightCoords, destAirport.WorldCoord);
                
                if (destAirport != null && destAirport.ForceGates)
                    distanceFromTFRFileCoord = double.MaxValue;  // Small airports

                newAircraft.FlightPlan.TrafficDestinationParkPosition = distanceFromTFRFileCoord > 11 ? destAirport.WorldCoord : originalTrafficFlightCoords;
                
                if (distanceFromTFRFileCoord > 11)
                {
                    // Search existing traffic flights to see if I can find an aircraft of the same type / callsign at the airport, to use as reference point for
                    // where to park these traffic flights. This way, it'll look more sensible because they'll string in with the existing ones instead of
                    // taxiing to a random gate or getting stopped by existing aircraft along the way.

                    List<Aircraft> callsignTypeMatch = activeAircraft.FindAll(activeAircraft => activeAircraft.AircraftData.IcaoType == aircraftDefinition.Type
                        && (activeAircraft.FlightPlan.planDestinationIcao == destAirport.icaoId || activeAircraft.FlightPlan.planDepartureIcao == destAirport.icaoId));

                    List<Aircraft> typeMatch = callsignTypeMatch.FindAll(possibleAircraft => possibleAircraft.AircraftData.CallsignIcao == aircraftDefinition.Operator);

                    if (typeMatch.Count > 0)
                    {
                        if (typeMatch[0].FlightPlan.planDestinationIcao ==  destAirport.icaoId)
                            newAircraft.FlightPlan.TrafficDestinationParkPosition = typeMatch[0].FlightPlan.TrafficDestinationParkPosition;
                        else
                            newAircraft.FlightPlan.TrafficDestinationParkPosition = typeMatch[0].FlightPlan.TrafficDepartureParkPosition;
                    }
                    else if (callsignTypeMatch.Count > 0)
                    {
                        if (callsignTypeMatch[0].FlightPlan.planDestinationIcao ==  destAirport.icaoId)
                            newAircraft.FlightPlan.TrafficDestinationParkPosition = callsignTypeMatch[0].FlightPlan.TrafficDestinationParkPosition;
                        else
                            newAircraft.FlightPlan.TrafficDestinationParkPosition = callsignTypeMatch[0].FlightPlan.TrafficDepartureParkPosition;
                    }
                    else
                    {
                        newAircraft.FlightPlan.TrafficDestinationParkPosition = destAirport.WorldCoord;
                    }

                    // These flags indicate to the code later that we need to carefully separate traffic on the same route from each other
                    // Else, TrafficDestinationParkPosition may have been explicitly smartly placed, so we don't bother with it later
                    newAircraft.FlightPlan.TrafficDestinationParkPositionAccurate = false;
                }
                else
                {
                    newAircraft.FlightPlan.TrafficDestinationParkPosition = originalTrafficFlightCoords;
                }
            }

            // A zero latitude or longitude means the feed gives no such point. The plan then keeps
            // its current value, and the planners project a point only when that value equals
            // WorldCoordinate.invalidCoord.
            if (aircraftDefinition.TOCLat != 0 && aircraftDefinition.TOCLon != 0)
            {
                newAircraft.FlightPlan.TrafficTOCPosition = new WorldCoordinate(aircraftDefinition.TOCLat, aircraftDefinition.TOCLon);
            }

            if (aircraftDefinition.TODLat != 0 && aircraftDefinition.TODLon != 0)
            {
                newAircraft.FlightPlan.TrafficTODPosition = new WorldCoordinate(aircraftDefinition.TODLat, aircraftDefinition.TODLon);
            }
            
            // Activates the parked DB provided flight
            WorldCoordinate injectCoords = new WorldCoordinate(newAircraft.AircraftData.TrafficAtDestination ? 
                aircraftDefinition.DestLat : aircraftDefinition.OrigLat, newAircraft.AircraftData.TrafficAtDestination ?
                aircraftDefinition.DestLon : aircraftDefinition.OrigLon);
            // The aircraft is placed at the feed coordinate of the end it is at, and the gate
            // search then starts from the matching park position.
            newAircraft.transform.position = newAircraft.WorldPosition.SetPositionToWorldCoord(injectCoords);

            newAircraft.AircraftData.SetHeadingMagnetic(newAircraft.AircraftData.HeadingTrue);
            newAircraft.AircraftStateFlags.hasFlightPlan = true;
            if (newAircraft.AircraftData.IsOnGround)
            {
                AirportInstance airportInstance = airport.airportInstance;
                
                // Gate assignment gets the matching park position and its accuracy flag. A null
                // result means no gate, and the aircraft is discarded.
                if (airportInstance.GateController.AssignGateByPositionTraffic(newAircraft, commonData, true, false, newAircraft.AircraftData.TrafficAtDestination ? newAircraft.FlightPlan.TrafficDestinationParkPosition : 
                    newAircraft.FlightPlan.TrafficDepartureParkPosition, false, 
                    false, 
                    newAircraft.AircraftData.TrafficAtDestination ? newAircraft.FlightPlan.TrafficDestinationParkPositionAccurate : newAircraft.FlightPlan.TrafficDepartureParkPositionAccurate) == null)
                {
                    EventLogger.Log("Aircraft " + newAircraft.FlightPlan.planCallsign + " can't get a gate!", false);
                    GameObject.Destroy(newAircraft.gameObject);
                    aircraftRefs.Remove(aircraftId);
                    CleanUpInsertTryLists(aircraftId);
                    yield break;
                }
                else
                {
                    // On success the aircraft is set to Parked at field elevation plus CG height,
                    // the counter rises, and the ground entry is cleared. It then joins the active
                    // list, registers with the airport and initialises as traffic. A mid-taxi
                    // request continues as a departure with pushback through
                    // SetupTrafficDepartAsync.
                    newAircraft.AILogicController.PushFlightState(FlightState.Parked);
                    newAircraft.AircraftData.SetAltitude(airport.elevationFeet + newAircraft.AircraftData.CGHeightFeet);
                    aiAircraftCount++;

                    insertTriedGround.Remove(aircraftId);

                    AddActiveAircraft(newAircraft);
                    airportInstance.RegisterAircraft(newAircraft);
                    newAircraft.InitializeTraffic(trafficSplineHolder, splineContainerPool);

                    if (isMidTaxiInjection)
                    {
                        StartCoroutine(SetupTrafficDepartAsync(aircraftId, true, true));
                    }
                }
            }
            else
            {
                // Airborne feed traffic is initialised but not yet active; InAirTrafficPlanAsync
                // decides how it enters.
                newAircraft.AircraftData.SetTrafficInitialCall(true);
                
                aiAircraftCount++;
                newAircraft.InitializeTraffic(trafficSplineHolder, splineContainerPool);

                OnInAirPlanAircraft(newAircraft.AircraftData.TrafficExternalId, routePercentage, isDeparting);
            }
        }

        /// <summary>
        /// Chooses a SID for the plan's departure runway and records its name and exit. Among SIDs
        /// with a transition for that runway, every enroute and runway transition is scored by the
        /// distance from depCoord to its last fix, and the closest one wins. An enroute winner
        /// stores the transition name; a runway winner stores the ident of its last fix. Distances
        /// start at 999999 miles, so any real fix is closer.
        /// </summary>
        public void GenerateSIDFromPosition(Aircraft aircraft, WorldCoordinate depCoord)
        {
            string departureRunway = aircraft.FlightPlan.planDepartRunway;
            string planDepartureIcao = aircraft.FlightPlan.planDepartureIcao;
            
            // Candidate SIDs are those with a runway transition whose identifier equals the
            // planned departure runway exactly.
            System.Collections.Generic.List<Sid> sidWithMatchingDepRwys = commonData.AirportData.ReturnAirportByIcao(planDepartureIcao).sids.FindAll(aSid => aSid.runwayTransitions.Exists(
                aRunwayTransistion => aRunwayTransistion.runwayIdentifier == departureRunway));

            string selectedEnrouteName = "";
            Sid selectedSid = null;
            double closestDist = 999999;

            if (sidWithMatchingDepRwys.Count > 0)
            {
                foreach (Sid aSid in sidWithMatchingDepRwys)
                {
                    // get closest enroute transition end fix by distance
                    foreach (EnrouteTransition transition in aSid.enrouteTransitions)
                    {
                        if (transition.legs.Count == 0) continue;

                        WorldCoordinate transitionCoordinate = new WorldCoordinate(transition.legs.Last().fixLatitude, transition.legs.Last().fixLongitude);

                        double dist = TransformUtilities.WorldCoordDistanceMiles(depCoord, transitionCoordinate);
                        
                        if (dist < closestDist)
                        {
                            closestDist = dist;
                            selectedSid = aSid;
                            selectedEnrouteName = transition.name;
                        }
                    }

                    // get closest runway transition end fix by distance
                    foreach (RunwayTransition transition in aSid.runwayTransitions)
                    {
                        if (transition.legs.Count == 0) continue;

                        WorldCoordinate transitionCoordinate = new WorldCoordinate(transition.legs.Last().fixLatitude, transition.legs.Last().fixLongitude);

                        double dist = TransformUtilities.WorldCoordDistanceMiles(depCoord, transitionCoordinate);
                        
                        if (dist < closestDist)
                        {
                            closestDist = dist;
                            selectedSid = aSid;
                            selectedEnrouteName = transition.legs.Last().fixICAO;
                        }
                    }
                }
            }
            else
            {
                // try to find a SID with NO departure transition but enroute transitions, we just need to fly to enroute fix then
                foreach (Sid aSid in commonData.AirportData.ReturnAirportByIcao(planDepartureIcao).sids.FindAll(aSid => aSid.numberRunwayTransitions == 0))
                {
                    foreach (EnrouteTransition transition in aSid.enrouteTransitions)
                    {
                        if (transition.legs.Count == 0) continue;

                        WorldCoordinate transitionCoordinate = new WorldCoordinate(transition.legs.Last().fixLatitude, transition.legs.Last().fixLongitude);

                        double dist = TransformUtilities.WorldCoordDistanceMiles(depCoord, transitionCoordinate);
                        
                        if (dist < closestDist)
                        {
                            closestDist = dist;
                            selectedSid = aSid;
                            selectedEnrouteName = transition.name;
                        }
                    }
                }
            }

            // get "random sid"
            if (selectedSid == null)
            {
                // Last resort: the first SID that has a runway transition for the runway with a
                // leg whose fix ident equals the runway id. selectedEnrouteName then stays empty.
                selectedSid = commonData.AirportData.ReturnAirportByIcao(planDepartureIcao).sids.Find(aSid => aSid.runwayTransitions.Exists(
                    aRunwayTransistion => aRunwayTransistion.runwayIdentifier == departureRunway && aRunwayTransistion.legs.Exists(
                        anApproachLeg => anApproachLeg.fixICAO == departureRunway)));
            }
            
            // When no SID is found, planHasSid and the planned SID are left untouched.
            if (selectedSid == null)
                return;

            aircraft.FlightPlan.plannedSid = selectedSid.name; // E.g. "COWBY6"
            // An empty SID name sets planHasSid to false and skips procedure generation.
            aircraft.FlightPlan.planHasSid = selectedSid.name != "";
            aircraft.FlightPlan.plannedSidX = selectedEnrouteName;

            if (aircraft.FlightPlan.planHasSid)
            {
                ProcedureDataExtractor.GenerateSidBasedOnFlightPlan(aircraft.FlightPlan, commonData, aircraft.AircraftPerformanceData);
            }
        }

        /// <summary>
        /// Chooses a STAR for the arrival runway, or decides that none is needed. It first tries to
        /// match the route's last fix to a STAR, by enroute transition name, then by first enroute
        /// fix, then by an IF or IAF approach leg. If the last fix already names an approach
        /// transition for the runway, it stops. Otherwise it searches by distance from arrCoord,
        /// breaking ties by runway alignment and then by closeness to the threshold. It also stops
        /// without a STAR when the chosen STAR ends at the route's last fix.
        /// </summary>
        public void GenerateSTARFromPosition(Aircraft aircraft, WorldCoordinate arrCoord)
        {
            string destinationRunway = aircraft.FlightPlan.planDestRunway;

            string planDestinationIcao = aircraft.FlightPlan.planDestinationIcao;
            Airport destinationAirport = commonData.AirportData.ReturnAirportByIcao(planDestinationIcao);

            // The arrival runway is looked up at the destination; its land, centre and start
            // coordinates feed the alignment scores and distances below.
            RunwayDetails rwy = destinationAirport.runways.Find(aRunway =>
                aRunway.runwayIdentifier == destinationRunway);

            string selectedEnrouteName = "";
            Star selectedStar = null;
            double closestDist = Double.MaxValue;

            // Try to honour the flight plan's last route waypoint when picking a STAR.
            // Several STARs can end at the same enroute transition, so an exact name match is tried first.
            Waypoint lastRouteWaypoint = aircraft.FlightPlan.route.ReturnLastWaypointInPath();
            if (lastRouteWaypoint != Waypoint.invalidWaypoint)
            {
                string routeEndFix = lastRouteWaypoint.nameId;
                // A STAR counts as usable when it has a transition for the runway, or when it has
                // any approach legs.
                System.Func<Star, bool> usableForRunway = aStar =>
                    aStar.runwayTransitions.Exists(aRwy => aRwy.runwayIdentifier == destinationRunway)
                    || aStar.numberApproachLegs > 0;

                var nameMatches = destinationAirport.stars.FindAll(aStar =>
                    usableForRunway(aStar) && aStar.enrouteTransitions.Exists(aEnr => aEnr.name == routeEndFix));
                if (nameMatches.Count == 0)
                {
                    // fallback: match the enroute transition's first fix
                    nameMatches = destinationAirport.stars.FindAll(aStar =>
                        usableForRunway(aStar) && aStar.enrouteTransitions.Exists(aEnr =>
                            aEnr.legs.Count > 0 && aEnr.legs.First().fixICAO == routeEndFix));
                }
                if (nameMatches.Count == 0)
                {
                    // Approach-only STARs: accept one whose IF/IAF approach leg matches the plan's last fix
                    nameMatches = destinationAirport.stars.FindAll(aStar =>
                        aStar.numberApproachLegs > 0
                        && aStar.approachLegs.Exists(aLeg => aLeg.fixICAO == routeEndFix
                            && (aLeg.legType == "IF" || aLeg.legType == "IAF")));
                }

                if (nameMatches.Count == 1)
                {
                    selectedStar = nameMatches[0];
                    selectedEnrouteName = routeEndFix;
                }
                else if (nameMatches.Count > 1)
                {
                    // Several STARs share this enroute terminus: score candidates by how well their
                    // terminus aligns with the landing runway heading.
                    Vector3 playerRunwayLandTransformed = TransformUtilities.TransformCoord(
                        rwy.ReturnLandCoord(), commonData.PlayerData);
                    Vector3 playerRunwayCenterTransformed = TransformUtilities.TransformCoord(
                        rwy.ReturnCenterCoord(), commonData.PlayerData);
                    // The runway heading is the vector from the centre to the land coordinate,
                    // flattened to X/Z. A squared length under 0.0001 falls back to
                    // Vector3.forward instead of a zero heading.
                    Vector3 playerRunwayHeadingXZ = playerRunwayLandTransformed - playerRunwayCenterTransformed;
                    playerRunwayHeadingXZ.y = 0f;
                    if (playerRunwayHeadingXZ.sqrMagnitude < 0.0001f)
                        playerRunwayHeadingXZ = Vector3.forward;
                    else
                        playerRunwayHeadingXZ.Normalize();

                    // Airport centre — estimated as the mean of all runway land thresholds
                    Vector3 airportCenterTransformed = Vector3.zero;
                    // The airport centre is the mean of every runway's land coordinate. With no
                    // runways it stays at the origin.
                    int rwyCount = 0;
                    foreach (var r in destinationAirport.runways)
                    {
                        airportCenterTransformed += TransformUtilities.TransformCoord(
                            r.ReturnLandCoord(), commonData.PlayerData);
                        rwyCount++;
                    }
                    if (rwyCount > 0)
                        airportCenterTransformed /= rwyCount;

                    // Perpendicular to the runway heading, used to prefer STARs ending on the same
                    // side of the runway centerline as the land threshold
                    Vector3 runwayPerpendicularRight = Vector3.Cross(Vector3.up, playerRunwayHeadingXZ).normalized;
                    // The land threshold's signed offset across the heading from that centre
                    // decides the side bonus. Within 30 units of the centre, no side bonus is
                    // given. Example: an offset of +120 lies to the right, so a candidate terminus
                    // also to the right of centre gains 10 points.
                    float playerLandOffsetSigned = Vector3.Dot(
                        playerRunwayLandTransformed - airportCenterTransformed, runwayPerpendicularRight);
                    bool hasRealLandOffset = Mathf.Abs(playerLandOffsetSigned) > 30f;

                    float bestAlignmentScore = float.NegativeInfinity;
                    foreach (Star candidate in nameMatches)
                    {
                        Vector3 candidateCoordTransformed;
                        // A candidate's terminus is its last approach leg, or else the last leg of
                        // its runway transition for this runway. Candidates with neither are
                        // skipped.
                        if (candidate.numberApproachLegs > 0)
                        {
                            ApproachLeg lastApproachLeg = candidate.approachLegs.Last();
                            candidateCoordTransformed = TransformUtilities.TransformCoord(
                                new WorldCoordinate(lastApproachLeg.fixLatitude, lastApproachLeg.fixLongitude),
                                commonData.PlayerData);
                        }
                        else
                        {
                            var rwyTransition = candidate.runwayTransitions.Find(t =>
                                t.runwayIdentifier == destinationRunway && t.legs.Count > 0);
                            if (rwyTransition == null) continue;
                            ApproachLeg lastApproachLeg = rwyTransition.legs.Last();
                            candidateCoordTransformed = TransformUtilities.TransformCoord(
                                new WorldCoordinate(lastApproachLeg.fixLatitude, lastApproachLeg.fixLongitude),
                                commonData.PlayerData);
                        }

                        float baseScore = ProcedureDataExtractor.RunwayAlignmentScore(
                            playerRunwayLandTransformed, playerRunwayHeadingXZ, candidateCoordTransformed);
                        // A score of negative infinity marks an unusable alignment, and the
                        // candidate is skipped.
                        if (baseScore == float.NegativeInfinity) continue;

                        float landAlignedScore = baseScore;

                        if (hasRealLandOffset)
                        {
                            // Bonus for a terminus on the same lateral side as the land threshold
                            float candidateOffsetSigned = Vector3.Dot(
                                candidateCoordTransformed - airportCenterTransformed,
                                runwayPerpendicularRight);
                            if (Mathf.Sign(candidateOffsetSigned) == Mathf.Sign(playerLandOffsetSigned))
                                landAlignedScore += 10f;
                        }

                        if (landAlignedScore > bestAlignmentScore)
                        {
                            bestAlignmentScore = landAlignedScore;
                            selectedStar = candidate;
                        }
                    }

                    // If no candidate scored, the first name match is taken.
                    if (selectedStar == null)
                        selectedStar = nameMatches[0];

                    selectedEnrouteName = routeEndFix;
                }
            }

            // The plan's last fix already names an approach transition for the arrival runway: no STAR needed
            if (selectedStar == null && lastRouteWaypoint != Waypoint.invalidWaypoint
                && destinationAirport.approaches.Exists(aApproach =>
                    aApproach.runwayIdentifier == destinationRunway
                    && aApproach.approachTransitions.Exists(anApproachTrans =>
                        anApproachTrans.name == lastRouteWaypoint.nameId)))
            {
                // Returning here leaves plannedStar and planHasStar as they were, and the route
                // runs straight into the approach transition.
                return;
            }

            if (selectedStar == null)
            {
                // Distance search among STARs with a transition for the runway. Enroute
                // transitions are compared by the distance from arrCoord to their first fix using
                // <=, so STARs sharing the nearest transition build up a list; a nearer transition
                // with a different name clears the list. Example: A via ABC at 40 mi and B via ABC
                // at 40 mi give [A, B]; C via XYZ at 30 mi then gives [C]. Runway transitions join
                // by their first fix ident the same way, and one named like the current choice is
                // added whatever its distance.
                var starsWithMatchingArrRwys = commonData.AirportData.ReturnAirportByIcao(planDestinationIcao).stars.FindAll(aStar =>
                    aStar.runwayTransitions.Exists(aRunwayTransistion => aRunwayTransistion.runwayIdentifier == destinationRunway));

                if (starsWithMatchingArrRwys.Count > 0)
                {
                    List<Star> starsCloseToCoordinates = new List<Star>();

                    foreach (Star aStar in starsWithMatchingArrRwys)
                    {
                        // get closest enroute transition start fix by distance
                        foreach (EnrouteTransition transition in aStar.enrouteTransitions)
                        {
                            if (transition.legs.Count == 0) continue;

                            WorldCoordinate transitionCoordinate = new WorldCoordinate(transition.legs.First().fixLatitude, transition.legs.First().fixLongitude);

                            double dist = TransformUtilities.WorldCoordDistanceMiles(arrCoord, transitionCoordinate);

                            if (dist <= closestDist)
                            {
                                closestDist = dist;
                                if (selectedEnrouteName != transition.name)
                                {
                                    // a closer enroute transition: clear candidates and only keep those for that transition
                                    selectedEnrouteName = transition.name;
                                    starsCloseToCoordinates.Clear();
                                }
                                starsCloseToCoordinates.Add(aStar);
                            }
                        }

                        foreach (RunwayTransition aRunwayTransition in aStar.runwayTransitions)
                        {
                            if (aRunwayTransition.legs.Count == 0) continue;
                            if (aRunwayTransition.runwayIdentifier != destinationRunway) continue;

                            ApproachLeg firstRunwayTransitionLeg = aRunwayTransition.legs.First();
                            WorldCoordinate transitionCoordinate = new WorldCoordinate(firstRunwayTransitionLeg.fixLatitude, firstRunwayTransitionLeg.fixLongitude);
                            double dist = TransformUtilities.WorldCoordDistanceMiles(arrCoord, transitionCoordinate);
                            string transitionName = aRunwayTransition.legs.First().fixICAO;

                            if (transitionName == selectedEnrouteName || dist < closestDist)
                            {
                                closestDist = dist;
                                if (selectedEnrouteName != transitionName)
                                {
                                    // as we moved on to another transition start that is closer,
                                    // we clear candidates and only add those for that fix
                                    selectedEnrouteName = transitionName;
                                    starsCloseToCoordinates.Clear();
                                }
                                starsCloseToCoordinates.Add(aStar);
                            }
                        }
                    }

                    closestDist = Double.MaxValue;

                    // Among the candidates, prefer the one whose terminus best aligns with the landing runway heading
                    float bestCandidateAlignmentScore = float.NegativeInfinity;
                    {
                        // The candidates are scored with RunwayAlignmentScore on their terminus
                        // against the runway heading, and the highest score wins.
                        Vector3 playerRunwayLand = TransformUtilities.TransformCoord(rwy.ReturnLandCoord(), commonData.PlayerData);
                        Vector3 playerRunwayCenter = TransformUtilities.TransformCoord(rwy.ReturnCenterCoord(), commonData.PlayerData);
                        Vector3 playerRwyHeadingXZ = playerRunwayLand - playerRunwayCenter;
                        playerRwyHeadingXZ.y = 0f;
                        if (playerRwyHeadingXZ.sqrMagnitude < 0.0001f)
                            playerRwyHeadingXZ = Vector3.forward;
                        else
                            playerRwyHeadingXZ.Normalize();

                        foreach (Star candidate in starsCloseToCoordinates)
                        {
                            if (candidate.numberApproachLegs > 0)
                            {
                                ApproachLeg lastApproachLeg = candidate.approachLegs.Last();
                                Vector3 candidateCoordTransformed = TransformUtilities.TransformCoord(
                                    new WorldCoordinate(lastApproachLeg.fixLatitude, lastApproachLeg.fixLongitude),
                                    commonData.PlayerData);

                                float score = ProcedureDataExtractor.RunwayAlignmentScore(
                                    playerRunwayLand, playerRwyHeadingXZ, candidateCoordTransformed);

                                if (score > bestCandidateAlignmentScore)
                                {
                                    bestCandidateAlignmentScore = score;
                                    selectedStar = candidate;
                                }
                            }
                            else
                            {
                                foreach (RunwayTransition aRunwayTransition in candidate.runwayTransitions)
                                {
                                    if (aRunwayTransition.legs.Count == 0) continue;
                                    if (aRunwayTransition.runwayIdentifier != destinationRunway) continue;

                                    ApproachLeg lastRunwayTransitionLeg = aRunwayTransition.legs.Last();
                                    Vector3 candidateCoordTransformed = TransformUtilities.TransformCoord(
                                        new WorldCoordinate(lastRunwayTransitionLeg.fixLatitude, lastRunwayTransitionLeg.fixLongitude),
                                        commonData.PlayerData);

                                    float score = ProcedureDataExtractor.RunwayAlignmentScore(
                                        playerRunwayLand, playerRwyHeadingXZ, candidateCoordTransformed);

                                    if (score > bestCandidateAlignmentScore)
                                    {
                                        bestCandidateAlignmentScore = score;
                                        selectedStar = candidate;
                                    }
                                }
                            }
                        }

                        // no aligned candidate: take the one ending closest to the landing threshold
                        if (selectedStar == null && starsCloseToCoordinates.Count > 0)
                        {
                            // Decides by the nearest terminus to the land coordinate, in miles,
                            // when every alignment score was negative infinity.
                            double closestToLanding = double.MaxValue;
                            foreach (Star candidate in starsCloseToCoordinates)
                            {
                                if (candidate.numberApproachLegs > 0)
                                {
                                    ApproachLeg lastApproachLeg = candidate.approachLegs.Last();
                                    WorldCoordinate terminusCoordinate = new WorldCoordinate(lastApproachLeg.fixLatitude, lastApproachLeg.fixLongitude);
                                    double dist = TransformUtilities.WorldCoordDistanceMiles(rwy.ReturnLandCoord(), terminusCoordinate);

                                    if (dist < closestToLanding)
                                    {
                                        closestToLanding = dist;
                                        selectedStar = candidate;
                                    }
                                }
                                else
                                {
                                    foreach (RunwayTransition aRunwayTransition in candidate.runwayTransitions)
                                    {
                                        if (aRunwayTransition.legs.Count == 0) continue;
                                        if (aRunwayTransition.runwayIdentifier != destinationRunway) continue;

                                        ApproachLeg lastRunwayTransitionLeg = aRunwayTransition.legs.Last();
                                        WorldCoordinate terminusCoordinate = new WorldCoordinate(lastRunwayTransitionLeg.fixLatitude, lastRunwayTransitionLeg.fixLongitude);
                                        double dist = TransformUtilities.WorldCoordDistanceMiles(rwy.ReturnLandCoord(), terminusCoordinate);

                                        if (dist < closestToLanding)
                                        {
                                            closestToLanding = dist;
                                            selectedStar = candidate;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // try to find a STAR with NO arrival transition but has enroute transitions, we just need to fly to enroute fix then
                    var noTransitionStars = commonData.AirportData.ReturnAirportByIcao(planDestinationIcao).stars.FindAll(aStar =>
                        aStar.numberRunwayTransitions == 0);

                    // STARs here have no runway transitions. Those with enroute transitions
                    // compete on the distance from arrCoord to their first fix; approach-only ones
                    // compete on the alignment of their first approach fix. Both kinds write
                    // selectedStar, so the last improvement of either kind, in list order, is
                    // kept. An approach-only winner stores its first fix ident as the transition
                    // name.
                    float bestApproachAlignmentScore = float.NegativeInfinity;

                    Vector3 runwayLandTransformed = TransformUtilities.TransformCoord(rwy.ReturnLandCoord(), commonData.PlayerData);
                    Vector3 runwayCenterTransformed = TransformUtilities.TransformCoord(rwy.ReturnCenterCoord(), commonData.PlayerData);
                    Vector3 runwayHeadingXZ = runwayLandTransformed - runwayCenterTransformed;
                    runwayHeadingXZ.y = 0f;
                    if (runwayHeadingXZ.sqrMagnitude < 0.0001f)
                        runwayHeadingXZ = Vector3.forward;
                    else
                        runwayHeadingXZ.Normalize();

                    foreach (Star aStar in noTransitionStars)
                    {
                        if (aStar.enrouteTransitions.Count > 0)
                        {
                            // closest enroute transition start fix by distance
                            foreach (EnrouteTransition transition in aStar.enrouteTransitions)
                            {
                                if (transition.legs.Count == 0) continue;

                                WorldCoordinate transitionCoordinate = new WorldCoordinate(transition.legs.First().fixLatitude,
                                    transition.legs.First().fixLongitude);

                                double dist = TransformUtilities.WorldCoordDistanceMiles(arrCoord, transitionCoordinate);

                                if (dist < closestDist)
                                {
                                    closestDist = dist;
                                    selectedStar = aStar;
                                    selectedEnrouteName = transition.name;
                                }
                            }
                            continue;
                        }

                        if (aStar.approachLegs.Count == 0) continue;

                        // approach-only STAR: score its first approach fix by runway alignment
                        ApproachLeg firstApproachLeg = aStar.approachLegs.First();
                        Vector3 firstApproachTransformed = TransformUtilities.TransformCoord(
                            new WorldCoordinate(firstApproachLeg.fixLatitude, firstApproachLeg.fixLongitude),
                            commonData.PlayerData);
                        float approachAlignmentScore = ProcedureDataExtractor.RunwayAlignmentScore(
                            runwayLandTransformed, runwayHeadingXZ, firstApproachTransformed);

                        if (approachAlignmentScore > bestApproachAlignmentScore)
                        {
                            bestApproachAlignmentScore = approachAlignmentScore;
                            selectedStar = aStar;
                            selectedEnrouteName = firstApproachLeg.fixICAO;
                        }
                    }

                    // several STARs share the selected enroute transition: pick the one ending closest to the runway start
                    List<Star> starsWithSelectedTransition = noTransitionStars.FindAll(aStar =>
                        aStar.enrouteTransitions.Exists(aEnroute => aEnroute.name == selectedEnrouteName));

                    // When several STARs share the chosen transition name, the one whose
                    // transition ends nearest the runway's start coordinate wins.
                    if (starsWithSelectedTransition.Count > 1)
                    {
                        RunwayDetails arrivalRunway = destinationAirport.runways.Find(aRunway => aRunway.runwayIdentifier == destinationRunway);
                        WorldCoordinate runwayStartCoordinate = new WorldCoordinate(arrivalRunway.latitudeStart, arrivalRunway.longitudeStart);
                        double closestToRunway = double.MaxValue;

                        foreach (Star aStar in starsWithSelectedTransition)
                        {
                            EnrouteTransition transition = aStar.enrouteTransitions.Find(aEnroute => aEnroute.name == selectedEnrouteName);
                            WorldCoordinate transitionEndCoordinate = new WorldCoordinate(transition.legs.Last().fixLatitude,
                                transition.legs.Last().fixLongitude);

                            double dist = TransformUtilities.WorldCoordDistanceMiles(runwayStartCoordinate, transitionEndCoordinate);

                            if (dist < closestToRunway)
                            {
                                closestToRunway = dist;
                                selectedStar = aStar;
                                selectedEnrouteName = transition.name;
                            }
                        }
                    }
                }

                if (selectedStar == null)
                {
                    // try to find ANY STAR with the arrival runway regardless of fix
                    selectedStar = commonData.AirportData.ReturnAirportByIcao(planDestinationIcao).stars.Find(aStar =>
                        aStar.runwayTransitions.Exists(aRunwayTransistion =>
                            aRunwayTransistion.runwayIdentifier == destinationRunway
                            && aRunwayTransistion.legs.Exists(anApproachLeg => anApproachLeg.fixICAO == destinationRunway)));
                }
            }

            if (selectedStar == null) return;

            // No STAR is written when the route already ends at the STAR's last approach fix, or,
            // for a STAR without approach legs, at the end of its transition for this runway.
            if (selectedStar.approachLegs.Count > 0 && lastRouteWaypoint != Waypoint.invalidWaypoint
                && selectedStar.approachLegs.LastOrDefault()?.fixICAO == lastRouteWaypoint.nameId)
            {
                return;
            }

            if (selectedStar.approachLegs.Count == 0 && selectedStar.runwayTransitions.Count > 0
                && lastRouteWaypoint != Waypoint.invalidWaypoint
                && selectedStar.runwayTransitions.Exists(aTransition =>
                    aTransition.runwayIdentifier == destinationRunway
                    && aTransition.legs.Count > 0
                    && aTransition.legs.LastOrDefault()?.fixICAO == lastRouteWaypoint.nameId))
            {
                return;
            }

            aircraft.FlightPlan.plannedStar = selectedStar.name;
            // An empty STAR name leaves planHasStar false and skips STAR generation.
            aircraft.FlightPlan.planHasStar = selectedStar.name != "";
            aircraft.FlightPlan.plannedStarX = selectedEnrouteName;

            if (aircraft.FlightPlan.planHasStar)
            {
                ProcedureDataExtractor.GenerateStarBasedOnFlightPlan(aircraft.FlightPlan, commonData);
            }
        }

        /// <summary>
        /// Resolves a space-separated route into raw waypoints in route order. All tokens go into
        /// one IN list for the waypoint table and one for the vor table, with single quotes
        /// doubled. Every matching row is kept as a candidate, waypoint rows first. A token with
        /// one candidate uses it, several candidates are narrowed by PickBestMatchByLineDistance,
        /// and a token with no rows is kept only if it parses as an ARINC 424 latitude/longitude.
        /// Other tokens are dropped, so the result can be shorter than the route.
        /// </summary>
        public List<RouteRawWaypoint> GetWaypointsForRoute(string route,
            double depLat, double depLon,
            double destLat, double destLon)
        {
            if (string.IsNullOrWhiteSpace(route))
                return new List<RouteRawWaypoint>();
            
            // Split the route string into individual waypoint identifiers
            string[] routeTokens = route.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            // Build a SQL "IN (...)" list of these tokens
            string inList = string.Join(",", routeTokens.Select(ident => $"'{ident.Replace("'", "''")}'"));

            // Build SQL queries:
            string sqlWaypoint = $@"
            SELECT ident,
                   laty,
                   lonx
            FROM waypoint
            WHERE ident IN ({inList})
            ";
            string sqlVor = $@"
            SELECT ident,
                   laty,
                   lonx
            FROM vor
            WHERE ident IN ({inList})
            ";

            // Collect results per identifier; duplicate identifiers are kept as multiple candidates.
            Dictionary<string, List<RouteRawWaypoint>> waypointMap = new Dictionary<string, List<RouteRawWaypoint>>();

            // The connection is disposed after both queries. inList is never empty here, because a
            // non-blank route has at least one token.
            using (DatabaseConnection conn = new DatabaseConnection())
            {
                // Query waypoints
                if (!string.IsNullOrEmpty(inList))
                {
                    conn.ExecuteQuery(sqlWaypoint, (IDataRecord record) =>
                    {
                        string ident = record[0].ToString();
                        double lat = Convert.ToDouble(record[1]);
                        double lon = Convert.ToDouble(record[2]);
                        // Store in dictionary, creating the list if not already present
                        void Save()
                        {
                            if (!waypointMap.ContainsKey(ident))
                            {
                                waypointMap[ident] = new List<RouteRawWaypoint>();
                            }
                            // Coordinates are stored as strings from ToString, which uses the
                            // current culture; PickBestMatchByLineDistance reads them back with
                            // double.TryParse in that same culture. The altitude is "0", and the
                            // fix is not marked as SID/STAR.
                            waypointMap[ident].Add(new RouteRawWaypoint
                            {
                                fixId = ident,
                                fixName = ident,
                                fixType = "",
                                lat = lat.ToString(),
                                lon = lon.ToString(),
                                planAltitude = "0",
                                isSidStar = false
                            });
                        }

                        Save();
                    });
                }

                // Query vor
                if (!string.IsNullOrEmpty(inList))
                {
                    conn.ExecuteQuery(sqlVor, (IDataRecord record) =>
                    {
                        string ident = record[0].ToString();
                        double lat = Convert.ToDouble(record[1]);
                        double lon = Convert.ToDouble(record[2]);
                        void Save()
                        {
                            // Store in dictionary, creating the list if not already present
                            if (!waypointMap.ContainsKey(ident))
                            {
                                waypointMap[ident] = new List<RouteRawWaypoint>();
                            }
                            waypointMap[ident].Add(new RouteRawWaypoint
                            {
                                fixId = ident,
                                fixName = ident,
                                fixType = "",
                                lat = lat.ToString(),
                                lon = lon.ToString(),
                                planAltitude = "0",
                                isSidStar = false
                            });
                        }

                        Save();
                    });
                }
            }

            // Rebuild final list in the original token order, falling back to decoding 424
            List<RouteRawWaypoint> finalList = new List<RouteRawWaypoint>();

            // Example: for the route "ABCDE FGHIJ", where ABCDE has one waypoint row and one vor
            // row, the two candidates are narrowed to the one nearer the departure–destination
            // segment. FGHIJ, with no row and no ARINC 424 form, is skipped.
            foreach (string token in routeTokens)
            {
                if (waypointMap.TryGetValue(token, out var fixData) && fixData.Count > 0)
                {
                    // If only one, just add it
                    if (fixData.Count == 1)
                    {
                        finalList.Add(fixData[0]);
                    }
                    else
                    {
                        // Multiple candidates: pick the closest to the line between dep & dest
                        RouteRawWaypoint chosen = PickBestMatchByLineDistance(fixData,
                            depLat, depLon, destLat, destLon);
                        finalList.Add(chosen);
                    }
                }
                else
                {
                    // Not found in DB, but maybe it's an ARINC 424 lat/long
                    if (PositionUtilities.IsValidArinc424LatLon(token))
                    {
                        var latLonPair = PositionUtilities.ParseAIRNC424toWorldcoord(token);
                        RouteRawWaypoint tempFix = new RouteRawWaypoint()
                        {
                            fixId = token,
                            fixName = token,
                            fixType = "",
                            lat = latLonPair.latitude.ToString(),
                            lon = latLonPair.longitude.ToString(),
                            planAltitude = "0",
                            isSidStar = false
                        };
                        finalList.Add(tempFix);
                    }
                    // Else skip unknown
                }
            }

            // Clear the Dictionary
            waypointMap.Clear();
            
            return finalList;
        }
        
        /// <summary>
        /// Same lookup as GetWaypointsForRoute, but it returns bare coordinates and resolves
        /// duplicates with PickBestMatchByLineDistanceWorldCoord.
        /// </summary>
        public List<WorldCoordinate> GetWorldCoordsForRoute(string route,
            double depLat, double depLon,
            double destLat, double destLon)
        {
            if (string.IsNullOrWhiteSpace(route))
                return new List<WorldCoordinate>();
            
            // Split the route string into individual waypoint identifiers
            string[] routeTokens = route.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            // Build a SQL "IN (...)" list of these tokens
            string inList = string.Join(",", routeTokens.Select(ident => $"'{ident.Replace("'", "''")}'"));

            // Build SQL queries:
            string sqlWaypoint = $@"
            SELECT ident,
                   laty,
                   lonx
            FROM waypoint
            WHERE ident IN ({inList})
            ";
            string sqlVor = $@"
            SELECT ident,
                   laty,
                   lonx
            FROM vor
            WHERE ident IN ({inList})
            ";

            // Collect results per identifier; duplicate identifiers are kept as multiple candidates.
            Dictionary<string, List<WorldCoordinate>> waypointMap = new Dictionary<string, List<WorldCoordinate>>();

            using (DatabaseConnection conn = new DatabaseConnection())
            {
                // Query waypoints
                if (!string.IsNullOrEmpty(inList))
                {
                    conn.ExecuteQuery(sqlWaypoint, (IDataRecord record) =>
                    {
                        string ident = record[0].ToString();
                        double lat = Convert.ToDouble(record[1]);
                        double lon = Convert.ToDouble(record[2]);
                        // Store in dictionary, creating the list if not already present
                        void Save()
                        {
                            if (!waypointMap.ContainsKey(ident))
                            {
                                waypointMap[ident] = new List<WorldCoordinate>();
                            }
                            waypointMap[ident].Add(new WorldCoordinate(lat, lon)
                            );
                        }

                        Save();
                    });
                }

                // Query vor
                if (!string.IsNullOrEmpty(inList))
                {
                    conn.ExecuteQuery(sqlVor, (IDataRecord record) =>
                    {
                        string ident = record[0].ToString();
                        double lat = Convert.ToDouble(record[1]);
                        double lon = Convert.ToDouble(record[2]);
                        void Save()
                        {
                            // Store in dictionary, creating the list if not already present
                            if (!waypointMap.ContainsKey(ident))
                            {
                                waypointMap[ident] = new List<WorldCoordinate>();
                            }
                            waypointMap[ident].Add(
                                new WorldCoordinate(lat, lon)
                            );
                        }

                        Save();
                    });
                }
            }

            // Rebuild final list in the original token order, falling back to decoding 424
            List<WorldCoordinate> finalList = new List<WorldCoordinate>();

            foreach (string token in routeTokens)
            {
                if (waypointMap.TryGetValue(token, out var fixData) && fixData.Count > 0)
                {
                    // If only one, just add it
                    if (fixData.Count == 1)
                    {
                        finalList.Add(fixData[0]);
                    }
                    else
                    {
                        // Multiple candidates: pick the closest to the line between dep & dest
                        WorldCoordinate chosen = PickBestMatchByLineDistanceWorldCoord(fixData,
                            depLat, depLon, destLat, destLon);
                        finalList.Add(chosen);
                    }
                }
                else
                {
                    // Not found in DB, but maybe it's an ARINC 424 lat/long
                    if (PositionUtilities.IsValidArinc424LatLon(token))
                    {
                        var latLonPair = PositionUtilities.ParseAIRNC424toWorldcoord(token);
                        finalList.Add(latLonPair);
                    }
                    // Else skip unknown
                }
            }
            
            // Clear the Dictionary
            waypointMap.Clear();
            
            return finalList;
        }
        
        /// <summary>
        /// Among multiple candidate waypoints for the same ID, pick the one
        /// that is closest to the line from (depLat,depLon) to (destLat,destLon).
        /// </summary>
        private RouteRawWaypoint PickBestMatchByLineDistance(
            List<RouteRawWaypoint> candidates,
            double depLat, double depLon,
            double destLat, double destLon)
        {
            // If there's only one, trivially return it
            if (candidates.Count == 1)
                return candidates[0];

            // Convert depLat/Lon & destLat/Lon into Unity coords
            WorldCoordinate depWC = new WorldCoordinate(depLat, depLon);
            WorldCoordinate destWC = new WorldCoordinate(destLat, destLon);

            // Both airports are projected into scene space around the player and flattened to the
            // X/Z plane, so the comparison is a 2D distance in scene units, as
            // PointToLineSegmentDist computes it.
            Vector3 depTrans = TransformUtilities.TransformCoord(depWC, commonData.PlayerData);
            Vector3 destTrans = TransformUtilities.TransformCoord(destWC, commonData.PlayerData);

            // Convert to 2D points (X,Z) for distance computations
            Vector2 depPos = new Vector2(depTrans.x, depTrans.z);
            Vector2 destPos = new Vector2(destTrans.x, destTrans.z);

            double bestDist = double.MaxValue;
            // Candidates whose strings fail to parse are skipped. The strict < keeps the earliest
            // candidate on ties, and the first candidate is returned if none parse.
            RouteRawWaypoint bestFix = candidates[0];  // Default first

            // Evaluate distance from each candidate to the (dep->dest) line
            foreach (var fix in candidates)
            {
                if (double.TryParse(fix.lat, out double lat) && double.TryParse(fix.lon, out double lon))
                {
                    var w = TransformUtilities.TransformCoord(new WorldCoordinate(lat, lon), commonData.PlayerData);
                    var fixPos = new Vector2(w.x, w.z);
                    
                    // Compute perpendicular distance from the candidate to the dep->dest line
                    double dist = TransformUtilities.PointToLineSegmentDist(fixPos, depPos, destPos);
                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        bestFix = fix;
                    }
                }
            }

            return bestFix;
        }

        /// <summary>
        /// Coordinate version of PickBestMatchByLineDistance. Every candidate is measured, since no
        /// parsing is needed, and ties again keep the earliest.
        /// </summary>
        private WorldCoordinate PickBestMatchByLineDistanceWorldCoord(
            List<WorldCoordinate> candidates,
            double depLat, double depLon,
            double destLat, double destLon)
        {
            // If there's only one, trivially return it
            if (candidates.Count == 1)
                return candidates[0];

            // Convert depLat/Lon & destLat/Lon into Unity coords
            WorldCoordinate depWC = new WorldCoordinate(depLat, depLon);
            WorldCoordinate destWC = new WorldCoordinate(destLat, destLon);

            Vector3 depTrans = TransformUtilities.TransformCoord(depWC, commonData.PlayerData);
            Vector3 destTrans = TransformUtilities.TransformCoord(destWC, commonData.PlayerData);

            // Convert to 2D points (X,Z) for distance computations
            Vector2 depPos = new Vector2(depTrans.x, depTrans.z);
            Vector2 destPos = new Vector2(destTrans.x, destTrans.z);

            double bestDist = double.MaxValue;
            WorldCoordinate bestFix = candidates[0];  // Default first

            // Evaluate distance from each candidate to the (dep->dest) line
            foreach (var fix in candidates)
            {
                var w = TransformUtilities.TransformCoord(fix, commonData.PlayerData);
                var fixPos = new Vector2(w.x, w.z);
                    
                // Compute perpendicular distance from the candidate to the dep->dest line
                double dist = TransformUtilities.PointToLineSegmentDist(fixPos, depPos, destPos);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    bestFix = fix;
                }
            }

            return bestFix;
        }

        public void StartMapServerUpdater()
        {
            trafficMapHandler.StartMapServerUpdater();
        }
        
        /// <summary>
        /// These three helpers keep activeAircraft and the shared runtime set identical, so other
        /// components reading the set see the same aircraft as the counts here.
        /// </summary>
        private void AddActiveAircraft(Aircraft aircraft)
        {
            activeAircraft.Add(aircraft);

            activeAircraftRuntimeSet.Add(aircraft);
        }
        
        private void RemoveActiveAircraft(Aircraft aircraft)
        {
            activeAircraft.Remove(aircraft);

            activeAircraftRuntimeSet.Remove(aircraft);
        }
        
        private void ClearActiveAircraft()
        {
            activeAircraft.Clear();

            activeAircraftRuntimeSet.Clear();
        }

        /// <summary>
        /// Counts active aircraft whose plan callsign equals the argument exactly. Aircraft still
        /// waiting to spawn are not in the list and are not counted.
        /// </summary>
        public int CountActiveAircaftWithCallsign(string callsign)
        {
            int count = 0;

            foreach (Aircraft aircraft in activeAircraft)
            {
                if (aircraft.FlightPlan.planCallsign == callsign)
                {
                    count++;
                }
            }

            return count;
        }

        // Fallback length (metres) when ReturnLengthByIcao returns no length
        static float ReturnFallbackLengthByProfile(string profile)
        {
            // Any profile not listed, including null, returns 20.
            switch (profile)
            {
                case "light_prop":       return 8f;
                case "medium_prop":      return 12f;
                case "heavy_prop":       return 15f;
                case "light_turboprop":  return 14f;
                case "medium_turboprop": return 20f;
                case "heavy_turboprop":  return 30f;
                case "light_jet":        return 15f;
                case "medium_jet":       return 39f;
                case "heavy_jet":        return 63f;
                case "super_jet":        return 73f;
                default:                 return 20f;
            }
        }

        /// <summary>
        /// Stops every coroutine started on this component, including the injection, planning,
        /// light and spline-generation coroutines, so none of them runs during shutdown.
        /// </summary>
        void OnApplicationQuit()
        {
            StopAllCoroutines();
        }
    }
}
