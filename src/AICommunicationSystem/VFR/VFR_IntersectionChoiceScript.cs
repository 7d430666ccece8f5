/*
 * Tells the pilot which intersections are available for departing from the flight plan's runway,
 * or sends the aircraft to a full-length departure when there are none. GenerateScript builds a
 * single controller call and lists each intersection in both written and spoken form. In the
 * full-length case it also pushes the taxi-to-runway script. OnScriptComplete opens the
 * intersection menu only when there was something to choose from.
 */
using System.Collections.Generic;
using AICommunicationSystem.IFR;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Offers the intersections of the departure runway (the choice menu follows); with none, the
    /// aircraft is taxied for the full length.
    /// </summary>
    public class VFR_IntersectionChoiceScript : ScriptGenerator
    {
        /// <summary>
        /// Null or empty means no intersection departure is available; GenerateScript and
        /// OnScriptComplete both check for this.
        /// </summary>
        private List<IntersectionDeparturePoint> intersections;

        public VFR_IntersectionChoiceScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, List<IntersectionDeparturePoint> intersections)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.intersections = intersections;
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);
            // The runway comes from the flight plan's departure runway, not from the assigned
            // runway.
            TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(TargetAircraft.FlightPlan.planDepartRunway, ControllerAI.Region);
            atcComm = script.NewAtcCommunication(false);

            if (intersections == null || intersections.Count == 0)
            {
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, no intersection departure available, expect full length runway {tsRunway.text}.",
                    $"{callsignSpoken}, no intersection departure available, expect full length runway {tsRunway.speak}.");
                // The aircraft is marked as having taxi instructions and passed to the full-length
                // taxi script, which is pushed when the evaluator step starts.
                TargetAircraft.AircraftStateFlags.hasTaxiInstructions = true;
                EvaluatorCommunication evaluatorCommunication = script.NewEvaluatorCommunication(false);
                evaluatorCommunication.pushScriptOnStart = new TaxiToRunwayInstructionScript(TargetAircraft, ControllerAI, IsProxy, true);
                return script;
            }

            bool isFAA = ControllerAI.Region == Phraseology.FAA;
            List<string> written = new List<string>();
            List<string> spoken = new List<string>();
            foreach (IntersectionDeparturePoint point in intersections)
            {
                // Example: taxiway "B" with 4500 remaining feet gives "B, 4500 feet remaining"
                // under FAA phraseology and "B, TORA 4500 feet" otherwise; the spoken form uses
                // phonetic letters and the number in words.
                string length = isFAA ? $"{point.remainingFeet} feet remaining" : $"TORA {point.remainingFeet} feet";
                string lengthSpoken = (isFAA ? "" : "tora ") + StringUtilities.NumberToWords(point.remainingFeet) + " feet" + (isFAA ? " remaining" : "");
                written.Add($"{point.taxiwayIcao}, {length}");
                spoken.Add($"{WordConverter.ConvertLettersToPhonetic(point.taxiwayIcao)}, {lengthSpoken}");
                atcComm.infoBoxItemData.NewInfoBoxItem("Intersection " + point.taxiwayIcao, $"{point.remainingFeet} ft");
            }

            // Entries are joined with " or ", so two intersections read "from A, … or B, …".
            atcComm.transmission.NewPhrase(
                $"{callsignText}, runway {tsRunway.text} intersection departure available from {string.Join(" or ", written)}, say intersection.",
                $"{callsignSpoken}, runway {tsRunway.speak} intersection departure available from {string.Join(" or ", spoken)}, say intersection.");
            return script;
        }

        public override void OnScriptComplete()
        {
            // No menu is opened on the full-length path, because that path has already moved on to
            // taxiing.
            if (intersections == null || intersections.Count == 0) return;
            // Opens the intersection menu and refreshes the actions so the player can answer.
            TargetAircraft.AircraftStateFlags.showIntersectionIntentionSubMenu = true;
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
