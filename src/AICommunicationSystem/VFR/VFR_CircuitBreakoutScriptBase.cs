/*
 * Base for a circuit breakout instruction. Generation caches the common data and leaves the
 * wording, along with the stored breakout direction, to the derived builder. On completion the
 * circuit hold state is reset and the intentions-reported flag is cleared, so the aircraft again
 * counts as not having reported its circuit intentions. The controller then refreshes the
 * aircraft's actions.
 */
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    // Circuit breakout instruction to a VFR pilot. On completion the pilot's circuit
    // state is reset so the pilot re-enters on a fresh downwind.
    public abstract class VFR_CircuitBreakoutScriptBase : ScriptGenerator
    {
        /// <summary>
        /// Only stored here; the derived builder is the one that can put it into the wording.
        /// </summary>
        protected string breakoutDirection;
        protected CommonData commonData;

        protected abstract void BuildBreakoutCommunication(Script script);

        protected VFR_CircuitBreakoutScriptBase(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string breakoutDirection)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.breakoutDirection = breakoutDirection;
        }

        public override Script GenerateScript()
        {
            commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);
            BuildBreakoutCommunication(script);
            return script;
        }

        public override void OnScriptComplete()
        {
            Debug.Log($"[VFR - Debug] CircuitBreakout complete: {TargetAircraft.AircraftData.CallsignText}, resetting for fresh downwind");
            var flags = TargetAircraft.AircraftStateFlags;
            flags.ResetCircuitHoldState();
            flags.hasReportedCircuitIntentions = false;
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
