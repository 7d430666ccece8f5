/*
 * A node of an airport's taxi graph, placed by X and Z offsets from the airport's latitude and
 * longitude. The constructor converts those offsets once into a world coordinate, while
 * LocalPosition keeps reading the offsets. Runway and hold-short status comes from integer codes
 * passed in, and later mutators can clear or declassify it. Outgoing edges live in Connections,
 * and RecalculateDistances must run after points move so each edge's cached distance and direction
 * match. Neighbour lookups scan Connections in order and return the first match.
 */
using System;
using System.Collections.Generic;
using UnityEngine;


namespace Pathing
{
    public class TaxiPoint
    {
        public Guid InstanceId { get; }
        private WorldCoordinate worldCoord;

        // Debug data
        public int debugNodeIndex;
        public int debugRunwayIndex;

        #region Fields
        public int TypeIndex { get; private set; }
        public bool HasConnections => Connections.Count > 0;

        /// <summary>
        /// Offsets map onto a flat plane at y = 0, with BiasX on x and BiasZ on z.
        /// </summary>
        public Vector3 LocalPosition => new Vector3(BiasX, 0, BiasZ);

        /// <summary>
        /// Computed on each read from the stored world coordinate relative to the player data, so
        /// it does not follow AddBiasOffset.
        /// </summary>
        public Vector3 Position => TransformUtilities.TransformCoord(worldCoord, AirportInstance.CommonData.PlayerData);

        public TaxiDirection FixedPathDirection { get; private set; }

        public List<TaxiConnection> Connections { get; private set; } = new List<TaxiConnection>();
        public bool IsPointWithinRunway => PointWithinRunways.Count > 0;//is this node located on a tarmac where runways are?
        public bool IsPointWithinRunwayExtended { get; private set; }

        public HashSet<RunwayPath> PointWithinRunways { get; private set; } = new HashSet<RunwayPath> { };
        public float BiasX { get; private set; }
        public float BiasZ { get; private set; }
        public bool IsGate { get; private set; } = false;
        public bool IsTerminus { get; private set; } = false;
        public bool IsRunwayHoldShort { get; private set; } = false;
        public bool IsILSRunwayHoldShort { get; private set; } = false;
        public bool IsHoldShortReversed { get; private set; } = false;

        public bool IsSandwichedHoldShort { get; private set; } = false;
        public bool IsSandwichedBetweenRunways { get; private set; } = false;
        /// <summary>
        /// Raw point-type code from the constructor; ClearHoldShort resets it to 0, but
        /// DeclassifyRunwayHoldShort leaves it.
        /// </summary>
        public int HoldShortType { get; private set; } = 0;
        public bool IsDeclassifiedHoldShort { get; private set; } = false;
        public RunwayPath RunwayHoldShortTarget { get; private set; } = null;
        public AirportInstance AirportInstance { get; private set; }

        public bool IsValidPushbackPoint { get; set; } = true;
        public WorldCoordinate WorldCoord => worldCoord;
        public HashSet<RunwayPath> SandwichedRunwayPaths { get; private set; } = new HashSet<RunwayPath>();
        #endregion

        public bool PointWithinRunwaysContainId(string runwayId)
        {
            if(PointWithinRunways.Count == 0) return false;

            foreach(RunwayPath path in PointWithinRunways)
            {
                // Either end identifier matches, so one runway path answers to both.
                if(path.IdentifierStart == runwayId) return true;

                if(path.IdentifierEnd == runwayId) return true;
            }

            return false;
        }

        public void AddBiasOffset(float x, float z)
        {
            // Offsets accumulate across calls; WorldCoord and Position keep the constructor's
            // value.
            BiasX += x;
            BiasZ += z;
        }

        #region Constructor
        public TaxiPoint(bool isTerminus, int pointType, int orientation, float biasX, float biasZ, AirportInstance airportInstance)
        {
            InstanceId = ObjectUtilities.GenerateUniqueID();
            this.IsTerminus = isTerminus;
            // Gate status is decided here by matching the raw offsets against the airport's gates
            // within float tolerance.
            this.IsGate = QueryIsPointGate(airportInstance, biasX, biasZ);
            this.IsRunwayHoldShort = this.IsHoldShort(pointType);
            this.IsILSRunwayHoldShort = this.IsILSHoldShort(pointType);
            this.IsHoldShortReversed = this.IsReversed(orientation);
            this.BiasX = biasX;
            this.BiasZ = biasZ;
            this.AirportInstance = airportInstance;
            HoldShortType = pointType;

            WorldCoordinate AirportPostion = new WorldCoordinate(airportInstance.Airport.latitude, airportInstance.Airport.longitude);
            // The offsets go to the Vincenty helper as BiasZ then BiasX, turning the local offsets
            // into a world coordinate.
            worldCoord = SphericalUtilities.CalculateNewPositionLatLongVincenty(AirportPostion, BiasZ, BiasX);
        }
        #endregion

        #region String Contains Hold Test
        // 0 = Runway; 1 = Runway_Pavement; 2 = Runway_HS; 3 = Blast;
        // 4 = ILS; 5 = ILS Pavement; 6 = Aircraft Holding; 7 = Dep Holding; 8 = Taxiway Tower
        private bool IsHoldShort(int pt)
        {
            // Codes 2, 3, 4, 5, 7 and 8 are hold shorts; 0, 1, 6 and negatives are not.
            if (pt > 1 && pt != 6)
                return true;

            return false;
        }
        private bool IsILSHoldShort(int pt)
        {
            // Only codes 4 and 6 count as ILS, so code 6 gives an ILS hold short with
            // IsRunwayHoldShort false.
            if (pt == 4 || pt == 6)
                return true;

            return false;
        }
        private bool IsReversed(int orientation)
        {
            // Any nonzero orientation, including negatives, counts as reversed.
            if (orientation == 0)
                return false;

            return true;
        }

        private bool QueryIsPointGate(AirportInstance airportInstance, float biasX, float biasZ)
        {
            // Stops at the first gate whose two offsets are both approximately equal; an empty
            // gate list gives false.
            return airportInstance.Airport.gates.Exists(anAirport =>
                Mathf.Approximately(anAirport.BiasX, biasX) &&
                Mathf.Approximately(anAirport.BiasZ, biasZ));
        }
        #endregion

        #region Mutators
        public void SetRunwayHoldShortTarget(RunwayPath targetPath)
        {
            RunwayHoldShortTarget = targetPath;
        }

        public void ClearHoldShort() 
        {
            IsRunwayHoldShort = false;
            IsILSRunwayHoldShort = false;
            HoldShortType = 0;
        }

        /// <summary>
        /// Unlike ClearHoldShort, this keeps HoldShortType and sets IsDeclassifiedHoldShort, so the
        /// point stays distinguishable from one that never was a hold short.
        /// </summary>
        public void DeclassifyRunwayHoldShort()
        {
            IsRunwayHoldShort = false;
            IsILSRunwayHoldShort = false;
            IsDeclassifiedHoldShort = true;
        }

        public void SetSandwichedHoldShort(bool value)
        {
            IsSandwichedHoldShort = value;
        }

        /// <summary>
        /// The flag only turns on; adding the same path twice leaves the set unchanged.
        /// </summary>
        public void SetSandwichedBetweenRunways(RunwayPath runwayPath)
        {   
            IsSandwichedBetweenRunways = true;
            SandwichedRunwayPaths.Add(runwayPath);
        }

        public void AddPointWithinRunway(RunwayPath path)
        {
            if(!PointWithinRunways.Contains(path))
            {
                PointWithinRunways.Add(path);
            }
        }

        public void SetPointWithinRunwayExtended()
        {
            IsPointWithinRunwayExtended = true;
        }

        public void SetTerminus(bool state)
        {
            IsTerminus = state;
        }

        public void SetTaxiDirection(TaxiDirection direction)
        {
            FixedPathDirection = direction;
        }

        /// <summary>
        /// The new edge's distance and direction stay zero until RecalculateDistances runs.
        /// </summary>
        public void AddConnection(TaxiPoint destination, string icao, bool isGate, int pathType, float widthFeet)
        {
            Connections.Add(new TaxiConnection(destination, icao, isGate, pathType, widthFeet));
        }

        /// <summary>
        /// Stores the caller's instance itself; its cached values are not refreshed here.
        /// </summary>
        public void AddConnection(TaxiConnection connection)
        {
            Connections.Add(connection);
        }

        /// <summary>
        /// Returns -1 when no edge leads to queryPoint, and 0 if one does but distances were never
        /// recalculated.
        /// </summary>
        public float ReturnDistToNeighbor(TaxiPoint queryPoint)
        {
            for (int i = 0; i < Connections.Count; i++)
            {
                if (Connections[i].ReturnIsEndPoint(queryPoint))
                    return Connections[i].dist;
            }

            return -1;
        }

        /// <summary>
        /// Each edge measures from this point's LocalPosition to its endpoint's, e.g. offsets (0,0)
        /// and (3,4) give dist 5 and direction (0.6,0,0.8).
        /// </summary>
        public void RecalculateDistances()//important that all node distances are only locally calculated!
        {
            foreach(var node in Connections)
            {
                node.RecalculateDistances(LocalPosition);
            }
        }

        /// <summary>
        /// Skips edges whose name is empty after quote stripping and returns the first named one in
        /// insertion order.
        /// </summary>
        public string ReturnFirstConnectionWithIcao()
        {
            if (!HasConnections) return string.Empty;

            foreach (var connection in Connections)
            {
                if (!string.IsNullOrEmpty(connection.icao))
                    return connection.icao;
            }

            return string.Empty;
        }

        public TaxiConnection ReturnConnectionTo(TaxiPoint neighbor)
        {
            for (int i = 0; i < Connections.Count; i++)
            {
                if (Connections[i].endPoint == neighbor)
                    return Connections[i];
            }
            return null;
        }

        /// <summary>
        /// Searches neighbor's own list for an edge back to this point; null means the link only
        /// runs one way.
        /// </summary>
        public TaxiConnection ReturnReverseConnection(TaxiPoint neighbor)
        {
            for (int i = 0; i < neighbor.Connections.Count; i++)
            {
                if (neighbor.Connections[i].endPoint == this)//backwards search
                    return neighbor.Connections[i];
            }
            return null;
        }
        #endregion   
    }
}
