using System;

namespace Models
{
    /// <summary>
    /// Finds an aircraft's ICAO type in the simulator's aircraft.cfg files by its title.
    /// </summary>
    public static class MsfsAircraftCfgResolver
    {
        public static string TryResolveIcaoFromDisk(string title, bool simIs2024)
        {
            throw new NotImplementedException("issue 4");
        }
    }
}
