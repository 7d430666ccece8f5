/*
 * Finds the simulator's saved custom-flight file and turns its XML into a PlnData. Parsing returns
 * early, with error set and isValid false, on a load failure, a missing plan element or missing
 * airports. Waypoints are read in file order. The plan's own airport entries supply runways. Every
 * other entry becomes a RouteRawWaypoint when its position parses, or is counted as skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Models
{
    /// <summary>
    /// Reads the simulator's saved flight plan (.PLN).
    /// </summary>
    public static class MsfsPlnParser
    {
        /// <summary>
        /// Result of ParsePlnFile; isValid is true only after a full parse, and waypoints is never
        /// null coming from that method.
        /// </summary>
        public struct PlnData
        {
            public bool isValid;
            public string error;
            public string departureIcao;
            public string destinationIcao;
            public string departureRunway;
            public string destinationRunway;
            public string cruiseAltitude;
            public List<RouteRawWaypoint> waypoints;
            public int skippedWaypoints;
        }

        // The custom flight the simulator saves when a flight is set up in its world map.
        public static string FindPlnFilePath(bool simIs2024)
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string[] candidates = simIs2024
                ? new[] { Path.Combine(local, "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalState", "MISSIONS", "Custom", "CustomFlight", "CustomFlight.PLN"),
                          Path.Combine(roaming, "Microsoft Flight Simulator 2024", "MISSIONS", "Custom", "CustomFlight", "CustomFlight.PLN") }
                : new[] { Path.Combine(local, "Packages", "Microsoft.FlightSimulator_8wekyb3d8bbwe", "LocalState", "MISSIONS", "Custom", "CustomFlight", "CustomFlight.PLN"),
                          Path.Combine(roaming, "Microsoft Flight Simulator", "MISSIONS", "Custom", "CustomFlight", "CustomFlight.PLN") };
            // Of the candidates that exist, the most recently written wins; null when neither
            // exists.
            return candidates.Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
        }

        public static PlnData ParsePlnFile(string path)
        {
            // waypoints starts as an empty list, so failed results still carry one.
            PlnData data = new PlnData { waypoints = new List<RouteRawWaypoint>() };
            XElement plan;
            try
            {
                // Load and XML errors are caught and reported through error instead of being
                // thrown; a file without this child element leaves plan null.
                plan = XDocument.Load(path).Root?.Element("FlightPlan.FlightPlan");
            }
            catch (Exception ex)
            {
                data.error = ex.Message;
                return data;
            }

            if (plan == null)
            {
                data.error = "The file holds no FlightPlan.FlightPlan element.";
                return data;
            }

            data.departureIcao = plan.Element("DepartureID")?.Value.Trim();
            data.destinationIcao = plan.Element("DestinationID")?.Value.Trim();
            data.cruiseAltitude = plan.Element("CruisingAlt")?.Value.Trim();
            // Cruise altitude may be missing and stays null; only the two airports are required.
            if (string.IsNullOrEmpty(data.departureIcao) || string.IsNullOrEmpty(data.destinationIcao))
            {
                data.error = "The plan has no departure or destination airport.";
                return data;
            }

            List<XElement> points = plan.Elements("ATCWaypoint").ToList();
            foreach (XElement point in points)
            {
                string type = point.Element("ATCWaypointType")?.Value.Trim() ?? "";
                string id = point.Attribute("id")?.Value.Trim() ?? "";
                // Only the plan's own airports are read for runways; any other airport entry goes
                // on as an ordinary waypoint.
                if (type == "Airport" && (id == data.departureIcao || id == data.destinationIcao))
                {
                    string runway = ReadRunway(point);
                    // The departure runway comes only from the first entry; a later entry with the
                    // departure ID, as in a round trip to the same airport, sets the destination
                    // runway instead.
                    if (id == data.departureIcao && point == points.First()) data.departureRunway = runway;
                    else data.destinationRunway = runway;
                    continue;
                }

                // An entry whose position is missing or unparsable is dropped and counted in
                // skippedWaypoints rather than failing the parse.
                if (!TryParseLla(point.Element("WorldPosition")?.Value, out double lat, out double lon, out double alt))
                {
                    data.skippedWaypoints++;
                    continue;
                }

                // fixId prefers the ICAO ident and falls back to the id attribute; coordinates are
                // stored as invariant-culture text, and the altitude is truncated, so 36.9 becomes
                // "36".
                data.waypoints.Add(new RouteRawWaypoint
                {
                    fixId = point.Element("ICAO")?.Element("ICAOIdent")?.Value.Trim() ?? id,
                    fixName = id,
                    fixType = type,
                    lat = lat.ToString(CultureInfo.InvariantCulture),
                    lon = lon.ToString(CultureInfo.InvariantCulture),
                    planAltitude = ((int)alt).ToString()
                });
            }

            // Older plans give the runway only as the departure position.
            if (string.IsNullOrEmpty(data.departureRunway))
            {
                string position = plan.Element("DeparturePosition")?.Value.Trim();
                // Accepted only when it starts with a digit, such as "27L"; a value starting with
                // a letter is ignored and the runway stays unset.
                if (!string.IsNullOrEmpty(position) && char.IsDigit(position[0])) data.departureRunway = position;
            }

            // Reached even with no waypoints or runways, since only the airports are required.
            data.isValid = true;
            return data;
        }

        private static string ReadRunway(XElement airport)
        {
            string number = airport.Element("RunwayNumberFP")?.Value.Trim();
            if (string.IsNullOrEmpty(number)) { return null; }
            // Pads to two digits, so runway 9 with designator LEFT gives "09L"; a missing number
            // gives null.
            number = number.PadLeft(2, '0');
            // A missing designator, or any value other than the three listed, keeps the bare
            // number.
            switch (airport.Element("RunwayDesignatorFP")?.Value.Trim().ToUpperInvariant())
            {
                case "LEFT": return number + "L";
                case "RIGHT": return number + "R";
                case "CENTER": return number + "C";
                default: return number;
            }
        }

        // "N50° 46' 48.00\",W1° 50' 24.00\",+000036.00"
        private static bool TryParseLla(string lla, out double lat, out double lon, out double alt)
        {
            lat = lon = alt = 0;
            // Latitude and longitude are the first two comma-separated parts; the altitude is
            // optional.
            string[] parts = lla?.Split(',');
            if (parts == null || parts.Length < 2 || !TryParseDms(parts[0], out lat) || !TryParseDms(parts[1], out lon)) { return false; }
            // A bad altitude doesn't fail the point: TryParse leaves it at 0 and the point is
            // still accepted.
            if (parts.Length > 2) double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out alt);
            return true;
        }

        private static bool TryParseDms(string text, out double value)
        {
            value = 0;
            text = text.Trim();
            // The first character must be the hemisphere letter.
            if (text.Length < 2 || "NSEW".IndexOf(text[0]) < 0) { return false; }
            // The remainder splits on degree, minute and second marks and on spaces, leaving just
            // the numbers.
            string[] numbers = text.Substring(1).Split(new[] { '°', '\'', '"', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            double scale = 1;
            foreach (string number in numbers)
            {
                if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out double part)) { return false; }
                // Each part counts 1/60 of the one before: W1° 50' 24.00" gives 1 + 50/60 +
                // 24/3600 = 1.84, negated to -1.84 for W. A plain decimal such as N50.5 reads as
                // 50.5.
                value += part / scale;
                scale *= 60;
            }
            if (text[0] == 'S' || text[0] == 'W') value = -value;
            // Fails when no number follows the letter, or when the value exceeds 90 for N/S or 180
            // for E/W.
            return numbers.Length > 0 && Math.Abs(value) <= (text[0] == 'N' || text[0] == 'S' ? 90 : 180);
        }
    }
}
