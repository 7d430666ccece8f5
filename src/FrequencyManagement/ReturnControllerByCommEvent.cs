using UnityEngine;

namespace FrequencyManagement
{
    [CreateAssetMenu(menuName = "BeyondATC/Events/Return Controller by Comm")]
    public class ReturnControllerByCommEvent : ScriptableObject
    {
        public delegate AICommunicationSystem.ControllerAI RequestHandler(Aircraft aircraft, string commValue);
        public event RequestHandler OnEvent;

        /// <summary>
        /// This returns null when no manager is subscribed, for example while the FrequencyManager
        /// is disabled.
        /// </summary>
        public AICommunicationSystem.ControllerAI Invoke(Aircraft aircraft, string commValue)
        {
            // Request the manager gives us a controller, but if nobody answers we return null
            return OnEvent?.Invoke(aircraft, commValue);
        }
    }
}
