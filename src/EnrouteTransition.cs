/*
 * Serializable named transition holding its ordered list of approach legs.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class EnrouteTransition
{
    public string name;
    public List<ApproachLeg> legs = new List<ApproachLeg>();
}
