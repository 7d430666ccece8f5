// Stand-in for the weather service: GET /metar/{icao} answers the airport's METAR from the data file
// (Data/metar.txt, one METAR a line, the line beginning with the ICAO), read on each request; 404 when none.
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace WebServices
{
    public static class MetarService
    {
        public static string DataFile = Path.Combine(WebServicesHost.DataPath, "metar.txt");

        public static void Map(WebApplication app)
        {
            app.MapGet("/metar/{icao}", (string icao) =>
            {
                string metar = File.ReadLines(DataFile).Select(l => l.Trim())
                    .FirstOrDefault(l => l.StartsWith(icao.ToUpperInvariant() + " "));
                return metar == null ? Results.NotFound() : Results.Text(metar);
            });
        }
    }
}
