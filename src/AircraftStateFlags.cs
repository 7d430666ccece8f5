/*
 * A serializable, per-aircraft store of ATC assignments and phase flags, grouped for the Unity
 * inspector by the Header attributes. Other code reads and writes its fields directly. -1, empty
 * strings and null mean "not assigned", and the Has* properties turn those into booleans. The
 * reset methods clear groups of flags at phase changes and call each other in a chain:
 * ClearVFRForFrequencyChange calls ResetForVFRGroundArrival, which calls ResetVFRState, which
 * calls ResetCircuitHoldState. ReturnFlightState builds one FlightState from these flags plus the
 * aircraft's ground and parked status, so whatever a reset leaves set decides the phase reported
 * next.
 */
using System.Collections.Concurrent;
using System;
using UnityEngine;
using Unity.Mathematics;
using AICommunicationSystem.VFR;


[System.Serializable]
public class AircraftStateFlags
{
    /// <summary>
    /// Departure category that SetIfrType picks from the plan's SID: no SID, a vectors SID, or one
    /// of four RNAV cases. The RNAV cases are every pairing of whether the SID has a top altitude
    /// and whether it has altitude restrictions.
    /// </summary>
    public enum IfrType
    {
        NoSid,
        VectorsSid,
        RNavHasTopAltAndHasRestrictions,
        RNavNoTopAltAndHasRestrictions,
        RNavNoTopAltAndNoRestrictions,
        RNavHasTopAltAndNoRestrictions,
    }

    /// <summary>
    /// Phase returned by ReturnFlightState. The members run from gate to shutdown, but the method
    /// picks a member by testing flags, not by comparing enum positions.
    /// </summary>
    public enum FlightState
    {
        AtGate,
        Pushback,
        TaxiOut,
        Takeoff,
        Climb,
        Cruise,
        Descent,
        Approach,
        Landing,
        TaxiIn,
        Shutdown,
    }

    [Header("Assignments")]
    public int assignedAltitude = -1;
    public int assignedSpeed = -1;
    public string assignedSquawk = string.Empty;

    public string assignedRunway = string.Empty;
    public string vfrCircuitRunway = string.Empty;
    public bool assignedExtendedThreshold = true;
    public string clearedDirectWaypointId = string.Empty;
    /// <summary>
    /// Both top-of-descent waypoint markers start at Waypoint.invalidWaypoint, not null.
    /// </summary>
    public Waypoint todAfterWaypoint = Waypoint.invalidWaypoint;
    public Waypoint todBeforeWaypoint = Waypoint.invalidWaypoint;
    public bool gateAssignmentComplete = false;
    public GateDetails assignedGate = null;
    public CommDetails assignedCenter = null;
    /// <summary>
    /// This field has no initializer and the constructor does not set it, so it starts null;
    /// runwayTakeoffPos, by contrast, is built in the constructor.
    /// </summary>
    public WorldPosition takeoffWorldPos;
    public string gateDoesNotExist = string.Empty;
    public string clearedDescentWaypointId = string.Empty;

    // Speed
    public int instructionOnSpeed = -1;

    // Descent
    public float leavingStarInstructionTime = -1;

    // Settings
    public int lastSpokenAltitude = -1;
    public int lastSpokenSpeed = -1;
    public string lastSpokenAltimeter = string.Empty;
    /// <summary>
    /// Spoken and assigned values both start at -1, so a new instance reports true here. Once
    /// assignedAltitude becomes 5000 this reports false until lastSpokenAltitude is also set to
    /// 5000.
    /// </summary>
    public bool LastSpokenAltSame { get { return lastSpokenAltitude == assignedAltitude; } }
    public bool LastSpokenSpeedSame { get { return lastSpokenSpeed == assignedSpeed; } }
    public bool HasAssignedSquawk { get { return !string.IsNullOrEmpty(assignedSquawk); } }
    public bool HasAssignedRunway { get { return !string.IsNullOrEmpty(assignedRunway); } }
    /// <summary>
    /// Both -1 and 0 count as no assignment, so an altitude assigned as 0 reads as unassigned.
    /// </summary>
    public bool HasAssignedAlt { get { return assignedAltitude != -1 && assignedAltitude != 0; } }
    public bool HasAssignedSpeed { get { return assignedSpeed != -1 && assignedSpeed != 0; } }

    /// <summary>
    /// With useChineseMetric set, feet and heading go to AltitudeUtilities.SnapToChineseLevel and
    /// its result is stored. Otherwise feet is stored unchanged and heading is ignored. The default
    /// heading of -1 is passed through as is.
    /// </summary>
    public void SetAssignedAltitude(int feet, bool useChineseMetric, float heading = -1)
    {
        assignedAltitude = useChineseMetric ? AltitudeUtilities.SnapToChineseLevel(feet, heading) : feet;
    }

    [Header("Descent")]
    public bool waitingCallReadyDescent = false;
    public bool hasDescentInstruction = false;
    public bool hasApproachInstruction = false;
    public bool hasEnteredStar = false;
    public bool forceExpectStar = false;
    public bool descentWaypointSeen = false;

    [Header("TOD")]
    public int distanceToTod = -1;
    public GateDetails unapplicableGate;
    public bool realWorldGate;
    public AICommunicationSystem.ControllerAI previousCenterController;
    public AICommunicationSystem.ControllerAI priorPreviousCenterController;

    [Header("Vectoring")]
    public bool wasInVectorInstruction = false;
    public VectorInstructions.VectorInstruction currentVectorInstruction;
    public VectorInstructions.VectorInstruction lastVectorInstruction;
    public VectorInstructions.VectorInstruction customVectorInstruction;
    public bool hasEnteredVectorBetweenLegs = false;
    public bool hasEnteredManualTurnLeg = false;

    [Header("Saftey Flags")]
    public bool safteyPathNotStartedAtCruise = false;
    public bool safteyLoadedDescent = false;
    public bool safteyLoadedApproach = false;

    [Header("Speed")]
    public bool hasEnteredSpeedRestriction = false;
    public bool sequencerSpeedActive = false;

    // Plan Phase Flags
    [Header("Flight Type")]
    public bool isIfr = false;
    public bool isVfr = false;
    public IfrType ifrType;

    [Header("Flight State")]
    public bool hasFlightPlan = false;
    public bool hasIfrClearance = false;
    public bool hasChangedDescent = false;
    public bool finalDescentPathComplete = false;

    // Clearance Phase Flags
    [Header("Clearance Flags")]
    public bool stateNewRunwayInIfrClearance = false;

    // Ground Phase Flags
    [Header("Ground Flags")]
    public bool pushbackHalt = false;
    public bool waitingPushbackClearance = false;
    public bool hasPushbackClearance = false;
    public bool taxiHoldShort = false;
    public bool hasTaxiInstructions = false;
    public bool wrongfulPushbackWarning = false;

    // Calculations
    public bool isWaitingRunwayCrossing = false;
    public float waitingRunwayCrossingTime = 0.0f;
    public Pathing.TaxiPoint finalTaxiPoint = null;

    // Tower Phase Flags
    [Header("Tower Departure Flags")]
    public bool holdShortRunwayInstruction = false;
    public bool holdShortRunwayBacktrackInstruction = false;
    public bool lineupAndWaitInstruction = false;
    public bool isReadyForDeparture = false;
    public bool isInDepartureQueue = false;
    public bool hasTakeoffClearance = false;
    public bool wrongfulTakeoffWarning = false;
    public bool squawkReminder = false;
    public bool transponderOffReminder = false;
    public bool readyForRadarContact = false;
    public bool givenRadarContact = false;
    public bool isBacktrackDeparture = false;
    public bool hasBacktrackInstruction = false;
    public bool noDelayTakeoff = false;
    /// <summary>
    /// No reset method in this class touches this count, so it keeps its value across
    /// ResetForLandedTaxi and the VFR resets.
    /// </summary>
    public int turnaroundCount = 0;

    [Header("Tower Arrival Flags")]
    public bool hasSpokenContinue = false;
    public bool isLandingPhase = false;
    public bool hasLandingClearance = false;
    public bool hasLanded = false;
    public bool delayedForVfrCircuit = false;

    // Go Around Phase Flags
    [Header("Go Around Flags")]
    public bool isGoingAround = false;
    public bool wasGoingAround = false;
    public bool isGoingAroundFromVisual = false;
    public bool isAssignedGoAroundPath = false;
    public bool hasGoAroundPassedAirport = false;

    // Tracon Phase Flags
    [Header("Approach Flags")]
    public bool traconHandlesApproach = false;
    public bool isOnApproach = false;
    public bool isClearedIaf = false;
    public bool isClearedIf = false;
    public bool calledEstablished = false;
    public bool refreshedOnHoldForRelease = false;
    public bool hasApproachChanged = false;
    public bool hasDescentApproachTransition = false;

    // Center Phase Flags
    public bool waitingCallFieldInSight = false;
    public bool calledFieldInSight = false;

    [Header("Center Flags")]
    public bool centerRadarContact = false;
    public bool centerAcknowledgeGoAround = false;
    public bool hasReachedCruise = false;

    [Header("Direct to Airport Flags")]
    public bool isInClearedDirectToAirportSegment = false;

    // Software
    [Header("Spoken Flags")]
    public bool hasSpokenRadarContact = false;
    public bool hasSpokenVectorsForApproach = false;
    public bool hasSpokenVectorsAirport = false;
    public bool hasSpokenOffCourse = false;
    public bool hasSpokenClearedLocalizer = false;
    public bool hasSpokenLeavingStar = false;
    public bool needsSpeakLeavingStar = false;
    public bool hasSpokenExpectStar = false;
    public bool hasSpokenClearedStar = false;
    public bool hasSpokenDescendViaStar = false;
    public bool hasCalledDirectToAirport = false;

    // Traffic -------------------------------------------------------------------

    [Header("AI Traffic Flags")]
    public bool trafficCommunicationStarted = false;    // Set when this aircraft has been communicated with
    public bool trafficCommunicationComplete = false;
    public bool handedOffTower = false;
    public bool handedOffTracon = false;
    public bool handedOffCenter = false;

    // Requests
    public bool ifrClearanceRequestSubmitted = false;  
    public bool takeoffRequestSubmitted = false;
    public bool taxiToRunwayRequestSubmitted = false;
    public bool taxiToGateRequestSubmitted = false;
    public bool pushbackRequestSubmitted = false;

    // Runway Flags
    public bool isWaitingRunwayHoldShort = false;
    public bool blockedRunwayOnLanding = false;
    public bool clearOfRunwayLanding = false;
    public bool enteredGoAroundState = false;
    public Pathing.RunwayPath runwayHoldShort = null;    // Runway hold short that was cleared in the instruction
    public bool isWaitingRunwayThreshold = false;
    public Pathing.RunwayPath runwayThreshold = null;    // Runway that was cleared in the takeoff instruction
    public WorldPosition runwayTakeoffPos;
    public Frequency lastAnnouncedFrequency = Frequency.None;
    public bool destroyAtRunwayTurnoff = false;
    public bool hasNoTaxiPath = false;
    public WorldPosition turnoffProjectionPointTraffic = null;

    [Header("AI Traffic Takeoff Pitch")]
    public float takeoffPitchTimer = 0.0f;
    public bool startedTakeoffPitch = false;
    public bool isTakeoffPitchComplete = false;

    [Header("AI Traffic Landing Flare")]
    public float flareTimer = 0.0f;
    public bool startedFlare = false;
    public bool isFlareComplete = false;

    [Space]
    // Use this to stop arcraft creep when waiting
    public bool hasRoomToEnterHoldShortRunway = false;  // Does the aircraft have the runway pos lerping into the runway
    public bool isWaitingForTaxiAircraft = false;       // Set when AI is waiting for taxi aircraft to clear
    public Aircraft holdingForTaxiAircraft = null;     // The aircraft we are waiting on
    public float waitingForTaxiAircraftTime = 0.0f;     // How long does this aircraft need to wait before the front aircraft has cleared?
    public bool hasIssuedBlockedTaxiWarning = false;    // Has this aircraft issued a warning that it is waiting due to traffic in front/ Set when the player has not handled the taxi instructions.
    public bool blockSpeedInstructions = false;
    public bool splineRegnerating = false;              // Is this aircraft waiting for the spline to regenerate in close proxumity
    public bool forceSplineRegeneration = false;              
    public bool isToldToHoldTaxiPosition = false;
    public bool isWaitingForTaxiBlocker = false;
    public string waitingForBlockerAircraft = string.Empty;  // Used to track who we are waiting on for rehold messages


    [Header("AI Traffic Debugging")]
    public bool skipPushback = false;
    public string debugHoldReason = string.Empty;

    // ── Intersection Departure ───────────────────────────────────────────────────

    [Header("Intersection Departure")]
    public bool isIntersectionDeparture = false;
    public string intersectionTaxiwayIcao = string.Empty;
    public int intersectionToraFeet = 0;

    // ── VFR ─────────────────────────────────────────────────────────────────────

    [Header("VFR")]
    public bool hasVFRClearance = false;
    public bool hasStartupClearance = false;
    public bool lookingForVFRCircuits = false;
    public bool lookingForVFRDeparture = false;
    public bool isOverheadJoin = false;
    public bool hasReportedOverhead = false;
    public bool hasReportedDeadside = false;
    public bool hasReportedCircuitIntentions = false;
    public bool showCircuitIntentionSubMenu = false;
    public bool showStartupIntentionSubMenu = false;
    public bool showTaxiIntentionSubMenu = false;
    public bool showIntersectionIntentionSubMenu = false;
    public bool showArrivalIntentionSubMenu = false;
    public bool showChangeIntentionSubMenu = false;
    public bool showJoinIntentionSubMenu = false;
    public bool showRunwayChangeSubMenu = false;
    /// <summary>
    /// requestedRunwayChange and overrideCircuitDirection use null, not an empty string, as their
    /// unset value, and ResetVFRState sets both back to null.
    /// </summary>
    public string requestedRunwayChange = null;
    public string requestedIntersectionIcao = string.Empty;
    public bool hasReportedFinal = false;
    public bool vfrHasReportFinalInstruction = false;
    public bool hasReceivedRunwayInfo = false;
    public bool hasReceivedQNH = false;
    public CircuitLeg lastKnownCircuitLeg = CircuitLeg.None;
    public string overrideCircuitDirection = null;
    /// <summary>
    /// When true, ResetForCircuitReEntry treats overrideCircuitDirection as coming from the
    /// overhead join and clears both fields. When false, the override survives re-entry.
    /// </summary>
    public bool joinDirectionFlipped = false;

    // VFR Circuit Hold
    [Header("VFR Circuit Hold")]
    public bool isExtendingDownwind = false;
    public bool isOrbiting = false;
    public bool hasCircuitHoldInstruction = false;
    public bool orbitAwaitingLegDeparture = false;
    public bool isVfrGoAround = false;
    public bool vfrSequencedAheadOfIfr = false;
    public bool awaitingTrafficInSightReport = false;
    public bool sequencedAwaitingClearance = false;
    public bool atcRequestedReportDownwind = false;

    // VFR Landing Intention
    public enum VFRLandingIntention
    {
        None,
        TouchAndGo,
        LowApproach,
        FullStopLanding,
        StopAndGo,
        TheOption,
    }

    /// <summary>
    /// The current intention drives both text properties below. ResetVFRState clears only
    /// lastVfrLandingIntention. ResetForCircuitReEntry and ResetForVFRGroundArrival clear only the
    /// current one.
    /// </summary>
    public VFRLandingIntention vfrLandingIntention = VFRLandingIntention.None;
    public VFRLandingIntention lastVfrLandingIntention = VFRLandingIntention.None;

    /// <summary>
    /// Display label for the current intention. None gives the word "None", and any value outside
    /// the enum gives "Unknown".
    /// </summary>
    public string vfrLandingIntentionText
    {
        get
        {
            switch (vfrLandingIntention)
            {
                case VFRLandingIntention.None:              return "None";
                case VFRLandingIntention.TouchAndGo:        return "Touch and Go";
                case VFRLandingIntention.LowApproach:       return "Low Approach";
                case VFRLandingIntention.FullStopLanding:   return "Full Stop Landing";
                case VFRLandingIntention.StopAndGo:         return "Stop and Go";
                case VFRLandingIntention.TheOption:         return "The Option";
                default:                                    return "Unknown";
            }
        }
    }

    /// <summary>
    /// Phrase used in clearance wording. FullStopLanding, None and any unlisted value all give "to
    /// land", so with no stated intention the text reads as a full-stop landing.
    /// </summary>
    public string vfrLandingClearanceText
    {
        get
        {
            switch (vfrLandingIntention)
            {
                case VFRLandingIntention.TouchAndGo:        return "touch and go";
                case VFRLandingIntention.LowApproach:       return "low approach";
                case VFRLandingIntention.FullStopLanding:   return "to land";
                case VFRLandingIntention.StopAndGo:         return "stop and go";
                case VFRLandingIntention.TheOption:         return "for the option";
                default:                                    return "to land";
            }
        }
    }

    /// <summary>
    /// Only runwayTakeoffPos is built here, at the zero vector with the given PlayerData; every
    /// other field keeps its declared initializer.
    /// </summary>
    public AircraftStateFlags(PlayerData playerData)
    {
        runwayTakeoffPos = new WorldPosition(Vector3.zero, playerData);
    }

    // ── Go-around state ─────────────────────────────────────────────────────────

    public void SetToGoAroundState()
    {
        // Sets both isGoingAround and wasGoingAround. ResetGoAroundState later clears only
        // isGoingAround, so wasGoingAround stays set until ResetForLandedTaxi. The landing, IAF,
        // IF, established and field-in-sight flags are dropped. hasSpokenVectorsForApproach is set
        // to true here rather than cleared.
        isGoingAround = true;
        wasGoingAround = true;
        hasLandingClearance = false;
        waitingCallFieldInSight = false;
        calledFieldInSight = false;
        calledEstablished = false;
        isClearedIaf = false;
        isClearedIf = false;
        hasDescentApproachTransition = false;
        currentVectorInstruction.ResetGaveLocalizerVector();
        hasSpokenVectorsForApproach = true;
        hasGoAroundPassedAirport = false;
        centerAcknowledgeGoAround = false;
        hasSpokenClearedLocalizer = false;  // Clear so ProcessCenterApproachControl can issue resume approach
    }

    /// <summary>
    /// Ends the active go-around along with its path and blocked-runway flags. It leaves
    /// wasGoingAround, and the approach flags that SetToGoAroundState cleared, as they are.
    /// </summary>
    public void ResetGoAroundState()
    {
        blockedRunwayOnLanding = false;
        isAssignedGoAroundPath = false;
        isGoingAround = false;
        enteredGoAroundState = false;
    }

    /// <summary>
    /// Clears departure, request, handoff, spoken-phrase, takeoff-pitch and taxi-wait flags for an
    /// aircraft taxiing in after landing. It does not touch isLandingPhase, hasLanded,
    /// hasTaxiInstructions, taxiToGateRequestSubmitted or any assignment.
    /// </summary>
    public void ResetForLandedTaxi()
    {
        holdShortRunwayInstruction = false;
        holdShortRunwayBacktrackInstruction = false;
        lineupAndWaitInstruction = false;
        isReadyForDeparture = false;
        isInDepartureQueue = false;
        hasTakeoffClearance = false;
        wrongfulTakeoffWarning = false;
        squawkReminder = false;
        transponderOffReminder = false;
        readyForRadarContact = false;
        givenRadarContact = false;
        isBacktrackDeparture = false;
        hasBacktrackInstruction = false;
        noDelayTakeoff = false;
        wasGoingAround = false;
        pushbackHalt = false;
        waitingPushbackClearance = false;
        hasPushbackClearance = false;
        wrongfulPushbackWarning = false;
        ifrClearanceRequestSubmitted = false;
        takeoffRequestSubmitted = false;
        taxiToRunwayRequestSubmitted = false;
        pushbackRequestSubmitted = false;
        handedOffTower = false;
        handedOffTracon = false;
        handedOffCenter = false;
        hasSpokenRadarContact = false;
        hasSpokenVectorsForApproach = false;
        hasSpokenVectorsAirport = false;
        hasSpokenOffCourse = false;
        hasSpokenClearedLocalizer = false;
        hasSpokenLeavingStar = false;
        // The leaving-STAR instruction time goes back to -1, its unset value, along with the
        // leaving-STAR spoken flags.
        leavingStarInstructionTime = -1;
        needsSpeakLeavingStar = false;
        hasSpokenExpectStar = false;
        hasSpokenClearedStar = false;
        hasSpokenDescendViaStar = false;
        hasCalledDirectToAirport = false;
        // Spoken altitude and speed go back to -1, so LastSpokenAltSame and LastSpokenSpeedSame
        // again compare -1 with whatever is still assigned.
        lastSpokenAltitude = -1;
        lastSpokenSpeed = -1;
        lastSpokenAltimeter = string.Empty;
        trafficCommunicationStarted = false;
        trafficCommunicationComplete = false;
        takeoffPitchTimer = 0.0f;
        startedTakeoffPitch = false;
        isTakeoffPitchComplete = false;
        // This is set true, not false. Every branch of ReturnFlightState from Cruise to Pushback
        // needs it false, and Descent and the landing branches come first, so AtGate is not
        // reached either. After this reset the result can only be Shutdown, TaxiIn, Landing,
        // Approach or Descent.
        hasDescentInstruction = true;
        hasDescentApproachTransition = false;
        sequencerSpeedActive = false;
        finalTaxiPoint = null;
        isWaitingRunwayHoldShort = false;
        runwayHoldShort = null;
        isWaitingRunwayThreshold = false;
        runwayThreshold = null;
        isWaitingForTaxiAircraft = false;
        holdingForTaxiAircraft = null;
        waitingForTaxiAircraftTime = 0.0f;
        hasIssuedBlockedTaxiWarning = false;
        isToldToHoldTaxiPosition = false;
        debugHoldReason = string.Empty;
    }

    // ── IFR type (set once at plan activation) ───────────────────────────────────────

    public void SetIfrType(FlightPlan plan)
    {
        // planHasSid is tested first, so assignedSid is read only when the plan has one, and a
        // vectors SID is classified before any altitude test. Example: an RNAV SID with a top
        // altitude and no restrictions reaches the third else-if and becomes
        // RNavHasTopAltAndNoRestrictions. One with neither falls to the final else.
        if (plan.planHasSid == false)
        {
            ifrType = IfrType.NoSid;
        }
        else if (plan.assignedSid.Type == ProcedureRoute.ProcedureType.Vectors)
        {
            ifrType = IfrType.VectorsSid;
        }
        else if (plan.assignedSid.HasTopAltitude == true && plan.assignedSid.HasAltitudeRestrictions == true)
        {
            ifrType = IfrType.RNavHasTopAltAndHasRestrictions;
        }
        else if (plan.assignedSid.HasTopAltitude == false && plan.assignedSid.HasAltitudeRestrictions == true)
        {
            ifrType = IfrType.RNavNoTopAltAndHasRestrictions;
        }
        else if (plan.assignedSid.HasTopAltitude == true && plan.assignedSid.HasAltitudeRestrictions == false)
        {
            ifrType = IfrType.RNavHasTopAltAndNoRestrictions;
        }
        else
        {
            ifrType = IfrType.RNavNoTopAltAndNoRestrictions;
        }
    }


    // ── VFR ─────────────────────────────────────────────────────────────────────

    public void SetHasIFRClearance(bool cleared)
    {
        hasIfrClearance = cleared;
    }

    // VFR Departure

    public void SetHasVFRStartupClearance(bool cleared)
    {
        hasStartupClearance = cleared;
    }

    public void SetHasVFRClearance(bool cleared)
    {
        hasVFRClearance = cleared;
    }

    public void SetLookingForVFRCircuits(bool cleared)
    {
        lookingForVFRCircuits = cleared;
    }

    public void SetLookingForVFRDeparture(bool cleared)
    {
        lookingForVFRDeparture = cleared;
    }

    public void SetVFRCircuitActive(string circuitRunwayId)
    {
        // Grants VFR clearance together with circuit mode and the runway. lookingForVFRDeparture
        // is not cleared here, so an earlier departure mode stays set unless a reset ran first.
        Debug.Log($"[VFR - Debug] SetVFRCircuitActive: runway={circuitRunwayId}");
        hasVFRClearance = true;
        lookingForVFRCircuits = true;
        vfrCircuitRunway = circuitRunwayId;
    }

    public void SetVFRDepartureActive()
    {
        // Sets clearance and departure mode only; vfrCircuitRunway and lookingForVFRCircuits are
        // left as they were.
        Debug.Log("[VFR - Debug] SetVFRDepartureActive");
        hasVFRClearance = true;
        lookingForVFRDeparture = true;
    }

    /// <summary>Called when the player changes frequency — VFR aircraft must stop
    /// broadcasting positions and leave the sim. They'll be handed off by VFR tower
    /// when back in range.</summary>
    public void ClearVFRForFrequencyChange()
    {
        Debug.Log("[VFR - Debug] ClearVFRForFrequencyChange");
        // removeClearance: true makes the chained ResetVFRState drop hasVFRClearance too. The
        // three lines after the call clear landing and VFR go-around flags that the ground-arrival
        // reset leaves alone.
        ResetForVFRGroundArrival(removeClearance: true);
        isLandingPhase = false;
        hasLanded = false;
        isVfrGoAround = false;
    }

    /// <summary>Resets circuit hold state (downwind extension / orbit).</summary>
    public void ResetCircuitHoldState()
    {
        // The log reads three hold flags before they are cleared, so it must stay ahead of the
        // assignments. Called from ResetVFRState and ResetForCircuitReEntry, this also clears the
        // sequencing, traffic-in-sight and report-final flags.
        Debug.Log($"[VFR - Debug] ResetCircuitHoldState (was extending={isExtendingDownwind}, orbiting={isOrbiting}, holdInst={hasCircuitHoldInstruction})");
        isExtendingDownwind = false;
        isOrbiting = false;
        hasCircuitHoldInstruction = false;
        orbitAwaitingLegDeparture = false;
        vfrSequencedAheadOfIfr = false;
        awaitingTrafficInSightReport = false;
        sequencedAwaitingClearance = false;
        vfrHasReportFinalInstruction = false;
    }

    /// <summary>Resets flags that accumulate on an in-flight VFR aircraft so it can re-enter the circuit
    /// from downwind. Preserves vfrCircuitRunway, overrideCircuitDirection, isOverheadJoin.</summary>
    public void ResetForCircuitReEntry()
    {
        // Unlike ResetVFRState, this keeps hasVFRClearance, lookingForVFRCircuits,
        // lastKnownCircuitLeg and lastVfrLandingIntention. The aircraft therefore stays in circuit
        // mode while its landing, intention and reporting flags start over.
        Debug.Log($"[VFR - Debug] ResetForCircuitReEntry (landingIntention={vfrLandingIntention}, hadLandingClearance={hasLandingClearance})");
        // Landing state
        isLandingPhase = false;
        hasLanded = false;
        hasLandingClearance = false;
        blockedRunwayOnLanding = false;

        // Taxi state — prevent HandleVfrTaxiOut/HandleVfrArrivalsTaxiIn from firing
        hasTaxiInstructions = false;

        // Landing intention
        vfrLandingIntention = VFRLandingIntention.None;
        hasReportedCircuitIntentions = false;
        showCircuitIntentionSubMenu = false;
        showChangeIntentionSubMenu = false;

        // Approach reporting
        hasReportedFinal = false;
        atcRequestedReportDownwind = false;

        // Join-overhead direction flip — don't persist for circuit re-entry
        if (joinDirectionFlipped)
        {
            overrideCircuitDirection = null;
            joinDirectionFlipped = false;
        }

        // Intersection / circuit hold
        ResetIntersectionDepartureState();
        ResetCircuitHoldState();
    }

    /// <summary>Resets operational VFR flags when transitioning from ground phase to arrival,
    /// so the aircraft doesn't inherit stale state from a previous departure/arrival cycle.</summary>
    public void ResetForVFRGroundArrival(bool removeClearance = false)
    {
        // Runs the full VFR reset first. It then clears the startup, taxi, landing, takeoff and
        // departure-readiness flags and the current landing intention, none of which ResetVFRState
        // touches. With removeClearance false, hasVFRClearance survives while the rest of the VFR
        // cycle is wiped.
        Debug.Log($"[VFR - Debug] ResetForVFRGroundArrival (removeClearance={removeClearance})");
        ResetVFRState(removeClearance);
        hasStartupClearance = false;
        hasTaxiInstructions = false;
        hasLandingClearance = false;
        blockedRunwayOnLanding = false;
        vfrLandingIntention = VFRLandingIntention.None;
        hasTakeoffClearance = false;
        isReadyForDeparture = false;
        ResetIntersectionDepartureState();
    }

    /// <summary>Resets all VFR operational state, including vfrCircuitRunway and overrideCircuitDirection.</summary>
    public void ResetVFRState(bool removeClearance = false)
    {
        // Clears every sub-menu flag, report flag, the circuit leg, the circuit runway and the
        // direction override, then the hold state. vfrLandingIntention and hasStartupClearance are
        // not cleared here; ResetForVFRGroundArrival clears them itself.
        Debug.Log($"[VFR - Debug] ResetVFRState (removeClearance={removeClearance}, wasCircuits={lookingForVFRCircuits}, wasDeparture={lookingForVFRDeparture}, leg={lastKnownCircuitLeg})");
        lookingForVFRCircuits = false;
        lookingForVFRDeparture = false;
        hasReportedCircuitIntentions = false;
        showCircuitIntentionSubMenu = false;
        showStartupIntentionSubMenu = false;
        showTaxiIntentionSubMenu = false;
        showIntersectionIntentionSubMenu = false;
        showArrivalIntentionSubMenu = false;
        showChangeIntentionSubMenu = false;
        showJoinIntentionSubMenu = false;
        showRunwayChangeSubMenu = false;
        requestedRunwayChange = null;
        lastVfrLandingIntention = VFRLandingIntention.None;
        hasReportedFinal = false;
        vfrHasReportFinalInstruction = false;
        isOverheadJoin = false;
        hasReportedOverhead = false;
        hasReportedDeadside = false;
        hasReceivedRunwayInfo = false;
        hasReceivedQNH = false;
        lastKnownCircuitLeg = CircuitLeg.None;
        vfrCircuitRunway = string.Empty;
        overrideCircuitDirection = null;
        joinDirectionFlipped = false;
        ResetCircuitHoldState();
        // Clearance is the only field controlled by this flag. With the default false, the
        // aircraft stays cleared while its operational VFR state is wiped.
        if (removeClearance)
        {
            hasVFRClearance = false;
        }
    }

    /// <summary>
    /// Zero feet and empty strings are the unset values. Both ResetForCircuitReEntry and
    /// ResetForVFRGroundArrival call this.
    /// </summary>
    public void ResetIntersectionDepartureState()
    {
        isIntersectionDeparture = false;
        intersectionTaxiwayIcao = string.Empty;
        intersectionToraFeet = 0;
        requestedIntersectionIcao = string.Empty;
    }

    // ── Flight-state enum ────────────────────────────────────────────────────────

    public FlightState ReturnFlightState(AircraftData aircraftData)
    {
        // Checks run top to bottom and the first match wins, so their order sets precedence.
        // Parked beats everything, then come the three landing-phase states, then Descent, then
        // the departure-side states, which all need hasDescentInstruction false.
        bool isOnGround = aircraftData.IsOnGround;
        if (aircraftData.IsParked)
        {
            return FlightState.Shutdown;
        }
        else if (isLandingPhase && hasLanded && hasTaxiInstructions)
        {
            // TaxiIn needs hasTaxiInstructions on top of the Landing conditions, so it has to be
            // tested before Landing or it would never be returned.
            return FlightState.TaxiIn;
        }
        else if (isLandingPhase && hasLanded)
        {
            return FlightState.Landing;
        }
        else if (isLandingPhase && !hasLanded)
        {
            return FlightState.Approach;
        }
        else if (hasDescentInstruction && !isLandingPhase)
        {
            return FlightState.Descent;
        }
        else if (!hasDescentInstruction && hasReachedCruise)
        {
            // Cruise is tested before Climb, so once hasReachedCruise is set an airborne aircraft
            // reports Cruise even while hasTakeoffClearance is still true.
            return FlightState.Cruise;
        }
        else if (!hasDescentInstruction && hasTakeoffClearance == true && !isOnGround)
        {
            return FlightState.Climb;
        }
        else if (!hasDescentInstruction && hasTakeoffClearance == true && isOnGround)
        {
            // isOnGround is all that separates Takeoff from Climb. With takeoff clearance, a
            // grounded aircraft gives Takeoff and the same flags airborne give Climb.
            return FlightState.Takeoff;
        }
        else if (!hasDescentInstruction && hasTaxiInstructions == true && hasTakeoffClearance == false && isOnGround)
        {
            return FlightState.TaxiOut;
        }
        else if (!hasDescentInstruction && hasTaxiInstructions == false && hasPushbackClearance == true && isOnGround)
        {
            // Pushback needs taxi instructions to be absent, so receiving them moves the state to
            // TaxiOut even though hasPushbackClearance stays true.
            return FlightState.Pushback;
        }

        // Reached when nothing matched: for example, a grounded aircraft with no taxi or pushback
        // clearance, or an airborne one with no descent, cruise or takeoff flag.
        return FlightState.AtGate;
    }
}
