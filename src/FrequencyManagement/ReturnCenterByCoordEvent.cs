using UnityEngine;

namespace FrequencyManagement
{
    [CreateAssetMenu(menuName = "BeyondATC/Events/Return Center by Coord")]
    public class ReturnCenterByCoordEvent : ScriptableObject
    {
        public delegate AICommunicationSystem.ControllerAI RequestHandler(Aircraft aircraft);
        public event RequestHandler OnEvent;

        /// <summary>
        /// This returns null when no manager is subscribed.
        /// </summary>
        public AICommunicationSystem.ControllerAI Invoke(Aircraft aircraft)
        {
            // Request the manager gives us a controller, but if nobody answers we return null
            return OnEvent?.Invoke(aircraft);
        }
    }
}
