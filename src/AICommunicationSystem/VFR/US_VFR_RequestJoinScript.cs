/*
 * US variant of the VFR join request. It makes no initial ATC call and uses its own callsign
 * query. The pilot's position report gives the airframe, distance, bearing, altitude, intention
 * and ATIS letter. After the report, the best join type at the closest airport is chosen and the
 * US join clearance with alternatives is pushed.
 */
namespace AICommunicationSystem.VFR;

public class US_VFR_RequestJoinScript : VFR_RequestJoinScriptBase
{
    public US_VFR_RequestJoinScript(Aircraft targetAircraft, ControllerAI controllerAI, 
        bool isProxy, bool skipCallsignCheck = false) 
        : base(targetAircraft, controllerAI, isProxy, skipCallsignCheck) { }

    protected override TextSpeakPhrase GetCallsignVerificationPhrase()
    {
        return new TextSpeakPhrase("Aircraft calling tower, say callsign.");
    }

    /// <summary>
    /// Left empty, so the first transmission in this flow comes from the pilot.
    /// </summary>
    protected override void BuildInitialATCCommunication(Script script)
    {
        // No initial transmission, wait for callsign
    }

    protected override void BuildPilotPositionReport(Script script, CommonData commonData, Airport currentAirport, int distanceMiles, string direction, int altitude)
    {
        var controllerCallsign = ControllerAI.CommDetails.commName;
        // ATIS information is added only when the airport has an ATIS frequency. The text form
        // uses the letter and the speech form uses the phonetic word.
        var trafficInfo = currentAirport.hasAtisFrequency ? ", with information " + currentAirport.atisInformationLetter : "";
        var tsTrafficInfo = currentAirport.hasAtisFrequency ? ", with information " + currentAirport.atisInformationPhonetic : "";
        // Chooses pattern work when lookingForVFRCircuits is set, and landing otherwise.
        var intention = TargetAircraft.AircraftStateFlags.lookingForVFRCircuits
            ? "inbound for pattern work"
            : "inbound for landing";
        
        pilotComm = script.NewPilotCommunication();
        // The text form writes numbers as digits, and the speech form spells them out. For
        // example, distance 8, direction "south" and altitude 2000 give "8 miles to the south at
        // 2000FT".
        action = pilotComm.NewAction(TargetAircraft, commonData, "Position Report", true, 
            $"{controllerCallsign}, {callsignText}, {TargetAircraft.AircraftData.AirframeName}, " +
            $"{distanceMiles} miles to the {direction} at {altitude}FT, " +
            $"{intention}{trafficInfo}, {callsignText}.",
            controllerCallsign + ", " + callsignSpoken + ", " + TargetAircraft.AircraftData.AirframeName + ", " + 
            StringUtilities.NumberToWords(distanceMiles) + " miles to the " + direction + " at " + 
            StringUtilities.NumberToWords(altitude) + " feet, " + intention + tsTrafficInfo + ", " + 
            callsignSpoken + ".");
        // The pilot's words are cached for later scripts. The standalone evaluator is created with
        // no keywords.
        action.cacheTranscription = true;
        evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
    }

    protected override void BuildAfterPositionReport(Script script, CommonData commonData)
    {
        var evaluator = script.NewEvaluatorCommunication(false);
        Airport airport = TargetAircraft.ReturnClosestAirport();
        // The join type is decided only when this step runs, from the aircraft's closest airport
        // at that point.
        var joinType = DetermineBestJoinType(TargetAircraft, airport, ControllerAI);
        evaluator.pushScriptOnStart = new US_VFR_JoinClearanceWithAlternativesScript(TargetAircraft, 
            ControllerAI, IsProxy, joinType);
    }
}
