using System;
using UnityEngine;

namespace TrafficAI
{
    /// <summary>
    /// State for performing takeoff roll sequence - aircraft accelerates down runway to takeoff speed.
    /// </summary>
    public class TakeoffRollState : TrafficLogicStateBase
    {
        private bool splineReady;

        /// <summary>
        /// Initializes a new instance of the <see cref="TakeoffRollState"/> class.
        /// </summary>
        /// <param name="logicController">The flight logic.</param>
        public TakeoffRollState(TrafficLogicController logicController) : base(logicController)
        {
        }

        /// <summary>
        /// The flight spline is built over several frames by a coroutine; the roll waits until it
        /// arrives.
        /// </summary>
        public override void OnEnter()
        {
            splineReady = false;

            // Generate flight spline for after takeoff/flight state
            logicController.StartCoroutine(FlightSplineGenerator.GenerateFlightSplineCoroutine(
                aircraft,
                aircraft.AircraftData.SimPlaneAltitude > -1f
                    ? aircraft.AircraftData.SimPlaneAltitude
                    : aircraft.AircraftData.Altitude,
                false,
                new Action<FlightSplineGenerator.FlightSplineData>(splineData =>
                {
                    logicController.UpdateFlightSpline(splineData);
                    splineReady = true;
                })));
        }

        public override void OnTick()
        {
            // Without this wait, TakeOff would run before the new spline is in place.
            if (!splineReady)
            {
                return;
            }

            FlightController.TakeOff(
                aircraft,
                aircraft.AILogicController.FlightSpline);
        }
    }
}
