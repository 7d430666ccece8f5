/*
 * Hands an aircraft to the tower: the destination's tower for arrivals, otherwise the tower of the
 * controller's own airport. It looks up the tower unit and the spoken frequency for the assigned
 * runway and phrases a contact instruction keyed on the frequency text. On completion it marks the
 * aircraft as handed off to the tower and retunes its radio.
 */
using System;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Hands an aircraft over to the tower.
    /// </summary>
    public class GenericTowerHandoffScript : ScriptGenerator
    {
        private bool isArrival;

        public GenericTowerHandoffScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool isArrival) : base(targetAircraft, controllerAI, isProxy)
        {
            this.isArrival = isArrival;
        }

        public override Script GenerateScript()
        {
            // Departures pass isArrival false, e.g. the ground-to-tower task, and get
            // ControllerAI.Airport.
            Airport airport = isArrival ? TargetAircraft.ReturnDestAirport() : ControllerAI.Airport;
            string runway = TargetAircraft.AircraftStateFlags.assignedRunway;
            CommDetails tower = airport.ReturnCommDetailsByFrequency(Frequency.Tower, runway);
            TextSpeakPhrase frequency = StringUtilities.ReturnTextSpeakFrequencyByAirport(airport.icaoId, Frequency.Tower, ControllerAI.Region, ControllerAI.CommonData, runway);
            Script script = NewInstruction(new TextSpeakPhrase($"contact {tower.commName} {frequency.text}", $"contact {tower.commName} {frequency.speak}"),
                new TextSpeakPhrase($"{tower.commName} {frequency.text}", $"{tower.commName} {frequency.speak}"), frequency.text, KeywordParseRule.RadioExact);
            atcComm.infoBoxItemData.NewInfoBoxItem(tower.commNameTitle, frequency.text);
            script.SetOnScriptComplete(() =>
            {
                // handedOffTower is set only once the exchange finishes, not when the script is
                // built; the frequency tuned is the commValue captured at build time.
                TargetAircraft.AircraftStateFlags.handedOffTower = true;
                ControllerAI.TryAutoTuneRadio(TargetAircraft, tower.commValue);
            });
            return script;
        }
    }
}
