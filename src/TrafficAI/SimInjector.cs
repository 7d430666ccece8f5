using System;
using UnityEngine;

namespace TrafficAI
{
    /// <summary>
    /// Creates, moves and removes traffic and tug objects in the simulator and sends them their
    /// control and light commands.
    /// </summary>
    public class SimInjector : MonoBehaviour
    {
        public void TryInjectAircraftFromFeeder(Aircraft aircraft, bool simIs2024, Action<int> onInjected = null)
        {
            throw new NotImplementedException("issue 11");
        }

        public void UpdateAircraft(int simObjectId, Aircraft aircraft, bool isParked = false)
        {
            throw new NotImplementedException("issue 11");
        }

        public void RemoveAircraft(int simObjectId)
        {
            throw new NotImplementedException("issue 11");
        }

        public void InjectTug(PushbackTugController tug)
        {
            throw new NotImplementedException("issue 11");
        }

        public void UpdateObject(int objectId, WorldCoordinate worldCoord, float headingTrue)
        {
            throw new NotImplementedException("issue 11");
        }

        public void RemoveObject(int objectId)
        {
            throw new NotImplementedException("issue 11");
        }

        public void TriggerControlCheck(int simObjectId)
        {
            throw new NotImplementedException("issue 11");
        }

        public void AircraftForceAlt(int simObjectId, float altitude)
        {
            throw new NotImplementedException("issue 11");
        }

        public void AircraftFlapsSet(Aircraft aircraft)
        {
            throw new NotImplementedException("issue 11");
        }

        public void AircraftFlapsRetract(Aircraft aircraft)
        {
            throw new NotImplementedException("issue 11");
        }

        public void AircraftSpoilersOff(Aircraft aircraft)
        {
            throw new NotImplementedException("issue 11");
        }

        public void AircraftToPushbackState(Aircraft aircraft)
        {
            throw new NotImplementedException("issue 11");
        }

        public void AircraftToTaxiState(Aircraft aircraft)
        {
            throw new NotImplementedException("issue 11");
        }

        public void AircraftToLineUpState(Aircraft aircraft)
        {
            throw new NotImplementedException("issue 11");
        }

        public void UpdateAircraftNavLights(Aircraft aircraft, bool on)
        {
            throw new NotImplementedException("issue 11");
        }

        public void UpdateAircraftBeaconLights(Aircraft aircraft, bool on)
        {
            throw new NotImplementedException("issue 11");
        }

        public void UpdateAircraftStrobeLights(Aircraft aircraft, bool on)
        {
            throw new NotImplementedException("issue 11");
        }

        public void UpdateAircraftTaxiLights(Aircraft aircraft, bool on)
        {
            throw new NotImplementedException("issue 11");
        }
    }
}
