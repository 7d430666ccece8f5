using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Shared flow for a VFR join request: an optional callsign check, the region's opening call,
    /// the pilot's position report (distance, direction and altitude from the closest airport),
    /// then what follows the report.
    /// </summary>
    public abstract class VFR_RequestJoinScriptBase : ScriptGenerator
    {
        private bool skipCallsignCheck;

        protected abstract TextSpeakPhrase GetCallsignVerificationPhrase();
        protected abstract void BuildInitialATCCommunication(Script script);
        protected abstract void BuildPilotPositionReport(Script script, CommonData commonData, Airport currentAirport, int distanceMiles, string direction, int altitude);
        protected abstract void BuildAfterPositionReport(Script script, CommonData commonData);

        protected VFR_RequestJoinScriptBase(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsignCheck = false)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.skipCallsignCheck = skipCallsignCheck;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            if (TargetAircraft.IsPlayer && !skipCallsignCheck)
            {
                EvaluatorCommunication evaluatorCommunication = script.NewEvaluatorCommunication(true);
                skipCallsignCheck = true;
                evaluatorCommunication.pushScriptOnStart = new GenericVerifyCallsignEvaluatorScript(
                    TargetAircraft, ControllerAI, IsProxy, this, GetCallsignVerificationPhrase());
            }

            BuildInitialATCCommunication(script);

            // Distance in whole miles, the compass point of the aircraft seen from the field, and
            // the altitude to the nearest hundred feet.
            Airport currentAirport = TargetAircraft.ReturnClosestAirport();
            WorldCoordinate aircraftCoord = TargetAircraft.WorldPosition.worldCoord;
            int distanceMiles = Mathf.RoundToInt(TransformUtilities.WorldCoordDistanceMilesFloat(currentAirport.WorldCoord, aircraftCoord));
            string direction = StringUtilities.GetCompassDirectionCardinal(TransformUtilities.WorldCoordBearingBetween(currentAirport.WorldCoord, aircraftCoord));
            int altitude = Mathf.RoundToInt(TargetAircraft.AircraftData.Altitude / 100f) * 100;

            BuildPilotPositionReport(script, commonData, currentAirport, distanceMiles, direction, altitude);
            BuildAfterPositionReport(script, commonData);
            return script;
        }

        /// <summary>
        /// Straight-in when the aircraft is within 30 degrees of the extended final; in the UK an
        /// aircraft on the dead side joins overhead; otherwise downwind.
        /// </summary>
        public static VFRJoinType DetermineBestJoinType(Aircraft aircraft, Airport airport, ControllerAI controllerAI)
        {
            string runwayId = aircraft.AircraftStateFlags.assignedRunway;
            if (airport == null || string.IsNullOrEmpty(runwayId) || !airport.runwaysById.TryGetValue(runwayId, out RunwayDetails runway))
                return VFRJoinType.Downwind;

            float runwayBearing = (float)runway.magneticBearingDegrees;
            float bearingFromField = TransformUtilities.WorldCoordBearingBetween(airport.WorldCoord, aircraft.WorldPosition.worldCoord);
            if (Mathf.Abs(Mathf.DeltaAngle(runwayBearing + 180f, bearingFromField)) <= 30f)
                return VFRJoinType.StraightIn;

            bool circuitOnRight = ResolveJoinDirection(aircraft, airport, runwayId) == "right";
            bool aircraftOnRight = Mathf.DeltaAngle(runwayBearing, bearingFromField) > 0f;
            if (controllerAI.VFRAIRegion == ControllerAI.AIRegion.UK && circuitOnRight != aircraftOnRight)
                return VFRJoinType.Overhead;

            return VFRJoinType.Downwind;
        }

        /// <summary>
        /// The pilot's override direction if one is set, otherwise the runway's circuit direction.
        /// </summary>
        public static string ResolveJoinDirection(Aircraft aircraft, Airport airport, string runwayId)
        {
            string overrideDirection = aircraft.AircraftStateFlags.overrideCircuitDirection;
            return string.IsNullOrEmpty(overrideDirection) ? airport.GetCircuitDirection(runwayId) : overrideDirection;
        }
    }
}
