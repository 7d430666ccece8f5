/*
 * Asks an aircraft to report the field in sight and gives the airport's compass direction and its
 * distance in whole miles. It raises waitingCallFieldInSight on the aircraft's flags as soon as
 * the script is generated.
 */
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Asks an aircraft on a visual approach to report the field in sight.
    /// </summary>
    public class TraconReportFieldInSightScript : ScriptGenerator
    {
        public TraconReportFieldInSightScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            // The flag is set at generation, before any readback or completion.
            TargetAircraft.AircraftStateFlags.waitingCallFieldInSight = true;
            Airport destAirport = TargetAircraft.ReturnDestAirport();
            // Distance runs from the aircraft's world coordinate to the airport's and is rounded
            // to the nearest mile, so 7.5 says 8.
            int miles = Mathf.RoundToInt(TransformUtilities.WorldCoordDistanceMilesFloat(TargetAircraft.WorldPosition.worldCoord, destAirport.WorldCoord));
            // The direction comes from the bearing between the assigned runway's start position
            // and the aircraft. It assumes assignedRunway is present in the destination's
            // runwaysById.
            string cardinal = StringUtilities.GetCompassDirectionCardinal(PositionUtilities.ReturnBearingToPosition(destAirport.runwaysById[TargetAircraft.AircraftStateFlags.assignedRunway].ReturnStartPos(ControllerAI.CommonData.PlayerData, false), TargetAircraft.WorldPosition.Position));
            // The display shows digits and speech uses number words; the "Wilco" readback is
            // passed with no keyword.
            return NewInstruction(new TextSpeakPhrase($"airport is {cardinal} of you, {miles} miles, report the field in sight", $"airport is {cardinal} of you, {StringUtilities.NumberToWords(miles)} miles, report the field in sight"),
                new TextSpeakPhrase("Wilco"));
        }
    }
}
