namespace Pathing
{
    /// <summary>
    /// Runway exit data used when planning turnoffs.
    /// </summary>
    public static class RunwayExitDatabase
    {
    }
}
