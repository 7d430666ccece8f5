/*
 * Base for the instruction to call the base turn. Generation prepares a traffic clause, flags that
 * the report-final instruction was given, then hands the script to the derived builder. Completion
 * ends any downwind extension and refreshes the aircraft's actions.
 */
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    // Directive: pilot calls base turn.
    // Sets vfrHasReportFinalInstruction = true.
    public abstract class VFR_CallBaseTurnScriptBase : ScriptGenerator
    {
        protected string trafficInfo;
        protected CommonData commonData;
        protected string trafficClause;

        protected abstract void BuildBaseTurnCommunication(Script script);

        protected VFR_CallBaseTurnScriptBase(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string trafficInfo = "")
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.trafficInfo = trafficInfo;
        }

        public override Script GenerateScript()
        {
            commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);
            // A non-empty trafficInfo such as "traffic on base" becomes ", traffic on base"; null
            // or empty gives "".
            trafficClause = string.IsNullOrEmpty(trafficInfo) ? "" : ", " + trafficInfo;

            // Set during generation, before the builder runs, not on completion.
            TargetAircraft.AircraftStateFlags.vfrHasReportFinalInstruction = true;

            BuildBaseTurnCommunication(script);
            return script;
        }

        public override void OnScriptComplete()
        {
            Debug.Log($"[VFR - Debug] CallBaseTurn complete: {TargetAircraft.AircraftData.CallsignText}");
            TargetAircraft.AircraftStateFlags.isExtendingDownwind = false;
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
