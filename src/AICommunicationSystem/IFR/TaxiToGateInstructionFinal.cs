/*
 * Gives an arriving aircraft its taxi route to its assigned gate or stand. A player aircraft that
 * has not called in yet is asked for its callsign first. A route is computed from the aircraft's
 * position to the gate, taking the assigned runway and the crossings already issued into account.
 * Without a gate or a route, the aircraft is told to taxi to parking at its discretion and any
 * reply passes. Otherwise the route is stored on the aircraft and read out with any hold shorts,
 * and the readback is checked against the route.
 */
using System.Linq;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Gives an arrival its taxi route to the gate.
    /// </summary>
    public class TaxiToGateInstructionFinal : ScriptGenerator
    {
        /// <summary>
        /// Once true, GenerateScript no longer asks for the callsign; it is set true before the
        /// callsign check is pushed.
        /// </summary>
        private bool isCommand;

        public TaxiToGateInstructionFinal(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool isCommand) : base(targetAircraft, controllerAI, isProxy)
        {
            this.isCommand = isCommand;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Phraseology region = ControllerAI.Region;
            GateDetails gate = TargetAircraft.AircraftStateFlags.assignedGate;
            Script script = new Script(OnScriptComplete);

            if (TargetAircraft.IsPlayer && !isCommand)
            {
                // Set before handing this generator to the callsign check, so a later
                // GenerateScript on this instance builds the taxi instruction without asking
                // again.
                isCommand = true;
                script.NewEvaluatorCommunication(true).pushScriptOnStart = new GenericVerifyCallsignEvaluatorScript(TargetAircraft, ControllerAI, IsProxy, this,
                    new TextSpeakPhrase("Aircraft calling for taxi, say callsign."));
            }

            // No gate means no route is computed. The route runs from the aircraft's position to
            // the gate in the incoming direction, given the assigned runway and a copy of the
            // crossings already issued.
            TaxiReadback tr = gate == null ? null : ControllerAI.Airport.airportInstance.Pathing.PathCalculator.ReturnTaxiReadback(
                TargetAircraft.WorldPosition.Position, gate.Position, TargetAircraft.AircraftStateFlags.assignedRunway,
                TargetAircraft.RunwayIdCrossingsIssued.ToList(), Pathing.TaxiDirection.Incoming);

            atcComm = script.NewAtcCommunication();
            pilotComm = script.NewPilotCommunication();
            // The pilot action exists before the branch so that both outcomes use the same
            // readback action.
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.taxiReadback, true);

            // Without a gate or a route the aircraft taxis to parking on its own.
            if (tr == null || tr.taxiIcao.Count == 0)
            {
                atcComm.transmission.NewPhrase($"{callsignText}, taxi to parking at your discretion.", $"{callsignSpoken}, taxi to parking at your discretion.");
                action.transmission.NewPhrase($"Taxi to parking, {callsignText}.", $"Taxi to parking, {callsignSpoken}.");
                action.parseEntry.NewEvaluator().passOnAnyResponse = true;
                return script;
            }

            // The route is stored on the aircraft only when one exists, so the parking fallback
            // leaves the previous taxi readback in place.
            TargetAircraft.SetTaxiReadback(tr);
            // FAA phraseology says "gate" and other regions say "stand". Number 12 with suffix "A"
            // gives "gate 12A" or "stand 12A".
            string gateName = $"{(region == Phraseology.FAA ? "gate" : "stand")} {gate.gateNumber}{gate.gateSuffix}";
            TextSpeakPhrase tsRoute = StringUtilities.ParseTaxiRoute(tr, commonData, region);
            TextSpeakPhrase tsHoldShort = StringUtilities.ParseTaxiHoldShort(tr, false, region);
            // The hold-short clause, with its leading comma, is added only when there is one, so a
            // route with no hold shorts ends right after the route.
            string holdText = string.IsNullOrEmpty(tsHoldShort.text) ? "" : $", {tsHoldShort.text}";
            string holdSpeak = string.IsNullOrEmpty(tsHoldShort.speak) ? "" : $", {tsHoldShort.speak}";

            atcComm.transmission.NewPhrase($"{callsignText}, taxi to {gateName} via {tsRoute.text}{holdText}.", $"{callsignSpoken}, taxi to {gateName} via {tsRoute.speak}{holdSpeak}.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Taxi to", gateName);
            action.transmission.NewPhrase($"Taxi to {gateName} via {tsRoute.text}{holdText}, {callsignText}.", $"Taxi to {gateName} via {tsRoute.speak}{holdSpeak}, {callsignSpoken}.");

            // The route is parsed a second time without the region, and that version becomes the
            // readback keyword and the phrase used in the controller's response.
            TextSpeakPhrase tsTaxiRoute = StringUtilities.ParseTaxiRoute(tr, commonData);
            evaluator = action.parseEntry.NewEvaluator();
            // The readback must contain the spoken route under the taxi-exact rule; a null form
            // becomes an empty keyword.
            evaluator.NewKeyword(tsTaxiRoute.speak ?? "", KeywordParseRule.TaxiExact);
            evaluator.atcResponse.NewPhrase($"taxi via {tsTaxiRoute.text}", $"taxi via {tsTaxiRoute.speak}");
            return script;
        }
    }
}
