using System;
using AICommunicationSystem;

namespace BatcLLM
{
    /// <summary>
    /// Builds the context (traffic, weather, current situation) sent to the language model.
    /// </summary>
    public static class BatcLLMUtilities
    {
        public class LLMContextResponse
        {
        }

        public static string ReturnTrafficContextsJson(string findCallsign, CommonData commonData)
        {
            throw new NotImplementedException("issue 14");
        }

        public static string ReturnWeatherContexts(CommonData commonData, Phraseology region)
        {
            throw new NotImplementedException("issue 14");
        }

        public static LLMContextResponse GetLlmCurrentContext(CommonData commonData, ControllerAI controller)
        {
            throw new NotImplementedException("issue 14");
        }
    }
}
