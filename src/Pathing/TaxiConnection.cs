/*
 * A directed edge of the taxi graph, holding its endpoint, name, gate flag, path type and width
 * plus a cached distance and unit direction. TaxiPoint creates these and refreshes the cache from
 * its own local position, so dist and outgoingDir stay zero until RecalculateDistances runs.
 */
using UnityEngine;
using Pathing;
using System;

namespace Pathing
{
    public class TaxiConnection
    {
        public string icao;
        public bool isGate;
        public PathType pathType; 
        public float widthFeet;
        public TaxiPoint endPoint;
        public float dist;
        public Vector3 outgoingDir;

        public bool HasFlow { get; private set; }
        public void ClaimFlow() { HasFlow = true; }
        public void ClearFlow() { HasFlow = false; }

        public TaxiConnection(TaxiPoint endPoint, string icao, bool isGate, int pathType, float widthFeet)
        {
            this.endPoint = endPoint;
            this.isGate = isGate;
            // Unknown integers such as 9 or -1 fall back to PathType.None.
            this.pathType = Enum.IsDefined(typeof(PathType), pathType) ? (PathType)pathType : PathType.None;
            // Double quotes are stripped from the name; icao must not be null.
            this.icao = icao.Replace("\"", string.Empty);
            this.widthFeet = widthFeet;
        }

        public void SetToGate() { isGate = true; }//was not a gate, was reassigned to one

        public void RecalculateDistances(Vector3 origin)
        {
            dist = Vector3.Distance(origin, endPoint.LocalPosition);
            outgoingDir = (endPoint.LocalPosition - origin).normalized;
        }

        public bool ReturnIsEndPoint(TaxiPoint queryPoint)
        {
            // Reference comparison, so only the same TaxiPoint instance matches.
            return queryPoint == endPoint;
        }

        public enum PathType
        {
            None = 0,
            Taxi = 1,
            Runway = 2,
            Parking = 3,
            Path = 4,
            Closed = 5,
            Vehicle = 6,
            Road = 7,
            Line = 8
        }
    }
}
