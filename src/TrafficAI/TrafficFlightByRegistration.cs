using System.Collections.Generic;

namespace TrafficAI
{
    /// <summary>
    /// The legs of one airframe, grouped by normalised registration and ordered by time.
    /// </summary>
    public class TrafficFlightByRegistration
    {
        public string Registration { get; set; }
        public List<TrafficFlightDB> Flights { get; set; }
        public bool IgnoreFlightGroup { get; set; }
        public bool VisitsPlayerAirport { get; set; }
    }
}
