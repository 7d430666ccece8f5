/*
 * Data for one scheduled leg from the traffic service. Its one method finds the point along the
 * route at a given fraction of the leg's total distance.
 */
using System.Collections.Generic;

namespace TrafficAI
{
    /// <summary>
    /// One scheduled leg from the traffic-data service.
    /// </summary>
    public class TrafficFlightDB
    {
        public string Callsign { get; set; }
        public string Registration { get; set; }
        public string Operator { get; set; }
        public string Type { get; set; }
        public string Flight { get; set; }
        public string OrigIcao { get; set; }
        public string DestIcao { get; set; }
        public double OrigLat { get; set; }
        public double OrigLon { get; set; }
        public double DestLat { get; set; }
        public double DestLon { get; set; }
        public double MIDLat { get; set; }
        public double MIDLon { get; set; }
        public double TOCLat { get; set; }
        public double TOCLon { get; set; }
        public double TODLat { get; set; }
        public double TODLon { get; set; }
        public int OrigZuluSecs { get; set; }
        public int DestZuluSecs { get; set; }
        public int CruiseAlt { get; set; }
        public string Route { get; set; }
        /// <summary>
        /// These are the route points between origin and destination. The list starts empty, in
        /// which case the track is a single origin-to-destination leg.
        /// </summary>
        public List<WorldCoordinate> RawWaypointList { get; set; } = new List<WorldCoordinate>();

        /// <summary>
        /// Position at a fraction (0..1) of the track origin → route waypoints → destination, by distance.
        /// </summary>
        public WorldCoordinate ReturnPositionAtPercentageTrack(double percentage)
        {
            var points = new List<WorldCoordinate> { new WorldCoordinate(OrigLat, OrigLon) };
            points.AddRange(RawWaypointList);
            points.Add(new WorldCoordinate(DestLat, DestLon));

            double total = 0d;
            for (int i = 1; i < points.Count; i++)
                total += TransformUtilities.WorldCoordDistanceMiles(points[i - 1], points[i]);

            // This is the target distance from the origin. For example, legs of 100 and 300 miles
            // at 0.5 give 200 miles: that passes the first leg with 100 left over and lands a
            // third of the way into the second.
            double remaining = total * percentage;
            for (int i = 1; i < points.Count; i++)
            {
                double leg = TransformUtilities.WorldCoordDistanceMiles(points[i - 1], points[i]);
                // Zero-length legs from duplicate points are skipped, which avoids a division by
                // zero. A percentage above 1 never matches any leg and falls through to the
                // destination.
                if (remaining <= leg && leg > 0d)
                    return TransformUtilities.LerpWorldCoordsDouble(points[i - 1], points[i], remaining / leg);
                remaining -= leg;
            }
            return points[points.Count - 1];
        }
    }
}
