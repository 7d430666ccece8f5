using System;

namespace Pathing
{
    /// <summary>
    /// A taxi node as read from the nav database, before the taxi graph is built from it.
    /// </summary>
    [Serializable]
    public class TaxiPointRaw
    {
    }
}
