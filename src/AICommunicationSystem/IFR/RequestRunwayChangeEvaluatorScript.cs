/*
 * Answers a request for a different runway by pulling a runway identifier out of the transcribed
 * words. An aircraft on the ground is treated as departing, and one in the air as arriving. The
 * identifier is normalised and looked up at the departure or destination airport. An unknown
 * runway, or the one already in use, gets "unable" and nothing changes. Otherwise the plan is
 * updated: the departure runway only, or for arrivals the destination runway, the assigned runway
 * and a regenerated approach. The reply then asks for a readback of the new runway.
 */
using System.Text.RegularExpressions;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Answers a pilot's request for a different arrival or departure runway.
    /// </summary>
    public class RequestRunwayChangeEvaluatorScript : ScriptGenerator
    {
        private bool isCommand;
        private bool verifyCallsign;

        public RequestRunwayChangeEvaluatorScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool isCommand, bool verifyCallsign) : base(targetAircraft, controllerAI, isProxy)
        {
            this.isCommand = isCommand;
            this.verifyCallsign = verifyCallsign;
        }

        public override Script GenerateScript()
        {
            AircraftStateFlags af = TargetAircraft.AircraftStateFlags;
            FlightPlan plan = TargetAircraft.FlightPlan;
            // Being on the ground is the only test that separates a departure request from an
            // arrival request here.
            bool departure = TargetAircraft.AircraftData.IsOnGround;
            Airport airport = departure ? ControllerAI.CommonData.AirportData.ReturnAirportByIcao(plan.planDepartureIcao) : TargetAircraft.ReturnDestAirport();
            // The transcript is lower-cased and number words are turned into digits with their
            // spaces closed up, because the pattern below only reads a numeral after "runway".
            string heard = StringUtilities.RemoveSpacesBetweenNumbers(StringUtilities.WordsToNumbers(string.Join(" ", ControllerAI.CommonData.SpeechTranscription.Words).ToLower()));
            // Group 1 takes one or two digits and group 2 an optional side word or letter. The
            // first match in the transcript is used.
            Match match = Regex.Match(heard, @"runway\s*(\d{1,2})\s*(left|right|center|l|r|c)?\b");
            // The number is padded to two digits and the side is cut to its capital initial.
            // "runway 9 left" gives "09L", "runway 27 c" gives "27C" and "runway 36" gives "36".
            // With no match, requested stays empty.
            string requested = match.Success ? match.Groups[1].Value.PadLeft(2, '0') + (match.Groups[2].Success ? match.Groups[2].Value.Substring(0, 1).ToUpper() : string.Empty) : string.Empty;
            // Any runway at the airport can be chosen for departure, but for arrival it must be an
            // active arrival runway.
            RunwayDetails runway = airport.runways.Find(r => r.runwayIdentifier == requested && (departure || r.isActiveArrival));
            string current = departure ? plan.planDepartRunway : af.assignedRunway;
            // Asking for the runway already in use is refused the same way as an unknown one,
            // restating the current runway.
            if (runway == null || requested == current)
            {
                TextSpeakPhrase currentPhrase = ScriptCommon.ReturnTextSpeakRunway(current, ControllerAI.Region);
                return NewInstruction(new TextSpeakPhrase($"unable, expect runway {currentPhrase.text}", $"unable, expect runway {currentPhrase.speak}"),
                    new TextSpeakPhrase($"Expect runway {currentPhrase.text}", $"expect runway {currentPhrase.speak}"));
            }
            if (departure)
            {
                // For a departure only the plan's departure runway changes; the approach is not
                // touched.
                plan.planDepartRunway = requested;
            }
            else
            {
                plan.planDestRunway = requested;
                af.assignedRunway = requested;
                // Runs after both runway fields are set, so the approach is rebuilt for the new
                // arrival runway.
                Singleton<FlightPlanningUtilities>.main.RegenerateApproach(airport, TargetAircraft, ControllerAI.CommonData, false);
            }
            TextSpeakPhrase phrase = ScriptCommon.ReturnTextSpeakRunway(requested, ControllerAI.Region);
            // The readback must contain the new runway's spoken form under the runway-exact rule.
            return NewInstruction(new TextSpeakPhrase($"roger, expect runway {phrase.text}", $"roger, expect runway {phrase.speak}"),
                new TextSpeakPhrase($"Expect runway {phrase.text}", $"expect runway {phrase.speak}"), phrase.speak, KeywordParseRule.RunwayExact);
        }
    }
}
