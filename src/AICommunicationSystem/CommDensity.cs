using UnityEngine;

namespace AICommunicationSystem
{
    /// <summary>
    /// One request sample, timed when made, for the radio-busy measure.
    /// </summary>
    public class CommDensity
    {
        public float timestamp = Time.time;
    }
}
