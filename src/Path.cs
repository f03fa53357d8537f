/*
 * Plain data for one path: node ids in Nodes, edge Guids in Edges, its origin and destination, and
 * numeric totals.
 */
using System;
using System.Collections.Generic;
using Rhino;

namespace LANMEREN
{
    public struct Path
    {
        public List<Int32> Nodes;
        public List<Guid> Edges;
        public double Distance;
        public double FullEdgeDistance;
        public Guid Origin;
        public Guid Destination;
        public double Sum;
        public double TurnPenaltySum;
    }
}
