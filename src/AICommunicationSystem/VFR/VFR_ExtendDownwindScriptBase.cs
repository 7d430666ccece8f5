/*
 * Base for telling a VFR pilot to extend downwind. Generation builds the traffic clause, decides
 * whether to add a traffic-in-sight report request and, if so, flags that the report is awaited,
 * then leaves the rest to the derived builder. Completion marks the aircraft as extending
 * downwind, not orbiting and under a circuit hold, then checks the readback for traffic in sight.
 */
using System;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    // Directive: pilot keeps flying straight downwind with a wider gap.
    // Sets isExtendingDownwind = true when the script is delivered.
    // Optionally includes a "Report traffic in sight." directive appended before the readback.
    public abstract class VFR_ExtendDownwindScriptBase : ScriptGenerator
    {
        protected string trafficInfo;
        protected CommonData commonData;
        protected string trafficClause;
        protected string reportTraffic;

        protected abstract void BuildExtendDownwindCommunication(Script script);

        protected VFR_ExtendDownwindScriptBase(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string trafficInfo = "")
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.trafficInfo = trafficInfo;
        }

        public override Script GenerateScript()
        {
            commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);
            trafficClause = string.IsNullOrEmpty(trafficInfo) ? "" : ", " + trafficInfo;
            // Traffic described as "on the runway" gets no report request. For example, "traffic
            // on the runway" gives an empty reportTraffic, while "traffic on final" gives " Report
            // traffic in sight.".
            bool shouldReportTraffic = !string.IsNullOrEmpty(trafficInfo) && !trafficInfo.Contains("on the runway");
            reportTraffic = shouldReportTraffic ? " Report traffic in sight." : "";
            if (shouldReportTraffic)
                TargetAircraft.AircraftStateFlags.awaitingTrafficInSightReport = true;
            BuildExtendDownwindCommunication(script);
            return script;
        }

        public override void OnScriptComplete()
        {
            Debug.Log($"[VFR - Debug] ExtendDownwind complete: {TargetAircraft.AircraftData.CallsignText}");
            TargetAircraft.AircraftStateFlags.isExtendingDownwind = true;
            TargetAircraft.AircraftStateFlags.isOrbiting = false;
            TargetAircraft.AircraftStateFlags.hasCircuitHoldInstruction = true;
            ScriptCommon.CheckTrafficInSightInReadback(TargetAircraft, ControllerAI.CommonData);
            // Actions are refreshed only when the flag is still set after the readback check.
            if (TargetAircraft.AircraftStateFlags.awaitingTrafficInSightReport)
                ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
