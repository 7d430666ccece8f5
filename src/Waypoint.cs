/*
 * Identity is the Guid instanceId alone: Equals, GetHashCode and the == operators ignore position,
 * names, restrictions and flags. Two copies of one waypoint stay equal after either is edited. The
 * constructor draws a new Guid, but a default instance such as invalidWaypoint has Guid.Empty, so
 * every default waypoint equals invalidWaypoint and every other default one. worldPos is a class
 * reference, so struct copies share one WorldPosition object.
 */
using System;

/// <summary>
/// A fix or generated point of a flight path. Value type: edit a copy and write it back.
/// </summary>
[Serializable]
public struct Waypoint : IEquatable<Waypoint>
{
    public enum AltitudeRestriction
    {
        NoRestriction,
        at,
        AtLower,
        AboveUpper,
        AboveLower,
        BelowLower,
        WithinUpperLower
    }

    public static readonly Waypoint invalidWaypoint = new Waypoint();

    public string nameId;
    public string nameSpoken;
    public Guid instanceId;
    public WorldPosition worldPos;
    public string fixType;
    public bool isVor;

    public int plannedAlt;
    public int groundElevation;
    public AltitudeRestriction altitudeRestrictionType;
    public int altRestrictionUpper;
    public int altRestrictionLower;
    public int speedRestriction;

    public bool isSid;
    public bool isRoute;
    public bool isStar;
    public bool isApproach;
    public bool isProcedure;
    public bool isInFlightPlan;
    public bool isRunway;
    public bool isFinal;
    public bool isIF;
    public bool isIAF;
    public bool isPastIfOrIaf;
    public bool isPastIF;
    public bool isAlignedToLocalizer;
    public bool isGoAround;
    public bool isDepartureVector;
    public bool isVectorBetweenLegs;
    public bool isCourseToFix;
    public bool isManualLeg;
    public int leavingHeading;
    public bool isTodClamp;
    public bool isTrafficTrackingWaypoint;
    public bool excludeFromAITrafficSpline;

    public bool HasAltRestriction => altitudeRestrictionType != AltitudeRestriction.NoRestriction;
    /// <summary>
    /// Zero or a negative value counts as no speed restriction.
    /// </summary>
    public bool HasSpeedRestriction => speedRestriction > 0;

    /// <summary>
    /// : this() first zeroes every field, so all flags start false, names null and restrictions at
    /// NoRestriction before the given values are set.
    /// </summary>
    public Waypoint(WorldPosition worldPos, bool isInFlightPlan, int plannedAlt = 0) : this()
    {
        instanceId = Guid.NewGuid();
        this.worldPos = worldPos;
        this.isInFlightPlan = isInFlightPlan;
        this.plannedAlt = plannedAlt;
    }

    public void SetName(string id, string spokenName, CommonData commonData)
    {
        nameId = id;
        nameSpoken = spokenName;
    }

    /// <summary>
    /// Example: prefix "V" and 12 set both nameId and nameSpoken to "V12".
    /// </summary>
    public void SetVectorName(string prefix, int number)
    {
        nameId = prefix + number;
        nameSpoken = nameId;
    }

    public bool Equals(Waypoint other)
    {
        return instanceId == other.instanceId;
    }

    public override bool Equals(object obj)
    {
        return obj is Waypoint other && Equals(other);
    }

    public override int GetHashCode()
    {
        return instanceId.GetHashCode();
    }

    public static bool operator ==(Waypoint a, Waypoint b) => a.Equals(b);
    public static bool operator !=(Waypoint a, Waypoint b) => !a.Equals(b);
}
