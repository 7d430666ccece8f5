/*
 * Sends chat-completion requests to a language model service and turns the replies into either a
 * command match or a spoken controller answer. ClosestCommandMatch lists the player actions in a
 * system prompt and parses the model's JSON reply. ProvideATCResponse builds a system prompt from
 * the controller's personality and context, replays the controller's message history, and answers
 * one round of tool calls through CallFunction before asking again. Both requests go through
 * SendAsync, which returns null on any transport, status or JSON failure. Both also append an
 * audit entry through WriteAudit, numbered by a per-instance counter and filed under a
 * per-instance session id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using AICommunicationSystem;
using LLMTypes;
using Newtonsoft.Json;
using UnityEngine;

namespace BatcLLM
{
    /// <summary>
    /// The controller's language model: matches a transmission to a command and answers free questions.
    /// </summary>
    public class BatcLLM : Singleton<BatcLLM>
    {
        /// <summary>Chat-completions address of the language model service.</summary>
        public static string ChatCompletionsUrl = "https://api.openai.com/v1/chat/completions";
        public static string Model = "gpt-4o-mini";

        /// <summary>
        /// The reply must use the name exactly as it appears between quotes, which is why every
        /// listed name is wrapped in quotes when the list is built.
        /// </summary>
        const string commandMatchPrompt = "You match a pilot's radio transmission to the closest command of the list below. Reply with a JSON object only: {\"inputCommand\": the transmission, \"closestMatch\": the command name exactly as listed between its quotes, \"confidence\": 0 to 1, \"isAQuestionConfidence\": 0 to 1 that the transmission is a question}.\nCommands:\n";
        const string atcPrompt = "You are an air traffic controller answering a pilot on the radio. Reply in one or two short sentences of standard radio phraseology, as spoken, with no lists or markup. If you do not have the information, say so.\n";

        /// <summary>
        /// One static client is shared by every request and every instance, rather than one client
        /// per call.
        /// </summary>
        static readonly HttpClient http = new HttpClient();

        [SerializeField] CommonData commonData;

        private string llmResponse;
        /// <summary>
        /// Fixed for the lifetime of the instance, and used as the name of the session's audit log
        /// file.
        /// </summary>
        private readonly string sessionId = Guid.NewGuid().ToString();
        /// <summary>
        /// Post-incremented on each WriteAudit, so entries are numbered 0, 1, 2 and so on within a
        /// session.
        /// </summary>
        private int auditIndex;

        /// <summary>The last reply of the model, spoken by the falldown request.</summary>
        public string LlmResponse => llmResponse;

        /// <summary>
        /// Returns null when the service fails, the reply has no content, or the content is not
        /// JSON. The audit entry is written in every one of these cases.
        /// </summary>
        public async Task<ClosestCommandMatchResult> ClosestCommandMatch(Dictionary<string, PlayerAction> actionsByName, string transcription)
        {
            StringBuilder prompt = new StringBuilder(commandMatchPrompt);
            foreach (var entry in actionsByName)
            {
                // The name is quoted: it may hold ": " itself ("Taxi: Departure").
                prompt.Append("- \"").Append(entry.Key).Append('"');
                // An action with no hint yields a line such as - "Taxi"; one with a hint yields -
                // "Taxi": followed by the hint text.
                if (!string.IsNullOrEmpty(entry.Value.actionLlmHint))
                {
                    prompt.Append(": ").Append(entry.Value.actionLlmHint);
                }
                prompt.Append('\n');
            }

            ChatCompletionRequestBody request = new ChatCompletionRequestBody
            {
                model = Model,
                messages = new List<object> { Message("system", prompt.ToString()), Message("user", transcription) },
                max_tokens = 200,
                temperature = 0
            };
            LLMChatCompletionResponse response = await SendAsync(request);

            ClosestCommandMatchResult result = null;
            try
            {
                // Each null-conditional step turns a missing response, choice or message into null
                // content instead of an exception.
                string content = response?.choices?.FirstOrDefault()?.message?.content;
                result = content == null ? null : JsonConvert.DeserializeObject<ClosestCommandMatchResult>(content);
            }
            catch (JsonException e)
            {
                EventLogger.Log("BatcLLM: command match reply is not JSON: " + e.Message, true);
            }

            // When the match failed, result is null, and auditLastMatch is left out of the log
            // because nulls are ignored when serializing.
            WriteAudit(new LLMAuditLogEntry
            {
                auditLastMatch = result?.closestMatch,
                auditLastActions = string.Join(", ", actionsByName.Keys),
                auditTranscription = transcription,
                requestBody = request,
                responseBody = response
            });
            return result;
        }

        public async Task<string> ProvideATCResponse(string utterance, ControllerAI controller, BatcLLMUtilities.LLMContextResponse context)
        {
            var traffic = BatcLLMModelFunctions.DefineAircraftTrafficInfo();
            var weather = BatcLLMModelFunctions.DefineWeatherInfo();

            // A null personality or context concatenates as an empty string. The tool instructions
            // of both functions are always appended.
            string system = atcPrompt + controller.PersonalityPrompt?.prompt + "\n" + context?.context + "\n" + traffic.functionInstructions + weather.functionInstructions;
            List<object> messages = new List<object> { Message("system", system) };
            // Each stored pair is replayed in the order the history enumerates it, with the user
            // turn placed before the assistant turn.
            foreach ((string assistant, string user) in controller.LlmMessageHistory)
            {
                messages.Add(Message("user", user));
                messages.Add(Message("assistant", assistant));
            }
            messages.Add(Message("user", utterance));

            ChatCompletionRequestBody request = new ChatCompletionRequestBody
            {
                model = Model,
                messages = messages,
                tools = new List<object> { traffic.functionDef, weather.functionDef },
                max_tokens = 300,
                temperature = 0.7
            };
            LLMChatCompletionResponse response = await SendAsync(request);
            LLMMessage message = response?.choices?.FirstOrDefault()?.message;

            // The model asked for tools: answer each call and ask again with the results.
            if (message?.tool_calls != null && message.tool_calls.Count > 0)
            {
                // The assistant message that holds tool_calls must come before the tool results.
                // Each result carries the call's id so the service can pair it with its call.
                messages.Add(message);
                foreach (LLMToolCall call in message.tool_calls)
                {
                    messages.Add(new { role = "tool", tool_call_id = call.id, content = CallFunction(call.function?.name, controller) });
                }
                // The same request object is sent again, and its messages list now includes the
                // tool results. Only one round of tool calls is answered; if the second reply
                // holds no content, the method returns null.
                response = await SendAsync(request);
                message = response?.choices?.FirstOrDefault()?.message;
            }

            string reply = message?.content;
            WriteAudit(new LLMAuditLogEntry { auditTranscription = utterance, requestBody = request, responseBody = response });
            // History grows only on a non-empty reply, so failed turns are never replayed to the
            // model.
            if (!string.IsNullOrEmpty(reply))
            {
                controller.AddLLMMessageHistory(reply, utterance);
            }
            return reply;
        }

        public void SetLlmResponse(string response)
        {
            llmResponse = response;
        }

        /// <summary>
        /// An unknown name still produces a JSON error string, so every call id gets a tool reply.
        /// </summary>
        string CallFunction(string name, ControllerAI controller)
        {
            switch (name)
            {
                case "get_aircraft_traffic_info":
                    // Passing null as the callsign filter returns all of the traffic.
                    return BatcLLMModelFunctions.ReturnAircraftTrafficInfo(null, commonData);
                case "get_weather_info":
                    return BatcLLMModelFunctions.ReturnWeatherInfo(commonData, controller.Region);
                default:
                    return "{\"error\": \"unknown function\"}";
            }
        }

        /// <summary>
        /// The anonymous object serializes as a message with role and content fields.
        /// </summary>
        static object Message(string role, string content) => new { role, content };

        /// <summary>Posts the request; null when the service cannot be reached or answers with an error.</summary>
        static async Task<LLMChatCompletionResponse> SendAsync(ChatCompletionRequestBody request)
        {
            try
            {
                // Ignoring nulls drops fields that were never set, such as tools in the
                // command-match request.
                string body = JsonConvert.SerializeObject(request, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                using HttpResponseMessage answer = await http.PostAsync(ChatCompletionsUrl, new StringContent(body, Encoding.UTF8, "application/json"));
                // The body is read before the status check so that the service's error text can be
                // logged.
                string text = await answer.Content.ReadAsStringAsync();
                if (!answer.IsSuccessStatusCode)
                {
                    EventLogger.Log("BatcLLM: service answered " + (int)answer.StatusCode + ": " + text, true);
                    return null;
                }
                return JsonConvert.DeserializeObject<LLMChatCompletionResponse>(text);
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException || e is JsonException)
            {
                EventLogger.Log("BatcLLM: request failed: " + e.Message, true);
                return null;
            }
        }

        /// <summary>Appends the entry to the session's audit log and its size to the index.</summary>
        void WriteAudit(LLMAuditLogEntry entry)
        {
            string text = JsonConvert.SerializeObject(entry, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            // text_size counts the characters of the serialized entry, not including the newline
            // appended after it.
            LLMAuditIndexEntry index = new LLMAuditIndexEntry { index = (auditIndex++).ToString(), session_id = sessionId, text_size = text.Length };
            string folder = Path.Combine(Application.persistentDataPath, "LLMAudit");
            // Creates the folder on first use; when it already exists, the call has no effect.
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, sessionId + ".log"), text + "\n");
            // index.log is shared by all sessions, and each of its lines names the session and the
            // entry number.
            File.AppendAllText(Path.Combine(folder, "index.log"), JsonConvert.SerializeObject(index) + "\n");
        }
    }
}
