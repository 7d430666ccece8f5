using System;
using System.Collections.Generic;

/// <summary>
/// A standard instrument departure from the navigation data.
/// </summary>
[Serializable]
public class Sid
{
    public string name;
    public List<RunwayTransition> runwayTransitions = new List<RunwayTransition>();
    public List<EnrouteTransition> enrouteTransitions = new List<EnrouteTransition>();

    public int numberRunwayTransitions => runwayTransitions.Count;
}
