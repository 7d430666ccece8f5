
/*
 * Tells an arrival how to leave the last waypoint of its assigned arrival procedure, using the
 * custom vector stored in its state flags. The vector's direction picks the turn words, and its
 * heading gives the heading phrase. The formatted heading is the readback keyword.
 */
namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Vectors an aircraft leaving the arrival to join the approach.
    /// </summary>
    public class LeavingStarInstructionScript : ScriptGenerator
    {
        public LeavingStarInstructionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            VectorInstructions.VectorInstruction vector = TargetAircraft.AircraftStateFlags.customVectorInstruction;
            Waypoint lastStar = TargetAircraft.FlightPlan.assignedStar.ReturnLastWaypointInProcedure();
            // Left gives 'turn left ', Right gives 'turn right ', and any other value gives 'fly
            // '. The trailing space lets the heading follow directly, e.g. 'after FIX turn left
            // HEADING'.
            string turn = vector.VectorLR == PositionUtilities.LeftRight.Left ? "turn left " : vector.VectorLR == PositionUtilities.LeftRight.Right ? "turn right " : "fly ";
            TextSpeakPhrase h = ReturnHeadingPhrase(vector.VectorHeading);
            TextSpeakPhrase instruction = new TextSpeakPhrase($"after {lastStar.nameId} {turn}{h.text}, vectors for the approach", $"after {lastStar.nameSpoken} {turn}{h.speak}, vectors for the approach");
            return NewInstruction(instruction, new TextSpeakPhrase($"After {lastStar.nameId} {turn}{h.text}", $"after {lastStar.nameSpoken} {turn}{h.speak}"), vector.VectorHeadingFormatted, KeywordParseRule.NumericExact);
        }
    }
}
