namespace TrafficAI
{
    /// <summary>
    /// An installed traffic model and livery matched to a flight.
    /// </summary>
    public class Livery
    {
        public string title;
        public ModelAuthor modelAuthor;
        public string livery2024;
        public float parkingX;
        public float staticCG;
        public float staticPitch;
        public bool taxiUsesLandingLight;
    }
}
