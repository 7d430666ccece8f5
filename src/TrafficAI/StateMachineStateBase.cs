using System.Collections.Generic;
using System.Linq;

namespace TrafficAI
{
    /// <summary>
    /// A top state that runs its own substates; the subclass forwards OnTick/OnExit to currentSubstate.
    /// </summary>
    public abstract class StateMachineStateBase : TrafficLogicTopStateBase, IStateMachine
    {
        protected readonly List<TrafficLogicStateBase> subStates = new List<TrafficLogicStateBase>();
        protected TrafficLogicStateBase currentSubstate;

        public string SubstateName => currentSubstate?.GetType().Name;

        protected StateMachineStateBase(TrafficLogicController logicController) : base(logicController)
        {
        }

        public void PushSubstate<T>() where T : TrafficLogicStateBase
        {
            currentSubstate?.OnExit();
            currentSubstate = subStates.OfType<T>().First();
            currentSubstate.OnEnter();
        }

        /// <summary>
        /// Forgets the substate once the top state has exited, so a new entry does not exit it twice.
        /// </summary>
        public void ClearSubstate()
        {
            currentSubstate = null;
        }
    }
}
