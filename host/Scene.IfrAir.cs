/*
 * Wires the player's datalink and a console hook that replaces a station's weather observation.
 * BuildIfrAir first points the weather service back at its shipped data file. It then creates the
 * CPDLC server with the scene's CommonData and registers /cpdlc and /metar. A /metar with an
 * observation moves the service onto a per-scene temporary copy of that data, which is used until
 * the next scene build resets the path.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// The player's datalink (CPDLC) and the weather service's METAR fetched again (a new ATIS cycle).
    /// </summary>
    public partial class Scene
    {
        public CPDLCSystem.CPDLC_Server Cpdlc { get; private set; }
        /// <summary>
        /// A fresh GUID in the file name keeps each Scene instance's copy apart. The file is
        /// written only by the first /metar that carries an observation.
        /// </summary>
        readonly string metarCopy = Path.Combine(Path.GetTempPath(), "metar-" + Guid.NewGuid().ToString("N") + ".txt");

        partial void BuildIfrAir();

        partial void BuildIfrAir()
        {
            // Each scene starts from the shipped METARs (an earlier scene's /metar may have pointed elsewhere).
            WebServices.MetarService.DataFile = Path.Combine(WebServices.WebServicesHost.DataPath, "metar.txt");
            var cpdlc = new GameObject("CPDLC_Server");
            // The object stays inactive until commonData is injected. Unity defers the component's
            // startup callbacks on an inactive object, so they run only after the field is set.
            cpdlc.SetActive(false);
            Cpdlc = cpdlc.AddComponent<CPDLCSystem.CPDLC_Server>();
            EngineHost.SetField(Cpdlc, "commonData", CommonData);
            cpdlc.SetActive(true);

            Commands["/cpdlc"] = ("logon CODE|request TEXT|wilco|unable|logoff: the player's datalink (request: an altitude, e.g. CLIMB TO FL140)", arg =>
            {
                string[] p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 0)
                {
                    Console.WriteLine("Usage: /cpdlc logon CODE|request TEXT|wilco|unable|logoff");
                    return;
                }
                switch (p[0])
                {
                    case "request": Cpdlc.SendRequest(string.Join(" ", p.Skip(1))); break;
                    case "logon": Console.WriteLine(Cpdlc.Logon(p.Length > 1 ? p[1] : "") ? "[CPDLC] logged on" : "[CPDLC] no center with that logon code"); break;
                    case "logoff": Cpdlc.Logoff(); break;
                    // Any word other than request, logon or logoff counts as an answer. Only
                    // "wilco" accepts, so "unable" and any misspelt word both answer unable.
                    default: Cpdlc.Respond(p[0] == "wilco"); break;
                }
            });
            Commands["/metar"] = ("ICAO [METAR...]: the weather service's METAR (given: the service's new observation), fetched again", arg =>
            {
                // The argument splits into at most two parts: the ICAO, and the whole remaining
                // text with its spaces kept.
                string[] p = arg.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 0)
                {
                    Console.WriteLine("Usage: /metar ICAO [METAR...]");
                    return;
                }
                string icao = p[0].ToUpperInvariant();
                if (p.Length > 1)
                {
                    // The service reads a copy of its data file from then on, the shipped one unchanged.
                    string current = WebServices.MetarService.DataFile;
                    if (current != metarCopy) WebServices.MetarService.DataFile = metarCopy;
                    // Every earlier line for that station is dropped and the new one is appended,
                    // with the ICAO prefixed when it is missing: "/metar eghi 12010KT 9999" writes
                    // "EGHI 12010KT 9999".
                    File.WriteAllLines(metarCopy, File.ReadAllLines(current).Where(l => !l.StartsWith(icao + " ")).Append(p[1].StartsWith(icao + " ") ? p[1] : icao + " " + p[1]));
                }
                Airport airport = CommonData.AirportData.ReturnAirportByIcao(icao);
                if (airport == null)
                {
                    Console.WriteLine(p.Length > 1 ? $"{icao} is not loaded: its airport fetches the new observation when it loads." : "Usage: /metar ICAO [METAR...], ICAO an airport loaded (by /import)");
                    return;
                }
                OnDownloadMetarForAirport.Invoke(airport);
            });
        }
    }
}
