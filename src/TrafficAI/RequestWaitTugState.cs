/*
 * Holds the aircraft for a fixed ten seconds while the pushback tug is placed at its nose wheel
 * facing the aircraft, then moves on to the push.
 */
using UnityEngine;

namespace TrafficAI
{
    /// <summary>
    /// State for waiting until the pushback tug is attached.
    /// </summary>
    public class RequestWaitTugState : TrafficLogicStateBase
    {
        private const float tugAttachSeconds = 10f;

        private readonly IStateMachine parentStateMachine;
        private float enterTime;

        public RequestWaitTugState(IStateMachine parentStateMachine, TrafficLogicController logicController, TrafficPushbackState trafficPushbackState) : base(logicController)
        {
            this.parentStateMachine = parentStateMachine;
        }

        public override void OnEnter()
        {
            // The timer uses Time.time, which is scaled game time, so the wait stretches with time
            // scale and does not run while the game is paused.
            enterTime = Time.time;
            PushbackTugController tug = logicController.PushbackTugController;
            tug.transform.position = aircraft.FrontWheelPosition;
            tug.transform.forward = -transform.forward;
            // The tug is moved on every entry but spawned only once, guarded by its flag.
            if (!tug.tugSpawnedFlag) tug.SpawnTug();
        }

        public override void OnTick()
        {
            if (Time.time - enterTime < tugAttachSeconds) return;
            parentStateMachine.PushSubstate<DoPushbackState>();
        }
    }
}
