namespace TrafficAI
{
    /// <summary>
    /// An airport excluded from traffic, per simulator version.
    /// </summary>
    public class TrafficExclusion
    {
        public string Icao { get; set; }
        public bool Msfs2020 { get; set; }
        public bool Msfs2024 { get; set; }
    }
}
