using System;
using System.Collections.Generic;
using UnityEngine;

namespace BatcLLM
{
    /// <summary>
    /// Personalities a controller's language model can be given; each controller draws one at random.
    /// </summary>
    [CreateAssetMenu(menuName = "LLM/Controller Personality Prompt Pool")]
    public class LLMControllerPersonalityPromptPool : ScriptableObject
    {
        [SerializeField]
        private List<LLMPersonalityPrompt> prompts = new List<LLMPersonalityPrompt>();

        public LLMPersonalityPrompt ReturnRandomPersonalityPrompt()
        {
            return prompts.Count == 0 ? null : prompts[UnityEngine.Random.Range(0, prompts.Count)];
        }

        [Serializable]
        public class LLMPersonalityPrompt
        {
            public string prompt;
        }
    }
}
