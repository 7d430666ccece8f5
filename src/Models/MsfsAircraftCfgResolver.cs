/*
 * Reads the simulator's user config to find its installed packages folder, then scans every
 * aircraft.cfg below it for a FLTSIM section whose title equals the given one. The first file that
 * yields a non-empty type code wins. An empty string means no folder was found or nothing matched.
 * simIs2024 selects which install's config files are looked for, and every call rescans the disk.
 */
using System;
using System.IO;
using System.Linq;

namespace Models
{
    /// <summary>
    /// Finds an aircraft's ICAO type in the simulator's aircraft.cfg files by its title.
    /// </summary>
    public static class MsfsAircraftCfgResolver
    {
        public static string TryResolveIcaoFromDisk(string title, bool simIs2024)
        {
            string packages = FindInstalledPackagesPath(simIs2024);
            // A null, empty or missing folder ends the search with an empty string rather than an
            // exception.
            if (string.IsNullOrEmpty(packages) || !Directory.Exists(packages)) { return ""; }

            // Searches all subfolders and reads each file whole, one at a time; among several
            // matches, the file-system enumeration order decides.
            foreach (string cfg in Directory.EnumerateFiles(packages, "aircraft.cfg", SearchOption.AllDirectories))
            {
                string found = ReadIcaoForTitle(File.ReadAllLines(cfg), title);
                if (!string.IsNullOrEmpty(found)) { return found; }
            }
            return "";
        }

        // A [FLTSIM.n] section whose title matches; its icao_type_designator, else the [GENERAL] one.
        private static string ReadIcaoForTitle(string[] lines, string title)
        {
            string section = "", general = "", matchedSection = null, matchedIcao = "";
            foreach (string raw in lines)
            {
                // Drops anything after ';' and the surrounding spaces, so a trailing note on a
                // line is ignored.
                string line = raw.Split(';')[0].Trim();
                if (line.StartsWith("["))
                {
                    // Section names are upper-cased, so [fltsim.0] counts as FLTSIM.0.
                    section = line.Trim('[', ']').ToUpperInvariant();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals < 0) { continue; }
                string key = line.Substring(0, equals).Trim().ToLowerInvariant();
                // Keys are compared in lower case; values lose surrounding spaces and quotes, so
                // title = " X " becomes X.
                string value = line.Substring(equals + 1).Trim().Trim('"').Trim();
                // A section's designator counts only after its title line has matched, and a later
                // matching FLTSIM section takes over; the GENERAL designator is kept wherever it
                // appears.
                if (key == "title" && section.StartsWith("FLTSIM") && string.Equals(value, title, StringComparison.OrdinalIgnoreCase)) matchedSection = section;
                else if (key == "icao_type_designator" && section == "GENERAL") general = value;
                else if (key == "icao_type_designator" && section == matchedSection) matchedIcao = value;
            }
            // E.g. a matched section without its own designator falls back to the GENERAL one;
            // with no matching title the result is "" even when GENERAL has a code.
            return matchedSection == null ? "" : (string.IsNullOrEmpty(matchedIcao) ? general : matchedIcao);
        }

        private static string FindInstalledPackagesPath(bool simIs2024)
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string[] userCfgs = simIs2024
                ? new[] { Path.Combine(local, "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalCache", "UserCfg.opt"), Path.Combine(roaming, "Microsoft Flight Simulator 2024", "UserCfg.opt") }
                : new[] { Path.Combine(local, "Packages", "Microsoft.FlightSimulator_8wekyb3d8bbwe", "LocalCache", "UserCfg.opt"), Path.Combine(roaming, "Microsoft Flight Simulator", "UserCfg.opt") };
            // The first of the two candidate config files that exists is used; if neither exists
            // the result is null, which the caller treats as not found.
            string userCfg = userCfgs.FirstOrDefault(File.Exists);
            if (userCfg == null) { return null; }
            string line = File.ReadLines(userCfg).FirstOrDefault(l => l.TrimStart().StartsWith("InstalledPackagesPath"));
            // Takes everything after the first space and strips quotes, so InstalledPackagesPath
            // "P" gives P; with no such line the result is null.
            return line?.Substring(line.IndexOf(' ') + 1).Trim().Trim('"');
        }
    }
}
