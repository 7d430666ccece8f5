/*
 * Base for a VFR orbit instruction. Generation builds the traffic clause, decides whether to
 * request a traffic-in-sight report and, if so, flags that the report is awaited. It then leaves
 * the rest, along with the orbit direction, to the derived builder. Completion puts the aircraft
 * in an orbit under a circuit hold, clears any downwind extension, and refreshes actions only
 * while a traffic report is still awaited.
 */
using System;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    // Directive: pilot circles (orbits) in their current position and waits.
    // Optionally includes a "Report traffic in sight." directive appended before the readback.
    // Sets isOrbiting = true when the script is delivered.
    public abstract class VFR_OrbitScriptBase : ScriptGenerator
    {
        protected string orbitDirection;
        protected string trafficInfo;
        protected CommonData commonData;
        protected string trafficClause;
        protected string reportTraffic;

        protected abstract void BuildOrbitCommunication(Script script);

        protected VFR_OrbitScriptBase(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string orbitDirection, string trafficInfo = "")
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.orbitDirection = orbitDirection;
            this.trafficInfo = trafficInfo;
        }

        public override Script GenerateScript()
        {
            commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);
            trafficClause = string.IsNullOrEmpty(trafficInfo) ? "" : ", " + trafficInfo;
            // Only traffic described as "on the runway" suppresses the request here; unlike the
            // go-around base, "departing the runway" and wake cautions still get it.
            bool shouldReportTraffic = !string.IsNullOrEmpty(trafficInfo) && !trafficInfo.Contains("on the runway");
            reportTraffic = shouldReportTraffic ? " Report traffic in sight." : "";
            if (shouldReportTraffic)
                TargetAircraft.AircraftStateFlags.awaitingTrafficInSightReport = true;
            BuildOrbitCommunication(script);
            return script;
        }

        public override void OnScriptComplete()
        {
            Debug.Log($"[VFR - Debug] Orbit complete: {TargetAircraft.AircraftData.CallsignText}, dir={orbitDirection}");
            TargetAircraft.AircraftStateFlags.isOrbiting = true;
            // Orbit and downwind extension are kept apart: this completion clears the extension
            // flag, and the extend-downwind completion clears the orbit flag.
            TargetAircraft.AircraftStateFlags.isExtendingDownwind = false;
            TargetAircraft.AircraftStateFlags.hasCircuitHoldInstruction = true;
            // An orbit begun on the downwind leg is also marked as awaiting departure from that
            // leg; an orbit begun on any other leg leaves that flag as it was.
            if (TargetAircraft.AircraftStateFlags.lastKnownCircuitLeg == CircuitLeg.Downwind)
                TargetAircraft.AircraftStateFlags.orbitAwaitingLegDeparture = true;
            ScriptCommon.CheckTrafficInSightInReadback(TargetAircraft, ControllerAI.CommonData);
            if (TargetAircraft.AircraftStateFlags.awaitingTrafficInSightReport)
                ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
