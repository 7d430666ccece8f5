using System;
using UnityEngine;

namespace TrafficAI
{
    /// <summary>
    /// Sequences airborne arrivals onto the player airport's runways.
    /// </summary>
    public class AIAircraftSequencer : MonoBehaviour
    {
        public bool CanFitArrival(string icao, string runwayId, float distanceToDestinationNm, AircraftData.WakeDesignation wakeType,
            Vector3 position, WaypointPath waypointPath, FlightSpline flightSpline, string callsign)
        {
            throw new NotImplementedException("issue 11");
        }
    }
}
