/*
 * Turns live simulation data held in CommonData into text for the language model: a JSON traffic
 * list, a JSON weather list and a plain-text situation summary. The JSON builders flatten aircraft
 * and METAR values into snake_case fields. All three builders resolve ICAO codes to airport names
 * through AirportName. They read state at the moment of the call and keep none of their own.
 */
using System.Collections.Generic;
using System.Linq;
using AICommunicationSystem;
using Newtonsoft.Json;
using UnityEngine;

namespace BatcLLM
{
    /// <summary>
    /// Builds the context (traffic, weather, current situation) sent to the language model.
    /// </summary>
    public static class BatcLLMUtilities
    {
        public class LLMContextResponse
        {
            /// <summary>
            /// Newline-separated lines that ProvideATCResponse places into its system prompt.
            /// </summary>
            public string context;
        }

        /// <summary>
        /// Traffic around the player, closest first, as JSON; only the aircraft whose callsign
        /// contains findCallsign when one is given.
        /// </summary>
        public static string ReturnTrafficContextsJson(string findCallsign, CommonData commonData)
        {
            PlayerAircraft player = commonData.PlayerData.playerAircraft;
            WorldCoordinate origin = commonData.PlayerData.PlayerWorldCoord;
            // Falls back to the heading held in PlayerData when there is no player aircraft, so
            // relative positions can still be worked out.
            float playerHeading = player != null ? player.AircraftData.HeadingTrue : commonData.PlayerData.trueHeading;

            // Null entries and the player are skipped. The callsign test is a case-insensitive
            // substring match on either the written or the spoken callsign, so "abc1" matches
            // ABC123. A null callsign counts as empty.
            var traffic = commonData.ActiveAircraftRuntimeSet.Items
                .Where(a => a != null && !a.IsPlayer)
                .Where(a => string.IsNullOrEmpty(findCallsign)
                    || (a.AircraftData.CallsignText ?? "").ToLower().Contains(findCallsign.ToLower())
                    || (a.AircraftData.CallsignSpoken ?? "").ToLower().Contains(findCallsign.ToLower()))
                .Select(a => (aircraft: a, distance: TransformUtilities.WorldCoordDistanceMilesFloat(origin, a.WorldPosition.worldCoord)))
                .OrderBy(t => t.distance)
                .Select(t =>
                {
                    AircraftData data = t.aircraft.AircraftData;
                    // The bearing is turned into a bearing relative to the nose by subtracting the
                    // player's heading. For example, a bearing of 30 with a heading of 350 gives
                    // -320 before normalising.
                    float bearing = TransformUtilities.WorldCoordBearingBetween(origin, t.aircraft.WorldPosition.worldCoord);
                    return new
                    {
                        aircraft_type = data.IcaoType,
                        airframe_name = data.AirframeName,
                        callsign = data.CallsignSpoken,
                        wake_category = data.AirframeWakeType.ToString(),
                        squawk = data.TransponderValue,
                        heading = Mathf.RoundToInt(data.HeadingTrue),
                        air_speed_knots = Mathf.RoundToInt(data.AirSpeedKnots),
                        altitude_feet = Mathf.RoundToInt(data.Altitude),
                        departure_airport = AirportName(commonData, t.aircraft.FlightPlan.planDepartureIcao),
                        destination_airport = AirportName(commonData, t.aircraft.FlightPlan.planDestinationIcao),
                        current_state = t.aircraft.AircraftStateFlags.ReturnFlightState(data).ToString(),
                        distance_miles = System.Math.Round(t.distance, 1),
                        relative_position = StringUtilities.GetCompassDirectionClock(PositionUtilities.NormalizeHeading(bearing - playerHeading)).text
                    };
                });

            // With no traffic, the result is {"aircraft_traffic":[]}.
            return JsonConvert.SerializeObject(new { aircraft_traffic = traffic.ToList() });
        }

        /// <summary>
        /// METAR values of the player's departure and destination airports as JSON; QFE only
        /// where the phraseology uses it.
        /// </summary>
        public static string ReturnWeatherContexts(CommonData commonData, Phraseology region)
        {
            PlayerAircraft player = commonData.PlayerData.playerAircraft;
            List<Airport> airports = new List<Airport>();
            // Without a player aircraft, the list stays empty and the result is
            // {"weather_info":[]}.
            if (player != null)
            {
                airports.Add(player.ReturnOriginAirport());
                airports.Add(player.ReturnDestinationAirport());
            }

            // Airports with no METAR are skipped. Distinct drops a repeat when both lookups return
            // the same airport object.
            var weather = airports.Where(a => a != null && a.llmMetarData != null).Distinct().Select(a =>
            {
                LLMFormattedMetar metar = a.llmMetarData;
                var entry = new Dictionary<string, string>
                {
                    ["airport"] = a.name,
                    ["icao"] = a.icaoId,
                    ["weather_time"] = metar.weatherTime,
                    ["wind_direction_degrees"] = metar.windDirectionDegrees,
                    ["wind_speed_knots"] = metar.windSpeed,
                    ["visibility_sm"] = metar.visibilitySM,
                    ["temperature"] = metar.temperature,
                    ["QNH"] = metar.QNH,
                    ["altimeter"] = metar.altimeterConverted,
                    ["transition_level"] = metar.transitionLevel
                };
                // QFE is added only for ICAO phraseology and only when a QNH is present. The "QFE
                // " prefix is removed so that only the value is left.
                if (region == Phraseology.ICAO && !string.IsNullOrEmpty(metar.QNH))
                {
                    entry["QFE"] = StringUtilities.CalculateQFE(metar.QNH, a.elevationFeet).text.Replace("QFE ", "");
                }
                return entry;
            });

            return JsonConvert.SerializeObject(new { weather_info = weather.ToList() });
        }

        /// <summary>
        /// The situation the controller answers in: who and where the controller is, the pilot's
        /// flight and the instructions it holds.
        /// </summary>
        public static LLMContextResponse GetLlmCurrentContext(CommonData commonData, ControllerAI controller)
        {
            PlayerData playerData = commonData.PlayerData;
            PlayerAircraft player = playerData.playerAircraft;
            List<string> lines = new List<string>
            {
                "Controller: " + (controller.CommDetails?.commName ?? controller.name) + (controller.Airport != null ? " at " + controller.Airport.name + " (" + controller.Airport.icaoId + ")" : "") + ", phraseology " + controller.Region,
                "Pilot position: altitude " + Mathf.RoundToInt(playerData.altitude) + " feet, heading " + Mathf.RoundToInt(playerData.magneticHeading) + ", airspeed " + Mathf.RoundToInt(playerData.airspeedKnots) + " knots, " + (playerData.isOnGround ? "on the ground" : "airborne")
            };
            // With no player aircraft, the summary has only the controller line and the position
            // line.
            if (player != null)
            {
                FlightPlan plan = player.FlightPlan;
                AircraftStateFlags flags = player.AircraftStateFlags;
                lines.Add("Pilot callsign: " + player.AircraftData.CallsignSpoken + ", aircraft " + player.AircraftData.AirframeName);
                lines.Add("Flight plan: from " + AirportName(commonData, plan.planDepartureIcao) + " to " + AirportName(commonData, plan.planDestinationIcao) + ", " + plan.planFlightRules);
                // Assigned values are concatenated as they are, so unset values appear exactly as
                // they print.
                lines.Add("Assigned: altitude " + flags.assignedAltitude + ", runway " + flags.assignedRunway + ", squawk " + flags.assignedSquawk);
            }
            return new LLMContextResponse { context = string.Join("\n", lines) };
        }

        /// <summary>
        /// An empty code gives an empty string, and an unknown code is returned unchanged.
        /// </summary>
        static string AirportName(CommonData commonData, string icao)
        {
            if (string.IsNullOrEmpty(icao))
            {
                return string.Empty;
            }
            Airport airport = commonData.AirportData.ReturnAirportByIcao(icao);
            return airport != null ? airport.name : icao;
        }
    }
}
