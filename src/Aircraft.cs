/*
 * Holds one aircraft's runtime state in the scene and builds most of it lazily. World position,
 * data, state flags (with three separate vector instructions) and wind estimator are created on
 * first read, so ResetAircraftState can drop the flags and the next read starts fresh. Update
 * feeds the wind estimator and advances an airborne IFR flight along its path. SetControllerAI
 * moves the registration from the old controller to the new one, and Remove undoes the controller,
 * airport, gate and simulator links before destroying the object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Splines;
using VectorInstructions;

/// <summary>
/// An aircraft in the world, player or AI traffic: its data, flight plan, active path, state
/// flags and the controller it is tuned to.
/// </summary>
public class Aircraft : MonoBehaviour
{
    public enum AircraftBackgroundType
    {
        /// <summary>
        /// ReturnBackgroundSfxType only ever picks LightProp or Jet; TurboProp is not chosen in
        /// this class.
        /// </summary>
        LightProp,
        TurboProp,
        Jet
    }

    [SerializeField] protected CommonData commonData;
    /// <summary>
    /// When assigned, ScaleDebugModelToAircraftLength scales this model to the aircraft's length.
    /// </summary>
    [SerializeField] protected GameObject debugModel;
    [SerializeField] protected bool drawLivePath;
    [SerializeField] protected bool drawTod;

    private WorldPosition worldPosition;
    private AircraftData aircraftData;
    private AircraftStateFlags aircraftStateFlags;
    private WindEstimator windEstimator;
    /// <summary>
    /// Grows with each AddDebugIssuedVectorInstruction call; ResetAircraftState does not clear it.
    /// </summary>
    private readonly List<VectorInstructionIssued> debugIssuedVectorInstructions = new List<VectorInstructionIssued>();

    public CommonData CommonData => commonData;
    /// <summary>
    /// True for a PlayerAircraft or any subclass of it.
    /// </summary>
    public bool IsPlayer => this is PlayerAircraft;
    public FlightPlan FlightPlan { get; private set; } = new FlightPlan();
    public WaypointPath WaypointPath { get; private set; } = new WaypointPath();
    public AircraftPerformance.AircraftPerformanceData AircraftPerformanceData { get; private set; }
    /// <summary>
    /// Starts as an empty readback, but ResetAircraftState sets it to null, so readers after a
    /// reset must handle null.
    /// </summary>
    public TaxiReadback TaxiReadback { get; private set; } = new TaxiReadback();
    /// <summary>
    /// Vector3.zero until SetValidatedRunwayEntryPoint is called, and again after a reset.
    /// </summary>
    public Vector3 ValidatedRunwayEntryPoint { get; private set; }
    public AircraftVectorInstructionData VectorInstructionData { get; private set; } = new AircraftVectorInstructionData();
    [field: SerializeField] public TrafficAI.TrafficLogicController AILogicController { get; private set; }
    public bool HasLogicController => AILogicController != null;
    public SplineContainerPool SplinePool { get; private set; }
    public AICommunicationSystem.ControllerAI TunedControllerAI { get; set; }
    /// <summary>
    /// Rolled afresh by every ReturnCharacter call.
    /// </summary>
    public int CharacterLocalIndex { get; private set; }
    public bool SpeaksTree { get; protected set; }
    /// <summary>
    /// Invalid until SetMidPointPosition gives a coordinate.
    /// </summary>
    public WorldCoordinate MidPointPosition { get; private set; } = WorldCoordinate.invalidCoord;
    /// <summary>
    /// Each runway id appears once, through AddRunwayClearanceIssued, and the list is emptied on
    /// reset.
    /// </summary>
    public List<string> RunwayIdCrossingsIssued { get; } = new List<string>();

    // The local world is anchored at the player's coordinate.
    public WorldCoordinate AnchorCoord => commonData.PlayerData.PlayerWorldCoord;

    public virtual WorldPosition WorldPosition
    {
        // Starts at WorldCoordinate.invalidCoord until something else moves it.
        get { return worldPosition ??= new WorldPosition(WorldCoordinate.invalidCoord, commonData.PlayerData); }
    }

    public virtual AircraftData AircraftData
    {
        get { return aircraftData ??= new AircraftData(); }
    }

    public AircraftStateFlags AircraftStateFlags
    {
        get
        {
            // Null only before the first read or after ResetAircraftState; either way, a new flags
            // object and three new vector instructions are built here.
            if (aircraftStateFlags == null)
            {
                aircraftStateFlags = new AircraftStateFlags(commonData.PlayerData);
                // The vector in force, the last one spoken, and one worked out for a given leg.
                aircraftStateFlags.currentVectorInstruction = new VectorInstruction(this, commonData.VectorCalculatorParemeters, commonData);
                aircraftStateFlags.lastVectorInstruction = new VectorInstruction(this, commonData.VectorCalculatorParemeters, commonData);
                aircraftStateFlags.customVectorInstruction = new VectorInstruction(this, commonData.VectorCalculatorParemeters, commonData);
            }
            return aircraftStateFlags;
        }
    }

    public WindEstimator WindEstimator
    {
        get { return windEstimator ??= new WindEstimator(commonData.WindEstimatorParameters); }
    }

    // Nose-wheel and tail points along the heading, half the aircraft length from the centre.
    public Vector3 FrontWheelPosition => transform.position + PositionUtilities.ReturnVectorFromHeading(AircraftData.HeadingTrue) * HalfLengthUnits;
    public Vector3 TailPosition => transform.position - PositionUtilities.ReturnVectorFromHeading(AircraftData.HeadingTrue) * HalfLengthUnits;
    /// <summary>
    /// For example, a 30 m aircraft puts each point 15 m, times UnitsPerMeter, from the transform.
    /// </summary>
    private float HalfLengthUnits => AircraftData.AircraftLengthMeters * 0.5f * TransformUtilities.UnitsPerMeter;

    /// <summary>
    /// Scans every airport's instance list, so each read costs one Contains per airport.
    /// </summary>
    public bool HasRegisteredAirport => commonData.AirportData.Airports.Any(a => a.airportInstance != null && a.airportInstance.AircraftAtAirport.Contains(this));

    // Where the planned profile leaves cruise: on the last leg that starts at cruise, 3 nm per
    // 1000 ft before the fix that ends it; else the first fix below cruise or the path's end.
    public WorldPosition TopOfDescent
    {
        get
        {
            // An empty path has no top of descent and yields null; a non-numeric cruise level
            // makes int.Parse throw.
            List<Waypoint> path = FlightPlan.ReturnCompletePath().Waypoints;
            if (path.Count == 0) { return null; }
            int cruise = int.Parse(FlightPlan.planCruiseLevelFeet);
            // Walking back from the second-last waypoint finds the last leg that starts at or
            // above cruise and ends below it. For example, cruise 10000 with the next waypoint at
            // 4000 gives 6000 ft, so the point lies 18 nm back at the stated rate. MoveTowards
            // stops at the upper waypoint if that leg is shorter.
            for (int i = path.Count - 2; i >= 0; i--)
            {
                if (path[i].plannedAlt < cruise || path[i + 1].plannedAlt >= cruise) { continue; }
                Vector3 from = path[i + 1].worldPos.Position;
                Vector3 to = path[i].worldPos.Position;
                float back = TransformUtilities.NauticalMilesToMeters(AltitudeUtilities.ReturnMilesForDescent(cruise - path[i + 1].plannedAlt, 3f));
                return new WorldPosition(Vector3.MoveTowards(from, to, back), commonData.PlayerData);
            }
            // Zero-altitude waypoints are not counted as below cruise. The last waypoint is used
            // only when the match has no worldPos.
            Waypoint firstBelow = path.Find(w => w.plannedAlt > 0 && w.plannedAlt < cruise);
            return firstBelow.worldPos ?? path[^1].worldPos;
        }
    }

    protected virtual void Start()
    {
    }

    protected virtual void OnEnable()
    {
    }

    protected virtual void OnDisable()
    {
    }

    protected virtual void Update()
    {
        // The estimator is only ticked when wind parameters are assigned, and it uses game time
        // from Time.time.
        if (commonData.WindEstimatorParameters != null)
        {
            WindEstimator.OnTick(AircraftData, WorldPosition.worldCoord, Time.time);
        }
        // An IFR flight moves on along its path as it passes each fix.
        if (AircraftStateFlags.isIfr && !AircraftData.IsOnGround) { WaypointPath.ProgressPath(this, WorldPosition.Position, AircraftData.Altitude, commonData.PlayerData); }
    }

    /// <summary>
    /// The pilot's voice: the airline's voices for a listed airline, else those of the registration's prefix, else the default set.
    /// </summary>
    public virtual ControllerVoices.ControllerCharacter ReturnCharacter()
    {
        ControllerVoices.AirlineCharacterMaster airlines = commonData.AirlineCharacterMaster;
        string airline = FlightPlan.planAirlineIcao;
        // A listed airline uses its own voices. Otherwise the tail-number prefix map is tried, and
        // if it yields null, ReturnCharacterFromCallsign is called with the airline, which may be
        // empty or unlisted.
        ControllerVoices.ControllerCharacter character = !string.IsNullOrEmpty(airline) && airlines.AllAccentSets.ContainsKey(airline)
            ? airlines.ReturnCharacterFromCallsign(airline)
            : commonData.RegistrationPrefixVoiceMap.ReturnCharacterFromTailNumber(AircraftData.TailNumber) ?? airlines.ReturnCharacterFromCallsign(airline);
        // Every call rolls a new local voice index, so calling it again may change the voice.
        SetCharacterLocalIndex(UnityEngine.Random.Range(character.LocalVoiceIndexMinMax.x, character.LocalVoiceIndexMinMax.y));
        return character;
    }

    public void SetCharacterLocalIndex(int index)
    {
        CharacterLocalIndex = index;
    }

    public virtual void SetControllerAI(AICommunicationSystem.ControllerAI controllerAI)
    {
        // Setting the same controller again skips the unregister but still calls RegisterAircraft;
        // passing null unregisters the aircraft and leaves it untuned.
        if (TunedControllerAI && TunedControllerAI != controllerAI)
        {
            TunedControllerAI.UnregisterAircraft(this);
        }
        TunedControllerAI = controllerAI;
        if (controllerAI)
        {
            controllerAI.RegisterAircraft(this);
        }
    }

    // A speed (m/s) a controller asks traffic to keep; 0 flies the planned speeds.
    public float DesiredSpeed { get; private set; }

    public virtual void SetDesiredSpeed(float speed)
    {
        DesiredSpeed = speed;
    }

    public virtual float ReturnSpeedMetersPerSecond()
    {
        // Ground speed in knots, converted to metres per second.
        return AircraftData.GroundSpeedKnots * TransformUtilities.KnotsToMeterPerSecond;
    }

    public virtual float ReturnBaseSpeedMetersPerSecond()
    {
        // With an AI logic controller holding a non-empty flight spline, the spline's speed is
        // used; otherwise ground speed is used.
        return HasLogicController && !AILogicController.FlightSpline.IsEmpty
            ? TrafficAI.FlightController.ReturnSplineSpeed(AILogicController.FlightSpline) : ReturnSpeedMetersPerSecond();
    }

    public virtual float ReturnMinSpeedMetersPerSecond()
    {
        // The landing speed from the performance data, in metres per second.
        return AircraftPerformanceData.landingSpeedKnots * TransformUtilities.KnotsToMeterPerSecond;
    }

    public AircraftBackgroundType ReturnBackgroundSfxType()
    {
        return AircraftPerformanceData.isGA ? AircraftBackgroundType.LightProp : AircraftBackgroundType.Jet;
    }

    public void SetAircraftPerformanceData(AircraftPerformance.AircraftPerformanceData performanceData)
    {
        AircraftPerformanceData = performanceData;
    }

    public void SetTaxiReadback(TaxiReadback taxiReadback)
    {
        TaxiReadback = taxiReadback;
    }

    public void SetValidatedRunwayEntryPoint(Vector3 entryPoint)
    {
        ValidatedRunwayEntryPoint = entryPoint;
    }

    public void AddRunwayClearanceIssued(string runwayId)
    {
        // Adds each runway id once, so repeated clearances for the same runway leave a single
        // entry.
        if (!RunwayIdCrossingsIssued.Contains(runwayId)) { RunwayIdCrossingsIssued.Add(runwayId); }
    }

    public void ResetVectorInstructionData()
    {
        // Replaces the instruction data with a new object rather than clearing the old one.
        VectorInstructionData = new AircraftVectorInstructionData();
    }

    public void AddDebugIssuedVectorInstruction(VectorInstructionIssued instruction)
    {
        debugIssuedVectorInstructions.Add(instruction);
    }

    public void CopyFlightPlan(FlightPlan flightPlan)
    {
        FlightPlan = FlightPlan.CopyProceduresFromFlightPlan(flightPlan, commonData);
    }

    public void SetMidPointPosition(WorldCoordinate coord)
    {
        MidPointPosition = coord;
    }

    public float ReturnMagneticDeclination()
    {
        Airport closest = ReturnClosestAirport();
        // Returns 0 when there is no airport at all, because ReturnClosestAirport then gives null.
        return closest != null ? closest.magneticDeclination : 0f;
    }

    public Airport ReturnClosestAirport()
    {
        WorldCoordinate coord = WorldPosition.worldCoord;
        Airport closest = null;
        // A linear scan with a strict less-than, so on equal distances the earlier airport in the
        // list is kept; an empty list gives null.
        float closestDistance = float.MaxValue;
        foreach (Airport airport in commonData.AirportData.Airports)
        {
            float distance = TransformUtilities.WorldCoordDistanceComparison(coord, airport.WorldCoord);
            if (distance < closestDistance)
            {
                closestDistance = distance;
                closest = airport;
            }
        }
        return closest;
    }

    public Airport ReturnOriginAirport()
    {
        return commonData.AirportData.ReturnAirportByIcao(FlightPlan.planDepartureIcao);
    }

    public Airport ReturnDestinationAirport()
    {
        return commonData.AirportData.ReturnAirportByIcao(FlightPlan.planDestinationIcao);
    }

    /// <summary>
    /// Gives the same result as ReturnDestinationAirport.
    /// </summary>
    public Airport ReturnDestAirport()
    {
        return ReturnDestinationAirport();
    }

    // True bearing from the departure to the destination airport.
    public float ReturnRouteBearing()
    {
        Airport origin = ReturnOriginAirport();
        Airport destination = ReturnDestinationAirport();
        // -1 marks a route with an unknown origin or destination, so callers must check for it
        // before using the bearing.
        if (origin == null || destination == null) { return -1f; }
        return TransformUtilities.WorldCoordBearingBetween(origin.WorldCoord, destination.WorldCoord);
    }

    public float DistanceToDestinationNm()
    {
        Airport destination = ReturnDestinationAirport();
        // With no known destination the distance is float.MaxValue, so it compares as farther than
        // any real distance.
        return destination == null ? float.MaxValue : TransformUtilities.WorldCoordDistanceMilesFloat(WorldPosition.worldCoord, destination.WorldCoord);
    }

    public Airport.ApproachType ReturnApproachType(Airport airport, string runwayId)
    {
        // A forced visual arrival or a selected visual approach overrides what the METAR query
        // would choose; only the first item of that query's result is used.
        if (FlightPlan.forceVisualArrival || (FlightPlan.hasSelectedApproach && FlightPlan.selectedApproach != null && FlightPlan.selectedApproach.isVisual))
        {
            return Airport.ApproachType.Visual;
        }
        return airport.QueryApproachTypeFromMetar(runwayId, commonData).Item1;
    }

    // The track miles of the descent from cruise to the destination, at three miles per thousand feet.
    public float ReturnTodDistance(Phraseology region)
    {
        // For example, cruise 12000 and a destination at 2000 ft give 10000 ft, which is 30 nm at
        // the stated rate; the cruise level must parse as an integer.
        return AltitudeUtilities.ReturnMilesForDescent(int.Parse(FlightPlan.planCruiseLevelFeet) - FlightPlan.planDestinationAirportAltitude, 3f);
    }

    // The aircraft's position projected onto the segment it is flying.
    public WorldCoordinate ReturnAircraftPointAlongPath()
    {
        // Before the path starts or after it completes there is no segment, so the raw position is
        // returned.
        if (!WaypointPath.PathHasStarted || WaypointPath.PathComplete) { return WorldPosition.worldCoord; }
        Vector3 point = TransformUtilities.PointAlongPath(WaypointPath.LastWaypoint.worldPos.Position, WaypointPath.CurrentWaypoint.worldPos.Position, WorldPosition.Position);
        return TransformUtilities.InverseTransformCoord(point, commonData.PlayerData);
    }

    public SplineContainer GetNewSpline()
    {
        // Takes a spline from the pool when traffic was initialised with one; otherwise it creates
        // a new GameObject named after the aircraft plus "_FlightSpline".
        if (SplinePool != null) { return SplinePool.Get(); }
        return new GameObject(name + "_FlightSpline").AddComponent<SplineContainer>();
    }

    public void InitializeTraffic(Transform splineHolder, SplineContainerPool splineContainerPool)
    {
        SplinePool = splineContainerPool;
    }

    // A fresh start for the next leg: new state flags, no path, taxi route, crossings or vectors.
    public void ResetAircraftState()
    {
        // Nulling the flags makes the next AircraftStateFlags read build new ones; TaxiReadback
        // becomes null rather than a new empty readback.
        aircraftStateFlags = null;
        WaypointPath = new WaypointPath();
        TaxiReadback = null;
        ValidatedRunwayEntryPoint = Vector3.zero;
        RunwayIdCrossingsIssued.Clear();
        ResetVectorInstructionData();
        DesiredSpeed = 0f;
    }

    public void ScaleDebugModelToAircraftLength()
    {
        if (debugModel) { debugModel.transform.localScale = Vector3.one * AircraftData.AircraftLengthMeters * TransformUtilities.UnitsPerMeter; }
    }

    public void UnRegisterWithAirport()
    {
        // Unregisters from every airport that has an instance, not only those the aircraft is
        // listed at.
        foreach (Airport airport in commonData.AirportData.Airports)
        {
            if (airport.airportInstance != null) { airport.airportInstance.UnregisterAircraft(this); }
        }
    }

    // Takes the aircraft out of the world: off frequency, off its airport and gate, out of the
    // simulator when asked, then destroyed.
    public void Remove(bool removeFromSim)
    {
        if (TunedControllerAI) { TunedControllerAI.UnregisterAircraft(this); }
        UnRegisterWithAirport();
        AircraftData.TrySetGateUnoccupied();
        // The simulator object is only removed when asked, when the aircraft is in the sim and
        // when an injector exists. Destroy runs last, after every link is undone.
        if (removeFromSim && AircraftData.InSim && AircraftData.TrafficInjector != null)
        {
            AircraftData.TrafficInjector.RemoveAircraft(AircraftData.SimObjectId);
        }
        Destroy(gameObject);
    }
}
