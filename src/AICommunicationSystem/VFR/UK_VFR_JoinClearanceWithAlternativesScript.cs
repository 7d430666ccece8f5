/*
 * Builds the UK VFR join clearance for a join type chosen earlier. It registers the aircraft with
 * the closest airport's circuit manager, reads its queue position and decides whether a tower
 * frequency handoff is needed. It then builds an ATC transmission, a pilot readback with keyword
 * evaluators, and two actions for requesting the other join types. A final evaluator communication
 * pushes the join-type result evaluator, which looks at the cached words for such a request. The
 * fields set in GenerateScript are read by the builders and by OnScriptComplete, so GenerateScript
 * must run first.
 */
using AICommunicationSystem;
namespace AICommunicationSystem.VFR;

public class UK_VFR_JoinClearanceWithAlternativesScript : ScriptGenerator
{
    /// <summary>
    /// Fixed at construction. It picks the builder, sets the overhead flag, decides what
    /// OnScriptComplete records, and is passed on to the result evaluator so a request for the same
    /// join type is ignored.
    /// </summary>
    private readonly VFRJoinType assignedJoinType;
    /// <summary>
    /// Copy of assignedRunway taken in GenerateScript. It is used for the join direction and for
    /// activating the circuit on completion.
    /// </summary>
    private string storedRunwayId;
    /// <summary>
    /// Reset to false on every GenerateScript. It becomes true only when the controller is on a
    /// Tower frequency and the airport's tower frequency for the runway is non-empty and differs
    /// from the current commValue.
    /// </summary>
    private bool needsFrequencyHandoff;
    /// <summary>
    /// Text and speech forms of the handoff frequency, used in the phrases, the info box and the
    /// radio auto-tune.
    /// </summary>
    private TextSpeakPhrase handoffFreq;
    /// <summary>
    /// Raw frequency value, used for the callsign transfer and for looking up the receiving
    /// controller.
    /// </summary>
    private string handoffFreqRaw;
    
    public UK_VFR_JoinClearanceWithAlternativesScript(Aircraft targetAircraft, ControllerAI controllerAI,
        bool isProxy, VFRJoinType assignedJoinType)
        : base(targetAircraft, controllerAI, isProxy)
    {
        this.assignedJoinType = assignedJoinType;
    }

    public override Script GenerateScript()
    {
        CommonData commonData = ControllerAI.CommonData;

        Script script = new(OnScriptComplete);

        // Same fallback as the intention evaluator: current words first, then LastWords when the
        // current list is empty.
        var cachedWords = commonData.SpeechTranscription.Words;
        if (cachedWords.Count == 0) 
            cachedWords = commonData.SpeechTranscription.LastWords;
        
        // Called with the same words before the assigned runway is read from the flags below.
        UK_VFR_JoinClearanceScript.ValidateIntentionIfNeeded(TargetAircraft, cachedWords);

        var runwayId = TargetAircraft.AircraftStateFlags.assignedRunway;
        storedRunwayId = runwayId;

        // Both the text and the speech form of the runway come from this one lookup, so every
        // phrase and keyword below uses the same runway.
        var tsRunway = ScriptCommon.ReturnTextSpeakRunway(runwayId, ControllerAI.Region);
        Airport closestAirport = TargetAircraft.ReturnClosestAirport();

        // The flag is only ever set to true here, and only when a runway is actually assigned.
        if (!TargetAircraft.AircraftStateFlags.hasReceivedRunwayInfo && !string.IsNullOrEmpty(runwayId))
        {
            TargetAircraft.AircraftStateFlags.hasReceivedRunwayInfo = true;
        }
        
        // Registration comes before the GetQueuePosition call below, which asks the same circuit
        // manager about the same runway.
        closestAirport.airportInstance.CircuitManager.RegisterCircuitAircraft(TargetAircraft, runwayId);

        needsFrequencyHandoff = false;
        
        // On any other frequency type no handoff is offered, and all handoff text, signoffs and
        // evaluators are left out.
        if (ControllerAI.CommDetails.frequency == Frequency.Tower)
        {
            var towerReturned = closestAirport.ReturnFrequencyByType(Frequency.Tower, commonData, runwayId);
            // An empty result, or the frequency the controller is already on, means the aircraft
            // stays on this frequency.
            if (!string.IsNullOrEmpty(towerReturned) && towerReturned != ControllerAI.CommDetails.commValue)
            {
                needsFrequencyHandoff = true;
                handoffFreqRaw = towerReturned;
                handoffFreq = StringUtilities.ReturnTextSpeakFrequencyByAirport(closestAirport.icaoId, 
                    Frequency.Tower, ControllerAI.Region, commonData, runwayId);
            }
        }
        
        // Only set to true here, never cleared.
        if (assignedJoinType == VFRJoinType.Overhead)
            TargetAircraft.AircraftStateFlags.isOverheadJoin = true;
        
        var queuePosition = closestAirport.airportInstance.CircuitManager.GetQueuePosition(TargetAircraft, runwayId);
        // Positions of 1 or less add nothing. Position 3 gives ", number " plus NumberToWords(3).
        // The same string goes into both the text and the spoken forms.
        var trafficInfo = queuePosition > 1 ? ", number " + StringUtilities.NumberToWords(queuePosition) : "";
        
        // Downwind and any other value fall to the default case.
        switch (assignedJoinType)
        {
            case VFRJoinType.StraightIn:
                BuildStraightInClearance(script, commonData, closestAirport, tsRunway, trafficInfo);
                break;
            case VFRJoinType.Overhead:
                BuildOverheadClearance(script, commonData, closestAirport, tsRunway, trafficInfo);
                break;
            default:
                BuildDownwindClearance(script, commonData, closestAirport, tsRunway, trafficInfo);
                break;
        }
        
        // The final communication hands the same join type to the result evaluator, so it can tell
        // whether the pilot asked for a different one.
        var evaluation = script.NewEvaluatorCommunication(true);
        evaluation.pushScriptOnStart = new UK_VFR_JoinTypeResultEvaluatorScript(TargetAircraft, ControllerAI, 
            IsProxy, assignedJoinType);
        
        return script;
    }
    
    /// <summary>
    /// Builds the downwind join: join direction, runway, optional surface wind, "not above" the
    /// circuit altitude, QNH when not yet given, traffic order and an optional handoff. The
    /// readback and evaluators follow the same content. It reads needsFrequencyHandoff and
    /// handoffFreq, so it depends on GenerateScript having set them first.
    /// </summary>
    private void BuildDownwindClearance(Script script, CommonData commonData, Airport currentAirport, 
        TextSpeakPhrase tsRunway, string trafficInfo)
    {
        // Uses storedRunwayId so the direction matches the runway registered with the circuit
        // manager. The value is spoken as "<direction> hand".
        var directionSource = VFR_RequestJoinScriptBase.ResolveJoinDirection(TargetAircraft, currentAirport, storedRunwayId);
        
        var altimeterReturned = StringUtilities.ReturnAltimeterParsed(metar: currentAirport.metar, 
            currentAirport.region);
        var tsAltimeter = altimeterReturned.Item2;
        // True when the aircraft has not yet received the QNH, so QNH is only included the first
        // time.
        var hasAltimeter = !TargetAircraft.AircraftStateFlags.hasReceivedQNH;
        // The leading ", " lets an omitted QNH collapse to an empty string without leaving a stray
        // comma.
        var tsAltimeterText = hasAltimeter ? ", " + tsAltimeter.text : "";
        var tsAltimeterSpeak = hasAltimeter ? ", " + tsAltimeter.speak : "";
        
        var windString = ScriptCommon.ReturnWindAtAirport(ControllerAI.Airport, commonData);
        // The "surface " prefix and ", " suffix let the wind sit directly before "not above" in
        // the phrase.
        windString = string.IsNullOrEmpty(windString) ? string.Empty : "surface " + windString + ", ";
        // Every "000" in the wind string is replaced by "360".
        if (!string.IsNullOrEmpty(windString) && windString.Contains("000")) 
            windString = windString.Replace("000", "360");
        
        var handoffText = needsFrequencyHandoff ? " on " + handoffFreq.text : "";
        var handoffSpeak = needsFrequencyHandoff ?  " on " + handoffFreq.speak : "";

        // Signoffs are only used with a handoff. currentSignoff uses the controller's region and
        // ends the ATC call. newSignoff uses the aircraft's region and ends the pilot readback.
        var currentSignoff =
            needsFrequencyHandoff
                ? ScriptCommon.Signoff(ControllerAI.Region, commonData)
                : "";
        var newSignoff =
            needsFrequencyHandoff
                ? ScriptCommon.Signoff(TargetAircraft.AircraftData.Region, commonData)
                : "";
        
        atcComm = script.NewAtcCommunication();
        
        // ATC Transmission (Primary)
        if (!string.IsNullOrEmpty(windString))
        {
            // With wind available, a variant including the wind is added first. The windless
            // variant below is always added, so the transmission has one or two phrases.
            atcComm.transmission.NewPhrase(
                $"{callsignText}, join {directionSource} hand downwind, " +
                $"runway {tsRunway.text}, {windString}not above {currentAirport.vfrCircuitAlt} feet VFR" +
                $"{tsAltimeterText}{trafficInfo}, report downwind{handoffText}{currentSignoff}.",
                callsignSpoken + ", join " + directionSource + " hand downwind, runway " + tsRunway.speak + ", " +
                windString + "not above " + StringUtilities.NumberToWords(currentAirport.vfrCircuitAlt) +
                " feet VFR" + tsAltimeterSpeak + trafficInfo +
                ", report downwind" + handoffSpeak + currentSignoff + ".");
        }
        
        atcComm.transmission.NewPhrase(
            $"{callsignText}, join {directionSource} hand downwind, " +
            $"runway {tsRunway.text}, not above {currentAirport.vfrCircuitAlt} feet VFR" +
            $"{tsAltimeterText}{trafficInfo}, report downwind{handoffText}{currentSignoff}.",
            callsignSpoken + ", join " + directionSource + " hand downwind, " +
            "runway " + tsRunway.speak + ", not above " + StringUtilities.NumberToWords(currentAirport.vfrCircuitAlt) +
            " feet VFR" + tsAltimeterSpeak + trafficInfo +
            ", report downwind" + handoffSpeak + currentSignoff + ".");

            // The info box repeats the cleared items. QNH and tower frequency appear only under
            // the same conditions as in the phrase.
            atcComm.infoBoxItemData.NewInfoBoxItem("Runway", tsRunway.text);
        atcComm.infoBoxItemData.NewInfoBoxItem("Circuit Direction", directionSource + " hand");
        atcComm.infoBoxItemData.NewInfoBoxItem("Altitude Clearance", $"Not above<br>{currentAirport.vfrCircuitAlt} ft");
        if (hasAltimeter) atcComm.infoBoxItemData.NewInfoBoxItem("QNH", tsAltimeter.text);

        if (needsFrequencyHandoff)
            atcComm.infoBoxItemData.NewInfoBoxItem("Tower Frequency", handoffFreq.text);
        
        atcComm.infoBoxItemData.additive = false;

        // Pilot Readback
        pilotComm = script.NewPilotCommunication();
        
        // With a handoff, the readback drops altitude and QNH and reads back the frequency
        // instead. Without one, it reads back the altitude, the QNH if due, and "wilco".
        if (needsFrequencyHandoff)
        {
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"Join {directionSource} hand downwind, runway {tsRunway.text}, {handoffFreq.text}, {callsignText}{newSignoff}.",
                "Join " + directionSource + " hand downwind, runway " + tsRunway.speak + ", " +
                handoffFreq.speak + ", " + callsignSpoken + newSignoff + ".");
        }
        else
        {
            var hasAltimeterRead = !TargetAircraft.AircraftStateFlags.hasReceivedQNH;
            var tsAltimeterTextRead = hasAltimeterRead ? ", " + tsAltimeter.text : "";
            var tsAltimeterSpeakRead = hasAltimeterRead ? ", " + tsAltimeter.speak : "";
            
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"Join {directionSource} hand downwind, runway {tsRunway.text}, " +
                $"not above {currentAirport.vfrCircuitAlt} feet VFR" +
                $"{tsAltimeterTextRead}, wilco, {callsignText}.",
                "Join " + directionSource + " hand downwind, runway " + tsRunway.speak + ", not above " +
                StringUtilities.NumberToWords(currentAirport.vfrCircuitAlt) +
                " feet VFR" + tsAltimeterSpeakRead + ", wilco, " + callsignSpoken + ".");
        }
        
        // Each evaluator pairs a keyword to find in the readback with the correction ATC says if
        // it is missing. The runway check is always present. A null speech form becomes an empty
        // keyword.
        evaluator = action.parseEntry.NewEvaluator();
        evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact);
        evaluator.atcResponse.NewPhrase(
            "confirm runway " + tsRunway.text,
            "confirm runway " + tsRunway.speak);

        // The extra evaluators follow the readback variant: altitude and direction when there is
        // no handoff, the frequency when there is one.
        if (!needsFrequencyHandoff)
        {
            evaluator = action.parseEntry.NewEvaluator();
            evaluator.NewKeyword($"{currentAirport.vfrCircuitAlt}", KeywordParseRule.NumericExact);
            evaluator.atcResponse.NewPhrase(
                $"not above {currentAirport.vfrCircuitAlt} feet VFR",
                "not above " + StringUtilities.NumberToWords(currentAirport.vfrCircuitAlt) + " feet VFR");

            evaluator = action.parseEntry.NewEvaluator();
            evaluator.NewKeyword(directionSource ?? "", KeywordParseRule.Exact);
            evaluator.atcResponse.NewPhrase(directionSource + " hand downwind", directionSource + " hand downwind");
        }
        else
        {
            evaluator = action.parseEntry.NewEvaluator();
            evaluator.NewKeyword(handoffFreq.speak ?? "", KeywordParseRule.RadioExact);
            evaluator.atcResponse.NewPhrase(
                "contact " + handoffFreq.text,
                "contact " + handoffFreq.speak);
        }
        
        // Offers an overhead join instead. cacheTranscription keeps the pilot's words, and the
        // result evaluator looks for "overhead" in them.
        action = pilotComm.NewAction(TargetAircraft, commonData, "Request Overhead Join", true,
            $"Request overhead join, {callsignText}.",
            "Request overhead join, " + callsignSpoken + ".");
        action.cacheTranscription = true;
        evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
        evaluator.NewKeyword("overhead", KeywordParseRule.Exact);
        
        // Offers a straight-in approach instead. The result evaluator matches this on "straight".
        action = pilotComm.NewAction(TargetAircraft, commonData, "Request Straight-In", true,
            $"Request straight-in approach, {callsignText}.",
            "Request straight-in approach, " + callsignSpoken + ".");
        action.cacheTranscription = true;
        evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
        evaluator.NewKeyword("straight", KeywordParseRule.Exact);
    }
    
    /// <summary>
    /// Builds the overhead join: runway, altitude at the zone entry level (given as "altitude", not
    /// "not above"), QNH when due, traffic order and an optional handoff. No wind is included. The
    /// readback is checked for runway plus either altitude or frequency.
    /// </summary>
    private void BuildOverheadClearance(Script script, CommonData commonData, Airport currentAirport,
        TextSpeakPhrase tsRunway, string trafficInfo)
    {
        // The overhead join uses vfrZoneEntryAlt, whereas the downwind join uses vfrCircuitAlt.
        var altitude = currentAirport.vfrZoneEntryAlt;
        
        var altimeterReturned = StringUtilities.ReturnAltimeterParsed(
            metar: currentAirport.metar, currentAirport.region);
        var tsAltimeter = altimeterReturned.Item2;
        var hasAltimeter = !TargetAircraft.AircraftStateFlags.hasReceivedQNH;
        var tsAltimeterText = hasAltimeter ? ", " + tsAltimeter.text : "";
        var tsAltimeterSpeak = hasAltimeter ? ", " + tsAltimeter.speak : "";
        
        var handoffText = needsFrequencyHandoff ? " on " + handoffFreq.text : "";
        var handoffSpeak = needsFrequencyHandoff ? " on " + handoffFreq.speak : "";

        var currentSignoff = needsFrequencyHandoff ? ScriptCommon.Signoff(ControllerAI.Region, commonData) : "";
        var newSignoff = needsFrequencyHandoff ? ScriptCommon.Signoff(TargetAircraft.AircraftData.Region, commonData) : "";
        
        // Only one ATC phrase is added here, because there is no wind variant.
        atcComm = script.NewAtcCommunication();
        atcComm.transmission.NewPhrase(
            $"{callsignText}, join overhead runway {tsRunway.text}, " +
            $"altitude {altitude} feet VFR{tsAltimeterText}{trafficInfo}, report overhead{handoffText}{currentSignoff}.",
            callsignSpoken + ", join overhead runway " + tsRunway.speak +
            ", altitude " + StringUtilities.NumberToWords(altitude) +
            " feet VFR" + tsAltimeterSpeak + trafficInfo + ", report overhead" + handoffSpeak + currentSignoff + ".");

        atcComm.infoBoxItemData.NewInfoBoxItem("Runway", tsRunway.text);
        atcComm.infoBoxItemData.NewInfoBoxItem("Join Type", "Overhead");
        atcComm.infoBoxItemData.NewInfoBoxItem("Altitude Clearance", $"{altitude} ft");
        if (hasAltimeter) atcComm.infoBoxItemData.NewInfoBoxItem("QNH", tsAltimeter.text);

        if (needsFrequencyHandoff)
            atcComm.infoBoxItemData.NewInfoBoxItem("Tower Frequency", handoffFreq.text);
        
        atcComm.infoBoxItemData.additive = false;

        // Pilot Readback
        pilotComm = script.NewPilotCommunication();
        
        // Same split as the downwind join: a handoff replaces the altitude and QNH readback with
        // the frequency.
        if (needsFrequencyHandoff)
        {
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"Join overhead runway {tsRunway.text}, {handoffFreq.text}, {callsignText}{newSignoff}.",
                "Join overhead runway " + tsRunway.speak + ", " + handoffFreq.speak + ", " + callsignSpoken + newSignoff + ".");
        }
        else
        {
            var hasAltimeterRead = !TargetAircraft.AircraftStateFlags.hasReceivedQNH;
            var tsAltimeterTextRead = hasAltimeterRead ? ", " + tsAltimeter.text : "";
            var tsAltimeterSpeakRead = hasAltimeterRead ? ", " + tsAltimeter.speak : "";
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"Join overhead runway {tsRunway.text}, altitude {altitude} feet VFR{tsAltimeterTextRead}, wilco, {callsignText}.",
                "Join overhead runway " + tsRunway.speak +
                ", altitude " + StringUtilities.NumberToWords(altitude) +
                " feet VFR" + tsAltimeterSpeakRead + ", wilco, " + callsignSpoken + ".");
        }

        evaluator = action.parseEntry.NewEvaluator();
        evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact);
        evaluator.atcResponse.NewPhrase(
            $"confirm overhead runway {tsRunway.text}",
            "confirm overhead runway " + tsRunway.speak);

        // The altitude check is exact numeric, matching the digits of vfrZoneEntryAlt.
        if (!needsFrequencyHandoff)
        {
            evaluator = action.parseEntry.NewEvaluator();
            evaluator.NewKeyword($"{altitude}", KeywordParseRule.NumericExact);
            evaluator.atcResponse.NewPhrase(
                $"altitude {altitude} feet VFR",
                "altitude " + StringUtilities.NumberToWords(altitude) + " feet VFR");
        }
        else
        {
            evaluator = action.parseEntry.NewEvaluator();
            evaluator.NewKeyword(handoffFreq.speak ?? "", KeywordParseRule.RadioExact);
            evaluator.atcResponse.NewPhrase(
                "contact " + handoffFreq.text,
                "contact " + handoffFreq.speak);
        }
        
        // Each builder offers the two join types other than its own. Here they are downwind and
        // straight-in.
        action = pilotComm.NewAction(TargetAircraft, commonData, "Request Downwind Join", true,
            $"Request downwind join, {callsignText}.",
            "Request downwind join, " + callsignSpoken + ".");
        action.cacheTranscription = true;
        evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
        evaluator.NewKeyword("downwind", KeywordParseRule.Exact);
        
        action = pilotComm.NewAction(TargetAircraft, commonData, "Request Straight-In", true,
            $"Request straight-in approach, {callsignText}.",
            "Request straight-in approach, " + callsignSpoken + ".");
        action.cacheTranscription = true;
        evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
        evaluator.NewKeyword("straight", KeywordParseRule.Exact);
    }
    
    /// <summary>
    /// Builds the straight-in approach: runway, optional surface wind, "report final", QNH when
    /// due, traffic order and an optional handoff. No altitude is given. Without a handoff, the
    /// readback is checked for the runway only.
    /// </summary>
    private void BuildStraightInClearance(Script script, CommonData commonData, Airport currentAirport,
        TextSpeakPhrase tsRunway, string trafficInfo)
    {
        var altimeterReturned = StringUtilities.ReturnAltimeterParsed(
            metar: currentAirport.metar, currentAirport.region);
        var tsAltimeter = altimeterReturned.Item2;
        var hasAltimeter = !TargetAircraft.AircraftStateFlags.hasReceivedQNH;
        var tsAltimeterText = hasAltimeter ? ", " + tsAltimeter.text : "";
        var tsAltimeterSpeak = hasAltimeter ? ", " + tsAltimeter.speak : "";
        
        var windString = ScriptCommon.ReturnWindAtAirport(ControllerAI.Airport, commonData);
        windString = string.IsNullOrEmpty(windString) ? string.Empty : "surface " + windString + ", ";
        if (!string.IsNullOrEmpty(windString) && windString.Contains("000")) 
            windString = windString.Replace("000", "360");
        
        var handoffText = needsFrequencyHandoff ? " on " + handoffFreq.text : "";
        var handoffSpeak = needsFrequencyHandoff ? " on " + handoffFreq.speak : "";
        
        var currentSignoff = needsFrequencyHandoff ? ScriptCommon.Signoff(ControllerAI.Region, commonData) : "";
        var newSignoff = needsFrequencyHandoff ? ScriptCommon.Signoff(TargetAircraft.AircraftData.Region, commonData) : "";
        
        atcComm = script.NewAtcCommunication();
        
        // The wind variant is added first only when wind is known. The windless phrase is always
        // added after it.
        if (!string.IsNullOrEmpty(windString))
        {
            // Unlike the join phrases, QNH, traffic order and handoff text follow "report final"
            // here.
            atcComm.transmission.NewPhrase(
                callsignText + ", make straight-in approach, runway " + tsRunway.text +
                ", " + windString + "report final" + tsAltimeterText + trafficInfo + handoffText + currentSignoff + ".",
                callsignSpoken + ", make straight-in approach, runway " + tsRunway.speak +
                ", " + windString + "report final" + tsAltimeterSpeak + trafficInfo + handoffSpeak + currentSignoff + ".");
        }
        
        atcComm.transmission.NewPhrase(
            callsignText + ", make straight-in approach, runway " + tsRunway.text +
            ", report final" + tsAltimeterText + trafficInfo + handoffText + currentSignoff + ".",
            callsignSpoken + ", make straight-in approach, runway " + tsRunway.speak +
            ", report final" + tsAltimeterSpeak + trafficInfo + handoffSpeak + currentSignoff + ".");

        atcComm.infoBoxItemData.NewInfoBoxItem("Runway", tsRunway.text);
        atcComm.infoBoxItemData.NewInfoBoxItem("Join Type", "Straight-In");
        if (hasAltimeter) atcComm.infoBoxItemData.NewInfoBoxItem("QNH", tsAltimeter.text);

        if (needsFrequencyHandoff)
            atcComm.infoBoxItemData.NewInfoBoxItem("Tower Frequency", handoffFreq.text);
        
        atcComm.infoBoxItemData.additive = false;

        // Pilot Readback
        pilotComm = script.NewPilotCommunication();
        
        if (needsFrequencyHandoff)
        {
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"Straight-in approach, runway {tsRunway.text}, {handoffFreq.text}, {callsignText}{newSignoff}.",
                "Straight-in approach, runway " + tsRunway.speak + ", " + handoffFreq.speak + ", " + callsignSpoken + newSignoff + ".");
        }
        else
        {
            var hasAltimeterRead = !TargetAircraft.AircraftStateFlags.hasReceivedQNH;
            var tsAltimeterTextRead = hasAltimeterRead ? ", " + tsAltimeter.text : "";
            var tsAltimeterSpeakRead = hasAltimeterRead ? ", " + tsAltimeter.speak : "";
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                "Straight-in approach, runway " + tsRunway.text + tsAltimeterTextRead + ", wilco, " + callsignText + ".",
                "Straight-in approach, runway " + tsRunway.speak + tsAltimeterSpeakRead + ", wilco, " + callsignSpoken + ".");
        }

        evaluator = action.parseEntry.NewEvaluator();
        evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact);
        evaluator.atcResponse.NewPhrase(
            "confirm straight-in runway " + tsRunway.text,
            "confirm straight-in runway " + tsRunway.speak);
        
        // There is no altitude evaluator in this builder, so without a handoff only the runway is
        // checked.
        if (needsFrequencyHandoff)
        {
            evaluator = action.parseEntry.NewEvaluator();
            evaluator.NewKeyword(handoffFreq.speak ?? "", KeywordParseRule.RadioExact);
            evaluator.atcResponse.NewPhrase(
                "contact " + handoffFreq.text,
                "contact " + handoffFreq.speak);
        }
        
        // Offers downwind and overhead as alternatives, cached for the result evaluator.
        action = pilotComm.NewAction(TargetAircraft, commonData, "Request Downwind Join", true,
            $"Request downwind join, {callsignText}.",
            "Request downwind join, " + callsignSpoken + ".");
        action.cacheTranscription = true;
        evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
        evaluator.NewKeyword("downwind", KeywordParseRule.Exact);
        
        action = pilotComm.NewAction(TargetAircraft, commonData, "Request Overhead Join", true,
            $"Request overhead join, {callsignText}.",
            "Request overhead join, " + callsignSpoken + ".");
        action.cacheTranscription = true;
        evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
        evaluator.NewKeyword("overhead", KeywordParseRule.Exact);
    }
    
    /// <summary>
    /// A straight-in approach marks intentions reported and gives VFR clearance. Other join types
    /// activate the circuit on the stored runway. A handoff then transfers the aircraft to
    /// handoffFreqRaw. Actions are refreshed in every case.
    /// </summary>
    public override void OnScriptComplete()
    {
        if (assignedJoinType == VFRJoinType.StraightIn)
        {
            TargetAircraft.AircraftStateFlags.hasReportedCircuitIntentions = true;
            TargetAircraft.AircraftStateFlags.SetHasVFRClearance(true);
        }
        else
        {
            TargetAircraft.AircraftStateFlags.SetVFRCircuitActive(storedRunwayId);
        }
        
        if (needsFrequencyHandoff)
        {
            UnityEngine.Debug.Log($"[VFR - Debug] JoinClearance: {TargetAircraft.AircraftData.CallsignText} " +
                      $"handoff {ControllerAI.CommDetails.commValue} → {handoffFreqRaw} " +
                      $"(runway {storedRunwayId})");
            
            // The callsign transfer and handoff come before the receiving controller is asked to
            // announce the aircraft.
            ControllerAI.TransferShortenedCallsign(TargetAircraft, handoffFreqRaw);
            ControllerAI.HandoffAircraft(TargetAircraft);
            
            // If CommonData or the delegate is null, acceptAI stays null and the announcement is
            // skipped. An aircraft that is already announced is not announced again.
            var acceptAI = ControllerAI.CommonData?.OnFrequencyRequestByComm?.Invoke(TargetAircraft, handoffFreqRaw);
            if (acceptAI != null && !acceptAI.ReturnAircraftAnnounced(TargetAircraft))
            {
                acceptAI.AnnounceAircraft(TargetAircraft);
            }
            
            // The text form of the frequency is passed for auto-tuning, not handoffFreqRaw.
            ControllerAI.TryAutoTuneRadio(TargetAircraft, handoffFreq.text);
        }
        
        ControllerAI.TryRefreshActions(TargetAircraft);
    }
}
