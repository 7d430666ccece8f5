using System;
using System.Collections.Generic;
using static AircraftStateFlags;

namespace AICommunicationSystem
{
    /// <summary>
    /// Phrase helpers and readback names shared by the scripts.
    /// </summary>
    public static class ScriptCommon
    {
        // Readback map entries: the names of the pilot's readback actions.
        public const string acknowledgeInstruction = "Acknowledge";
        public const string readback = "Readback";
        public const string takeoff = "Takeoff";
        public const string taxiReadback = "Taxi Readback";
        public const string handoff = "Handoff";

        /// <summary>
        /// "27L" as displayed for the region and spoken digit by digit.
        /// </summary>
        public static TextSpeakPhrase ReturnTextSpeakRunway(string runwayId, Phraseology region)
        {
            if (string.IsNullOrEmpty(runwayId)) return new TextSpeakPhrase(string.Empty, string.Empty);

            string text = StringUtilities.RunwayRemoveLeadingZeroForRegion(runwayId, region);
            return new TextSpeakPhrase(text, StringUtilities.ParseSpokenRunway(text, true));
        }

        /// <summary>
        /// The wind group of the airport's METAR in words, or empty when there is none.
        /// </summary>
        public static string ReturnWindAtAirport(Airport airport, CommonData commonData)
        {
            if (airport == null || string.IsNullOrEmpty(airport.metar)) return string.Empty;

            foreach (string chunk in airport.metar.Split(' '))
            {
                if (chunk.Contains("RMK")) break;
                if (chunk != airport.icaoId && (chunk.EndsWith("KT") || chunk.EndsWith("MPS")))
                {
                    return StringUtilities.GetWindFromMetar(chunk, airport.magneticDeclination, commonData, airport.region).Item1;
                }
            }

            return string.Empty;
        }

        public static string GetVFRIntentionClearanceText(VFRLandingIntention intention)
        {
            switch (intention)
            {
                case VFRLandingIntention.TouchAndGo: return "cleared touch and go";
                case VFRLandingIntention.LowApproach: return "cleared low approach";
                case VFRLandingIntention.StopAndGo: return "cleared stop and go";
                case VFRLandingIntention.TheOption: return "cleared for the option";
                default: return "cleared to land";
            }
        }

        public static (string, string, List<InfoBoxItemData.InfoBoxData>) ReturnInitialDescentInstruction(Aircraft aircraft, Airport destAirport, TextSpeakPhrase tsRunway, CommonData commonData) =>
            throw new NotImplementedException("issue 8");

        public static string Signoff(Phraseology region, CommonData commonData, bool isShort = false) =>
            throw new NotImplementedException("issue 9");

        public static string Greeting(CommonData commonData) =>
            throw new NotImplementedException("issue 9");

        public static void CheckTrafficInSightInReadback(Aircraft aircraft, CommonData commonData) =>
            throw new NotImplementedException("issue 10");

        public static (bool, string) EvaluateIfrThreat(AirportRunwayController runwayController, string runwayId, Aircraft vfrAircraft) =>
            throw new NotImplementedException("issue 10");

        public static (IfrSequencingDecision, Aircraft, float, string) EvaluateIfrThreatWithDistance(AirportRunwayController runwayController, string runwayId, Aircraft vfrAircraft) =>
            throw new NotImplementedException("issue 10");

        public static string ReturnTrafficSequencingText(Aircraft aircraft, ControllerAI controllerAI, string runwayId, int queuePosition) =>
            throw new NotImplementedException("issue 10");

        public static float EstimateApproachSpeedKnots(Aircraft aircraft) =>
            throw new NotImplementedException("issue 10");
    }
}
