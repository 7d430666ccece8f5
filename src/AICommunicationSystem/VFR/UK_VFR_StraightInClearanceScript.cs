/*
 * Builds the UK straight-in approach clearance for the straight-in base class, using the airport,
 * runway, common data and traffic string that the base supplies. The ATC call gives the runway, an
 * optional surface wind, QNH, traffic order and "report final", with a windless variant always
 * added. The readback repeats the runway and QNH with "wilco", and only the runway is checked.
 */
using System;
using AICommunicationSystem;
namespace AICommunicationSystem.VFR;

public class UK_VFR_StraightInClearanceScript : VFR_StraightInClearanceScriptBase
{
    public UK_VFR_StraightInClearanceScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
        : base(targetAircraft, controllerAI, isProxy)
    { }

    protected override void BuildStraightInCommunication(Script script)
    {
        var altimiterReturned = StringUtilities.ReturnAltimeterParsed(metar: currentAirport.metar, currentAirport.region);
        var tsAltimiter = altimiterReturned.Item2;
        // QNH is included whenever the parsed altimeter text is non-empty, regardless of whether
        // the aircraft has already received it.
        var hasAltimiter = !String.IsNullOrEmpty(tsAltimiter.text);
        var tsAltimiterText = hasAltimiter ? ", " + tsAltimiter.text : "";
        var tsAltimiterSpeak = hasAltimiter ? ", " + tsAltimiter.speak : "";
        var windString = ScriptCommon.ReturnWindAtAirport(ControllerAI.Airport, commonData);
        // Unlike the join scripts, no trailing ", " is added, because the next piece (QNH, traffic
        // or ", report final") brings its own comma.
        windString = String.IsNullOrEmpty(windString) ? String.Empty : "surface " + windString;
        if (!string.IsNullOrEmpty(windString) && windString.Contains("000")) 
            windString = windString.Replace("000", "360");
        
        atcComm = script.NewAtcCommunication();
        if (!string.IsNullOrEmpty(windString))
        {
            // The wind variant is added first only when wind is known. The phrase after it is
            // always added.
            atcComm.transmission.NewPhrase(
                callsignText + ", make straight-in approach, runway " + tsRunway.text 
                + ", " + windString+ tsAltimiterText + trafficInfo + ", report final.",
                callsignSpoken + ", make straight-in approach, runway " + tsRunway.speak 
                + ", " + windString + tsAltimiterSpeak + trafficInfo + ", report final.");
        }
        atcComm.transmission.NewPhrase(
            callsignText + ", make straight-in approach, runway " + tsRunway.text 
            + tsAltimiterText + trafficInfo + ", report final.",
            callsignSpoken + ", make straight-in approach, runway " + tsRunway.speak 
            + tsAltimiterSpeak + trafficInfo + ", report final.");

        atcComm.infoBoxItemData.NewInfoBoxItem("Runway", tsRunway.text);
        atcComm.infoBoxItemData.NewInfoBoxItem("Join Type", "Straight-In");
        if (hasAltimiter) atcComm.infoBoxItemData.NewInfoBoxItem("QNH", tsAltimiter.text);
        
        atcComm.infoBoxItemData.additive = false;

        pilotComm = script.NewPilotCommunication();
        
        action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true, 
            "Straight-in approach, runway " + tsRunway.text + tsAltimiterText 
            + ", wilco, " + callsignText + ".", 
            "Straight-in approach, runway " + tsRunway.speak + tsAltimiterSpeak 
            + ", wilco, " + callsignSpoken + ".");

        // A missing runway in the readback gets "confirm straight-in runway" back. No other item
        // is checked.
        evaluator = action.parseEntry.NewEvaluator();
        evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact);
        evaluator.atcResponse.NewPhrase(
            "confirm straight-in runway " + tsRunway.text,
            "confirm straight-in runway " + tsRunway.speak);
    }
}
