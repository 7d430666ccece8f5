/*
 * Hands a departure to the center unit found for its position, either as a voice instruction or as
 * a CPDLC message. GenerateScript and GenerateCpdlcScript both call ReturnCenter first, which
 * fills the shared center and frequency fields. OnScriptComplete reads those fields, so one of the
 * generators must have run before it does. On completion the center is stored in the aircraft's
 * state flags and the radio is retuned to it.
 */
using System;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Hands a departure over to the center controller.
    /// </summary>
    public class CenterHandoffScript : ScriptGenerator
    {
        public CenterHandoffScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        /// <summary>
        /// Left unset until ReturnCenter runs, and read again later by OnScriptComplete.
        /// </summary>
        private CommDetails center;
        private TextSpeakPhrase frequency;

        public override Script GenerateScript()
        {
            ReturnCenter();
            Script script = NewInstruction(new TextSpeakPhrase($"contact {center.commName} {frequency.text}", $"contact {center.commName} {frequency.speak}"),
                new TextSpeakPhrase($"{center.commName} {frequency.text}", $"{center.commName} {frequency.speak}"), frequency.text, KeywordParseRule.RadioExact);
            atcComm.infoBoxItemData.NewInfoBoxItem(center.commNameTitle, frequency.text);
            return script;
        }

        public override CPDLCSystem.CPDLCScript GenerateCpdlcScript()
        {
            ReturnCenter();
            CPDLCSystem.CPDLCScript script = new CPDLCSystem.CPDLCScript();
            // The unit name is upper-cased for the CPDLC text, e.g. a unit named 'Metro Center'
            // gives 'CONTACT METRO CENTER' followed by the frequency text. The header carries
            // ResponseRequired.WU.
            script.CPDLCMessagesInScript.Add(new CPDLCSystem.CPDLCMessage.Message(string.Empty, string.Empty, CPDLCSystem.CPDLCMessage.MESSAGE_TYPE.CPDLC,
                $"CONTACT {center.commName.ToUpper()} {frequency.text}", new CPDLCSystem.CPDLCHeader(string.Empty, CPDLCSystem.CPDLCHeader.ResponseRequired.WU)));
            return script;
        }

        public override void OnScriptComplete()
        {
            TargetAircraft.AircraftStateFlags.assignedCenter = center;
            ControllerAI.TryAutoTuneRadio(TargetAircraft, center.commValue);
        }

        private void ReturnCenter()
        {
            // The center comes from the OnReturnCenterByCoord callback given the aircraft, so a
            // later call after the aircraft has moved can return a different unit.
            center = ControllerAI.CommonData.OnReturnCenterByCoord.Invoke(TargetAircraft).CommDetails;
            frequency = StringUtilities.ReturnTextSpeakFrequencyByComm(center.commValue, ControllerAI.Region);
        }
    }
}
