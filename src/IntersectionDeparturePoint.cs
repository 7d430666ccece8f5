/// <summary>
/// A runway entry away from the threshold, named by its taxiway, with the runway length left.
/// </summary>
public class IntersectionDeparturePoint
{
    public string taxiwayIcao;
    public int remainingFeet;
}
