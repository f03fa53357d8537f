/*
 * Plain data; copies of a Node share one Neighbors dictionary, since a dictionary is a reference
 * type.
 */
using System.Collections.Generic;

namespace LANMEREN.Core
{
    public struct Node
    {
        public int Id;
        public int From;
        public Dictionary<int, double> Neighbors;
        public double DistanceToOrigin;
    }
}
