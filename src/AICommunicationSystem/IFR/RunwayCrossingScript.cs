/*
 * Builds the clearance for an aircraft to cross the first runway on its taxi route's hold-short
 * list. The controller names the runway, and the pilot's readback must contain it. Once the script
 * completes, that hold short is removed and the aircraft stops waiting to cross. GenerateScript
 * must run before OnScriptComplete because it chooses the entry that is removed.
 */
namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Clears an aircraft to cross the runway it holds short of.
    /// </summary>
    public class RunwayCrossingScript : ScriptGenerator
    {
        /// <summary>
        /// Kept from GenerateScript so that OnScriptComplete removes the same entry that was
        /// cleared.
        /// </summary>
        private RunwayHoldShort holdShort;

        public RunwayCrossingScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);
            // The nearest hold short is the first entry, so the list must not be empty when this
            // script is generated.
            holdShort = TargetAircraft.TaxiReadback.runwayHoldShorts[0];
            TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(holdShort.RunwayIdentifier, ControllerAI.Region);

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, cross runway {tsRunway.text}.", $"{callsignSpoken}, cross runway {tsRunway.speak}.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Cross Runway", tsRunway.text);
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, ControllerAI.CommonData, ScriptCommon.readback, true);
            action.transmission.NewPhrase($"Cross runway {tsRunway.text}, {callsignText}.", $"Cross runway {tsRunway.speak}, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator();
            // The readback must contain the runway's spoken form; a null form becomes an empty
            // keyword.
            evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact);
            evaluator.atcResponse.NewPhrase($"cross runway {tsRunway.text}", $"cross runway {tsRunway.speak}");
            return script;
        }

        /// <summary>
        /// The crossing is read back: its hold short is no longer ahead of the aircraft.
        /// </summary>
        public override void OnScriptComplete()
        {
            // Removing the entry makes the next hold short, if there is one, the first in the list
            // for the next crossing.
            TargetAircraft.TaxiReadback.runwayHoldShorts.Remove(holdShort);
            TargetAircraft.AircraftStateFlags.isWaitingRunwayCrossing = false;
        }
    }
}
