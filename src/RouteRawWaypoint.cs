/// <summary>
/// One fix of a route as read from a plan or the nav database; lat/lon kept as text.
/// </summary>
public class RouteRawWaypoint
{
    public string fixId;
    public string fixName;
    public string fixType;
    public string lat;
    public string lon;
    public string planAltitude;
    public bool isSidStar;
}
