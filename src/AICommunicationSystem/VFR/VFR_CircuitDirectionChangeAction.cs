/*
 * A player action asking for the opposite circuit direction, named "Pattern" for the US region and
 * "Circuit" elsewhere.
 */
namespace AICommunicationSystem.VFR
{
    public class VFR_CircuitDirectionChangeAction : VFRPlayerAction
    {
        private ControllerAI atcAI;

        public VFR_CircuitDirectionChangeAction(Aircraft aircraft, CommonData commonData, ControllerAI atcAI) : base(aircraft, commonData)
        {
            this.atcAI = atcAI;
            actionName = atcAI.VFRAIRegion == ControllerAI.AIRegion.US ? "Request Pattern Direction Change" : "Request Circuit Direction Change";
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            // The opposite of the current direction, as the listener toggles it.
            string runway = !string.IsNullOrEmpty(aircraft.AircraftStateFlags.vfrCircuitRunway) ? aircraft.AircraftStateFlags.vfrCircuitRunway : aircraft.AircraftStateFlags.assignedRunway;
            // The circuit runway takes precedence over the assigned runway. The current direction
            // is the override if one is set, else the airport's direction, else "left" when there
            // is no airport or it gives no answer.
            string current = string.IsNullOrEmpty(aircraft.AircraftStateFlags.overrideCircuitDirection) ? (atcAI.Airport?.GetCircuitDirection(runway) ?? "left") : aircraft.AircraftStateFlags.overrideCircuitDirection;
            // Any value other than "right" counts as left. Example: with no override and an
            // airport giving "left", the result is "request right traffic" in the US and "request
            // right hand circuits" elsewhere.
            string newDirection = current == "right" ? "left" : "right";
            string circuit = atcAI.VFRAIRegion == ControllerAI.AIRegion.US ? "traffic" : "hand circuits";
            transmission.NewPhrase($"{aircraft.AircraftData.CallsignText}, request {newDirection} {circuit}.", $"{aircraft.AircraftData.CallsignSpoken}, request {newDirection} {circuit}.");

            ParseEvaluator mainEvaluator = new ParseEvaluator();
            // Either direction word matches, so the request is recognised whichever side the pilot
            // names.
            mainEvaluator.keywords.Add(new ParseKeyword("left", KeywordParseRule.Exact, "", ""));
            mainEvaluator.keywords.Add(new ParseKeyword("right", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(mainEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new VFR_CircuitDirectionChangeRequest(aircraft);
        }
    }
}
