using System;
using System.Collections.Generic;

namespace Models
{
    /// <summary>
    /// Reads the simulator's saved flight plan (.PLN).
    /// </summary>
    public static class MsfsPlnParser
    {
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

        public static string FindPlnFilePath(bool simIs2024)
        {
            throw new NotImplementedException("issue 4");
        }

        public static PlnData ParsePlnFile(string path)
        {
            throw new NotImplementedException("issue 4");
        }
    }
}
