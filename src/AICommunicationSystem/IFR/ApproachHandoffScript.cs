/*
 * Builds the instruction that hands an arrival to the approach unit of destAirport for its
 * assigned runway. GenerateScript looks up that unit's comm details and its text and spoken
 * frequency. It then writes the controller phrase and the shorter readback and adds an info box
 * entry. The radio retune is deferred to a callback, so it only happens once the exchange has
 * finished.
 */
using System;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Hands an arrival over to the approach controller of its destination.
    /// </summary>
    public class ApproachHandoffScript : ScriptGenerator
    {
        private Airport destAirport;
        private bool isCommand;

        public ApproachHandoffScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, Airport destAirport, bool isCommand) : base(targetAircraft, controllerAI, isProxy)
        {
            this.destAirport = destAirport;
            this.isCommand = isCommand;
        }

        public override Script GenerateScript()
        {
            // The assigned runway goes to both lookups, so the unit name and the frequency text
            // come from the same runway-specific query.
            string runway = TargetAircraft.AircraftStateFlags.assignedRunway;
            CommDetails approach = destAirport.ReturnCommDetailsByFrequency(Frequency.Approach, runway);
            TextSpeakPhrase frequency = StringUtilities.ReturnTextSpeakFrequencyByAirport(destAirport.icaoId, Frequency.Approach, ControllerAI.Region, ControllerAI.CommonData, runway);
            Script script = NewInstruction(new TextSpeakPhrase($"contact {approach.commName} {frequency.text}", $"contact {approach.commName} {frequency.speak}"),
                new TextSpeakPhrase($"{approach.commName} {frequency.text}", $"{approach.commName} {frequency.speak}"), frequency.text, KeywordParseRule.RadioExact);
            atcComm.infoBoxItemData.NewInfoBoxItem(approach.commNameTitle, frequency.text);
            // The lambda captures approach, so the commValue found when the script was built is
            // the one tuned when the script completes.
            script.SetOnScriptComplete(() => ControllerAI.TryAutoTuneRadio(TargetAircraft, approach.commValue));
            return script;
        }
    }
}
