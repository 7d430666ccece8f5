using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{
    /// <summary>
    /// A controller behaviour, evaluated every duty cycle by ControllerAI.
    /// </summary>
    public abstract class AITaskBase : ScriptableObject
    {
        [SerializeField] private float dutyCycle = 1f;

        /// <summary>
        /// The VFR regions the task runs in; empty means every region.
        /// </summary>
        [SerializeField] private List<ControllerAI.AIRegion> vfrRegions = new();

        public float DutyCycle => dutyCycle;

        public abstract (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy);

        public virtual List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData) => null;

        public bool ValidateRegion(ControllerAI atcAI, ControllerAI.AIRegion region) =>
            vfrRegions.Count == 0 || vfrRegions.Contains(region);
    }
}
