/*
 * Immutable record of one scheduled leg waiting in the spawn queue. It holds the leg, its livery
 * and the placement the spawner chose for it.
 */
namespace TrafficAI
{
    /// <summary>
    /// A leg waiting in a spawn queue, with how it is to be injected.
    /// </summary>
    public class QueuedTrafficFlight
    {
        public string FlightId { get; }
        public TrafficFlightDB TrafficFlight { get; }
        public Livery Livery { get; }
        public double TimeElapsedPercent { get; }
        /// <summary>
        /// The four placement flags are stored exactly as given, and nothing here checks them
        /// against each other or against TimeElapsedPercent.
        /// </summary>
        public bool IsAtDestination { get; }
        public bool IsParked { get; }
        public bool IsDeparting { get; }
        public bool IsMidTaxiInjection { get; }

        public QueuedTrafficFlight(string flightId, TrafficFlightDB trafficFlight, Livery livery, double timeElapsedPercent,
            bool isAtDestination, bool isParked, bool isDeparting, bool isMidTaxiInjection)
        {
            FlightId = flightId;
            TrafficFlight = trafficFlight;
            Livery = livery;
            TimeElapsedPercent = timeElapsedPercent;
            IsAtDestination = isAtDestination;
            IsParked = isParked;
            IsDeparting = isDeparting;
            IsMidTaxiInjection = isMidTaxiInjection;
        }
    }
}
