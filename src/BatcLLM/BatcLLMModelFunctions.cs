/*
 * Defines two tools that a language model can call, aircraft traffic and airport weather, and the
 * handlers that run when it calls them. Each Define method returns a tuple: a function definition
 * built as an anonymous object for serialization, and a markdown prompt section with example
 * questions for when to call it. Each Return method logs the call and passes its inputs to a
 * shared utility that builds the reply string from CommonData. The Define and Return methods share
 * no state, so they can be called in any order.
 */
using static BatcLLM.BatcLLMUtilities;

namespace BatcLLM
{
    public static class BatcLLMModelFunctions {
        public static (object functionDef, string functionInstructions) DefineAircraftTrafficInfo() {
            // The definition pairs strict = true with an empty properties object and
            // additionalProperties = false. The schema therefore accepts only an empty argument
            // object, and all filtering, such as by callsign, is left to the description text.
            object functionDef = new {
                type = "function",
                function = new {
                    name = "get_aircraft_traffic_info",
                    description = "Returns information on all nearby aircraft traffic around you, closest first. Used for situational awareness, as in things around or behind you. Each aircraft includes both aircraft_type (ICAO code like B738) and airframe_name (full name like Boeing 737-800). Always use the airframe_name when referring to aircraft type in your response (e.g., say 'Boeing 737' not 'B737'). Provide information based on relative direction and distance, starting with the closest aircraft. Returned by this function includes aircraft type, airframe name, callsign, wake_category, squawk, heading, air speed, altitude, departure airport, destination airport, current state, distance and relative position. Use full airport names not icao codes (e.g., KLAS = Las Vegas) without 'intl', 'international' or similar terms. Can be called to answer questions using an aircraft callsign e.g. 'Where is Southwest 973 going?' for individual traffic queries. Avoid replying with lists over two entries and just summarize.",
                    strict = true,
                    parameters = new {
                        type = "object",
                        properties = new { },
                        additionalProperties = false
                    }
                }
            };

            // The verbatim string starts and ends with a line break. The "###" heading stays on
            // its own line when this section is joined to other text.
            string functionInstructions = @"
### get_aircraft_traffic_info Function.
If you need information on aircraft traffic or aircraft around you then use the get_aircraft_traffic_info function. Examples to use get_aircraft_traffic_info function: 'What aircraft are in front on me?' or 'Where is southwest 312 going to?' or 'How far is that aircraft off to my 3 o clock?' or 'What is delta 141's air speed?'.
";

            // The tuple order is definition first, instructions second, the same as in
            // DefineWeatherInfo, so callers can handle both tools the same way.
            return (
                functionDef,
                functionInstructions
            );
        }
        
        /// <summary>
        /// The callsign is not checked here; null, empty or unknown values go straight to
        /// ReturnTrafficContextsJson, and its string result is returned unchanged.
        /// </summary>
        public static string ReturnAircraftTrafficInfo(string findCallsign, CommonData commonData) {
            EventLogger.Log("ReturnAircraftTrafficInfo called with callSign: " + findCallsign, false);
            // This call is written with the class name, although the using static import would
            // also allow the bare name.
            return BatcLLMUtilities.ReturnTrafficContextsJson(findCallsign, commonData);
        }

        
        public static (object functionDef, string functionInstructions) DefineWeatherInfo() {
            // The schema shape matches the traffic tool: no parameters and strict matching. Which
            // airport to report is left to the model, guided by the description.
            object functionDef = new
            {
                type = "function",
                function = new {
                    name = "get_weather_info",
                    description = "Returns weather information about both airports the pilot is flying from and to. If they're asking about weather in mid flight or an airport that is not in the weather_info then respond that you don't have that information available. If airport not specified assume the closest one. Returns info on weather report time, winds heading, wind speed, visibility, altimeter, QNH, QFE, temperature, as well as transition level (also referred to as 'transition' or 'transition altitude') transition altitude, and any other relevant weather information. Use full airport names not icao codes (e.g., KLAS = Las Vegas) without 'international', 'intl' or similar terms. QNH is pronounced using letters, eg. 'q n h XXXX'. QFE is pronounced using letters, eg. 'q f e XXXX'. Altimeter is pronounced 'Altimeter XXXX.' Output rule: Always say QNH with number. Example 'QNH at location is 1234' should be said as 'Location QNH 1234'. Output rule: Always say QFE with number. Example 'QFE at location is 1001' should be said as 'Location QFE 1001'. QFE is the pressure setting adjusted for airport elevation. Output rule: QFE is ONLY available in ICAO regions (UK, Europe, Australia). If the weather data does NOT contain a QFE field, respond with 'QFE is not available in this airspace, altimeter is [value]' instead. Do NOT calculate QFE yourself. Output rule: Always say Altimeter with number. Example 'Altimeter at location is 1234' should be said as 'Location Altimeter 1234'. ",
                    strict = true,
                    parameters = new {
                        type = "object",
                        properties = new { },
                        additionalProperties = false
                    }
                }
            };

            // This prompt section is formatted like the traffic one, a "###" heading followed by
            // example questions, so the two sections read alike when placed together.
            string functionInstructions = @"
### get_weather_info Function.

If you need information on or around airports weather then use the get_weather_info function. Examples to use get_weather_info function: 'What's the weather at Los Angeles?' or 'Tell me the barometer, QNH, QFE, Altimeter at KLAX?' or 'What is the departure and arrival weather at Heathrow?' or 'what is the transition altitude at Glasgow?' or 'what are the winds at Tokyo?' or 'what is the wind direction and visibility?' or 'what is the transition level at KMSY?' 
";

            return (
                functionDef,
                functionInstructions
           );
        }

        /// <summary>
        /// The region value is not used here; it is passed straight to ReturnWeatherContexts along
        /// with commonData.
        /// </summary>
        public static string ReturnWeatherInfo(CommonData commonData, Phraseology region) {
            EventLogger.Log("ReturnWeatherInfo called.", false);
            // This call has no class name and compiles only because of the using static import of
            // BatcLLMUtilities at the top of the file.
            return ReturnWeatherContexts(commonData, region);
        }
    }
}
