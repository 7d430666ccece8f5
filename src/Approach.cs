using System;
using System.Collections.Generic;

/// <summary>
/// An instrument (or visual) approach to a runway.
/// </summary>
[Serializable]
public class Approach
{
    public string runwayIdentifier;
    public string approachType;
    public string approachSuffix;
    public bool isVisual;
    public List<EnrouteTransition> approachTransitions = new List<EnrouteTransition>();
    // The final approach legs, from the first common fix to the runway, missed approach excluded.
    public List<ApproachLeg> legs = new List<ApproachLeg>();
}
