using UnityEngine;

namespace TrafficAI
{
    /// <summary>
    /// Sequences airborne arrivals onto the player airport's runways.
    /// </summary>
    public class AIAircraftSequencer : MonoBehaviour
    {
        [SerializeField] private CommonData commonData;

        /// <summary>
        /// An arrival fits when no aircraft already assigned to the runway is within the wake separation of where it would appear.
        /// </summary>
        public bool CanFitArrival(string icao, string runwayId, float distanceToDestinationNm, AircraftData.WakeDesignation wakeType,
            Vector3 position, WaypointPath waypointPath, FlightSpline flightSpline, string callsign)
        {
            AirportInstance instance = commonData.AirportData.ReturnAirportByIcao(icao)?.airportInstance;
            if (instance == null || string.IsNullOrEmpty(runwayId)) return true;
            float separationNm = wakeType == AircraftData.WakeDesignation.Heavy ? 6f : wakeType == AircraftData.WakeDesignation.Light ? 3f : 5f;
            WorldCoordinate coord = TransformUtilities.InverseTransformCoord(position, commonData.PlayerData);
            return instance.RunwayController.ReturnAircraftAssignedToRunwayClosestDistance(runwayId, coord) >= separationNm;
        }
    }
}
