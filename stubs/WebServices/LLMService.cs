// Stand-in for the language model service: OpenAI-style chat completions at /v1/chat/completions.
// No model: plain rules over the request text. A command list in the system message gets the listed
// command sharing the most words with the transmission; a question about weather or traffic calls the
// offered tool, and the tool's answer is read back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace WebServices
{
    /// <summary>
    /// Map registers one POST handler. It parses the body, joins the system messages, takes the
    /// last user message as the question and collects the names of the offered tools. It then tries
    /// the command list first, then a trailing tool reply, then the weather and traffic keywords,
    /// and otherwise declines. Answer wraps every outcome in a completion object.
    /// </summary>
    public static class LLMService
    {
        static readonly string[] weatherWords = { "weather", "wind", "winds", "qnh", "qfe", "altimeter", "visibility", "temperature", "transition", "metar", "pressure", "barometer" };
        static readonly string[] trafficWords = { "traffic", "aircraft", "airplane", "plane", "behind", "ahead", "front", "clock", "going" };
        static readonly string[] questionWords = { "what", "where", "when", "who", "how", "which", "is", "are", "can", "could", "do", "does", "did", "may", "am", "will", "would", "should" };

        public static void Map(WebApplication app)
        {
            app.MapPost("/v1/chat/completions", async (HttpRequest request) =>
            {
                JsonNode body = await JsonNode.ParseAsync(request.Body);
                JsonArray messages = body["messages"].AsArray();
                string system = string.Join("\n", messages.Where(m => (string)m["role"] == "system").Select(m => (string)m["content"]));
                JsonNode last = messages.Last();
                string question = (string)messages.Last(m => (string)m["role"] == "user")["content"] ?? "";
                var offered = (body["tools"]?.AsArray() ?? new JsonArray()).Select(t => (string)t["function"]["name"]).ToList();

                int commandsAt = system.IndexOf("\nCommands:\n", StringComparison.Ordinal);
                if (commandsAt >= 0)
                    return Answer(body, MatchCommand(system.Substring(commandsAt + 11), question), null);
                if ((string)last["role"] == "tool")
                    return Answer(body, ReadTools(messages, question), null);
                if (offered.Contains("get_weather_info") && Mentions(question, weatherWords))
                    return Answer(body, null, "get_weather_info");
                if (offered.Contains("get_aircraft_traffic_info") && Mentions(question, trafficWords))
                    return Answer(body, null, "get_aircraft_traffic_info");
                return Answer(body, "I don't have that information available.", null);
            });
        }

        static List<string> Words(string text) => Regex.Split(text.ToLowerInvariant(), "[^a-z0-9']+").Where(w => w.Length > 0).Distinct().ToList();

        static bool Mentions(string text, string[] words) => Words(text).Intersect(words).Any();

        /// <summary>The listed command with the most words in common; confidence is the share of its name's words said.</summary>
        static string MatchCommand(string list, string transcription)
        {
            List<string> said = Words(transcription);
            var commands = list.Split('\n').Where(l => l.StartsWith("- ")).Select(l =>
            {
                // - "name": hint, the name quoted as it may hold ": " itself.
                string entry = l.Substring(2);
                int colon = entry.IndexOf("\": ", StringComparison.Ordinal);
                string name = colon < 0 ? entry.Trim('"') : entry.Substring(1, colon - 1);
                List<string> nameWords = Words(name);
                int common = nameWords.Intersect(said).Count();
                return (name, hint: colon < 0 ? "" : entry.Substring(colon + 3), common, confidence: nameWords.Count == 0 ? 0 : (double)common / nameWords.Count);
            }).ToList();

            var best = commands.OrderByDescending(c => c.common).ThenByDescending(c => c.confidence).FirstOrDefault();
            if (best.common == 0)
                best = commands.FirstOrDefault(c => c.hint.Contains("unrelated"));
            bool question = transcription.TrimEnd().EndsWith("?") || (said.Count > 0 && questionWords.Contains(said[0]));
            return new JsonObject
            {
                ["inputCommand"] = transcription,
                ["closestMatch"] = best.name ?? "",
                ["confidence"] = Math.Round(best.common == 0 ? 0 : best.confidence, 2),
                ["isAQuestionConfidence"] = question ? 0.9 : 0.1
            }.ToJsonString();
        }

        /// <summary>Reads back the tool answers that follow the last assistant message.</summary>
        static string ReadTools(JsonArray messages, string question)
        {
            List<string> said = Words(question);
            List<string> replies = new List<string>();
            foreach (JsonNode message in messages.Reverse().TakeWhile(m => (string)m["role"] == "tool"))
            {
                JsonNode result = JsonNode.Parse((string)message["content"]);
                if (result["weather_info"] is JsonArray weather)
                {
                    var named = weather.Where(w => said.Contains(((string)w["icao"] ?? "").ToLowerInvariant()) || Words((string)w["airport"] ?? "").Any(said.Contains)).ToList();
                    var airports = (named.Count > 0 ? named : weather.ToList()).Take(2).ToList();
                    replies.Add(airports.Count == 0 ? "I don't have weather information for that airport." : string.Join(" ", airports.Select(Weather)));
                }
                else if (result["aircraft_traffic"] is JsonArray traffic)
                {
                    var named = traffic.Where(t => Words((string)t["callsign"] ?? "").Where(w => w.Any(char.IsDigit)).Any(said.Contains)).ToList();
                    var aircraft = (named.Count > 0 ? named : traffic.ToList()).Take(2).ToList();
                    replies.Add(aircraft.Count == 0 ? "No traffic observed near you." : string.Join(" ", aircraft.Select(Traffic)));
                }
            }
            return string.Join(" ", replies.AsEnumerable().Reverse());
        }

        static string Weather(JsonNode w)
        {
            string airport = (string)w["airport"];
            string text = $"{airport} weather at {w["weather_time"]}, wind {w["wind_direction_degrees"]} at {w["wind_speed_knots"]} knots, visibility {w["visibility_sm"]}, temperature {w["temperature"]}, {airport} QNH {w["QNH"]}";
            if (w["QFE"] != null)
                text += $", {airport} QFE {w["QFE"]}";
            return text + $", {airport} Altimeter {w["altimeter"]}, transition level {w["transition_level"]}.";
        }

        static string Traffic(JsonNode t)
        {
            string text = $"Traffic {t["callsign"]}, a {t["airframe_name"]}, at your {t["relative_position"]}, {t["distance_miles"]} miles, {t["altitude_feet"]} feet, heading {t["heading"]}";
            if (!string.IsNullOrEmpty((string)t["destination_airport"]))
                text += $", from {t["departure_airport"]} to {t["destination_airport"]}";
            return text + ".";
        }

        static IResult Answer(JsonNode request, string content, string toolCall)
        {
            var message = new JsonObject { ["role"] = "assistant", ["content"] = content };
            // The stub always sends empty arguments, "{}", whereas a model behind the chat
            // completions API fills them in to match the tool's declared parameters.
            if (toolCall != null)
                message["tool_calls"] = new JsonArray(new JsonObject
                {
                    ["id"] = "call_" + Guid.NewGuid().ToString("N").Substring(0, 12),
                    ["type"] = "function",
                    ["function"] = new JsonObject { ["name"] = toolCall, ["arguments"] = "{}" }
                });
            // These counts are distinct words in the whole request JSON and in the reply, not
            // tokenizer tokens as the real service reports.
            int prompt = Words(request.ToJsonString()).Count, completion = Words(content ?? toolCall).Count;
            // There is always exactly one choice, never streamed: stream, n, temperature and other
            // request parameters are ignored. The real API streams chunks when stream is true and
            // returns n choices.
            return Results.Json(new JsonObject
            {
                ["id"] = "chatcmpl-" + Guid.NewGuid().ToString("N"),
                ["object"] = "chat.completion",
                ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ["model"] = (string)request["model"],
                ["choices"] = new JsonArray(new JsonObject
                {
                    ["index"] = 0,
                    ["finish_reason"] = toolCall != null ? "tool_calls" : "stop",
                    ["message"] = message
                }),
                ["usage"] = new JsonObject { ["prompt_tokens"] = prompt, ["completion_tokens"] = completion, ["total_tokens"] = prompt + completion }
            });
        }
    }
}
