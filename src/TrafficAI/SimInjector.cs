/*
 * Bridges the program's traffic to the simulator through the SimConnect wrapper held by the
 * ServerCommunicator singleton. Aircraft are created once and tracked by sim object id, then
 * Update repositions and animates them every frame until they are removed or their Unity object is
 * destroyed. Tugs and other objects use the same create, move and remove calls but are not
 * tracked. Phase changes go out as named object states, while flaps, spoilers, engines and lights
 * go to a per-aircraft NativeTrafficAnimator. Every call does nothing when no wrapper exists.
 */
using System;
using System.Collections.Generic;
using AICommunicationSystem;
using UnityEngine;

namespace TrafficAI
{
    /// <summary>
    /// Creates, moves and removes traffic and tug objects in the simulator and sends them their
    /// control and light commands.
    /// </summary>
    public class SimInjector : MonoBehaviour
    {
        private const float flapsTakeoffPercent = 25f;

        [SerializeField] private CommonData commonData;

        /// <summary>
        /// Both dictionaries are keyed by sim object id and filled and emptied together, so Update
        /// can index animators for any id in injected.
        /// </summary>
        private readonly Dictionary<int, Aircraft> injected = new Dictionary<int, Aircraft>();
        private readonly Dictionary<int, NativeTrafficAnimator> animators = new Dictionary<int, NativeTrafficAnimator>();

        /// <summary>
        /// This is null when no ServerCommunicator exists, and that null is what makes every ?.
        /// call below skip silently.
        /// </summary>
        private static SimConnectBindingWrapper Wrapper => Singleton<ServerCommunicator>.exists ? Singleton<ServerCommunicator>.main.simConnectBindingWrapper : null;

        public void TryInjectAircraftFromFeeder(Aircraft aircraft, bool simIs2024, Action<int> onInjected = null)
        {
            AircraftData data = aircraft.AircraftData;
            // Aircraft already in the sim are skipped, so repeated calls never create a second
            // object.
            if (data.InSim || Wrapper == null) return;
            // The livery is only passed when simIs2024 is set; otherwise the title alone selects
            // the model.
            int id = Wrapper.CreateObject(data.TrafficTitle, simIs2024 ? data.TrafficLivery : null, aircraft.WorldPosition.worldCoord, data.Altitude, data.HeadingTrue, data.IsOnGround);
            // A non-positive id counts as failure: the aircraft stays out of InSim and untracked,
            // and onInjected is not called.
            if (id <= 0)
            {
                EventLogger.Log($"[SimInjector] {aircraft.FlightPlan.planCallsign} could not be created as {data.TrafficTitle}");
                return;
            }
            data.SetSimObjectId(id);
            data.SetInSim(true);
            injected[id] = aircraft;
            animators[id] = new NativeTrafficAnimator { OwnerCallsign = aircraft.FlightPlan.planCallsign, TaxiUsesLandingLight = data.TaxiUsesLandingLight };
            EventLogger.Log($"[SimInjector] {aircraft.FlightPlan.planCallsign} injected as #{id} {data.TrafficTitle}");
            onInjected?.Invoke(id);
        }

        public void UpdateAircraft(int simObjectId, Aircraft aircraft, bool isParked = false)
        {
            AircraftData data = aircraft.AircraftData;
            // Passing isParked forces the on-ground flag even when the data says airborne.
            Wrapper?.SetObjectPosition(simObjectId, aircraft.WorldPosition.worldCoord, data.Altitude, data.HeadingTrue, isParked || data.IsOnGround);
        }

        /// <summary>
        /// This also drops tracking, so Update stops moving the object. The aircraft's InSim flag
        /// is not cleared here.
        /// </summary>
        public void RemoveAircraft(int simObjectId)
        {
            Wrapper?.RemoveObject(simObjectId);
            injected.Remove(simObjectId);
            animators.Remove(simObjectId);
        }

        public void InjectTug(PushbackTugController tug)
        {
            if (Wrapper == null) return;
            WorldCoordinate coord = TransformUtilities.InverseTransformCoord(tug.transform.position, commonData.PlayerData);
            // The tug's local position is converted back to a world coordinate relative to the
            // player. The tug stores whatever id the wrapper returns.
            tug.UpdateTugObjectId(Wrapper.CreateObject("Tug " + tug.tugModel, null, coord, 0f, PositionUtilities.ReturnHeadingFromVector(tug.transform.forward), true));
        }

        public void UpdateObject(int objectId, WorldCoordinate worldCoord, float headingTrue)
        {
            Wrapper?.SetObjectPosition(objectId, worldCoord, 0f, headingTrue, true);
        }

        public void RemoveObject(int objectId)
        {
            Wrapper?.RemoveObject(objectId);
        }

        public void TriggerControlCheck(int simObjectId)
        {
            Wrapper?.SetObjectState(simObjectId, "control check");
        }

        public void AircraftForceAlt(int simObjectId, float altitude)
        {
            Wrapper?.SetObjectState(simObjectId, "force altitude " + altitude);
        }

        public void AircraftFlapsSet(Aircraft aircraft) => Animator(aircraft)?.SetFlapsTarget(flapsTakeoffPercent);

        public void AircraftFlapsRetract(Aircraft aircraft) => Animator(aircraft)?.SetFlapsTarget(0f);

        public void AircraftSpoilersOff(Aircraft aircraft) => Animator(aircraft)?.SetSpoilersTarget(0f);

        public void AircraftSpoilersOn(Aircraft aircraft) => Animator(aircraft)?.SetSpoilersTarget(100f);

        public void AircraftToPushbackState(Aircraft aircraft)
        {
            SetState(aircraft, "pushback");
            Animator(aircraft)?.SetBeaconLight(true);
        }

        public void AircraftToTaxiState(Aircraft aircraft)
        {
            SetState(aircraft, "taxi");
            SetEngines(aircraft, 25f, 65f, 0f);
            UpdateAircraftTaxiLights(aircraft, true);
        }

        public void AircraftToLineUpState(Aircraft aircraft)
        {
            SetState(aircraft, "line up");
            NativeTrafficAnimator animator = Animator(aircraft);
            animator?.SetLandingLight(true);
            animator?.SetStrobeLight(true);
        }

        /// <summary>
        /// The same n1, n2 and throttle values go to all four engine slots. For example, the taxi
        /// state sends n1 25, n2 65 and zero throttle.
        /// </summary>
        public void SetEngines(Aircraft aircraft, float n1, float n2, float throttle) => Animator(aircraft)?.SetEngineState(n1, n1, n1, n1, n2, n2, n2, n2, throttle, throttle, throttle, throttle);

        public void UpdateAircraftNavLights(Aircraft aircraft, bool on) => Animator(aircraft)?.SetNavLight(on);

        public void UpdateAircraftBeaconLights(Aircraft aircraft, bool on) => Animator(aircraft)?.SetBeaconLight(on);

        public void UpdateAircraftStrobeLights(Aircraft aircraft, bool on) => Animator(aircraft)?.SetStrobeLight(on);

        public void UpdateAircraftTaxiLights(Aircraft aircraft, bool on) => Animator(aircraft)?.SetTaxiLight(on);

        private void SetState(Aircraft aircraft, string state)
        {
            // State strings are only sent for aircraft already in the sim. Animator calls need no
            // such check because Animator returns null for untracked ids.
            if (aircraft.AircraftData.InSim) Wrapper?.SetObjectState(aircraft.AircraftData.SimObjectId, state);
        }

        private NativeTrafficAnimator Animator(Aircraft aircraft)
        {
            return animators.TryGetValue(aircraft.AircraftData.SimObjectId, out NativeTrafficAnimator animator) ? animator : null;
        }

        // Each frame the injected aircraft are moved to where the program has them and their animation state is pushed.
        private void Update()
        {
            // The loop runs over a copy because RemoveAircraft changes injected during the loop.
            foreach (KeyValuePair<int, Aircraft> pair in new List<KeyValuePair<int, Aircraft>>(injected))
            {
                // Unity's bool conversion is false for a destroyed Aircraft, so its sim object is
                // removed and its tracking dropped.
                if (!pair.Value)
                {
                    RemoveAircraft(pair.Key);
                    continue;
                }
                UpdateAircraft(pair.Key, pair.Value);
                animators[pair.Key].Tick(Time.deltaTime, pair.Key, Wrapper);
            }
        }
    }
}
