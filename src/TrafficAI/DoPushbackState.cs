/*
 * Pushes a traffic aircraft back along its pushback spline with the tug held at the nose wheel.
 * When the path ends, or if there is none, it removes the tug and starts the engines in timed
 * steps, updating the shared pushback state. After a fixed time it hands control back through
 * ConcludePushbackSubstate.
 */
using UnityEngine;

namespace TrafficAI
{
    /// <summary>
    /// State for pushing back along the pushback positions and starting engines; ends with ConcludePushbackSubstate.
    /// </summary>
    public class DoPushbackState : TrafficLogicStateBase
    {
        private const float pushbackSpeed = 1.5f;
        private const float engineStartSeconds = 8f;

        private readonly TrafficPushbackState trafficPushbackState;
        private float stoppedTime;

        public DoPushbackState(IStateMachine parentStateMachine, TrafficLogicController logicController, TrafficPushbackState trafficPushbackState) : base(logicController)
        {
            this.trafficPushbackState = trafficPushbackState;
        }

        public override void OnEnter()
        {
            trafficPushbackState.SetPushbackTime(Time.time);
            trafficPushbackState.SetStartPushbackFlag(true);
            trafficPushbackState.SetStateEngineIndex(0);
            // A negative stoppedTime means the push is still in progress; the first tick after the
            // path ends replaces it with that tick's time.
            stoppedTime = -1f;
        }

        public override void OnTick()
        {
            TrafficSplineController splineController = logicController.SplineController;
            PushbackTugController tug = logicController.PushbackTugController;
            if (splineController.SplinePath != null && splineController.SplineLerpT < 1f)
            {
                splineController.Move(pushbackSpeed, 0.5f);
                tug.transform.position = aircraft.FrontWheelPosition;
                tug.transform.forward = -transform.forward;
                return;
            }

            // Pushed back: the tug leaves and the engines start one after the other.
            if (stoppedTime < 0f)
            {
                stoppedTime = Time.time;
                tug.RemoveTug();
            }
            // Steps every 4 s (half of engineStartSeconds), capped at 2. Index 0 runs from 0 to 4
            // s, 1 from 4 to 8 s, and 2 from 8 s on. Index 0 equals the value set in OnEnter, so
            // the engines are first commanded at index 1.
            int engine = Mathf.Min(2, (int)((Time.time - stoppedTime) / (engineStartSeconds * 0.5f)));
            if (engine != trafficPushbackState.StartEngineIndex)
            {
                trafficPushbackState.SetStateEngineIndex(engine);
                // Sets 15 at index 1 and 25 at index 2, from 20 × index / 2 + 5.
                if (aircraft.AircraftData.InSim) aircraft.AircraftData.TrafficInjector.SetEngines(aircraft, 20f * engine / 2f + 5f, 60f, 0f);
            }
            // At 8 s the index reaches 2 and the engines are set on that same tick, just before
            // the state concludes.
            if (Time.time - stoppedTime < engineStartSeconds) return;
            trafficPushbackState.ConcludePushbackSubstate();
        }
    }
}
