using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace FrequencyManagement
{
    /// <summary>
    /// Responsible for finding and/or instantiating AI controllers for given frequencies and communications.
    /// </summary>
    public class FrequencyManager : MonoBehaviour
    {
        /// <summary>
        /// Used as a quick lookup table to find the correct controller AI prefab by frequency
        /// </summary>
        [Space, SerializeField]
        private List<ControllerFrequency> controllerAIs = new();

        [SerializeField]
        private CommonData commonData;

        /// <summary>
        /// Link to our OnFrequencyRequestByComm event to process requests for finding controllers by their comms
        /// </summary>
        [SerializeField]
        private ReturnControllerByCommEvent onFrequencyRequestByComm;

        /// <summary>
        /// Link to our OnReturnCenterByCoord event to handle requests for finding centers in the world
        /// </summary>
        [SerializeField]
        private ReturnCenterByCoordEvent onReturnCenterByCoord;

        /// <summary>
        /// Link to our OnRestoreAllDefaults event. This is sent from the WorldManager when we need to clean up
        /// our live controllers to start a new game session
        /// </summary>
        [SerializeField]
        private VoidEvent onRestoreAllDefaults;
                
        // Keyed by the controller name, which is "ControllerAI_Center_{FrequencyCenter.CallSign}_{Frequency.ToString("F3")}" for centers, and
        // "ControllerAI_{AirportICAO}_{Frequency}_{CommValue}" for airports. Example: "ControllerAI_KSLC_Approach_124.3"
        private Dictionary<string, AICommunicationSystem.ControllerAI> liveControllers = new();
        
        /// <summary>
        /// The formatted center names split on '_' into exactly four parts, which the fallback
        /// search relies on; a call sign containing '_' would break that match.
        /// </summary>
        private const string centerControllerNameFormat = "ControllerAI_Center_{0}_{1}";
        private const string airportControllerNameFormat = "ControllerAI_{0}_{1}_{2}";

        /// <summary>
        /// Helper struct used in the quick-assignment dictionary
        /// </summary>
        [System.Serializable]
        public struct ControllerFrequency
        {
            public Frequency frequency;
            public AICommunicationSystem.ControllerAI controllerAI;

            public ControllerFrequency(Frequency frequency, AICommunicationSystem.ControllerAI controllerAI)
            {
                this.frequency = frequency;
                this.controllerAI = controllerAI;
            }
        }

        #region Controllers

        #region Static Return Funcs
        /// <summary>
        /// Master method for returning ControllerAI by a comm string and the aircraft requestiong it.
        /// </summary>
        /// <returns>The <see cref="AICommunicationSystem.ControllerAI"/> that uses <paramref name="commValue"/>
        /// and is relevant for the <paramref name="aircraft"/>.</returns>
        public AICommunicationSystem.ControllerAI ReturnControllerByComm(Aircraft aircraft, string commValue)
        {
            // Normalizing first keeps the parse, the name keys and the airport comm lookups
            // working on the same string.
            commValue = StringUtilities.TrimFrequency(commValue);

            CommDetails commToUse;
            WorldCoordinate aircraftCoord = aircraft.WorldPosition.worldCoord;
            AICommunicationSystem.ControllerAI centerCandidate = null;
            AircraftStateFlags aircraftState = aircraft.AircraftStateFlags;

            // PHASE 1: Find the best center controller by geography
            FrequencyCenter coordFrequencyCenter = AirspaceData.GetFrequencyCenter(aircraft.WorldPosition.worldCoord, double.Parse(commValue, CultureInfo.InvariantCulture));

            // If a geographic center was found, get/create its controller
            if (!coordFrequencyCenter.IsEmpty)
            {
                // Frequencies are formatted with three decimals so that, for example, 124.3
                // becomes "124.300", and every route that names this center produces the same key.
                string centeredControllerName = string.Format(centerControllerNameFormat, coordFrequencyCenter.CallSign, coordFrequencyCenter.Frequency.ToString("F3"));
                if (liveControllers.ContainsKey(centeredControllerName))
                {
                    centerCandidate = liveControllers[centeredControllerName];
                }

                // Check if this is a pre-existing controller handoff
                if (aircraftState.previousCenterController != null && aircraftState.priorPreviousCenterController != null)
                {
                    if (centeredControllerName == aircraftState.priorPreviousCenterController.name || centeredControllerName == aircraftState.previousCenterController.name)
                    {
                        return aircraftState.previousCenterController;
                    }
                }

                // Check if we have a previous center controller
                if (aircraftState.previousCenterController != null &&
                    aircraftState.previousCenterController.CommDetails.commValue == coordFrequencyCenter.Frequency.ToString("F3"))
                {
                    centerCandidate = aircraftState.previousCenterController;
                }

                // If we don't have a center controller, create one
                if (centerCandidate == null)
                {
                    centerCandidate = CreateCenterControllerAI(coordFrequencyCenter);
                }
            }
            else
            {            
                // With no geographic match, this falls back to any live center on the same
                // frequency, whatever its area, by splitting the key
                // "ControllerAI_Center_{CallSign}_{Freq}" into its four parts.
                List<AICommunicationSystem.ControllerAI> matchingControllers = liveControllers
                .Where(kvp =>
                {
                    var parts = kvp.Key.Split('_');
                    // The parse runs once for each dictionary entry, and a comm string that is not
                    // numeric throws here, just as it does in the earlier parse.
                    return parts.Length == 4 && parts[1] == "Center" && parts[3] == double.Parse(commValue, CultureInfo.InvariantCulture).ToString("F3");
                })
                .Select(kvp => kvp.Value)
                .ToList();

                if (matchingControllers.Count > 0)
                {
                    if (matchingControllers.Count == 1)
                    {
                        // Only one candidate; use it regardless of distance
                        centerCandidate = matchingControllers[0];
                    }
                    else
                    {
                        // Multiple candidates; pick the closest geographically
                        double minDistance = double.MaxValue;

                        // Ties keep the first controller found, because only a strictly smaller
                        // distance replaces it.
                        foreach (var c in matchingControllers)
                        {
                            double dist = TransformUtilities.WorldCoordDistanceKilometers(c.WorldPos.worldCoord, aircraftCoord);
                            if (dist < minDistance)
                            {
                                minDistance = dist;
                                centerCandidate = c;
                            }
                        }
                    }
                }
            }

            // If we don't have a center, and we didn't find one anyway, leave as null
            
            // PHASE 2: Find the relevant big airport
            Airport airportCandidate = null;
            CommDetails airportComms = null;

            // Airports are tried in a fixed priority: nearest first, then the flight plan
            // destination, then the departure airport. The first one that owns a non-center comm
            // on this frequency wins.
            Airport nearestAirport = aircraft.ReturnClosestAirport();
            if (nearestAirport != null)
            {
                commToUse = nearestAirport.ReturnCommDetailsByComm(commValue);
                if (commToUse != null && commToUse.frequency != Frequency.Invalid && commToUse.frequency != Frequency.Center)
                {
                    airportCandidate = nearestAirport;
                    airportComms = commToUse;
                }
            }

            if (airportCandidate == null)
            {
                Airport destinationAirport = commonData.AirportData.ReturnAirportByIcao(aircraft.FlightPlan.planDestinationIcao);
                if (destinationAirport != null)
                {
                    commToUse = destinationAirport.ReturnCommDetailsByComm(commValue);
                    if (commToUse != null && commToUse.frequency != Frequency.Invalid && commToUse.frequency != Frequency.Center)
                    {
                        airportCandidate = destinationAirport;
                        airportComms = commToUse;
                    }
                }
            }

            if (airportCandidate == null)
            {
                Airport departureAirport = commonData.AirportData.ReturnAirportByIcao(aircraft.FlightPlan.planDepartureIcao);
                if (departureAirport != null)
                {
                    commToUse = departureAirport.ReturnCommDetailsByComm(commValue);
                    if (commToUse != null && commToUse.frequency != Frequency.Invalid && commToUse.frequency != Frequency.Center)
                    {
                        airportCandidate = departureAirport;
                        airportComms = commToUse;
                    }
                }
            }

            // Both controllers could serve this request. The order is airborne clearance or ground
            // first, then tower VFR at multi-tower airports, then plain distance.
            if (airportCandidate != null && centerCandidate != null)
            {
                // PHASE 3: If both are valid they should both be returned based on the situation.
                // For now we return the closest
                WorldCoordinate airportCoord = airportCandidate.WorldCoord;
                WorldCoordinate centerCoord = centerCandidate.WorldPos.worldCoord;

                // Condition 1: If we're airborne, clearance and ground comms go to center
                if (!aircraft.AircraftData.IsOnGround 
                    && (airportComms.frequency == Frequency.Clearance || airportComms.frequency == Frequency.Ground))
                {
                    // The handoff history shifts by one slot before every center return, so the
                    // two most recent centers are kept for the handoff check above.
                    aircraftState.priorPreviousCenterController = aircraftState.previousCenterController;
                    aircraftState.previousCenterController = centerCandidate;
                    return centerCandidate;
                }
                
                // Condition 2: There are multiple towers at this airport, we're not on the ground, and this is a tower comm 
                if (!aircraft.AircraftData.IsOnGround
                    && airportComms.frequency == Frequency.Tower
                    && airportCandidate.comms.Count(aFreq => aFreq.frequency == Frequency.Tower) > 1)
                {
                    // if we need a VFR Clearance go back to center
                    if (!aircraftState.hasVFRClearance || !aircraftState.lookingForVFRCircuits)
                    {
                        aircraftState.priorPreviousCenterController = aircraftState.previousCenterController;
                        aircraftState.previousCenterController = centerCandidate;
                        return centerCandidate; // go back to center for a VFR Clearance
                    }
                }

                // Default case: Return the closest controller
                double airportDistance = TransformUtilities.WorldCoordDistanceKilometers(airportCoord, aircraftCoord);
                double centerDistance = TransformUtilities.WorldCoordDistanceKilometers(centerCoord, aircraftCoord);

                // When the distances are equal, center wins. When the airport controller cannot be
                // created, the flow drops through to the broadcast check rather than to center.
                if (airportDistance < centerDistance)
                {
                    WorldPosition airportWorldPos = new (airportCandidate.WorldCoord, commonData.PlayerData);
                    AICommunicationSystem.ControllerAI controllerAI = CreateAirportControllerAI(airportComms, airportCandidate, airportWorldPos);
                    if (controllerAI != null)
                    {
                        return controllerAI;
                    }
                }
                else
                {
                    aircraftState.priorPreviousCenterController = aircraftState.previousCenterController;
                    aircraftState.previousCenterController = centerCandidate;
                    return centerCandidate; // otherwise stick with center
                }
            }

            if (airportCandidate != null && centerCandidate == null)
            {
                WorldPosition airportWorldPos = new(airportCandidate.WorldCoord, commonData.PlayerData);
                AICommunicationSystem.ControllerAI controllerAI = CreateAirportControllerAI(airportComms, airportCandidate, airportWorldPos);
                if (controllerAI != null)
                {
                    return controllerAI;
                }
            }

            if (airportCandidate == null && centerCandidate != null)
            {                    
                aircraftState.priorPreviousCenterController = aircraftState.previousCenterController;
                aircraftState.previousCenterController = centerCandidate;
                return centerCandidate;
            }

            // The request was for a broadcast frequency, so there is no controller to return
            if (BroadcastFrequencies.IsBroadcastFrequency(commValue))
            {
                return null;
            }

            // Passing true as the second argument flags this log entry; for traffic, the external
            // id identifies the aircraft.
            EventLogger.Log($"[Comms] {commValue} not found. Aircraft: {(aircraft.IsPlayer ? "Player" : aircraft.AircraftData.TrafficExternalId)}", true);
            return null;
        }

        /// <summary>
        /// Remove a given controller from the live cache
        /// </summary>
        /// <param name="controller"></param>
        public void UnregisterController(AICommunicationSystem.ControllerAI controller)
        {
            // This finds the key by identity, keeping the last match. When nothing matches, the
            // key stays empty and nothing is removed.
            string dictionaryKey = string.Empty;
            foreach (string key in liveControllers.Keys)
            {
                if (controller == liveControllers[key])
                {
                    dictionaryKey = key;
                }
            }

            if (string.IsNullOrEmpty(dictionaryKey))
            {
                return;
            }

            liveControllers.Remove(dictionaryKey);
        }

        /// <summary>
        /// Returns a center controller using lat/lon coords rather than a Unity world position
        /// </summary>
        /// <param name="aircraft">The aircraft we are speaking with to determine what center/frequency we need</param>
        /// <returns>An AircraftController primed to talk with the aircraft</returns>
        private AICommunicationSystem.ControllerAI ReturnCenterControllerByCoord(Aircraft aircraft)
        {
            // Passing frequency 0 asks for the center by position alone.
            FrequencyCenter frequencyCenter = AirspaceData.GetFrequencyCenter(aircraft.WorldPosition.worldCoord, 0);

            // For whatever reason we told the manager we want a center controller, but we don't actually have one to return
            if (frequencyCenter.IsEmpty)
            {
                return null;
            }

            string centeredControllerName = string.Format(centerControllerNameFormat, frequencyCenter.CallSign, frequencyCenter.Frequency.ToString("F3"));

            // Check if this is a pre-existing controller handoff
            AircraftStateFlags aircraftState = aircraft.AircraftStateFlags;
            if (aircraftState.previousCenterController != null && aircraftState.priorPreviousCenterController != null)
            {
                if (centeredControllerName == aircraftState.priorPreviousCenterController.name ||
                    centeredControllerName == aircraftState.previousCenterController.name)
                {
                    return aircraftState.previousCenterController;
                }
            }

            // Check if we have a previous center controller
            if (aircraftState.previousCenterController != null &&
                aircraftState.previousCenterController.CommDetails.commValue == frequencyCenter.Frequency.ToString("F3"))
            {
                return aircraftState.previousCenterController;
            }

            AICommunicationSystem.ControllerAI centeredController = null;
            
            // See if this controller is alive already
            if (liveControllers.ContainsKey(centeredControllerName))
            {
                centeredController = liveControllers[centeredControllerName];
            }
            else
            {
                // If not, create one
                centeredController = CreateCenterControllerAI(frequencyCenter);
            }

            return centeredController;
        }

        #endregion

        #region Creation
        /// <summary>
        /// Given a Frequency Center, return its live controller or create a new one
        /// </summary>
        /// <param name="center">The FrequencyCenter from which to pull the details from</param>
        /// <returns>The controller for this center, or null if no center prefab is defined</returns>
        private AICommunicationSystem.ControllerAI CreateCenterControllerAI(FrequencyCenter center)
        {
            AICommunicationSystem.ControllerAI centerController = ReturnControllerPrefabByFrequency(Frequency.Center);

            if (centerController == null)
            {
                EventLogger.LogError("Trying to find Controller AI for frequency Center but it is not defined!");
                return null;
            }

            string centeredControllerName = string.Format(centerControllerNameFormat, center.CallSign, center.Frequency.ToString("F3"));

            // See if this controller is alive already
            if (liveControllers.ContainsKey(centeredControllerName))
            {
                return liveControllers[centeredControllerName];
            }

            // If not, create one
            else
            {
                CommDetails commDetails = new (center.Frequency.ToString());
                commDetails.commName = center.CallSign;
                commDetails.frequency = Frequency.Center;

                WorldPosition worldPos = new (center.Coords, commonData.PlayerData);

                // KXXX denotes US based center, PXXX denotes pacific based etc etc...
                Phraseology phraseUsed = center.RemoteName.StartsWith('K') || center.RemoteName.StartsWith('P') ? Phraseology.FAA : Phraseology.ICAO;

                // Instantiate the controller
                AICommunicationSystem.ControllerAI controller = Instantiate(centerController);
                // The GameObject name has to equal the dictionary key, because the handoff checks
                // compare controller names against the keys.
                controller.gameObject.name = centeredControllerName;

                // CPDLC info
                controller.CPDLCLogonCode = center.CpdlcLogonCode;                

                // Center controllers are initialized with no airport.
                controller.Initialize(commDetails, null, worldPos, phraseUsed, this, center.RemoteName);

                // Add to our live controller dictionary
                liveControllers.Add(centeredControllerName, controller);
                return controller;
            }
        }

        /// <summary>
        /// Given an airport, comm details, and world position - instantiate a ControllerAI for this aircraft at the given world position
        /// </summary>
        /// <param name="commDetails">These comms details we are traing to use</param>
        /// <param name="airport">The airport that owns these comms (if any)</param>
        /// <param name="worldPos">The position of this controller in the world</param>
        /// <returns>A ControllerAI with these details intialized</returns>
        private AICommunicationSystem.ControllerAI CreateAirportControllerAI(CommDetails commDetails, Airport airport, WorldPosition worldPos)
        {
            if (commDetails.frequency == Frequency.Invalid)
            {
                return null;
            }
            
            AICommunicationSystem.ControllerAI controllerPrefab = ReturnControllerPrefabByFrequency(commDetails.frequency);

            if (controllerPrefab == null)
            {
                EventLogger.LogError($"Trying to find Controller AI for frequency {commDetails.frequency} but it is not defined!");
                return null;
            }

            // The ICAO code is upper-cased so that mixed-case airport ids share one controller.
            string airportControllerName = string.Format(airportControllerNameFormat, airport.icaoId.ToUpper(), commDetails.frequency, commDetails.commValue);

            // See if this controller is alive already
            if (liveControllers.ContainsKey(airportControllerName))
            {
                return liveControllers[airportControllerName];
            }

            // If not, create one
            else
            {
                AICommunicationSystem.ControllerAI controller = Instantiate(controllerPrefab);
                controller.gameObject.name = airportControllerName;

                controller.Initialize(commDetails, airport, worldPos, airport.region, this, airport.areaCode);

                // Add to our live controller dictionary
                liveControllers.Add(airportControllerName, controller);
                return controller;
            }
        }

        /// <summary>
        /// Given a frequency, return the corresponding controller prefab
        /// </summary>
        /// <param name="frequency"></param>
        /// <returns></returns>
        private AICommunicationSystem.ControllerAI ReturnControllerPrefabByFrequency(Frequency frequency)
        {
            // This is a linear scan, and the first entry for a frequency wins, so duplicate
            // entries in the list are ignored.
            foreach (ControllerFrequency controllerFrequency in controllerAIs)
            {
                if (controllerFrequency.frequency == frequency)
                {
                    return controllerFrequency.controllerAI;
                }
            }

            return null;
        }
        #endregion

        /// <summary>
        /// This only clears the cache. The instantiated controllers are not destroyed here.
        /// </summary>
        private void OnRestoreAllDefaults()
        {
            liveControllers.Clear();
        }
        #endregion

        private void OnEnable()
        {
            // Each return-value event holds a single handler in practice. With several
            // subscribers, only the last handler's result would be returned.
            onFrequencyRequestByComm.OnEvent += ReturnControllerByComm;
            onReturnCenterByCoord.OnEvent += ReturnCenterControllerByCoord;
            onRestoreAllDefaults.OnEvent += OnRestoreAllDefaults;
        }

        private void OnDisable()
        {
            onFrequencyRequestByComm.OnEvent -= ReturnControllerByComm;
            onReturnCenterByCoord.OnEvent -= ReturnCenterControllerByCoord;
            onRestoreAllDefaults.OnEvent -= OnRestoreAllDefaults;
        }
    }
}
