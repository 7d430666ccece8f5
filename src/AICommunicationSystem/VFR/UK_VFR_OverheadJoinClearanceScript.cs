/*
 * Builds the UK-phrased ATC and pilot exchanges for a VFR aircraft joining an airfield circuit.
 * Each exchange is a Script holding ATC transmissions (text plus spoken form), info-box items and
 * expected pilot readback actions. Some scripts override hooks of shared VFR base classes; others
 * extend ScriptGenerator and build the whole Script in GenerateScript. AircraftStateFlags carries
 * state from one exchange to the next: squawk, QNH and runway-given flags, overhead and dead-side
 * reports, and the pilot's circuit or landing intention. The join clearance registers the aircraft
 * in the airport's circuit queue and, when its script completes, marks the circuit active for the
 * stored runway.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR {

    /// <summary>
    /// Overhead-join clearance: the base class calls BuildOverheadJoinCommunication and supplies
    /// the airport, runway, callsign and traffic text used here.
    /// </summary>
    public class UK_VFR_OverheadJoinClearanceScript : VFR_OverheadJoinClearanceScriptBase {
        public UK_VFR_OverheadJoinClearanceScript(Aircraft targetAircraft, ControllerAI controllerAI,
            bool isProxy) : base(targetAircraft, controllerAI, isProxy) {}

        /// <summary>
        /// The join is flown at the airport's VFR zone entry altitude rather than the circuit
        /// altitude used by UK_VFR_JoinClearanceScript.
        /// </summary>
        protected override void BuildOverheadJoinCommunication(Script script) {
            int altitude = currentAirport.vfrZoneEntryAlt;

            var pressureInfo      = StringUtilities.ReturnAltimeterParsed(currentAirport.metar, currentAirport.region);
            TextSpeakPhrase qnhObj = pressureInfo.Item2;
            // QNH is mentioned only when the parsed METAR gives a non-empty pressure text;
            // otherwise qnhLabel and qnhSpeak stay empty and the phrase reads straight on from
            // "VFR".
            bool hasQNH           = !string.IsNullOrEmpty(qnhObj.text);
            string qnhLabel       = hasQNH ? ", " + qnhObj.text : "";
            string qnhSpeak       = hasQNH ? ", " + qnhObj.speak : "";

            atcComm = script.NewAtcCommunication();
            // trafficInfo is appended in both forms unchanged, and it is left out of the expected
            // readback below.
            atcComm.transmission.NewPhrase(
                $"{callsignText}, join overhead runway {tsRunway.text}, altitude {altitude} feet VFR{qnhLabel}{trafficInfo}, report overhead.",
                $"{callsignSpoken}, join overhead runway {tsRunway.speak}, altitude {StringUtilities.NumberToWords(altitude)} feet VFR{qnhSpeak}{trafficInfo}, report overhead.");

            atcComm.infoBoxItemData.NewInfoBoxItem("Runway", tsRunway.text);
            atcComm.infoBoxItemData.NewInfoBoxItem("Join Type", "Overhead");
            atcComm.infoBoxItemData.NewInfoBoxItem("Altitude Clearance", $"{altitude} ft");
            // The QNH info-box entry is added under the same condition as the spoken QNH, so the
            // box and the transmission agree.
            if (hasQNH) {
                atcComm.infoBoxItemData.NewInfoBoxItem("QNH", qnhObj.text);
            }
            // Setting additive to false makes these items stand as their own set instead of adding
            // to the previous ones.
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication();
            // The readback repeats runway, altitude and QNH (when given) but not traffic; its
            // evaluator is created with no keywords.
            action    = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"Join overhead runway {tsRunway.text}, altitude {altitude} feet VFR{qnhLabel}, wilco, {callsignText}.",
                $"Join overhead runway {tsRunway.speak}, altitude {StringUtilities.NumberToWords(altitude)} feet VFR{qnhSpeak}, wilco, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator();
        }
    }

    // ------------------------------------------------------------------
    // UK VFR Report Overhead Script
    // ------------------------------------------------------------------

    public class UK_VFR_ReportOverheadScript : ScriptGenerator {
        /// <summary>
        /// Sent after the pilot reports overhead; ATC asks for the next report, descending on the
        /// dead side.
        /// </summary>
        public UK_VFR_ReportOverheadScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy) {}

        /// <summary>Aircraft reports overhead; ATC instructs descent to dead-side.</summary>
        public override Script GenerateScript() {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            // The overhead report is recorded as soon as the script is generated, before the
            // pilot's readback is evaluated.
            TargetAircraft.AircraftStateFlags.hasReportedOverhead = true;

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                $"{callsignText}, report descending deadside.",
                $"{callsignSpoken}, report descending deadside.");

            pilotComm = script.NewPilotCommunication();
            action    = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"Wilco, {callsignText}.",
                $"Wilco, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator();
            return script;
        }
    }

    // ------------------------------------------------------------------
    // UK VFR Dead-Side Report Script
    // ------------------------------------------------------------------

    public class UK_VFR_ReportDeadsideScript : ScriptGenerator {
        /// <summary>
        /// Sent after the pilot reports on the dead side; ATC clears the join onto downwind.
        /// </summary>
        public UK_VFR_ReportDeadsideScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy) {}

        /// <summary>Pilot reports dead-side; ATC instructs join onto downwind.</summary>
        public override Script GenerateScript() {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            // The dead-side flag is set at generation time, matching how the overhead flag is set
            // in UK_VFR_ReportOverheadScript.
            TargetAircraft.AircraftStateFlags.hasReportedDeadside = true;

            string activeRunwayId = TargetAircraft.AircraftStateFlags.assignedRunway;
            TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(activeRunwayId, ControllerAI.Region);
            // Circuit direction comes from the closest airport for the assigned runway and is
            // inserted before "hand", so the same value drives the phrase, the info box and the
            // readback.
            string circuitDir = TargetAircraft.ReturnClosestAirport().GetCircuitDirection(activeRunwayId);

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                $"{callsignText}, join {circuitDir} hand downwind, runway {tsRunway.text}, report downwind.",
                $"{callsignSpoken}, join {circuitDir} hand downwind, runway {tsRunway.speak}, report downwind.");

            atcComm.infoBoxItemData.NewInfoBoxItem("Runway", tsRunway.text);
            atcComm.infoBoxItemData.NewInfoBoxItem("Circuit Direction", circuitDir + " hand");
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication();
            action    = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"{circuitDir} hand downwind, runway {tsRunway.text}, wilco, {callsignText}.",
                $"{circuitDir} hand downwind, runway {tsRunway.speak}, wilco, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator();
            return script;
        }
    }

    // ------------------------------------------------------------------
    // UK VFR Request Join Script
    // ------------------------------------------------------------------

    public class UK_VFR_RequestJoinScript : VFR_RequestJoinScriptBase {
        /// <summary>
        /// Request-join exchange; the base class calls these hooks to build the first ATC reply,
        /// the pilot's position report and the step after it.
        /// </summary>
        public UK_VFR_RequestJoinScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy,
            bool skipCallsignCheck = false) : base(targetAircraft, controllerAI, isProxy, skipCallsignCheck) {}

        protected override TextSpeakPhrase GetCallsignVerificationPhrase() {
            // The text form alone is passed, so the caller gets a phrase without a separate spoken
            // form.
            return new TextSpeakPhrase("Aircraft calling, say callsign.");
        }

        protected override void BuildInitialATCCommunication(Script script) {
            Airport currentAirport = TargetAircraft.ReturnClosestAirport();

            // A squawk is generated only when the aircraft has none yet, so repeated join requests
            // reuse the same code from the airport's VFR squawk block.
            if (!TargetAircraft.AircraftStateFlags.HasAssignedSquawk) {
                int rawSquawk = VfrSquawkLookup.GenerateSquawk(currentAirport.vfrSquawkBlockMin, currentAirport.vfrSquawkBlockMax);
                TargetAircraft.AircraftStateFlags.assignedSquawk = VfrSquawkLookup.FormatSquawk(rawSquawk);
            }
            string assignedSquawk = TargetAircraft.AircraftStateFlags.assignedSquawk;

            // A missing QNH yields null from the null-conditional ToString, which empties both QNH
            // phrases; the spoken form spells out "Q N H" so it is read letter by letter.
            string qnhVal   = currentAirport.llmMetarData.QNH?.ToString();
            string qnhPhrase = !string.IsNullOrEmpty(qnhVal) ? ", QNH " + qnhVal : "";
            string qnhPhraseS = !string.IsNullOrEmpty(qnhVal) ? ", Q N H " + qnhVal : "";

            string greeting  = ScriptCommon.Greeting(ControllerAI.CommonData);
            // The greeting is trimmed and given one leading space so an empty greeting leaves no
            // gap after the comma.
            string greetSuffix = !string.IsNullOrEmpty(greeting) ? " " + greeting.Trim() : "";

            string activeRwyId  = TargetAircraft.AircraftStateFlags.assignedRunway;
            string rwyPhrase    = "";
            string rwyPhraseS   = "";
            // Runway info is included only when a runway is assigned, and hasReceivedRunwayInfo is
            // then set so UK_VFR_SayJoinIntentionsScript does not repeat it.
            if (!string.IsNullOrEmpty(activeRwyId)) {
                TextSpeakPhrase tsRwy = ScriptCommon.ReturnTextSpeakRunway(activeRwyId, ControllerAI.Region);
                rwyPhrase = $", runway {tsRwy.text} in use";
                rwyPhraseS = $", runway {tsRwy.speak} in use";
                TargetAircraft.AircraftStateFlags.hasReceivedRunwayInfo = true;
            }

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                $"{callsignText},{greetSuffix} {ControllerAI.CommDetails.commName}, squawk {assignedSquawk}{qnhPhrase}{rwyPhrase}, pass your message.",
                $"{callsignSpoken},{greetSuffix} {ControllerAI.CommDetails.commName}, squawk {assignedSquawk}{qnhPhraseS}{rwyPhraseS}, pass your message.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", assignedSquawk);
            // hasReceivedQNH is set only when QNH was actually sent; UK_VFR_JoinClearanceScript
            // checks it to decide whether to include QNH again.
            if (!string.IsNullOrEmpty(qnhVal)) {
                atcComm.infoBoxItemData.NewInfoBoxItem("QNH", qnhVal);
                TargetAircraft.AircraftStateFlags.hasReceivedQNH = true;
            }
        }

        /// <summary>
        /// Two pilot actions are offered from the same position report, one ending "inbound for
        /// landing" and one "inbound for circuits"; the text form uses digits and "FT", the spoken
        /// form words and "feet".
        /// </summary>
        protected override void BuildPilotPositionReport(Script script, CommonData commonData,
            Airport currentAirport, int distanceMiles, string direction, int altitude) {

            string qnhVal      = currentAirport.llmMetarData.QNH?.ToString();
            string qnhLabel    = !string.IsNullOrEmpty(qnhVal) ? ", QNH " + qnhVal : "";
            string qnhSpeak    = !string.IsNullOrEmpty(qnhVal) ? ", Q N H " + qnhVal : "";
            string airframe    = TargetAircraft.AircraftData.AirframeName;

            string textReport  = $"{airframe}, {distanceMiles} miles to the {direction} of {currentAirport.name}, altitude {altitude}FT{qnhLabel}";
            string spokenReport = $"{airframe}, {StringUtilities.NumberToWords(distanceMiles)} miles to the {direction} of {currentAirport.name}, altitude {StringUtilities.NumberToWords(altitude)} feet{qnhSpeak}";

            pilotComm = script.NewPilotCommunication();
            action    = pilotComm.NewAction(TargetAircraft, commonData, "Inbound for Landing", true,
                $"{textReport}, inbound for landing, {callsignText}.",
                $"{spokenReport}, inbound for landing, {callsignSpoken}.");
            // cacheTranscription is set on both actions so the pilot's words can be read back
            // later, for example by the intention check in UK_VFR_JoinClearanceScript.
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator();

            action = pilotComm.NewAction(TargetAircraft, commonData, "Inbound for Circuits", true,
                $"{textReport}, inbound for circuits, {callsignText}.",
                $"{spokenReport}, inbound for circuits, {callsignSpoken}.");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator();
        }

        protected override void BuildAfterPositionReport(Script script, CommonData commonData) {
            // After the position report an evaluator communication starts
            // UK_VFR_IntentionEvaluatorScript to classify what the pilot said.
            EvaluatorCommunication evalComm = script.NewEvaluatorCommunication();
            evalComm.pushScriptOnStart = new UK_VFR_IntentionEvaluatorScript(TargetAircraft, ControllerAI, IsProxy);
        }
    }

    // ------------------------------------------------------------------
    // UK VFR Say Join Intentions Script
    // ------------------------------------------------------------------

    public class UK_VFR_SayJoinIntentionsScript : VFR_SayJoinIntentionsScriptBase {
        public UK_VFR_SayJoinIntentionsScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy,
            bool failureToUnderstand) : base(targetAircraft, controllerAI, isProxy, failureToUnderstand) {}

        /// <summary>
        /// Builds either a say-again request or a say-intentions request, then the same two pilot
        /// actions (circuits or landing) in both cases.
        /// </summary>
        protected override void BuildSayIntentionsCommunication(Script script, CommonData commonData) {

            // When the last call was not understood, two say-again phrasings are registered on one
            // transmission and no runway is added.
            if (failureToUnderstand) {
                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, you broke up, say again.",
                    $"{callsignSpoken}, you broke up, say again.");
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, I didn't get your last transmission, say again.",
                    $"{callsignSpoken}, I didn't get your last transmission, say again.");
            } else {
                string rwyPhrase  = "";
                string rwyPhraseS = "";

                // The runway is added only if the pilot has not yet been told it, and the flag is
                // set here so later calls do not repeat it.
                if (!TargetAircraft.AircraftStateFlags.hasReceivedRunwayInfo) {
                    string activeRwyId = TargetAircraft.AircraftStateFlags.assignedRunway;
                    if (!string.IsNullOrEmpty(activeRwyId)) {
                        TextSpeakPhrase tsRwy = ScriptCommon.ReturnTextSpeakRunway(activeRwyId, ControllerAI.Region);
                        rwyPhrase  = $", runway {tsRwy.text}";
                        rwyPhraseS = $", runway {tsRwy.speak}";
                        TargetAircraft.AircraftStateFlags.hasReceivedRunwayInfo = true;
                    }
                }

                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, {ControllerAI.CommDetails.commName}, say intentions after join{rwyPhrase}.",
                    $"{callsignSpoken}, {ControllerAI.CommDetails.commName}, say intentions after join{rwyPhraseS}.");
            }

            pilotComm = script.NewPilotCommunication();
            // suppressAutoRespond is set on this pilot communication, unlike the readback
            // communications above.
            pilotComm.suppressAutoRespond = true;
            action = pilotComm.NewAction(TargetAircraft, commonData, "Circuits", true,
                $"Inbound for circuits, {callsignText}.",
                $"Inbound for circuits, {callsignSpoken}.");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator();

            action = pilotComm.NewAction(TargetAircraft, commonData, "Landing", true,
                $"Inbound for landing, {callsignText}.",
                $"Inbound for landing, {callsignSpoken}.");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator();
        }

        /// <summary>
        /// Picks a join type with the shared base-class rule and hands it to
        /// UK_VFR_JoinClearanceWithAlternativesScript.
        /// </summary>
        protected override ScriptGenerator CreateJoinTypeChoiceScript() {
            Airport currentAirport = TargetAircraft.ReturnClosestAirport();
            VFRJoinType joinType   = VFR_RequestJoinScriptBase.DetermineBestJoinType(
                TargetAircraft, currentAirport, ControllerAI);
            return new UK_VFR_JoinClearanceWithAlternativesScript(TargetAircraft, ControllerAI, IsProxy, joinType);
        }
    }

    // ------------------------------------------------------------------
    // UK VFR Join Clearance Script
    // ------------------------------------------------------------------

    public class UK_VFR_JoinClearanceScript : ScriptGenerator {

        /// <summary>
        /// Holds the runway used in GenerateScript so OnScriptComplete activates the circuit for
        /// that same runway; it is unset until GenerateScript has run.
        /// </summary>
        private string storedRunwayId;

        public UK_VFR_JoinClearanceScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy) {}

        public override Script GenerateScript() {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            string activeRwyId = TargetAircraft.AircraftStateFlags.assignedRunway;
            storedRunwayId = activeRwyId;
            TextSpeakPhrase tsRwy  = ScriptCommon.ReturnTextSpeakRunway(activeRwyId, ControllerAI.Region);
            Airport currentAirport = TargetAircraft.ReturnClosestAirport();

            // ── Validate stored transcription for intention keywords ──────────
            // Some airports skip the intention question and go straight to the join clearance,
            // so the pilot's intention words (e.g. "circuits") may only be in the
            // cached playerTranscription list.  Run a lightweight check here so the
            // aircraft is tagged correctly before we build the communication text.
            List<string> cachedWords = commonData.SpeechTranscription.Words;
            // Words is used when it has entries; an empty list falls back to LastWords, so an
            // empty current transcription still lets earlier words be checked.
            if (cachedWords.Count == 0) {
                cachedWords = commonData.SpeechTranscription.LastWords;
            }
            ValidateIntentionIfNeeded(TargetAircraft, cachedWords);

            // Registration must come before GetQueuePosition so the aircraft is in the queue it is
            // ranked in.
            currentAirport.airportInstance.CircuitManager.RegisterCircuitAircraft(TargetAircraft, activeRwyId);
            int queuePos  = currentAirport.airportInstance.CircuitManager.GetQueuePosition(TargetAircraft, activeRwyId);
            // Only positions above one are announced: position 3 gives ", number three", while
            // position 1 adds nothing.
            string orderAdditive = queuePos > 1 ? ", number " + StringUtilities.NumberToWords(queuePos) : "";

            string joinDir = VFR_RequestJoinScriptBase.ResolveJoinDirection(TargetAircraft, currentAirport, activeRwyId);

            var pressureInfo       = StringUtilities.ReturnAltimeterParsed(currentAirport.metar, currentAirport.region);
            TextSpeakPhrase qnhObj = pressureInfo.Item2;
            // QNH is included only when the aircraft has not already been given it, as recorded by
            // UK_VFR_RequestJoinScript; the same flag decides the info-box entry and the readback.
            bool hasQNH            = !TargetAircraft.AircraftStateFlags.hasReceivedQNH;
            string qnhLabel        = hasQNH ? ", " + qnhObj.text : "";
            string qnhSpeak        = hasQNH ? ", " + qnhObj.speak : "";

            string wind = ScriptCommon.ReturnWindAtAirport(ControllerAI.Airport, commonData);
            // A non-empty wind gets a "surface " prefix and a trailing ", " so it slots in just
            // before "not above".
            wind = string.IsNullOrEmpty(wind) ? string.Empty : "surface " + wind + ", ";
            // Every "000" in the wind text is replaced with "360", so a direction of 000 is read
            // as 360.
            if (!string.IsNullOrEmpty(wind) && wind.Contains("000")) {
                wind = wind.Replace("000", "360");
            }

            atcComm = script.NewAtcCommunication();
            // With wind, two phrasings are registered, one with and one without it; without wind
            // only the second is added.
            if (!string.IsNullOrEmpty(wind)) {
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, join {joinDir} hand downwind, runway {tsRwy.text}, {wind}not above {currentAirport.vfrCircuitAlt} feet VFR{qnhLabel}{orderAdditive}, report downwind.",
                    $"{callsignSpoken}, join {joinDir} hand downwind, runway {tsRwy.speak}, {wind}not above {StringUtilities.NumberToWords(currentAirport.vfrCircuitAlt)} feet VFR{qnhSpeak}{orderAdditive}, report downwind.");
            }
            atcComm.transmission.NewPhrase(
                $"{callsignText}, join {joinDir} hand downwind, runway {tsRwy.text}, not above {currentAirport.vfrCircuitAlt} feet VFR{qnhLabel}{orderAdditive}, report downwind.",
                $"{callsignSpoken}, join {joinDir} hand downwind, runway {tsRwy.speak}, not above {StringUtilities.NumberToWords(currentAirport.vfrCircuitAlt)} feet VFR{qnhSpeak}{orderAdditive}, report downwind.");

            atcComm.infoBoxItemData.NewInfoBoxItem("Runway", tsRwy.text);
            atcComm.infoBoxItemData.NewInfoBoxItem("Circuit Direction", joinDir + " hand");
            atcComm.infoBoxItemData.NewInfoBoxItem("Altitude Clearance", $"Not above<br>{currentAirport.vfrCircuitAlt} ft");
            if (hasQNH) {
                atcComm.infoBoxItemData.NewInfoBoxItem("QNH", qnhObj.text);
            }
            atcComm.infoBoxItemData.additive = false;

            string readbackQnh   = hasQNH ? ", " + qnhObj.text : "";
            string readbackSpeak = hasQNH ? ", " + qnhObj.speak : "";

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"Join {joinDir} hand downwind, runway {tsRwy.text}, not above {currentAirport.vfrCircuitAlt} feet VFR{readbackQnh}, wilco, {callsignText}.",
                $"Join {joinDir} hand downwind, runway {tsRwy.speak}, not above {StringUtilities.NumberToWords(currentAirport.vfrCircuitAlt)} feet VFR{readbackSpeak}, wilco, {callsignSpoken}.");
            // Each evaluator is created with ElementAppendRule.Join and checks one readback item,
            // paired with the ATC phrase for that item.
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);

            // The runway is matched on its spoken form with RunwayExact; a null spoken form
            // becomes an empty keyword.
            evaluator.NewKeyword(tsRwy.speak ?? "", KeywordParseRule.RunwayExact);
            evaluator.atcResponse.NewPhrase($"confirm runway {tsRwy.text}", $"confirm runway {tsRwy.speak}");

            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            // The altitude is matched as the digit string of the circuit altitude with
            // NumericExact.
            evaluator.NewKeyword($"{currentAirport.vfrCircuitAlt}", KeywordParseRule.NumericExact);
            evaluator.atcResponse.NewPhrase($"not above {currentAirport.vfrCircuitAlt} feet VFR", $"not above {StringUtilities.NumberToWords(currentAirport.vfrCircuitAlt)} feet VFR");

            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            // The join direction is matched exactly, the same value used in the clearance text.
            evaluator.NewKeyword($"{joinDir}", KeywordParseRule.Exact);
            evaluator.atcResponse.NewPhrase($"{joinDir} hand downwind", $"{joinDir} hand downwind");

            return script;
        }

        /// <summary>
        /// Lightweight check for intention keywords in already-cached transcriptions.
        /// Used when a script chains directly from the request_join phase without going
        /// through UK_VFR_IntentionEvaluatorScript (e.g. bigger airports).
        /// </summary>
        internal static void ValidateIntentionIfNeeded(Aircraft aircraft, List<string> cachedWords) {
            // If circuits or a landing intention are already set, nothing is changed.
            if (aircraft.AircraftStateFlags.lookingForVFRCircuits ||
                aircraft.AircraftStateFlags.vfrLandingIntention != AircraftStateFlags.VFRLandingIntention.None) {
                return; // already classified
            }

            // Words are checked in order and the first match wins; within one word "circuit" is
            // tested before "touch", and "touch" before the full-stop words, so "touch" alone
            // marks circuits with a touch-and-go intention.
            foreach (string word in cachedWords) {
                string w = word.ToLower();
                // "circuit" sets only the circuits flag and leaves vfrLandingIntention at None.
                if (w.Contains("circuit")) {
                    aircraft.AircraftStateFlags.SetLookingForVFRCircuits(true);
                    return;
                }
                if (w.Contains("touch")) {
                    aircraft.AircraftStateFlags.vfrLandingIntention = AircraftStateFlags.VFRLandingIntention.TouchAndGo;
                    aircraft.AircraftStateFlags.lastVfrLandingIntention = AircraftStateFlags.VFRLandingIntention.TouchAndGo;
                    aircraft.AircraftStateFlags.SetLookingForVFRCircuits(true);
                    return;
                }
                // "landing", "full" or "stop" records a full-stop landing without setting the
                // circuits flag; a list with none of the keywords leaves all flags unchanged.
                if (w.Contains("landing") || w.Contains("full") || w.Contains("stop")) {
                    aircraft.AircraftStateFlags.vfrLandingIntention = AircraftStateFlags.VFRLandingIntention.FullStopLanding;
                    aircraft.AircraftStateFlags.lastVfrLandingIntention = AircraftStateFlags.VFRLandingIntention.FullStopLanding;
                    return;
                }
            }
        }

        public override void OnScriptComplete() {
            // Completing the clearance ends any overhead-join state, activates the circuit for the
            // stored runway and asks the controller to refresh the aircraft's available actions.
            TargetAircraft.AircraftStateFlags.isOverheadJoin = false;
            TargetAircraft.AircraftStateFlags.SetVFRCircuitActive(storedRunwayId);
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
