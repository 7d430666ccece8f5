using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Program.Tests
{
    static class TestSetup
    {
        // Each run gets its own persistent data folder, so files of earlier or concurrent runs are not read.
        [ModuleInitializer]
        internal static void IsolatePersistentData()
        {
            string folder = Directory.CreateTempSubdirectory("atc-tests-").FullName;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(folder, true);
            // The simulator's clock at late morning (no greeting), whatever the time of the run.
            Simulator.FlightSimulator.StartZuluTime = new DateTime(2026, 12, 14, 11, 0, 0, DateTimeKind.Utc);
        }
    }
}
