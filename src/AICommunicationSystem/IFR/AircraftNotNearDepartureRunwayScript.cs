/*
 * Builds a single ATC part that names the assigned runway and asks for a ready call at it. The
 * wording is "holding short" for FAA phraseology and "at the holding point" otherwise. There is no
 * pilot part, so no readback is awaited and the script completes once the call has been spoken.
 */
namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Tells an aircraft calling ready that it is not at its departure runway.
    /// </summary>
    public class AircraftNotNearDepartureRunwayScript : ScriptGenerator
    {
        public AircraftNotNearDepartureRunwayScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);
            TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(TargetAircraft.AircraftStateFlags.assignedRunway, ControllerAI.Region);
            // Only FAA phraseology uses "holding short"; every other region gets the holding-point
            // wording.
            string holdPoint = ControllerAI.Region == Phraseology.FAA ? "holding short runway" : "at the holding point runway";

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                $"{callsignText}, {ControllerAI.CommDetails.commName}, you are not at runway {tsRunway.text}, report ready when {holdPoint} {tsRunway.text}.",
                $"{callsignSpoken}, {ControllerAI.CommDetails.commName}, you are not at runway {tsRunway.speak}, report ready when {holdPoint} {tsRunway.speak}.");
            return script;
        }
    }
}
