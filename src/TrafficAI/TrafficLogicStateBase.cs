/*
 * Each traffic state keeps the logic controller it was built with and reaches the aircraft, flags,
 * transform, name and current airport through it. The OnEnter, OnTick and OnExit hooks do nothing
 * unless a subclass overrides them.
 */
using UnityEngine;

namespace TrafficAI
{
    /// <summary>
    /// Base of every traffic state; gives the states short access to the aircraft they drive.
    /// </summary>
    public abstract class TrafficLogicStateBase
    {
        protected readonly TrafficLogicController logicController;

        protected TrafficLogicStateBase(TrafficLogicController logicController)
        {
            this.logicController = logicController;
        }

        /// <summary>
        /// These are read through the controller on every access, so a state always sees the
        /// aircraft and airport the controller holds at that moment.
        /// </summary>
        protected Aircraft aircraft => logicController.Aircraft;
        protected AircraftStateFlags Flags => aircraft.AircraftStateFlags;
        protected Transform transform => aircraft.transform;
        protected Airport CurrentAirport => logicController.CurrentAirport;
        protected string name => aircraft.name;

        public virtual void OnEnter()
        {
        }

        public virtual void OnTick()
        {
        }

        public virtual void OnExit()
        {
        }
    }
}
