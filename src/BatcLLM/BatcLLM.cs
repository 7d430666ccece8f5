using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AICommunicationSystem;

namespace BatcLLM
{
    /// <summary>
    /// The controller's language model: matches a transmission to a command and answers free questions.
    /// </summary>
    public class BatcLLM : Singleton<BatcLLM>
    {
        private string llmResponse;

        public Task<LLMTypes.ClosestCommandMatchResult> ClosestCommandMatch(Dictionary<string, PlayerAction> actionsByName, string transcription)
        {
            throw new NotImplementedException("issue 14");
        }

        public Task<string> ProvideATCResponse(string utterance, ControllerAI controller, BatcLLMUtilities.LLMContextResponse context)
        {
            throw new NotImplementedException("issue 14");
        }

        public void SetLlmResponse(string response)
        {
            llmResponse = response;
        }
    }
}
