namespace Pathing
{
    /// <summary>
    /// Direction of travel on a taxi route: out to a runway or in from one; None for no fixed
    /// direction.
    /// </summary>
    public enum TaxiDirection
    {
        None,
        Outgoing,
        Incoming
    }
}
