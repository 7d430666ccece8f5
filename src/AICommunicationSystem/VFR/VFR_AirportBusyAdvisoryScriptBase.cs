/*
 * Base for advisories that keep a VFR aircraft circling. It caches the common data and lets the
 * derived class build the communication. On completion it only logs and asks the controller to
 * refresh the aircraft's actions, leaving every aircraft flag as it was.
 */
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    // Tells the pilot to continue circling to keep clear.
    public abstract class VFR_AirportBusyAdvisoryScriptBase : ScriptGenerator
    {
        protected CommonData commonData;

        protected abstract void BuildAdvisoryCommunication(Script script);

        protected VFR_AirportBusyAdvisoryScriptBase(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy) { }

        public override Script GenerateScript()
        {
            // Cached before the builder runs, so derived builders can read commonData.
            commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);
            BuildAdvisoryCommunication(script);
            return script;
        }

        public override void OnScriptComplete()
        {
            Debug.Log($"[VFR - Debug] AirportBusyAdvisory complete: {TargetAircraft.AircraftData.CallsignText}, orbit continues");
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
