// Stand-in for the traffic-data service: POST /ds/api/v3/range/{summer|winter} answers the scheduled legs
// (Data/traffic-schedule.txt, flown daily) whose departure or arrival falls in the posted windows: the player's
// window for legs touching its origin or destination, the other window for all other legs (-1 bounds: none).
// GET /ds/api/v2/exclusions answers the airports excluded per simulator version from the same file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace WebServices
{
    public static class TrafficService
    {
        public static string DataFile = Path.Combine(WebServicesHost.DataPath, "traffic-schedule.txt");

        const int Day = 86400, Week = 7 * Day;

        public static void Map(WebApplication app)
        {
            app.MapPost("/ds/api/v3/range/{season}", (string season, RangeRequest request) => Results.Json(Range(request), (JsonSerializerOptions)null));
            app.MapGet("/ds/api/v2/exclusions", () => Results.Json(Lines("EXCLUDE").Select(p => new
            {
                Icao = p[1], Msfs2020 = bool.Parse(p[2]), Msfs2024 = bool.Parse(p[3])
            }), (JsonSerializerOptions)null));
        }

        public record RangeRequest(string session_id, long low_end, long high_end, string orig, string dest, long low_end_player, long high_end_player);

        /// <summary>The legs of each day of the week that fall in the request's windows.</summary>
        public static List<Dictionary<string, object>> Range(RangeRequest request)
        {
            var airports = Lines("AIRPORT").ToDictionary(p => p[1], p => (lat: Num(p[2]), lon: Num(p[3])));
            var legs = new List<Dictionary<string, object>>();
            foreach (string[] p in Lines("FLIGHT"))
            {
                bool player = new[] { request.orig, request.dest }.Intersect(new[] { p[6], p[7] }).Any();
                long low = player ? request.low_end_player : request.low_end, high = player ? request.high_end_player : request.high_end;
                if (low < 0 || high < 0) continue;
                for (int day = 0; day < 7; day++)
                {
                    int departs = day * Day + Clock(p[8]);
                    int arrives = (departs + (Clock(p[9]) - Clock(p[8]) + Day) % Day) % Week;
                    if (!(departs >= low && departs <= high) && !(arrives >= low && arrives <= high)) continue;
                    var (oLat, oLon) = airports[p[6]];
                    var (dLat, dLon) = airports[p[7]];
                    legs.Add(new Dictionary<string, object>
                    {
                        ["Callsign"] = p[1], ["Registration"] = p[2], ["Operator"] = p[3], ["Type"] = p[4], ["Flight"] = p[5],
                        ["OrigIcao"] = p[6], ["DestIcao"] = p[7], ["OrigLat"] = oLat, ["OrigLon"] = oLon, ["DestLat"] = dLat, ["DestLon"] = dLon,
                        ["MIDLat"] = (oLat + dLat) / 2, ["MIDLon"] = (oLon + dLon) / 2,
                        ["TOCLat"] = oLat + (dLat - oLat) / 4, ["TOCLon"] = oLon + (dLon - oLon) / 4,
                        ["TODLat"] = oLat + (dLat - oLat) * 3 / 4, ["TODLon"] = oLon + (dLon - oLon) * 3 / 4,
                        ["OrigZuluSecs"] = departs, ["DestZuluSecs"] = arrives, ["CruiseAlt"] = int.Parse(p[10]), ["Route"] = p.Length > 11 ? p[11] : ""
                    });
                }
            }
            return legs;
        }

        static IEnumerable<string[]> Lines(string kind) => File.ReadLines(DataFile)
            .Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Where(p => p.Length > 0 && p[0] == kind);

        static int Clock(string hhmm) => (int)TimeSpan.ParseExact(hhmm, "hh\\:mm", CultureInfo.InvariantCulture).TotalSeconds;

        static double Num(string s) => double.Parse(s, CultureInfo.InvariantCulture);
    }
}
