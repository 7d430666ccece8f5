/*
 * Serializable pairing of a runway identifier with its approach legs; the legs list starts empty,
 * never null.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class RunwayTransition
{
    public string runwayIdentifier;
    public List<ApproachLeg> legs = new List<ApproachLeg>();
}
