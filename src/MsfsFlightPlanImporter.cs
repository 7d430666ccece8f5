/*
 * Turns an MSFS .pln flight plan and the live SimConnect aircraft identity into a VFR flight for
 * the player, then gets it ready to start. ImportFlightPlan starts the ImportFlightPlanAsync
 * coroutine, which runs in order across frames: it parses the PLN, polls SimConnect for identity,
 * resolves an ICAO type through fallbacks checked against the aircraft types database, fills
 * FlightPlan and AircraftData, then sets up airports, weather, runways, gates and traffic.
 * Progress reaches the UI through SetUIValue and shared flag fields. Each checked failure goes
 * through OnError, which resets the plan and flags and destroys this GameObject. Success also
 * destroys it.
 */
using System.Collections;
using System.Globalization;
using System.Linq;
using Models;
using UnityEngine;

/// <summary>
/// One coroutine runs each import. The fields hold only shared references, and all working data
/// lives in ImportFlightPlanAsync's locals.
/// </summary>
public class MsfsFlightPlanImporter : MonoBehaviour
{
    /// <summary>
    /// Shared hub read throughout: build version, player and sim state, the aircraft types
    /// database, performance profiles, airport data, debug overrides and traffic flags.
    /// </summary>
    [SerializeField] private CommonData commonData;
    /// <summary>
    /// Events raised to other systems. This class only invokes them, and where it must wait for a
    /// result it polls shared state each frame.
    /// </summary>
    [SerializeField] private ErrorEvent onDisplayError;
    [SerializeField] private LoadAirportEvent onLoadAirport;
    [SerializeField] private StringEvent onSetPlayerCallsignUI;
    [SerializeField] private StringEvent onTryTuneFrequency;
    /// <summary>
    /// Reset to false when the status flags are raised and set to true only by OnError. An error
    /// before that point, such as the VFR check, still sets it true.
    /// </summary>
    [SerializeField] private BoolValue errorOccurredState;
    [SerializeField] private AirportEvent onDownloadMetarForAirport;
    [SerializeField] private VoidEvent onInitializeTrafficDataFeeder;

    [Space] 
    [SerializeField] private StringValue simbriefDownloadTaskTitle;
    [SerializeField] private IntValue simbriefDownloadProgress;
    /// <summary>
    /// Downloading stays true for the whole run, and downloaded turns true only at the very end.
    /// OnError clears both.
    /// </summary>
    [SerializeField] private BoolValue isFlightplanDownloaded;
    [SerializeField] private BoolValue isFlightplanDownloading;
    /// <summary>
    /// Held true from the flag setup until the import ends, and set back to false on both success
    /// and error.
    /// </summary>
    [SerializeField] private BoolValue micDisabledState;

    /// <summary>
    /// Passes a null path, which ImportFlightPlanAsync treats as a request to auto-detect the PLN
    /// file.
    /// </summary>
    public void ImportFlightPlan(Aircraft aircraft)
    {
        this.ImportFlightPlan(aircraft, null);
    }

    /// <summary>
    /// Public entry. It logs a banner and which PLN source will be used, then hands off to the
    /// coroutine. It returns before any import work is done, so callers see results only through
    /// the shared flags and events.
    /// </summary>
    public void ImportFlightPlan(Aircraft aircraft, string plnFilePath)
    {
        EventLogger.Log("", true);
        EventLogger.Log("**********FLIGHT STARTS BELOW***********", true);
        EventLogger.Log("", true);
        EventLogger.Log("[MsfsImport] Starting MSFS flight plan import...", true);

        if (!string.IsNullOrEmpty(plnFilePath))
        {
            EventLogger.Log("[MsfsImport] Using specified PLN file: " + plnFilePath, true);
        }
        else
        {
            EventLogger.Log("[MsfsImport] Auto-detecting PLN file from standard MSFS locations...", true);
        }
        // The coroutine runs on this MonoBehaviour, so destroying its GameObject, as OnError and
        // the final step do, stops it.
        base.StartCoroutine(this.ImportFlightPlanAsync(aircraft, plnFilePath));
    }

    private IEnumerator ImportFlightPlanAsync(Aircraft aircraft, string plnFilePath)
    {
        // Raw-file-only mode leaves at once. No flags are touched and the importer is not
        // destroyed, unlike every other exit.
        if (Singleton<ServerCommunicator>.main.loadRawfileOnly)
        {
            yield break;
        }
        // The aircraft's plan. It is filled in from step 4 on, and OnError resets it on any
        // failure.
        FlightPlan flightPlan = aircraft.FlightPlan;

        // ===== Version check =====
        if (!commonData.VersionMaster.BuildVersion.EnableVFR)
        {
            // Fails before the status flags are raised. OnError still clears them and sets
            // errorOccurredState.
            this.OnError("VFR flights are not enabled in this version of BeyondATC.", flightPlan, aircraft, true);
            yield break;
        }

        // ===== State flags =====
        isFlightplanDownloaded.SetValue(false);
        // Raised before any slow work, so the import shows as running and the microphone stays
        // disabled until it ends.
        isFlightplanDownloading.SetValue(true);
        micDisabledState.SetValue(true);
        this.SetUIValue(0, "Locating MSFS Flight Plan...");
        // Cleared at the start of each run; only OnError sets it again.
        this.errorOccurredState.SetValue(false);

        // ===== Step 1: Locate and parse PLN file =====
        string actualPlnPath;
        // A given path must exist on disk. With no path, the PLN is searched for in the locations
        // for the MSFS version the player runs (simIs2024).
        if (!string.IsNullOrEmpty(plnFilePath))
        {
            if (!System.IO.File.Exists(plnFilePath))
            {
                this.OnError("Specified PLN file not found:\n" + plnFilePath, flightPlan, aircraft, true);
                yield break;
            }
            actualPlnPath = plnFilePath;
        }
        else
        {
            // A null or empty result means no PLN was found, and the import stops.
            actualPlnPath = MsfsPlnParser.FindPlnFilePath(commonData.PlayerData.simIs2024);
            if (string.IsNullOrEmpty(actualPlnPath))
            {
                this.OnError("No MSFS flight plan found.\nPlease set up a flight in the MSFS World Map before importing.", flightPlan, aircraft, true);
                yield break;
            }
        }
        this.SetUIValue(5, "Parsing Flight Plan...");

        // A parse failure comes back as isValid false with an error text, not as an exception, and
        // that text is shown to the player.
        MsfsPlnParser.PlnData plnData = MsfsPlnParser.ParsePlnFile(actualPlnPath);
        if (!plnData.isValid)
        {
            this.OnError("Failed to read MSFS flight plan:\n" + plnData.error, flightPlan, aircraft, true);
            yield break;
        }

        // ===== Step 2: Get Aircraft identity from SimConnect =====
        this.SetUIValue(10, "Reading Aircraft Identity...");
        // Identity comes only from SimConnect, so without a live connection the import stops here,
        // before anything is written to the plan.
        if (!Singleton<ServerCommunicator>.main.IsSimConnected)
        {
            this.OnError(
                "SimConnect is not connected.\nBeyondATC needs a live connection to MSFS to read aircraft identity data.",
                flightPlan, aircraft, true);
            yield break;
        }

        // Trigger a fresh SimConnect request then wait for the response.
        Singleton<ServerCommunicator>.main.simConnectBindingWrapper.GetAircraftIdentity();
        // The first GetAircraftIdentity call asks for fresh data and its result is ignored. These
        // locals hold what the polling loop below reads.
        string rawAtcType = "";
        string rawAtcModel = "";
        string registration = "";
        string titleName = "";

        // Polls once per frame for up to 10 frames. If none of type, model or registration becomes
        // valid, the loop still ends, and the values from the tenth read are used. Later steps can
        // therefore receive empty or unprintable strings.
        for (int attempt = 0; attempt < 10; attempt++)
        {
            yield return null;

            var identityData = Singleton<ServerCommunicator>.main.simConnectBindingWrapper.GetAircraftIdentity();
            // Null fields become empty strings and surrounding spaces are trimmed, so later checks
            // only need IsNullOrEmpty.
            rawAtcType = identityData.atcType?.Trim() ?? "";
            rawAtcModel = identityData.atcModel?.Trim() ?? "";
            registration = identityData.atcId?.Trim() ?? "";
            titleName = identityData.title?.Trim() ?? "";

            // Wait until at least one of the identity fields contains printable text.
            if (HasValidIdentityData(rawAtcType) || HasValidIdentityData(rawAtcModel) || HasValidIdentityData(registration))
            {
                // TITLE is not part of this test. One printable field among type, model and
                // registration is enough to stop polling.
                break;
            }

            // Logged once, on the last pass. The import carries on with whatever was read.
            if (attempt == 9)
            {
                EventLogger.Log($"[MsfsImport] WARNING: SimConnect identity data still invalid after {10} attempts", true);
            }
        }

        // Logs the values before any prefix stripping, so the log shows exactly what SimConnect
        // returned.
        EventLogger.Log($"[MsfsImport] Raw SimConnect identity: ATC TYPE='{rawAtcType}', ATC MODEL='{rawAtcModel}', ATC ID='{registration}', TITLE='{titleName}'", true);

        // ===== Step 3: Resolve ICAO type =====
        // Priority order:
        //   1. ATC MODEL
        //   2. ATC TYPE
        //   3. Variant suffix stripping
        //   4. Hardcoded model name lookup, then TITLE words
        //   5. Aircraft.cfg disk scan via TITLE match
        //   6. Fail — show the aircraft is not in the DB and stop

        string icaoType = "";

        // --- Step 3a: ATC MODEL ---
        if (!string.IsNullOrEmpty(rawAtcModel))
        {
            // Each known prefix is removed once and the rest re-trimmed, so "TT:C172" becomes
            // "C172". rawAtcModel itself is overwritten, so every later step sees the stripped
            // value.
            if (rawAtcModel.StartsWith("TT:")) rawAtcModel = rawAtcModel.Substring(3).Trim();
            if (rawAtcModel.StartsWith("$$:")) rawAtcModel = rawAtcModel.Substring(3).Trim();

            // Localization-style keys are reduced to a short candidate, while plain text passes
            // through unchanged.
            string modelCandidate = TryExtractIcaoFromSimVar(rawAtcModel);
            // A candidate is accepted only if IsKnownIcaoType confirms it, either by a direct
            // database name or by a single suffix match.
            if (!string.IsNullOrEmpty(modelCandidate) && IsKnownIcaoType(modelCandidate))
            {
                icaoType = modelCandidate;
            }
            else if (!string.IsNullOrEmpty(modelCandidate))
            {
                // An unknown candidate is only logged. icaoType stays empty, so the next step
                // runs.
                EventLogger.Log($"[MsfsImport] ATC MODEL candidate '{modelCandidate}' not found in DB, trying ATC TYPE", true);
            }
        }

        // --- Step 3b: ATC TYPE ---
        if (string.IsNullOrEmpty(icaoType) && !string.IsNullOrEmpty(rawAtcType))
        {
            // Same prefix stripping as for ATC MODEL, and rawAtcType is overwritten the same way
            // for the steps that follow.
            if (rawAtcType.StartsWith("TT:")) rawAtcType = rawAtcType.Substring(3).Trim();
            if (rawAtcType.StartsWith("$$:")) rawAtcType = rawAtcType.Substring(3).Trim();

            string typeCandidate = TryExtractIcaoFromSimVar(rawAtcType);
            // Same acceptance rule as for the model candidate: the database must confirm it.
            if (!string.IsNullOrEmpty(typeCandidate) && IsKnownIcaoType(typeCandidate))
            {
                icaoType = typeCandidate;
            }
            else if (!string.IsNullOrEmpty(typeCandidate))
            {
                EventLogger.Log($"[MsfsImport] ATC TYPE candidate '{typeCandidate}' not found in DB, trying disk scan", true);
            }
        }

        // --- Step 3b2: Suffix-stripping (for 3rd-party variants like AXE74-S → AXE74) ---
        if (string.IsNullOrEmpty(icaoType))
        {
            // Model is tried before type here, the reverse of the model-name mapping step.
            var suffixSources = new[] { rawAtcModel, rawAtcType };
            foreach (var src in suffixSources)
            {
                if (string.IsNullOrEmpty(src)) continue;
                string cleaned = src;
                if (cleaned.StartsWith("$$:")) cleaned = cleaned.Substring(3).Trim();
                if (cleaned.StartsWith("TT:")) cleaned = cleaned.Substring(3).Trim();
                cleaned = TryExtractIcaoFromSimVar(cleaned);
                if (string.IsNullOrEmpty(cleaned)) continue;

                // Strip trailing variant suffix after dash: "CIRRUS SR22-S" → "CIRRUS SR22"
                // Only strip if what remains is a non-trivial prefix (at least 2 chars).
                int dashIdx = cleaned.IndexOf('-');
                // dashIdx >= 2 keeps at least two characters before the dash. "SR22-S" has its
                // dash at 4 and gives base "SR22", while "A-32" (dash at 1) is left for the name
                // table.
                if (dashIdx >= 2)
                {
                    string base_ = cleaned.Substring(0, dashIdx).Trim();
                    // The first source whose stripped base is known wins and ends the loop.
                    if (!string.IsNullOrEmpty(base_) && IsKnownIcaoType(base_))
                    {
                        EventLogger.Log($"[MsfsImport] Resolved ICAO '{base_}' by stripping variant suffix from '{cleaned}'", true);
                        icaoType = base_;
                        break;
                    }
                }
            }
        }

        // --- Step 3c: Model-name → ICAO mapping (hardcoded crosswalk) ---
        if (string.IsNullOrEmpty(icaoType))
        {
            // Type is tried before model. The whole cleaned value, uppercased, must equal a key in
            // TryMapModelNameToIcao; single words inside it do not match.
            var modelSources = new[] { rawAtcType, rawAtcModel };
            foreach (var src in modelSources)
            {
                if (string.IsNullOrEmpty(src)) continue;

                string cleaned = TryExtractIcaoFromSimVar(src)?.ToUpper();
                if (string.IsNullOrEmpty(cleaned)) continue;
                // The first pass skips bare manufacturer names. With ATC TYPE "PIPER" and ATC
                // MODEL "ARROW", it skips PIPER and maps ARROW to P28R. Without the skip, PIPER
                // would resolve first, to P28A.
                if (IsGenericManufacturerFallback(cleaned)) continue;

                string mapped = TryMapModelNameToIcao(cleaned);
                if (!string.IsNullOrEmpty(mapped))
                {
                    // A mapped code must still be in the aircraft database. If it is not, the next
                    // source is tried.
                    if (!IsKnownIcaoType(mapped))
                    {
                        EventLogger.Log($"[MsfsImport] Model name mapping '{cleaned}' → '{mapped}' rejected: '{mapped}' not in aircraft DB", true);
                        continue;
                    }
                    EventLogger.Log($"[MsfsImport] Resolved ICAO '{mapped}' from model name mapping '{cleaned}'", true);
                    icaoType = mapped;
                    break;
                }
            }

            // The second pass repeats the lookup with manufacturer names allowed, so "CESSNA"
            // alone still maps to C172 when nothing more specific matched.
            if (string.IsNullOrEmpty(icaoType))
            {
                foreach (var src in modelSources)
                {
                    if (string.IsNullOrEmpty(src)) continue;

                    string cleaned = TryExtractIcaoFromSimVar(src)?.ToUpper();
                    if (string.IsNullOrEmpty(cleaned)) continue;

                    string mapped = TryMapModelNameToIcao(cleaned);
                    if (!string.IsNullOrEmpty(mapped))
                    {
                        if (!IsKnownIcaoType(mapped))
                        {
                            EventLogger.Log($"[MsfsImport] Generic manufacturer mapping '{cleaned}' → '{mapped}' rejected: '{mapped}' not in aircraft DB", true);
                            continue;
                        }
                        EventLogger.Log($"[MsfsImport] Resolved ICAO '{mapped}' from generic manufacturer fallback '{cleaned}'", true);
                        icaoType = mapped;
                        break;
                    }
                }
            }
        }

        // --- Step 3d: TITLE word mapping ---
        if (string.IsNullOrEmpty(icaoType) && !string.IsNullOrEmpty(titleName))
        {
            // TITLE is split on spaces, underscores and slashes, and each word is mapped in order;
            // the first word with an accepted mapping wins. For "Cessna Skyhawk G1000", "CESSNA"
            // comes first and gives C172, since manufacturer names are not skipped here.
            string[] titleWords = titleName.Split(new[] { ' ', '_', '/' }, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (string word in titleWords)
            {
                string mapped = TryMapModelNameToIcao(word.ToUpper());
                if (!string.IsNullOrEmpty(mapped))
                {
                    if (!IsKnownIcaoType(mapped))
                    {
                        EventLogger.Log($"[MsfsImport] TITLE word '{word}' → '{mapped}' rejected: '{mapped}' not in aircraft DB", true);
                        continue;
                    }
                    EventLogger.Log($"[MsfsImport] Resolved ICAO '{mapped}' from TITLE word '{word}'", true);
                    icaoType = mapped;
                    break;
                }
            }
        }

        // --- Step 3d: Disk scan fallback (aircraft.cfg in SimObjects) ---
        if (string.IsNullOrEmpty(icaoType) && !string.IsNullOrEmpty(titleName))
        {
            EventLogger.Log($"[MsfsImport] SimVar fallback failed, trying disk scan with TITLE='{titleName}'", true);
            // Searches aircraft.cfg files for the sim version in use by TITLE. The result is not
            // run through IsKnownIcaoType here; the database lookup after the registration check
            // handles it.
            icaoType = MsfsAircraftCfgResolver.TryResolveIcaoFromDisk(titleName, commonData.PlayerData.simIs2024);
            if (!string.IsNullOrEmpty(icaoType))
            {
                EventLogger.Log($"[MsfsImport] Resolved ICAO '{icaoType}' from aircraft.cfg on disk", true);
            }
        }

        // Every resolution step failed, or none could run because the identity strings were empty.
        if (string.IsNullOrEmpty(icaoType))
        {
            EventLogger.Log($"[MsfsImport] Could not determine ICAO type from ATC MODEL ('{rawAtcModel}'), ATC TYPE ('{rawAtcType}'), or disk scan (TITLE='{titleName}')", true);
            this.OnError(
                "Aircraft type could not be detected from MSFS.\n" +
                "Unable to identify this aircraft.\n\n" +
                "Please submit a bug report, to fly this aircraft please file a flight plan via Simbrief.",
                flightPlan, aircraft, true);
            yield break;
        }

        // --- Step 3e: Registration must not be empty ---
        if (string.IsNullOrEmpty(registration))
        {
            // Registration becomes both callsign and tail number, so an empty value stops the
            // import even when the type is known.
            this.OnError(
                "Aircraft registration could not be detected from MSFS.\n" +
                "Unable to read a tail number for this aircraft.\n\n" +
                "Please submit a bug report, to fly this aircraft please file a flight plan via Simbrief.",
                flightPlan, aircraft, true);
            yield break;
        }

        // ===== Step 3e: Look up aircraft type in the database =====
        // If the SimVar data resolved to a description string instead of an ICAO code,
        // retry with the suffix-match fallback before giving up.
        string airframeName = commonData.AircraftTypes.ReturnNameByIcao(icaoType);
        bool typeNotFound = string.IsNullOrEmpty(airframeName) || airframeName == icaoType.ToUpper();

        if (typeNotFound)
        {
            // Codes accepted earlier only through a single suffix match arrive here. That one
            // match replaces icaoType, so the stored type is the database's own code. Zero matches
            // or several matches stop the import.
            var suffixMatches = commonData.AircraftTypes.FindIcaoByModelSuffix(icaoType);
            if (suffixMatches.Count == 1)
            {
                string originalIcaoType = icaoType;
                icaoType = suffixMatches[0];
                airframeName = commonData.AircraftTypes.ReturnNameByIcao(icaoType);
                EventLogger.Log($"[MsfsImport] Resolved model '{originalIcaoType}' via suffix match → {icaoType} ({airframeName})", true);
            }
            else if (suffixMatches.Count > 1)
            {
                // All candidates are listed both in the log and in the error text.
                string candidates = string.Join(", ", suffixMatches);
                EventLogger.Log($"[MsfsImport] ICAO type '{icaoType}' has multiple suffix matches: {candidates}", true);
                this.OnError(
                    "Aircraft model '" + icaoType + "' matches multiple types in the database: " + candidates + ".\n\n" +
                    " Please submit a bug report, to fly this aircraft please file a flight plan via Simbrief.",
                    flightPlan, aircraft, true);
                yield break;
            }
            else
            {
                EventLogger.Log($"[MsfsImport] ICAO type '{icaoType}' not found in aircraft database", true);
                this.OnError(
                    "Aircraft type '" + icaoType + "' is not recognized by BeyondATC.\n" +
                    "This aircraft type is not in our database.\n\n" +
                    "Please submit a bug report, to fly this aircraft please file a flight plan via Simbrief.",
                    flightPlan, aircraft, true);
                yield break;
            }
        }

        EventLogger.Log($"[MsfsImport] Aircraft identity: icaoType={icaoType}, id={registration}, airframe={airframeName}", true);

        // ===== Step 4: Fill FlightPlan data =====
        this.SetUIValue(15, "Building Flight Plan...");

        flightPlan.ResetFlightPlan();
        // This importer always produces a VFR plan.
        flightPlan.planFlightRules = "VFR";
        flightPlan.planDepartureIcao = plnData.departureIcao;
        flightPlan.planDestinationIcao = plnData.destinationIcao;
        flightPlan.planAircraftType = icaoType;  // Now guaranteed to be a valid ICAO
        flightPlan.planCallsign = registration;   // Use aircraft ID as callsign
        flightPlan.planAirlineIcao = "";           // No airline for GA/general aviation
        flightPlan.planFlightNumber = "";          // No flight number

        // Cruise altitude
        if (!string.IsNullOrEmpty(plnData.cruiseAltitude) && plnData.cruiseAltitude != "0")
        {
            // Parsed with the invariant culture and truncated toward zero, so "4500" and "4500.7"
            // both give "4500". Empty text, "0" or unparsable text falls back to 2000 ft.
            if (double.TryParse(plnData.cruiseAltitude, NumberStyles.Any, CultureInfo.InvariantCulture, out double altitude))
            {
                flightPlan.planCruiseLevelFeet = ((int) altitude).ToString();
            }
            else
            {
                // Default to 2000ft if parsing fails
                flightPlan.planCruiseLevelFeet = "2000";
                EventLogger.Log($"[MsfsImport] WARNING: Could not parse cruise altitude '{plnData.cruiseAltitude}', defaulting to 2000ft", true);
            }
        }
        else
        {
            // No cruise altitude specified - use default
            flightPlan.planCruiseLevelFeet = "2000";
            EventLogger.Log($"[MsfsImport] WARNING: No cruise altitude in PLN, defaulting to 2000ft", true);
        }

        // Departure runway
        if (!string.IsNullOrEmpty(plnData.departureRunway))
        {
            // A missing runway leaves planDepartRunway as ResetFlightPlan left it. Later
            // validation and METAR selection fill it in.
            flightPlan.planDepartRunway = plnData.departureRunway;
        }
        else
        {
            EventLogger.Log($"[MsfsImport] WARNING: No departure runway specified in PLN", true);
        }

        // Arrival runway
        if (!string.IsNullOrEmpty(plnData.destinationRunway))
        {
            flightPlan.planDestRunway = plnData.destinationRunway;
        }
        else
        {
            EventLogger.Log($"[MsfsImport] WARNING: No destination runway specified in PLN", true);
        }

        // The PLN runways are copied into the simbriefPlanned fields before validation and METAR
        // can change them. PrintFlightData logs both sets so the difference can be seen.
        flightPlan.simbriefPlannedDepartRunway = flightPlan.planDepartRunway;
        flightPlan.simbriefPlannedDestRunway = flightPlan.planDestRunway;

        // Waypoints
        if (plnData.waypoints != null && plnData.waypoints.Count > 0)
        {
            // PLN waypoints are appended one by one to planRouteRawWaypoints. The waypoint count
            // PrintFlightData logs comes from this list.
            foreach (var wp in plnData.waypoints)
            {
                flightPlan.planRouteRawWaypoints.Add(wp);
            }
        }
        else
        {
            EventLogger.Log($"[MsfsImport] WARNING: No intermediate waypoints in PLN (direct flight)", true);
        }

        // Waypoints the parser dropped are only reported.
        if (plnData.skippedWaypoints > 0)
        {
            EventLogger.Log($"[MsfsImport] WARNING: {plnData.skippedWaypoints} waypoint(s) skipped due to invalid coordinates", true);
        }

        // ===== Step 5: Store in AircraftData =====
        aircraft.AircraftData.SetIcaoType(icaoType);
        // AircraftData gets the resolved type and its database values: wake category, max altitude
        // and runway lengths. The registration is used as both tail number and callsign.
        aircraft.AircraftData.SetAirframeName(airframeName);
        aircraft.AircraftData.SetTailNumber(registration);
        aircraft.AircraftData.SetCallsign(registration, this.commonData);
        aircraft.AircraftData.SetFlightNumber("");
        aircraft.AircraftData.SetIsCargo(false);
        aircraft.AircraftData.SetWakeTurbulenceDesignation(commonData.AircraftTypes.ReturnWakebyIcao(icaoType));
        aircraft.AircraftData.SetMaxFlightLevel(commonData.AircraftTypes.ReturnMaxAltbyIcao(icaoType));
        aircraft.AircraftData.SetMinRunwayLengthTakeoff(commonData.AircraftTypes.ReturnMinRunwayLengthTakeoff(icaoType));
        aircraft.AircraftData.SetMinRunwayLengthLanding(commonData.AircraftTypes.ReturnMinRunwayLengthLanding(icaoType));
        // The same max altitude also becomes the plan's ceiling.
        flightPlan.planMaxCeilingFeet = commonData.AircraftTypes.ReturnMaxAltbyIcao(icaoType);
        // The UI receives CallsignText from AircraftData, as SetCallsign stored it, not the raw
        // registration.
        this.onSetPlayerCallsignUI.Invoke(aircraft.AircraftData.CallsignText);

        string performanceProfile = commonData.AircraftTypes.ReturnPerformanceProfile(icaoType);
        // Picks the first performance entry whose configId equals the type's profile name.
        // List.Find returns the default value when none matches.
        aircraft.SetAircraftPerformanceData(
            commonData.AircraftPerformance.AircraftPerformanceList.Find(
                (AircraftPerformance.AircraftPerformanceData aProfile) => aProfile.configId == performanceProfile));

        // ===== Step 6: Load airports =====
        string departIcao = flightPlan.planDepartureIcao;
        // Airports load one at a time. Each load is requested through the event, then polled once
        // per frame until AirportData reports it loaded.
        this.SetUIValue(20, "Loading Airport " + departIcao + "...");
        this.onLoadAirport.Invoke(departIcao, false, "", false, false);
        while (!commonData.AirportData.ReturnHasAirportLoaded(departIcao))
        {
            yield return null;
        }

        string destIcao = flightPlan.planDestinationIcao;
        this.SetUIValue(30, "Loading Airport " + destIcao + "...");
        this.onLoadAirport.Invoke(destIcao, false, "", false, true);
        while (!commonData.AirportData.ReturnHasAirportLoaded(destIcao))
        {
            yield return null;
        }

        this.SetUIValue(35, "Waiting for Player to be Ready at " + departIcao);
        // Waits for the player to be active in the sim, but only while SimConnect stays connected.
        // With no connection, this loop is skipped.
        while (Singleton<ServerCommunicator>.main.IsSimConnected && !commonData.PlayerData.simIsActive)
        {
            yield return null;
        }

        // Apply GA override if needed
        AircraftPerformance.AircraftPerformanceData performanceData = aircraft.AircraftPerformanceData;
        // GA can only be turned on here, by the debug override or by the profile's own flag, and
        // nothing clears it. The updated data is passed back through SetAircraftPerformanceData.
        performanceData.isGA = (commonData.DebugData.ForceAircraftGA || aircraft.AircraftPerformanceData.isGA);
        aircraft.SetAircraftPerformanceData(performanceData);

        // simRadius is truncated to an int for the parking radius.
        aircraft.AircraftData.setParkingRadius(commonData, (int) aircraft.AircraftPerformanceData.simRadius);

        // Validate departure runway exists
        Airport departureAirport = commonData.AirportData.ReturnAirportByIcao(departIcao);
        // Marked as a player airport before runways and ATIS are built. Airports of an earlier
        // flight lose the flag through RemovePlayerAirports after both ATIS are generated.
        departureAirport.isPlayerAirport = true;

        // The check runs only when a runway is set. An exact identifier match keeps it unchanged.
        if (!string.IsNullOrEmpty(flightPlan.planDepartRunway))
        {
            int departRunwayExists = departureAirport.runways.Count(runway => runway.runwayIdentifier == flightPlan.planDepartRunway);
            if (departRunwayExists == 0)
            {
                // CheckAlternativeRunway can throw, for instance when the runway number it
                // extracts cannot be parsed. The catch then treats the runway as missing and
                // clears it.
                try
                {
                    string alternative = CheckAlternativeRunway(departureAirport, flightPlan.planDepartRunway);
                    if (string.IsNullOrEmpty(alternative))
                    {
                        EventLogger.Log("[MsfsImport] Planned runway " + flightPlan.planDepartRunway + " does not exist at " + departIcao + ", will use METAR-determined runway", false);
                        // An empty runway leaves the choice to the METAR-based selection below.
                        flightPlan.planDepartRunway = "";
                    }
                    else
                    {
                        EventLogger.Log("[MsfsImport] Planned runway " + flightPlan.planDepartRunway + " updated to closest match " + alternative, false);
                        flightPlan.planDepartRunway = alternative;
                    }
                }
                catch (System.Exception ex)
                {
                    EventLogger.Log($"[MsfsImport] WARNING: Departure runway validation failed for '{flightPlan.planDepartRunway}': {ex.Message}. Will use METAR-determined runway.", true);
                    flightPlan.planDepartRunway = "";
                }
            }
        }

        // simbriefRunway gets the validated runway, possibly empty, before METAR and runway
        // selection use the airport.
        departureAirport.simbriefRunway = flightPlan.planDepartRunway;

        // Sim zulu seconds of the day formatted as hh:mm; 49500 s gives "13:45". The destination
        // ATIS is stamped the same way.
        string zuluTime = System.TimeSpan.FromSeconds(commonData.PlayerData.simZuluSecondsOfDay).ToString(@"hh\:mm");
        departureAirport.atisInformationTime = zuluTime;

        // Download METAR for departure
        this.SetUIValue(40, "Downloading Weather for " + departIcao + "...");
        // One frame passes after the progress update before the METAR wait starts.
        yield return null;

        // Waits out any global METAR update first, so this airport's request is not issued during
        // one.
        while (commonData.GlobalMetarUpdating.Value)
        {
            yield return null;
        }
        // The flag is raised before the event, so the wait below cannot end before the download
        // starts. This class never clears it, so the loop ends only when the download handler
        // does.
        departureAirport.metarUpdating = true;
        this.onDownloadMetarForAirport.Invoke(departureAirport);

        while (departureAirport.metarUpdating)
        {
            yield return null;
        }

        // Active runways are assigned from the METAR just fetched, and the check below depends on
        // that having run.
        departureAirport.DefineRunwaysFromMetar(commonData);

        // No active departure runway is fatal.
        if (departureAirport.runways.Count(runway => runway.isActiveDeparture) == 0)
        {
            this.OnError(
                "Your departure airport has no active runways defined.\n" +
                "This is likely due to a discrepancy in runway data between scenery and AIRAC.\n\n" +
                "BeyondATC cannot continue.",
                flightPlan, aircraft, true);
            yield break;
        }

        // A non-empty runway chosen for this aircraft from the active set replaces the PLN runway.
        // The PLN runway survives only if this returns empty.
        string activeRunway = departureAirport.GetDepartureRunwayForAircraft(aircraft, commonData.PlayerData, false);
        if (!string.IsNullOrEmpty(activeRunway))
        {
            flightPlan.planDepartRunway = activeRunway;
            EventLogger.Log("[MsfsImport] Departure runway updated to active runway " + flightPlan.planDepartRunway, false);
        }
        if (string.IsNullOrEmpty(flightPlan.planDepartRunway))
        {
            // The check above guarantees at least one active departure runway, so this finds one
            // whenever it runs.
            var firstRunway = departureAirport.runways.FirstOrDefault(r => r.isActiveDeparture);
            if (firstRunway.runwayIdentifier != null)
            {
                flightPlan.planDepartRunway = firstRunway.runwayIdentifier;
                EventLogger.Log("[MsfsImport] No departure runway specified, using active runway " + flightPlan.planDepartRunway, false);
            }
        }

        // Approach type and ATIS conditions come from the METAR for the final departure runway,
        // and ATIS is built from them, so the runway must be settled first.
        var (departApiType, departAtisType) = departureAirport.QueryApproachTypeFromMetar(flightPlan.planDepartRunway, commonData);
        departureAirport.SetApproachType(departApiType);
        departureAirport.SetApproachConditions(departAtisType);
        departureAirport.GenerateAtis(commonData);

        // A transition level of zero or below leaves the plan's value unchanged, while elevation
        // is always copied.
        if (departureAirport.transitionLevel > 0)
            flightPlan.planOriginTransitionAltitude = departureAirport.transitionLevel.ToString();
        flightPlan.planOriginAirportAltitude = departureAirport.elevationFeet;

        // The player's assigned runway starts as the final departure runway.
        aircraft.AircraftStateFlags.assignedRunway = flightPlan.planDepartRunway;

        // Same for destination
        Airport destinationAirport = commonData.AirportData.ReturnAirportByIcao(destIcao);
        destinationAirport.isPlayerAirport = true;

        // Same validation as for departure: keep an exact match, else take a close runway from
        // CheckAlternativeRunway, else clear it for METAR selection.
        if (!string.IsNullOrEmpty(flightPlan.planDestRunway))
        {
            int destRunwayExists = destinationAirport.runways.Count(runway => runway.runwayIdentifier == flightPlan.planDestRunway);
            if (destRunwayExists == 0)
            {
                try
                {
                    string alternative = CheckAlternativeRunway(destinationAirport, flightPlan.planDestRunway);
                    if (string.IsNullOrEmpty(alternative))
                    {
                        EventLogger.Log("[MsfsImport] Planned dest runway " + flightPlan.planDestRunway + " does not exist at " + destIcao + ", will use METAR-determined runway", false);
                        flightPlan.planDestRunway = "";
                    }
                    else
                    {
                        EventLogger.Log("[MsfsImport] Planned dest runway " + flightPlan.planDestRunway + " updated to closest match " + alternative, false);
                        flightPlan.planDestRunway = alternative;
                    }
                }
                catch (System.Exception ex)
                {
                    EventLogger.Log($"[MsfsImport] WARNING: Destination runway validation failed for '{flightPlan.planDestRunway}': {ex.Message}. Will use METAR-determined runway.", true);
                    flightPlan.planDestRunway = "";
                }
            }
        }

        destinationAirport.simbriefRunway = flightPlan.planDestRunway;
        destinationAirport.atisInformationTime = System.TimeSpan.FromSeconds(commonData.PlayerData.simZuluSecondsOfDay).ToString(@"hh\:mm");

        // Domestic check
        float distanceMiles = TransformUtilities.WorldCoordDistanceMilesFloat(departureAirport.WorldCoord, destinationAirport.WorldCoord);
        bool bothHaveApproach = departureAirport.hasApproachFrequency && destinationAirport.hasApproachFrequency;
        flightPlan.doNotTransferToCenter = commonData.DebugData.ForceDoNotTransferToCenter || (((distanceMiles <= 60f) && bothHaveApproach));
        // Release is held only when the departure has neither a ground nor a tower frequency.
        flightPlan.holdForRelease = !departureAirport.hasGroundFrequency && !departureAirport.hasTowerFrequency;

        // Download METAR for destination
        this.SetUIValue(50, "Downloading Weather for " + destIcao + "...");
        yield return null;

        // There is no wait for a global METAR update here, unlike departure. The flag-then-event
        // order is the same.
        destinationAirport.metarUpdating = true;
        this.onDownloadMetarForAirport.Invoke(destinationAirport);

        while (destinationAirport.metarUpdating)
        {
            yield return null;
        }

        destinationAirport.DefineRunwaysFromMetar(commonData);

        // No active arrival runway is fatal.
        if (destinationAirport.runways.Count(runway => runway.isActiveArrival) == 0)
        {
            this.OnError(
                "Your arrival airport has no active runways defined.\n" +
                "This is likely due to a discrepancy in runway data between scenery and AIRAC.\n\n" +
                "BeyondATC cannot continue.",
                flightPlan, aircraft, true);
            yield break;
        }

        // Same override as for departure: a non-empty runway from GetArrivalRunwayForAircraft
        // replaces the planned one.
        string arrivalRunway = destinationAirport.GetArrivalRunwayForAircraft(aircraft);
        if (!string.IsNullOrEmpty(arrivalRunway))
        {
            flightPlan.planDestRunway = arrivalRunway;
            EventLogger.Log("[MsfsImport] Arrival runway updated to active runway " + flightPlan.planDestRunway, false);
        }
        if (string.IsNullOrEmpty(flightPlan.planDestRunway))
        {
            // The check above guarantees at least one active arrival runway exists.
            var firstRunway = destinationAirport.runways.FirstOrDefault(r => r.isActiveArrival);
            if (firstRunway.runwayIdentifier != null)
            {
                flightPlan.planDestRunway = firstRunway.runwayIdentifier;
                EventLogger.Log("[MsfsImport] No arrival runway specified, using active runway " + flightPlan.planDestRunway, false);
            }
        }

        // Arrival approach type and ATIS are built from the final arrival runway, in the same
        // order as for departure.
        var (destApiType, destAtisType) = destinationAirport.QueryApproachTypeFromMetar(flightPlan.planDestRunway, commonData);
        destinationAirport.SetApproachType(destApiType);
        destinationAirport.SetApproachConditions(destAtisType);
        destinationAirport.GenerateAtis(commonData);

        if (destinationAirport.transitionLevel > 0)
            flightPlan.planDestinationTransitionAltitude = destinationAirport.transitionLevel.ToString();
        flightPlan.planDestinationAirportAltitude = destinationAirport.elevationFeet;

        // Every other airport stops being flagged as a player airport once these runways and
        // ATIS are built.
        commonData.AirportData.RemovePlayerAirports(new System.Collections.Generic.List<string> { departIcao, destIcao });

        // ===== Step 8: Set VFR flight rules =====
        this.SetUIValue(70, "Setting VFR Flight Rules...");
        yield return null;

        // The aircraft is marked VFR with a plan before the plan is initialized and its route
        // extracted below.
        aircraft.AircraftStateFlags.isVfr = true;
        aircraft.AircraftStateFlags.hasFlightPlan = true;

        // Region is taken from the departure airport.
        aircraft.AircraftData.SetRegion(departureAirport.region, commonData);

        // Initialize flight plan (no SID/STAR for VFR)
        flightPlan.InitializeFlightPlan(departIcao, destIcao, departureAirport.region, destinationAirport.region, departureAirport);
        // The PLN's fixes become the plan's route, as traffic's do, before any spline is built from it.
        FlightPlanParser.ExtractRouteData(flightPlan.planRouteRaw, aircraft, commonData);

        // ===== Step 9: Tune frequencies =====
        this.SetUIValue(80, "Reticulating Splines...");
        // A 0.35 s pause comes before the domestic-status update and radio tuning.
        yield return new WaitForSeconds(0.35f);
        flightPlan.SetFlightPlanDomesticStatus();

        // Only a COM1 value that parses as a float, using the current culture, is sent for tuning.
        // The original string is passed on, not the parsed number.
        if (float.TryParse(commonData.PlayerData.comm1Value, out _))
        {
            this.onTryTuneFrequency.Invoke(commonData.PlayerData.comm1Value);
        }
        else
        {
            EventLogger.Log("[MsfsImport] WARNING: Could not parse departure frequency '" + commonData.PlayerData.comm1Value + "'", true);
        }

        // ===== Step 10: Place aircraft at gate =====
        if (!Singleton<ServerCommunicator>.main.IsSimConnected && UnityEngine.Application.isEditor)
        {
            // In the editor without SimConnect, the player is put at the first airport and given 1
            // s to settle. If on the ground, the player is then assigned a gate by position.
            commonData.PlayerData.SetPlayerToFirstAirport();
            yield return new WaitForSeconds(1f);

            Airport closestAirport = commonData.PlayerData.playerAircraft.ReturnClosestAirport();

            if (commonData.PlayerData.playerAircraft.AircraftData.IsOnGround)
            {
                // Parking data for the closest airport is awaited before a gate is assigned from
                // it.
                yield return closestAirport.airportInstance.GateController.AwaitLoadParkingDataPlayer(commonData.PlayerData, false);
                closestAirport.airportInstance.GateController.AssignGateByPositionPlayer(aircraft, this.commonData, true, true);
                commonData.PlayerData.ComplyAlititudeInstruction();
            }
        }
        else
        {
            yield return new WaitForSeconds(1f);
            // Connected, or outside the editor: after a 1 s pause, the gate nearest the player at
            // the closest airport is marked occupied.
            commonData.PlayerData.playerAircraft.ReturnClosestAirport().airportInstance.GateController.MarkPlayerClosetGateOccupied(commonData);
        }

        // Destination parking data is requested in either branch, and nothing waits for it.
        destinationAirport.airportInstance.GateController.LoadParkingDataPlayer(commonData.PlayerData, true);

        // ===== Step 11: Initialize traffic =====
        if (commonData.TrafficReadyForSpawning.Value)
        {
            // Traffic starts only if spawning is ready; otherwise this step is skipped with no
            // wait.
            this.SetUIValue(90, "Initializing Traffic...");
            this.onInitializeTrafficDataFeeder.Invoke();

            // Unless loading already reports complete, this waits 1 s and then polls once per
            // frame.
            if (!commonData.TrafficLoadingComplete.Value)
            {
                yield return new WaitForSeconds(1f);
                while (!commonData.TrafficLoadingComplete.Value)
                {
                    yield return null;
                }
            }
        }

        // ===== Step 12: Log and finish =====
        this.PrintFlightData(flightPlan, departureAirport, destinationAirport, aircraft.AircraftData.TailNumber);

        // The flags flip only after everything above is done: microphone enabled, downloading
        // false, downloaded true.
        this.SetUIValue(100, "Completed!");

        micDisabledState.SetValue(false);
        isFlightplanDownloading.SetValue(false);
        isFlightplanDownloaded.SetValue(true);

        // After a 3 s pause the importer's GameObject is destroyed, ending this instance.
        yield return new WaitForSeconds(3f);
        Object.Destroy(this.gameObject);
    }

    /// <summary>
    /// Common failure exit. It shows the message, resets the plan, clears hasFlightPlan, sets
    /// errorOccurredState, releases the microphone, clears both download flags and destroys this
    /// GameObject. Object.Destroy takes effect at the end of the frame, so every call in the
    /// coroutine is followed by yield break, which stops the remaining steps at once. The fatal
    /// argument is only passed on to the error display.
    /// </summary>
    private void OnError(string message, FlightPlan flightPlan, Aircraft aircraft, bool fatal = true)
    {
        this.onDisplayError.Invoke(message, fatal, false);
        flightPlan.ResetFlightPlan();
        aircraft.AircraftStateFlags.hasFlightPlan = false;
        // This sets the error flag so that observers know the import failed, alongside the
        // displayed error and the cleared download flags.
        this.errorOccurredState.SetValue(true);
        micDisabledState.SetValue(false);
        isFlightplanDownloading.SetValue(false);
        isFlightplanDownloaded.SetValue(false);
        Object.Destroy(gameObject);
    }

    /// <summary>
    /// Writes a summary block to the log: version and sim, rules, callsign and tail, both airports
    /// with final and planned runways and METAR, type, cruise altitude, waypoint count and sim zulu
    /// time. The "&lt;-&gt;" separators pass false as the second argument, unlike the other lines.
    /// </summary>
    private void PrintFlightData(FlightPlan plan, Airport departAirport, Airport destinationAirport, string tailNumber)
    {
        EventLogger.Log("", true);
        EventLogger.Log("--------------------FLIGHT INFORMATION--------------------", true);

        EventLogger.Log("Version: " + this.commonData.VersionMaster.BuildVersion.Version, true);
        EventLogger.Log("MSFS: " + (commonData.PlayerData.simIs2024 ? "2024" : "2020"), true);
        EventLogger.Log("Import Source: MSFS Flight Plan", true);
        EventLogger.Log("Flight Rules: " + plan.planFlightRules, true);
        EventLogger.Log("Player Callsign: " + plan.planCallsign, true);
        EventLogger.Log("Player Tail: " + tailNumber, true);

        EventLogger.Log("<->", false);
        EventLogger.Log("Departure Airport: " + plan.planDepartureIcao, true);
        EventLogger.Log("Departure Runway: " + plan.planDepartRunway, true);
        EventLogger.Log("SimBrief Planned Departure Runway: " + plan.simbriefPlannedDepartRunway, true);
        EventLogger.Log("Departure METAR: " + departAirport.metar, true);

        EventLogger.Log("<->", false);
        EventLogger.Log("Destination Airport: " + plan.planDestinationIcao, true);
        EventLogger.Log("Arrival Runway: " + plan.planDestRunway, true);
        EventLogger.Log("SimBrief Planned Arrival Runway: " + plan.simbriefPlannedDestRunway, true);
        EventLogger.Log("Arrival METAR: " + destinationAirport.metar, true);

        EventLogger.Log("<->", false);
        EventLogger.Log("Aircraft Type: " + plan.planAircraftType, true);
        EventLogger.Log("Cruise Altitude: " + plan.planCruiseLevelFeet, true);
        EventLogger.Log($"Waypoints: {plan.planRouteRawWaypoints.Count}", true);

        // simDayOfWeekNum is cast to the SimDaysWeek enum, so a defined day prints by name.
        EventLogger.Log($"Zulu Sim Time: {(PlayerData.SimDaysWeek)commonData.PlayerData.simDayOfWeekNum} {System.TimeSpan.FromSeconds(commonData.PlayerData.simZuluSecondsOfDay).ToString(@"hh\:mm")}", true);
        EventLogger.Log("------------------FLIGHT INFORMATION END------------------", true);
        EventLogger.Log("", true);
    }

    /// <summary>
    /// Progress is always written, but the title only when task is non-empty, so an empty task
    /// keeps the previous text.
    /// </summary>
    private void SetUIValue(int progress, string task = "")
    {
        this.simbriefDownloadProgress.SetValue(progress);
        if (!string.IsNullOrEmpty(task))
            this.simbriefDownloadTaskTitle.SetValue(task);
    }

    /// <summary>
    /// Looks for a runway close to a planned one the airport lacks. It returns the bare number when
    /// any identifier contains it. Otherwise it tries the number one higher, then one lower,
    /// keeping the rest of the identifier, and returns null if neither exists. Parse failures come
    /// out as exceptions for the caller to catch.
    /// </summary>
    private string CheckAlternativeRunway(Airport airport, string flightPlanRunway)
    {
        string runwayNumberStr = StringUtilities.ConcatenateNumbers(flightPlanRunway);
        // int.Parse throws when runwayNumberStr is not a number, such as an empty string.
        int runwayNumber = int.Parse(runwayNumberStr);

        // Contains matches the number anywhere in an identifier. For a planned "09L" where only
        // "09R" exists, this returns "09" without a letter.
        int runwayExists = airport.runways.Count(runway => runway.runwayIdentifier.Contains(runwayNumberStr));
        if (runwayExists > 0)
            return runwayNumberStr;

        // Numbers wrap between 35 and 0: 35 gives upper 0 and lower 34, and 0 gives upper 1 and
        // lower 35. D2 pads to two digits, so 5 becomes "05".
        int upperRunway = runwayNumber == 35 ? 0 : runwayNumber + 1;
        int lowerRunway = runwayNumber == 0 ? 35 : runwayNumber - 1;
        string upperRunwayStr = upperRunway.ToString("D2");
        string lowerRunwayStr = lowerRunway.ToString("D2");

        // Only the number is replaced, so a letter is kept. With number "09", "09L" becomes "10L"
        // and "08L", and the higher one is checked first.
        string flightPlanRunwayUpper = flightPlanRunway.Replace(runwayNumberStr, upperRunwayStr);
        string flightPlanRunwayLower = flightPlanRunway.Replace(runwayNumberStr, lowerRunwayStr);

        if (airport.runways.Count(runway => runway.runwayIdentifier == flightPlanRunwayUpper) > 0)
            return flightPlanRunwayUpper;
        if (airport.runways.Count(runway => runway.runwayIdentifier == flightPlanRunwayLower) > 0)
            return flightPlanRunwayLower;

        return null;
    }

    /// <summary>
    /// Attempts to extract a recognizable ICAO type from a SimVar value string.
    /// Returns the original value if it does not look like a localization key.
    /// </summary>
    private static string TryExtractIcaoFromSimVar(string value)
    {
        // Empty input yields an empty string, which every caller treats as no candidate.
        if (string.IsNullOrEmpty(value))
            return "";

        // Only process strings that look like localization keys; plain text
        // values (e.g. "PA28-161 Cherokee Warrior II") are returned as-is.
        if (!value.Contains("ATCCOM") && !value.StartsWith("AIRCRAFT."))
            return value;

        // Strategy 1: take the text after the first space, up to the next dot.
        int firstSpace = value.IndexOf(' ');
        // Strategy 1 example: "ATCCOM.AC_MODEL C172.0.text" has a space before "C172.0.text",
        // whose first dot is at index 4, giving "C172".
        if (firstSpace >= 0 && firstSpace < value.Length - 1)
        {
            string afterSpace = value.Substring(firstSpace + 1);
            int dotIdx = afterSpace.IndexOf('.');
            // dotIdx > 0 rejects text with no dot or one that starts with a dot; strategy 2 is
            // tried next.
            if (dotIdx > 0)
            {
                string candidate = afterSpace.Substring(0, dotIdx).Trim();
                if (!string.IsNullOrEmpty(candidate))
                {
                    EventLogger.Log($"[MsfsImport] Extracted '{candidate}' from localization key '{value}'", true);
                    return candidate;
                }
            }
        }

        // Strategy 2: take the segment between the first two dots and return
        // its last underscore-separated part.
        int lastDot = value.IndexOf('.');
        // lastDot holds the first dot's position. Example: "AIRCRAFT.ATC_MODEL_C172.name" has no
        // space, so the segment between the first two dots is "ATC_MODEL_C172", and its last
        // underscore part "C172" is returned.
        if (lastDot >= 0 && lastDot < value.Length - 1)
        {
            string afterDot = value.Substring(lastDot + 1);
            int nextDot = afterDot.IndexOf('.');
            if (nextDot > 0)
            {
                string segment = afterDot.Substring(0, nextDot);
                int lastUnderscore = segment.LastIndexOf('_');
                // A segment with no underscore, or one ending in an underscore, gives nothing
                // here.
                if (lastUnderscore >= 0 && lastUnderscore < segment.Length - 1)
                {
                    string extracted = segment.Substring(lastUnderscore + 1).Trim();
                    if (!string.IsNullOrEmpty(extracted))
                    {
                        EventLogger.Log($"[MsfsImport] Extracted '{extracted}' from underscore-separated key '{value}'", true);
                        return extracted;
                    }
                }
            }
        }

        // Nothing matched — return an empty string so the type lookup fails.
        return "";
    }

    /// <summary>
    /// Returns true if the given string is a known ICAO aircraft type in the database.
    /// </summary>
    private bool IsKnownIcaoType(string icao)
    {
        // An empty code is never known.
        if (string.IsNullOrEmpty(icao))
            return false;

        var name = commonData.AircraftTypes.ReturnNameByIcao(icao);
        // A direct hit needs a non-empty name that differs from the uppercased code.
        if (!string.IsNullOrEmpty(name) && name != icao.ToUpper())
            return true;

        // Otherwise exactly one suffix match counts as known; none or several do not.
        var suffixMatches = commonData.AircraftTypes.FindIcaoByModelSuffix(icao);
        return suffixMatches.Count == 1;
    }

    /// <summary>
    /// Returns true if the given string is a generic manufacturer name
    /// that should be skipped in the first model-name mapping pass.
    /// Specific models always take priority over their manufacturer.
    /// </summary>
    private static bool IsGenericManufacturerFallback(string modelName)
    {
        // Comparisons are exact and case-sensitive. The only caller uppercases its input first.
        return modelName == "PIPER"
            || modelName == "CESSNA"
            || modelName == "BEECHCRAFT"
            || modelName == "MOONEY"
            || modelName == "CIRRUS";
    }

    /// <summary>
    /// Generic aircraft name → ICAO type code mapping for common aircraft model names.
    /// </summary>
    private static string TryMapModelNameToIcao(string modelName)
    {
        // Keys are exact uppercase strings, some with dashes or spaces; any other input gives an
        // empty string. Several names share one code: WARRIOR, ARCHER, CHEROKEE and CADET all give
        // P28A.
        if (string.IsNullOrEmpty(modelName)) return "";

        switch (modelName)
        {
            // --- Piper ---
            case "WARRIOR": return "P28A";
            case "ARCHER": return "P28A";
            case "CHEROKEE": return "P28A";
            case "DAKOTA": return "P28B";
            case "ARROW": return "P28R";
            case "TURBOARROW": return "P28T";
            // Catch-all for generic PA28 number without specific model
            case "PA28": return "P28A";
            case "PA28-236": return "P28B";
            case "PA28-161": return "P28A";
            case "PA28-181": return "P28A";
            case "PA28R": return "P28R";
            case "PA28R-201": return "P28R";
            case "PA28RT": return "P28T";
            case "COMANCHE": return "PA24";
            case "LANCE": return "PA32";
            case "SARATOGA": return "PA32";
            case "SENECA": return "PA34";
            case "SEMINOLE": return "PA44";
            case "TOMAHAWK": return "PA38";
            case "CADET": return "P28A";
            // Manufacturer entries such as PIPER are never used by the first model-name pass,
            // which skips them. They serve the second pass and TITLE words.
            case "PIPER": return "P28A";
            case "CUB": return "J3";
            case "SUPERCUB": return "PA18";

            // --- Cessna ---
            case "SKYHAWK": return "C172";
            case "SKYLANE": return "C182";
            case "C182Q": return "C182";
            case "C182RG": return "C82R";
            // Spaced keys like "C182 RG" can match a whole ATC TYPE or MODEL value but never a
            // TITLE word, because TITLE is split on spaces.
            case "C182 RG": return "C82R";
            case "C182RGII": return "C82R";
            case "C182 RG II": return "C82R";
            case "414AW": return "C414";
            case "C414AW": return "C414";
            case "STATIONAIR": return "C206";
            case "CENTURION": return "C210";
            case "CARAVAN": return "C208";
            case "CITATION": return "C525";
            // Generic manufacturer fallback -- skipped in the first mapping pass by IsGenericManufacturerFallback
            case "CESSNA": return "C172";

            // --- Beechcraft / Raytheon ---
            case "BONANZA": return "BE36";
            case "BARON": return "BE58";
            case "KINGAIR": return "BE20";
            case "DUCHESS": return "BE76";
            case "MUSKETEER": return "BE23";
            case "SUNDOWNER": return "BE23";
            case "MENTOR": return "T34P";
            case "T34A": return "T34P";
            case "T34B": return "T34P";
            case "T-34A": return "T34P";
            case "T-34B": return "T34P";
            case "B200": return "BE20";
            case "BEECHCRAFT": return "BE36";

            // --- Mooney ---
            case "MOONEY": return "M20P";
            case "OVATION": return "EXPR";
            case "ACCLAIM": return "ESCP";

            // --- Cirrus ---
            case "CIRRUS": return "SR22";

            // --- Diamond ---
            case "DIAMOND": return "DA40";
            case "DIAMONDSTAR": return "DA40";
            case "TWINSTAR": return "DA42";

            case "SAVANNAH": return "SVNH";

            // --- Bombardier ---
            case "35A": return "LJ35";
            case "LEARJET": return "LJ35";

            // --- Robin ---
            case "ROBIN": return "DR40";

            case "VISIONJET": return "SF50";

            // --- Daher ---
            case "KODIAK": return "K100";

            // Keys with a dash in second place, such as "A-32" and "S-6S", can only resolve here,
            // because suffix stripping needs at least two characters before the dash.
            case "A-32": return "AP32";
            case "VIXXEN": return "AP32";

            case "S6S": return "COY2";
            case "S-6S": return "COY2";
            case "S6": return "COY2";
            case "S-6": return "COY2";
            case "COYOTE": return "COY2";
            case "RANS": return "COY2";

            // --- Joby ---
            case "JOBY": return "JAS4";
            case "JAS-4": return "JAS4";

            case "GA-8": return "GA8";
            case "GA8": return "GA8";
            case "AIRVAN": return "GA8";

            // --- DHC legacy (no -1 suffix variant) ---
            case "DHC-4": return "DHC4";
            case "CARIBOU": return "DHC4";

            // --- North American Aviation ---
            case "P-51": return "P51";
            case "MUSTANG": return "P51";

            // --- Lockheed Martin ---
            case "F-16": return "F16";

            // --- Boeing ---
            case "F-18": return "F18S";

            // --- Textron ---
            case "T-6": return "T6";
            case "TEXAN": return "T6";

            // --- Lockheed ---
            case "C-130": return "C130";
            case "HERCULES": return "C130";

            // --- McDonnell Douglas ---
            case "C-17": return "C17";

            // Unknown names give an empty string, which callers treat as no mapping.
            default: return "";
        }
    }

    /// <summary>
    /// Returns true when the SimConnect value is non-empty and consists only of
    /// printable ASCII characters.
    /// </summary>
    private static bool HasValidIdentityData(string value)
    {
        // An empty value means no identity data has arrived.
        if (string.IsNullOrEmpty(value))
            return false;

        foreach (char c in value)
        {
            // Accepts only codes 32 to 126, space to tilde. "C172" passes, while a string holding
            // a NUL or any non-ASCII letter fails.
            if (c < 32 || c > 126)
                return false;
        }

        return true;
    }

}
