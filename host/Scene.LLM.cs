/*
 * Points the language model client at the web services' chat endpoint and builds it inactive until
 * CommonData is injected. It also adds /llm to switch the model.
 */
using UnityEngine;

namespace Host
{
    /// <summary>The language model client, pointed at the web services' stand-in.</summary>
    public partial class Scene
    {
        public BatcLLM.BatcLLM LLM { get; private set; }

        partial void BuildLLM();

        partial void BuildLLM()
        {
            BatcLLM.BatcLLM.ChatCompletionsUrl = WebServicesUrl + "/v1/chat/completions";
            var go = new GameObject("BatcLLM");
            go.SetActive(false);
            LLM = go.AddComponent<BatcLLM.BatcLLM>();
            EngineHost.SetField(LLM, "commonData", CommonData);
            go.SetActive(true);

            Commands["/llm"] = ("on|off: the controllers' language model (free questions)", arg =>
            {
                // Anything but "off", after trimming and lowercasing, turns the model on,
                // including an empty argument.
                CommonData.IsBatcLLMEnabled.SetValue(arg.Trim().ToLower() != "off");
                System.Console.WriteLine("Language model " + (CommonData.IsBatcLLMEnabled.Value ? "on" : "off"));
            });
        }
    }
}
