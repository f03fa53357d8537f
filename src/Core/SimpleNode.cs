/*
 * Stores one node's adjacency (neighbor index to impedance, neighbor to edge id, edge id to
 * neighbor and impedance, and a direction per neighbor), plus two per-search fields, From and
 * CumulativeDistance, which start at -1 and positive infinity.
 */
using System.Collections.Generic;
using Rhino.Geometry;
using Newtonsoft.Json;
using System;

namespace LANMEREN.Core
{
    public class SimpleNode
    {
        public int From;
        public Dictionary<int, double> Neighbors;
        public Dictionary<int, Guid> EdgeByNeighbor;
        public double CumulativeDistance;
        public Dictionary<Guid, Tuple<int, double>> Edges;
        public Dictionary<int, Vector3d> DirectionToNextNode;

        public SimpleNode()
        {
            Edges = new Dictionary<Guid, Tuple<int, double>>(); // <Edge, <GeometryIndex, Impedance>>
            Neighbors = new Dictionary<int, double>();          // <GeometryIndex, Impedance>
            EdgeByNeighbor = new Dictionary<int, Guid>();       // <GeometryIndex, Guid>
            From = -1;
            CumulativeDistance = Double.PositiveInfinity;
            DirectionToNextNode = new Dictionary<int, Vector3d>();
        }

        /// <summary>
        /// Resets only the per-search fields, so the adjacency can be reused for another search.
        /// </summary>
        public void Clean()
        {
            From = -1;
            CumulativeDistance = Double.PositiveInfinity;
        }
    }
}
