/*
 * Base for a VFR go-around. Generation builds the traffic clause, decides whether to request a
 * traffic-in-sight report and, if so, flags that the report is awaited. It then leaves the
 * wording, along with the circuit direction, to the derived builder. Completion checks the
 * readback for traffic in sight, marks the go-around, resets the circuit state for re-entry and
 * refreshes the aircraft's actions unconditionally.
 */
using System;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    // Go-around instruction for a VFR pilot.
    // On delivery, flags isVfrGoAround = true and resets the circuit state for re-entry.
    public abstract class VFR_GoAroundScriptBase : ScriptGenerator
    {
        protected string circuitDirection;
        protected string trafficInfo;
        protected CommonData commonData;
        protected string trafficClause;
        protected string reportTraffic;

        protected abstract void BuildGoAroundCommunication(Script script);

        protected VFR_GoAroundScriptBase(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string circuitDirection, string trafficInfo = "")
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.circuitDirection = circuitDirection;
            this.trafficInfo = trafficInfo;
        }

        public override Script GenerateScript()
        {
            commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);
            trafficClause = string.IsNullOrEmpty(trafficInfo) ? "" : ", " + trafficInfo;
            // Three phrases suppress the request: "on the runway", "departing the runway" and
            // "caution wake". For example, "traffic departing the runway" adds nothing, while
            // "traffic on downwind" adds " Report traffic in sight.".
            bool shouldReportTraffic = !string.IsNullOrEmpty(trafficInfo)
                && !trafficInfo.Contains("on the runway")
                && !trafficInfo.Contains("departing the runway")
                // Wake warnings already carry their own report directive, so it is not appended again.
                && !trafficInfo.Contains("caution wake");
            reportTraffic = shouldReportTraffic ? " Report traffic in sight." : "";
            if (shouldReportTraffic)
                TargetAircraft.AircraftStateFlags.awaitingTrafficInSightReport = true;
            BuildGoAroundCommunication(script);
            return script;
        }

        public override void OnScriptComplete()
        {
            Debug.Log($"[VFR - Debug] GoAround complete: {TargetAircraft.AircraftData.CallsignText}, dir={circuitDirection}");
            // The readback check runs before the go-around flag is set and the circuit state is
            // reset.
            ScriptCommon.CheckTrafficInSightInReadback(TargetAircraft, ControllerAI.CommonData);
            var flags = TargetAircraft.AircraftStateFlags;
            flags.isVfrGoAround = true;
            flags.ResetForCircuitReEntry();
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
