// Stand-in for the real-world parking service: POST /ds/api/v2/parking with the flight (operator, type,
// orig_icao, dest_icao) answers the parking positions of the shipped parking data (AirportParking.json)
// at either airport that match the operator, else the type, as [{DestLat, DestLon}].
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace WebServices
{
    public static class ParkingService
    {
        public static string DataFile = Path.Combine(WebServicesHost.DataPath, "AirportParking.json");

        public static void Map(WebApplication app)
        {
            app.MapPost("/ds/api/v2/parking", async (HttpRequest request) =>
            {
                JsonNode body = await JsonNode.ParseAsync(request.Body);
                string[] airports = { (string)body["orig_icao"], (string)body["dest_icao"] };
                string op = (string)body["operator"] ?? "";
                string type = (string)body["type"] ?? "";
                List<JsonNode> rows = JsonNode.Parse(File.ReadAllText(DataFile)).AsArray()
                    .Where(r => airports.Contains((string)r["airportICAO"])).ToList();
                List<JsonNode> matched = rows.Where(r => op != "" && (string)r["aircraftOperator"] == op).ToList();
                if (matched.Count == 0)
                    matched = rows.Where(r => (string)r["aircraftType"] == type).ToList();
                return Results.Json(matched.Select(r => new
                {
                    DestLat = ((double)r["lat"]).ToString(CultureInfo.InvariantCulture),
                    DestLon = ((double)r["lon"]).ToString(CultureInfo.InvariantCulture)
                }), (System.Text.Json.JsonSerializerOptions)null);
            });
        }
    }
}
