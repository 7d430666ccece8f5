/*
 * Answers a VFR taxi request that carried no intention by asking for one. On completion it opens
 * the taxi intention submenu, which is the flag VFR_TaxiIntentionAction clears when a choice is
 * made. A static helper also reads an intersection request out of the pilot's words into the
 * aircraft's flags.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Base of the region scripts that answer a VFR taxi request made without an intention. On
    /// completion the taxi intention menu is shown.
    /// </summary>
    public abstract class VFR_RequestTaxiScriptBase : ScriptGenerator
    {
        private readonly bool fullCallsign;
        private readonly bool greet;
        private readonly string intentionsRequest;
        private readonly string choiceRequest;

        protected VFR_RequestTaxiScriptBase(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool fullCallsign, bool greet, string intentionsRequest, string choiceRequest)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.fullCallsign = fullCallsign;
            this.greet = greet;
            this.intentionsRequest = intentionsRequest;
            this.choiceRequest = choiceRequest;
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);
            // The greeting is optional and gets a leading space when present; when it is absent,
            // the comma runs straight into the unit, as in "<callsign>, <unit>, <request>."
            string greeting = greet ? ScriptCommon.Greeting(ControllerAI.CommonData) : "";
            string greetSuffix = !string.IsNullOrEmpty(greeting) ? " " + greeting : "";
            string unit = ControllerAI.CommDetails.commName;
            // The full or short callsign form is chosen once and used in both phrases.
            string text = fullCallsign ? callsignTextFull : callsignText;
            string spoken = fullCallsign ? callsignSpokenFull : callsignSpoken;
            // Both phrases go into one ATC transmission: the intentions question first, then the
            // choice question.
            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                $"{text},{greetSuffix} {unit}, {intentionsRequest}.",
                $"{spoken},{greetSuffix} {unit}, {intentionsRequest}.");
            atcComm.transmission.NewPhrase(
                $"{text}, {unit}, {choiceRequest}.",
                $"{spoken}, {unit}, {choiceRequest}.");
            return script;
        }

        public override void OnScriptComplete()
        {
            // The flag is raised before the refresh, so the rebuilt actions include the intention
            // choices.
            TargetAircraft.AircraftStateFlags.showTaxiIntentionSubMenu = true;
            ControllerAI.TryRefreshActions(TargetAircraft);
        }

        /// <summary>
        /// Reads an intersection request from the pilot's words. "full length" clears it; a named
        /// intersection of the departure runway is taken; "intersection" alone leaves "PENDING" so
        /// the choice is offered. Words without either leave the flags as they are.
        /// </summary>
        public static void TryParseIntersectionRequest(Aircraft aircraft, ControllerAI controllerAI, List<string> words)
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            // The words are lowercased and the whole string is padded with spaces, so every match
            // below can use space-bounded tokens, including the first and last word. For example,
            // ["Request","Alpha","intersection"] gives " request alpha intersection ".
            string joined = " " + string.Join(" ", words).ToLower() + " ";

            // "full length" wins even when "intersection" is also said.
            if (joined.Contains("full length"))
            {
                flags.ResetIntersectionDepartureState();
                flags.requestedIntersectionIcao = null;
                return;
            }
            if (!joined.Contains("intersection"))
                return;

            // A missing airport instance or intersection manager leaves points null, which falls
            // through to PENDING.
            List<IntersectionDeparturePoint> points = controllerAI.Airport.airportInstance?.IntersectionManager
                ?.GetIntersectionsForAircraft(aircraft.FlightPlan.planDepartRunway, aircraft);
            if (points != null)
            {
                foreach (IntersectionDeparturePoint point in points)
                {
                    string icao = point.taxiwayIcao.ToLower();
                    string phonetic = WordConverter.ConvertLettersToPhonetic(point.taxiwayIcao).ToLower();
                    // The taxiway letters or their phonetic form, as whole words, select the
                    // point; the first match in list order wins.
                    if (joined.Contains(" " + icao + " ") || joined.Contains(" " + phonetic + " "))
                    {
                        flags.isIntersectionDeparture = true;
                        flags.intersectionTaxiwayIcao = point.taxiwayIcao;
                        flags.intersectionToraFeet = point.remainingFeet;
                        flags.requestedIntersectionIcao = point.taxiwayIcao;
                        aircraft.SetValidatedRunwayEntryPoint(point.holdShortPosition);
                        return;
                    }
                }
            }
            // Reached when "intersection" was said but no listed point was named, or no points
            // could be listed.
            flags.requestedIntersectionIcao = "PENDING";
        }
    }
}
