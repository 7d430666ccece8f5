using System;
using System.Collections.Generic;
using UnityEngine;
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
                    // The scripts that want "surface wind" put "surface" in themselves.
                    string wind = StringUtilities.GetWindFromMetar(chunk, airport.magneticDeclination, commonData, airport.region).Item1;
                    return wind.StartsWith("surface ") ? wind.Substring("surface ".Length) : wind;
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

        /// <summary>
        /// "NORLA1S arrival, runway 20" (the runway alone without a STAR), with its info-box rows.
        /// </summary>
        public static (string, string, List<InfoBoxItemData.InfoBoxData>) ReturnInitialDescentInstruction(Aircraft aircraft, Airport destAirport, TextSpeakPhrase tsRunway, CommonData commonData)
        {
            FlightPlan plan = aircraft.FlightPlan;
            List<InfoBoxItemData.InfoBoxData> data = new List<InfoBoxItemData.InfoBoxData> { new InfoBoxItemData.InfoBoxData("Landing Runway", tsRunway.text) };
            if (!plan.planHasStar || string.IsNullOrEmpty(plan.assignedStar.ProcedureName.text))
            {
                return ($"runway {tsRunway.text}", $"runway {tsRunway.speak}", data);
            }
            TextSpeakPhrase star = plan.assignedStar.ProcedureName;
            data.Insert(0, new InfoBoxItemData.InfoBoxData("Arrival", star.text));
            return ($"{star.text} arrival, runway {tsRunway.text}", $"{star.speak} arrival, runway {tsRunway.speak}", data);
        }

        /// <summary>
        /// The altitude of the missed approach: the highest planned on the go-around path, 3000 ft without one.
        /// </summary>
        public static int ReturnGoAroundAltitude(Aircraft aircraft)
        {
            int altitude = 0;
            foreach (Waypoint waypoint in aircraft.FlightPlan.goAround.Waypoints) altitude = Math.Max(altitude, waypoint.plannedAlt);
            return altitude > 0 ? altitude : 3000;
        }

        /// <summary>
        /// ", good day" (FAA) or ", bye" (ICAO short); the ICAO long form follows the time of day.
        /// </summary>
        public static string Signoff(Phraseology region, CommonData commonData, bool isShort = false)
        {
            if (region == Phraseology.FAA) return ", good day";
            if (isShort) return ", bye";
            return commonData.PlayerData.timeOfDay == TimeOfDay.Evening ? ", good evening" : ", good day";
        }

        /// <summary>
        /// "good morning/afternoon/evening" by the simulator's local time; none around midday.
        /// </summary>
        public static string Greeting(CommonData commonData) => commonData.PlayerData.timeOfDay switch
        {
            TimeOfDay.Morning => "good morning",
            TimeOfDay.Afternoon => "good afternoon",
            TimeOfDay.Evening => "good evening",
            _ => ""
        };

        /// <summary>
        /// A player readback that says the traffic is in sight answers the traffic report at once.
        /// </summary>
        public static void CheckTrafficInSightInReadback(Aircraft aircraft, CommonData commonData)
        {
            if (!aircraft.IsPlayer) return;
            List<string> words = commonData.SpeechTranscription.Words;
            if (words.Count == 0) words = commonData.SpeechTranscription.LastWords;
            string said = string.Join(" ", words).ToLower();
            if (said.Contains("in sight") || said.Contains("visual"))
                aircraft.AircraftStateFlags.awaitingTrafficInSightReport = false;
        }

        // An incoming aircraft this close to the threshold holds the circuit.
        public const float IfrThreatMiles = 6f;
        // Inside this the circuit aircraft follows the arrival; beyond it, it goes first.
        public const float IfrFollowMiles = 4f;

        /// <summary>
        /// Runway traffic first ("traffic on the runway", "traffic departing the runway", or the
        /// type on short final), then the closest arrival within IfrThreatMiles.
        /// </summary>
        public static (bool, string) EvaluateIfrThreat(AirportRunwayController runwayController, string runwayId, Aircraft vfrAircraft)
        {
            Aircraft occupant = runwayController.ReturnHasAircraftTakingOffOrLanding(runwayId, vfrAircraft);
            if (occupant != null)
            {
                if (!occupant.AircraftStateFlags.isLandingPhase) return (true, "traffic departing the runway");
                if (occupant.AircraftData.IsOnGround) return (true, "traffic on the runway");
                return (true, $"{TrafficName(occupant)} on short final");
            }

            // An aircraft sequenced ahead of the arrival is not held for it.
            var (incoming, miles) = runwayController.ReturnClosestIncomingAircraft(runwayId, vfrAircraft);
            if (incoming != null && miles <= IfrThreatMiles && !vfrAircraft.AircraftStateFlags.vfrSequencedAheadOfIfr)
                return (true, $"{TrafficName(incoming)} on {StringUtilities.NumberToWords(Math.Max(miles, 1))} mile final");
            return (false, "");
        }

        static string TrafficName(Aircraft aircraft)
        {
            return string.IsNullOrEmpty(aircraft.AircraftData.AirframeName) ? "traffic" : aircraft.AircraftData.AirframeName;
        }

        /// <summary>
        /// The circuit aircraft's place against the closest arrival: runway occupied, follow an
        /// arrival inside IfrFollowMiles, or go first ahead of one inside twice that.
        /// </summary>
        public static (IfrSequencingDecision, Aircraft, float, string) EvaluateIfrThreatWithDistance(AirportRunwayController runwayController, string runwayId, Aircraft vfrAircraft)
        {
            Aircraft occupant = runwayController.ReturnHasAircraftTakingOffOrLanding(runwayId, vfrAircraft);
            if (occupant != null && occupant.AircraftData.IsOnGround)
                return (IfrSequencingDecision.RunwayOccupied, occupant, 0f, "traffic on the runway");

            var (incoming, miles, _) = runwayController.ReturnClosestIncomingAircraftWithSpeed(runwayId);
            if (incoming == null || incoming == vfrAircraft || miles > IfrFollowMiles * 2f)
                return (IfrSequencingDecision.NoThreat, null, 0f, "");

            string info = $"{TrafficName(incoming)} on {StringUtilities.NumberToWords(Math.Max(Mathf.RoundToInt(miles), 1))} mile final";
            return (miles <= IfrFollowMiles ? IfrSequencingDecision.FollowIfr : IfrSequencingDecision.VfrPriority, incoming, miles, info);
        }

        /// <summary>
        /// "follow the Cessna 172 on base" for the circuit aircraft ahead; empty when number one.
        /// </summary>
        public static string ReturnTrafficSequencingText(Aircraft aircraft, ControllerAI controllerAI, string runwayId, int queuePosition)
        {
            if (queuePosition <= 1) return string.Empty;
            List<CircuitManager.CircuitAircraft> queue = controllerAI.Airport.airportInstance.CircuitManager.GetCircuitAircraft(runwayId);
            if (queuePosition - 2 >= queue.Count || queue[queuePosition - 2].Aircraft == null) return string.Empty;
            CircuitManager.CircuitAircraft ahead = queue[queuePosition - 2];
            string leg = ahead.CurrentLeg == AICommunicationSystem.VFR.CircuitLeg.None ? "" : " on " + ahead.CurrentLeg.ToString().ToLower();
            return $"follow the {TrafficName(ahead.Aircraft)}{leg}";
        }

        public static float EstimateApproachSpeedKnots(Aircraft aircraft)
        {
            float knots = aircraft.AircraftPerformanceData.approachSpeedKnots;
            if (knots > 0f) return knots;
            return aircraft.AircraftPerformanceData.isGA ? 70f : 140f;
        }
    }
}
