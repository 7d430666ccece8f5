using UnityEngine;

namespace TrafficAI
{
    /// <summary>
    /// State of takeoff sequence for holding aircraft on runway with MEC/TOGA power.
    /// </summary>
    public class ThrottleUpHoldState : TrafficLogicStateBase
    {
        private float togaStartTime;
        private IStateMachine parentStateMachine;
        private TrafficSplineController SplineController => logicController.SplineController;

        /// <summary>
        /// Initializes a new instance of the <see cref="ThrottleUpHoldState"/> class.
        /// </summary>
        /// <param name="parentStateMachine">The parent state machine that is the context, expected to be a substate of <see cref="TrafficTakeoffState"/>.</param>
        /// <param name="logicController">The flight logic.</param>
        public ThrottleUpHoldState(IStateMachine parentStateMachine, TrafficLogicController logicController) : base(logicController)
        {
            this.parentStateMachine = parentStateMachine;
        }

        public override void OnEnter()
        {
            togaStartTime = Time.time;
        }

        public override void OnTick()
        {
            SplineController.OnTickThrottleUp();
            
            // calculate throttle around MEC power around time configuration
            // use takeoff profile for TOGA to altitude values
            var captureProfile = logicController.TaxiProfile;
            var maxDuration = captureProfile.TogaPowerDuration;
            // A fraction of the TOGA duration; for example, 3 s into a 6 s duration gives 0.5. It
            // passes 1 before the move to the roll.
            var completion = (Time.time - togaStartTime) / maxDuration;
            var togaInterp = captureProfile.TogaPowerUpCurve.Evaluate(completion);
            logicController.VelocityController.SetThrottleNormalized(togaInterp);
            logicController.VelocityController.CalculateTakeoffTogaNodals();
            
            // The roll starts once the full configured duration has passed.
            if (Time.time - togaStartTime > maxDuration)
            {
                parentStateMachine.PushSubstate<TakeoffRollState>();
            }
        }

        public override void OnExit()
        {
            SplineController.DestroySpline();
        }
    }
}
