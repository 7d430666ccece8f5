using System;
using System.Collections.Generic;

/// <summary>
/// The intersections from which an aircraft may depart on a runway.
/// </summary>
public class IntersectionManager
{
    public List<IntersectionDeparturePoint> GetIntersectionsForAircraft(string runwayId, Aircraft aircraft)
    {
        throw new NotImplementedException("issue 4");
    }
}
