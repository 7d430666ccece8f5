using System;
using System.Collections.Generic;

namespace Pathing
{
    /// <summary>
    /// A taxi node as read from the nav database, before the taxi graph is built from it.
    /// </summary>
    [Serializable]
    public class TaxiPointRaw
    {
        public string id;
        public double latitude;
        public double longitude;
        public int pointType;
        public int orientation;
        public List<Connection> connections = new List<Connection>();

        [Serializable]
        public class Connection
        {
            public string endId;
            public string name;
            public int pathType;
            public float widthFeet;
        }
    }
}
