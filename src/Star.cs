/*
 * Holds a STAR's name with its enroute transitions, runway transitions and approach legs as
 * serializable lists; the two counts read the list sizes live, so they follow later edits.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// A standard terminal arrival from the navigation data.
/// </summary>
[Serializable]
public class Star
{
    public string name;
    public List<EnrouteTransition> enrouteTransitions = new List<EnrouteTransition>();
    public List<RunwayTransition> runwayTransitions = new List<RunwayTransition>();
    public List<ApproachLeg> approachLegs = new List<ApproachLeg>();

    public int numberRunwayTransitions => runwayTransitions.Count;
    public int numberApproachLegs => approachLegs.Count;
}
