
/*
 * Answers a request for a different approach by reading the approach out of the words just
 * transcribed. The spoken words are matched against the destination airport's approaches for the
 * assigned runway, or against "visual". If nothing matches, the reply is "unable" with the current
 * approach and the flight plan is left alone. Otherwise the flight plan's approach choice is
 * rewritten and the approach is regenerated. The reply then names the new approach and asks for a
 * readback that contains the runway.
 */
namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Answers a pilot's request for a different approach.
    /// </summary>
    public class RequestApproachChangeEvaluatorScript : ScriptGenerator
    {
        private bool isCommand;
        private bool verifyCallsign;

        public RequestApproachChangeEvaluatorScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool isCommand, bool verifyCallsign) : base(targetAircraft, controllerAI, isProxy)
        {
            this.isCommand = isCommand;
            this.verifyCallsign = verifyCallsign;
        }

        public override Script GenerateScript()
        {
            AircraftStateFlags af = TargetAircraft.AircraftStateFlags;
            FlightPlan plan = TargetAircraft.FlightPlan;
            Airport destAirport = TargetAircraft.ReturnDestAirport();
            // Padding the upper-cased transcript with spaces makes whole-word checks work at its
            // ends too. Words "request", "ils" give " REQUEST ILS ", which contains " ILS ".
            string heard = " " + string.Join(" ", ControllerAI.CommonData.SpeechTranscription.Words).ToUpper() + " ";
            // Only approaches for the assigned runway that have an approach type are considered.
            // The first one whose type is heard as a whole word is chosen, in list order.
            Approach approach = destAirport.approaches.Find(a => a.runwayIdentifier == af.assignedRunway && !string.IsNullOrEmpty(a.approachType) && heard.Contains(" " + a.approachType.ToUpper() + " "));
            bool visual = heard.Contains(" VISUAL ");
            // Nothing usable was heard: the plan is not changed and the controller restates the
            // current approach.
            if (approach == null && !visual)
            {
                TextSpeakPhrase current = ReturnApproachPhrase();
                return NewInstruction(new TextSpeakPhrase($"unable, expect {current.text}", $"unable, expect {current.speak}"),
                    new TextSpeakPhrase($"Expect {current.text}", $"expect {current.speak}"));
            }
            // Visual takes precedence. If "visual" and a named approach are both heard, the visual
            // arrival is forced and no approach is selected.
            plan.forceVisualArrival = visual;
            plan.hasSelectedApproach = approach != null && !visual;
            plan.selectedApproach = visual ? null : approach;
            // Runs after the three plan fields are set, so the regeneration sees the new choice.
            Singleton<FlightPlanningUtilities>.main.RegenerateApproach(destAirport, TargetAircraft, ControllerAI.CommonData, false);
            af.hasApproachChanged = true;
            // Read after the regeneration, so the reply names the approach now in effect.
            TextSpeakPhrase name = ReturnApproachPhrase();
            TextSpeakPhrase runway = ScriptCommon.ReturnTextSpeakRunway(af.assignedRunway, ControllerAI.Region);
            // The readback is checked for the spoken runway under the runway-exact rule.
            return NewInstruction(new TextSpeakPhrase($"roger, expect {name.text}", $"roger, expect {name.speak}"),
                new TextSpeakPhrase($"Expect {name.text}", $"expect {name.speak}"), runway.speak, KeywordParseRule.RunwayExact);
        }
    }
}
