/*
 * A scriptable AI task that answers a pilot transmission no other action matched. It takes the
 * first pending LLMFalldownRequest, marks it handled, and replies with the language model's stored
 * response when one exists, otherwise with "say again". The reply goes into an LLMFalldownScript
 * for the request's aircraft.
 */
using UnityEngine;

namespace AICommunicationSystem
{
    /// <summary>
    /// Answers a transmission no action matched: with the language model's reply when there is one,
    /// otherwise with a "say again".
    /// </summary>
    [CreateAssetMenu(menuName = "AITasks/General/LLM Falldown Listener")]
    public class LLMFalldownListener : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            // Only the first pending falldown request is served per evaluation.
            AtcRequestBase request = atcAI.PendingRequests.Find(r => r is LLMFalldownRequest);
            // With no request the task reports that it did nothing and returns null script and
            // aircraft.
            if (request == null) return (false, null, null);

            // The request is handled before the reply is built, so it is consumed even when the
            // reply is "say again".
            atcAI.HandleRequest(request);
            Aircraft aircraft = request.Aircraft;

            // A missing or destroyed model object is treated the same as having no reply.
            string reply = BatcLLM.BatcLLM.main ? BatcLLM.BatcLLM.main.LlmResponse : null;
            TextSpeakPhrase phrase;
            if (string.IsNullOrEmpty(reply))
            {
                // This fallback is used when the model has produced nothing.
                phrase = new TextSpeakPhrase($"{aircraft.AircraftData.CallsignText}, say again.", $"{aircraft.AircraftData.CallsignSpoken}, say again.");
            }
            else
            {
                // The stored response is cleared before parsing, so a later falldown without a new
                // reply gets "say again" instead of repeating this one.
                BatcLLM.BatcLLM.main.SetLlmResponse(null);
                phrase = StringUtilities.ParseLLMResponse(reply, atcAI.SpeaksTree, atcAI.Region, atcAI.CommonData);
            }

            return (true, new LLMFalldownScript(aircraft, atcAI, isProxy, phrase), aircraft);
        }
    }
}
