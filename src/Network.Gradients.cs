/*
 * Computes shortest-path data over the street network for access points and turns it into sets of
 * edges per origin-destination pair. BuildAccessGradient_NG runs a Dijkstra search from one access
 * point over a reusable SimpleNode copy of the nodes, optionally adding a fixed cost at sharp
 * turns, and writes each reached node's predecessor and cost into the access point's Gradient.
 * BuildAccessGradient runs the same kind of search but writes to each node's NetworkDistanceMap
 * and FromMap. BuildOriginNeighbors reads an origin's Gradient to give network distances to
 * destinations on candidate edges, stored in Neighbors. BuildEdgeMap combines the Gradients of
 * both ends with Neighbors to record, per pair, each edge whose forced route fits a detour
 * allowance, and the CollectValidEdges methods turn that map into EdgesOnPath sets. The searches
 * therefore run before the neighbor and edge-map steps read their results.
 */
using Rhino;
using Rhino.UI;
using LANMEREN.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;

namespace LANMEREN
{
    public partial class Network : IDisposable
    {
        /// <summary>
        /// Fills origin.Neighbors with the shortest network distance from the origin access point
        /// to each destination lying on one of the given edges. It uses node distances already in
        /// origin.Gradient, so the gradient search must run for this origin first. A destination is
        /// kept only when its distance does not exceed search_radius. With turnPenalty,
        /// turnPenaltyValue is added to the cost through an edge end when the origin's path into
        /// that node turns onto the edge by more than angleThreshold degrees. edges is passed by
        /// ref but only read.
        /// </summary>
        public void BuildOriginNeighbors(Guid origin_id, ref HashSet<Guid> edges, double search_radius = double.PositiveInfinity, bool turnPenalty = false, double angleThreshold = 45, double turnPenaltyValue = 10)
        {
            // _AccessPoints is indexed without a check, so origin_id must be a known access point.
            var origin = _AccessPoints[origin_id];
            var origin_edge_key = origin.Edge;
            // The origin's position along its own edge, used only for destinations that share that
            // edge.
            var origin_NDAE = origin.NetworkDistanceAlongEdge;
            var destinations = _Destinations;
            int start_node, end_node;
            double gradient_distance_start, gradient_distance_end;
            Guid edge_key;
            NetworkEdge net_edge;
            double option1_distance, option2_distance, min_dist;

            DateTime before = DateTime.Now;
            DateTime after;
            TimeSpan duration;

            //turn
            double turn = 0;
            // Ninety degrees in radians; it is read only in the edge-loop branch, where wider
            // start-side turns are folded.
            double right = Math.PI/2.0;
            // The threshold is converted from degrees because Vector3d.VectorAngle returns radians
            // between 0 and pi; the default 45 gives about 0.785.
            double angleThresholdRadian = Rhino.RhinoMath.ToRadians(angleThreshold);

            //iterate destinations, limited to suitable edges. Use it when destinations are not more than edges.
            if (destinations.Count <= edges.Count)
            {
                // Looping over destinations costs one lookup each and skips those whose edge is
                // not in the set; the other branch walks the destinations stored on each edge
                // instead. For example, 50 destinations and 400 edges take this branch.
                foreach (var destination in destinations)
                {
                    // The destination's access point gives the edge it sits on; destinations off
                    // the candidate edges are skipped before any distance work.
                    edge_key = _AccessPoints[destination].Edge;
                    if (!edges.Contains(edge_key))
                        continue;

                    net_edge = _Edges[edge_key];
                    start_node = net_edge.StartNode;
                    end_node = net_edge.EndNode;
                    // Gradient maps a node id to (previous node, cumulative distance from the
                    // origin); a node the origin search did not reach counts as infinitely far, so
                    // that end cannot win the Math.Min below.
                    gradient_distance_start = origin.Gradient.ContainsKey(start_node) ? origin.Gradient[start_node].Item2 : double.PositiveInfinity;
                    gradient_distance_end = origin.Gradient.ContainsKey(end_node) ? origin.Gradient[end_node].Item2 : double.PositiveInfinity;

                    //turn penalty
                    double gd_start_turn_penalty = 0;
                    double gd_end_turn_penalty = 0;

                    if (turnPenalty)
                    {
                        // Item1 is the node the origin's path came from into start_node, with -1
                        // meaning no recorded path. When it equals end_node the path already
                        // arrived along this edge itself, so no turn is measured.
                        int node_before = origin.Gradient.ContainsKey(start_node) ? origin.Gradient[start_node].Item1 : -1;
                        if (node_before > -1 && node_before != end_node)
                        {
                            var a1 = _Nodes[start_node].Point - _Nodes[node_before].Point;
                            var a2 = _Nodes[end_node].Point - _Nodes[start_node].Point;
                            // a1 is the direction of arrival at start_node and a2 the direction
                            // along this edge away from it; their angle is 0 for straight on and
                            // pi for a full reversal. Arriving heading east and leaving heading
                            // north gives pi/2, about 1.571, which exceeds the 45-degree threshold
                            // and adds 10 by default to the start-side distance.
                            turn = Rhino.Geometry.Vector3d.VectorAngle(a1, a2);
                            if (turn > angleThresholdRadian)
                            {
                                gd_start_turn_penalty = turnPenaltyValue;
                                gradient_distance_start += gd_start_turn_penalty;
                            }
                        }

                        // The same test mirrored at end_node: the origin's path into end_node is
                        // compared with travel along the edge back toward start_node.
                        int node_after = origin.Gradient.ContainsKey(end_node) ? origin.Gradient[end_node].Item1 : -1;
                        if (node_after > -1 && node_after != start_node)
                        {
                            var a1 = _Nodes[end_node].Point - _Nodes[node_after].Point;
                            var a2 = _Nodes[start_node].Point - _Nodes[end_node].Point;
                            turn = Rhino.Geometry.Vector3d.VectorAngle(a1, a2);
                            if (turn > angleThresholdRadian)
                            {
                                gd_end_turn_penalty = turnPenaltyValue;
                                gradient_distance_end += gd_end_turn_penalty;
                            }
                        }
                    }

                    // The origin is skipped so it never appears in its own Neighbors.
                    if (destination == origin_id)
                        continue;

                    if (edge_key == origin_edge_key) //at the same network edge
                    {
                        // On the origin's own edge the destination can also be reached directly
                        // along the edge: with the origin at 40 and the destination at 70 along
                        // it, direct_distance is 30, and it is taken when it beats both routes
                        // through the end nodes.
                        var direct_distance = Math.Abs(_AccessPoints[destination].NetworkDistanceAlongEdge - origin_NDAE);
                        // A node's LocalDistanceMap holds the distance from that node to an access
                        // point on one of its edges; adding the origin's distance to the node
                        // gives the route through that end.
                        option1_distance = _Nodes[start_node].LocalDistanceMap[destination] + gradient_distance_start;
                        option2_distance = _Nodes[end_node].LocalDistanceMap[destination] + gradient_distance_end;
                        min_dist = Math.Min(option1_distance, option2_distance);
                        min_dist = Math.Min(min_dist, direct_distance);
                    }
                    else
                    {
                        // Example: start gradient 120 plus 30 gives 150, end gradient 100 plus 80
                        // gives 180, so min_dist is 150.
                        option1_distance = _Nodes[start_node].LocalDistanceMap[destination] + gradient_distance_start;
                        option2_distance = _Nodes[end_node].LocalDistanceMap[destination] + gradient_distance_end;
                        min_dist = Math.Min(option1_distance, option2_distance);
                    }

                    // Only strictly greater values are dropped, so a distance equal to
                    // search_radius is kept; with the default infinite radius nothing is dropped,
                    // and a destination with neither end reached is stored as infinity.
                    if (min_dist > search_radius)
                        continue;

                    // An existing entry is only reported on the Rhino command line; the new
                    // distance then overwrites it.
                    if (origin.Neighbors.ContainsKey(destination))
                    {
                        RhinoApp.WriteLine("BuildOriginNeighbors by destination:AP{0}", origin_id.ToString());
                    }
                    origin.Neighbors[destination] = min_dist;
                }
            }
            else
            {
                //iterate edges. Use it when destinations are more than edges.
                foreach (var edge in edges) //
                {

                    // Edge branch: each candidate edge's two end distances and penalties are
                    // worked out once and shared by all destinations stored on that edge.
                    net_edge = _Edges[edge];
                    start_node = net_edge.StartNode;
                    end_node = net_edge.EndNode;
                    gradient_distance_start = origin.Gradient.ContainsKey(start_node) ? origin.Gradient[start_node].Item2 : double.PositiveInfinity;
                    gradient_distance_end = origin.Gradient.ContainsKey(end_node) ? origin.Gradient[end_node].Item2 : double.PositiveInfinity;

                    //turn
                    double gd_start_turn_penalty = 0;
                    double gd_end_turn_penalty = 0;
                    if (turnPenalty)
                    {
                        int node_before = origin.Gradient.ContainsKey(start_node) ? origin.Gradient[start_node].Item1 : -1;
                        if (node_before > -1)
                        {
                            var a1 = _Nodes[start_node].Point - _Nodes[node_before].Point;
                            var a2 = _Nodes[end_node].Point - _Nodes[start_node].Point;
                            turn = Rhino.Geometry.Vector3d.VectorAngle(a1, a2);
                            // Here a start-side angle above 90 degrees is replaced by its distance
                            // from pi, so 150 degrees counts as 30 and a near reversal stays under
                            // a 45-degree threshold; the end-side test below compares the raw
                            // angle.
                            if (turn > right)
                            {
                                turn = Math.Abs(turn-System.Math.PI);
                            }
                            if (turn > angleThresholdRadian)
                            {
                                gd_start_turn_penalty = turnPenaltyValue;
                                gradient_distance_start += gd_start_turn_penalty;
                            }
                        }

                        int node_after = origin.Gradient.ContainsKey(end_node) ? origin.Gradient[end_node].Item1 : -1;
                        if (node_after > -1)
                        {
                            var a1 = _Nodes[end_node].Point - _Nodes[node_after].Point;
                            var a2 = _Nodes[start_node].Point - _Nodes[end_node].Point;
                            turn = Rhino.Geometry.Vector3d.VectorAngle(a1, a2);
                            if (turn > angleThresholdRadian)
                            {
                                gd_end_turn_penalty = turnPenaltyValue;
                                gradient_distance_end += gd_end_turn_penalty;
                            }
                        }
                    }

                    // net_edge.Destinations maps each destination on the edge to its distance
                    // along the edge, which is used as its position in the direct-distance case.
                    foreach (var destination in net_edge.Destinations)
                    {
                        if (destination.Key == origin_id)
                            continue;

                        if (edge == origin_edge_key)
                        {
                            var direct_distance = Math.Abs(destination.Value - origin_NDAE);
                            option1_distance = _Nodes[start_node].LocalDistanceMap[destination.Key] + gradient_distance_start;
                            option2_distance = _Nodes[end_node].LocalDistanceMap[destination.Key] + gradient_distance_end;
                            min_dist = Math.Min(option1_distance, option2_distance);
                            min_dist = Math.Min(min_dist, direct_distance);
                        }
                        else
                        {
                            option1_distance = _Nodes[start_node].LocalDistanceMap[destination.Key] + gradient_distance_start;
                            option2_distance = _Nodes[end_node].LocalDistanceMap[destination.Key] + gradient_distance_end;
                            min_dist = Math.Min(option1_distance, option2_distance);
                        }

                        // Same radius rule as the destination branch: equal distances are kept.
                        if (min_dist > search_radius)
                            continue;
                        if (origin.Neighbors.ContainsKey(destination.Key))
                        {
                            RhinoApp.WriteLine("BuildOriginNeighbors by edge:AP{0}", origin_id.ToString());
                        }
                        origin.Neighbors[destination.Key] = min_dist;
                    }
                }
            }

            after = DateTime.Now;
            duration = after - before;
        }

        /// <summary>
        /// Runs a Dijkstra search from one access point and stores, in its Gradient, each reached
        /// node's previous node and cost. nodes is a SimpleNode copy of the network shared between
        /// calls and rebuilt when its count differs from _Nodes. Steps whose total reaches radius
        /// are not taken. visited_edges gathers the edges the search touches, loosely or tightly
        /// depending on tight_edge_collection. With turnPenalty, a step turning by more than
        /// angleThreshold from the arrival direction costs turnPenaltyValue extra.
        /// </summary>
        public void BuildAccessGradient_NG(Guid access_id, ref Dictionary<int, SimpleNode> nodes, ref HashSet<Guid> visited_edges, double radius = double.PositiveInfinity, bool collecte_edges = true, bool tight_edge_collection = false, bool turnPenalty = false, double angleThreshold = 45, double turnPenaltyValue = 10)
        {
            // Nothing is computed, and the existing Gradient is left as it is, while connection
            // data is marked dirty or the access point is not connected.
            if (IsConnectionDirty)
                return;
            if (!_AccessPoints[access_id].IsConnected)
                return;

            var edge_id = _AccessPoints[access_id].Edge;
            int start_node = _Edges[edge_id].StartNode;
            int end_node = _Edges[edge_id].EndNode;

            int startNode, endNode;
            double cost_from_start;
            // The search frontier: (node, cost when queued, direction of the last step into the
            // node). The direction lets the next step measure its turn.
            List<Tuple<int, double, Rhino.Geometry.Vector3d>> collection = new List<Tuple<int, double, Rhino.Geometry.Vector3d>>();
            SimpleNode toNode;
            Rhino.Geometry.Point3d pt = _AccessPoints[access_id].Point;
            Rhino.Geometry.Vector3d dir = new Rhino.Geometry.Vector3d(0, 0, 0);
            Rhino.Geometry.Vector3d dir_temp = new Rhino.Geometry.Vector3d(0, 0, 0);
            double turn = 0;
            double angleThresholdRadian = Rhino.RhinoMath.ToRadians(angleThreshold);

            var sw = new System.Diagnostics.Stopwatch();

            //data collection
            if (nodes.Count != _Nodes.Count)
            {
                // Builds the compact adjacency: for each node, every incident edge with its far
                // node and cost, plus the cheapest edge to each neighboring node.
                foreach (var node in _Nodes)
                {
                    startNode = node.Key;
                    SimpleNode simple_node = new SimpleNode();

                    foreach (var edge in _Nodes[startNode].Edges)
                    {
                        // The far end of the edge seen from startNode, whichever way the edge is
                        // stored.
                        endNode = (_Edges[edge].StartNode == startNode) ? _Edges[edge].EndNode : _Edges[edge].StartNode;

                        // Every incident edge is kept here, parallel edges included; the search
                        // below walks this map rather than Neighbors.
                        simple_node.Edges[edge] = new Tuple<int, double>(endNode, _Edges[edge].Cost);

                        // For parallel edges to the same node, a costlier edge does not replace a
                        // cheaper one already stored, while at equal cost the later edge wins.
                        // Costs 12 then 9 store 9; costs 9 then 12 keep 9.
                        if (simple_node.Neighbors.ContainsKey(endNode) && (simple_node.Neighbors[endNode] < _Edges[edge].Cost))
                            continue;

                        simple_node.Neighbors[endNode] = _Edges[edge].Cost;
                        simple_node.EdgeByNeighbor[endNode] = edge;

                        if (turnPenalty)
                        {
                            // Vector from this node to the neighbor, read later as the direction
                            // of a step; it is filled only when turnPenalty is set while the cache
                            // is being built.
                            simple_node.DirectionToNextNode[endNode] = _Nodes[endNode].Point - _Nodes[startNode].Point;
                        }
                    }

                    nodes[startNode] = simple_node;
                }
            }

            //data reset
            foreach (var node in nodes)
                node.Value.Clean();

            //start and endnode checking
            start_node = _Edges[_AccessPoints[access_id].Edge].StartNode;
            end_node = _Edges[_AccessPoints[access_id].Edge].EndNode;

            //assigning
            nodes[start_node].CumulativeDistance = _Nodes[start_node].LocalDistanceMap[access_id];
            // Each end of the access edge starts at its distance along the edge to the access
            // point, and its From is the opposite end, so tracing From back from any reached node
            // ends on the access edge.
            nodes[end_node].CumulativeDistance = _Nodes[end_node].LocalDistanceMap[access_id];
            nodes[start_node].From = end_node;
            nodes[end_node].From = start_node;

            if(turnPenalty)
                dir = _Nodes[start_node].Point - _Nodes[end_node].Point;
            // The seed direction points from the other end into this node, as if the walker came
            // along the access edge, so continuing straight off the edge has angle 0.
            collection.Add(new Tuple<int, double, Rhino.Geometry.Vector3d>(start_node, nodes[start_node].CumulativeDistance, dir));

            if (turnPenalty)
                dir = _Nodes[end_node].Point - _Nodes[start_node].Point;
            collection.Add(new Tuple<int, double, Rhino.Geometry.Vector3d>(end_node, nodes[end_node].CumulativeDistance, dir));

            

            #region NG-Dijkstra

            
            // Dijkstra loop: take the cheapest entry, then relax each incident edge. The list is
            // re-sorted on each pop; OrderBy is stable, so equal costs keep insertion order.
            while (collection.Count > 0)
            {

                

                collection = collection.OrderBy(x => x.Item2).ToList();
                cost_from_start = collection[0].Item2;
                startNode = collection[0].Item1;
                // The direction the walker had on arriving at startNode.
                dir_temp = collection[0].Item3;
                collection.RemoveAt(0);

                foreach (var neighbor in nodes[startNode].Edges)
                {
                    double turn_penalty = 0;
                    if (turnPenalty)
                    {
                        // Angle between the outgoing step and the arrival direction; above the
                        // threshold it costs turnPenaltyValue. Stepping back along the arrival
                        // edge gives pi and is penalized too.
                        dir = nodes[startNode].DirectionToNextNode[neighbor.Value.Item1];
                        turn = Rhino.Geometry.Vector3d.VectorAngle(dir, dir_temp);

                        if (turn > angleThresholdRadian)
                        {
                            turn_penalty = turnPenaltyValue;
                        }
                    }

                    // Without tight collection, an edge is recorded as soon as it is looked at,
                    // even when the step over it then reaches radius; with tight_edge_collection
                    // only edges whose full step stays under radius are recorded, at the next
                    // check.
                    if (collecte_edges && !tight_edge_collection)
                        visited_edges.Add(neighbor.Key);

                    // A step reaching radius exactly is also cut off, since the test is
                    // greater-or-equal.
                    if (cost_from_start + neighbor.Value.Item2 + turn_penalty >= radius)
                        continue;

                    if (collecte_edges)
                        visited_edges.Add(neighbor.Key);

                    toNode = nodes[neighbor.Value.Item1];
                    // Relaxation: a cheaper arrival overwrites the node's cost and From and is
                    // queued.
                    if (cost_from_start + neighbor.Value.Item2 + turn_penalty >= toNode.CumulativeDistance)
                    {
                        if (turnPenalty)
                        {
                            // With turn penalties a reached node is queued again, keeping its
                            // stored cost and From but carrying the new arrival direction, when
                            // the new arrival is less than half a penalty worse. A straighter
                            // approach can then avoid penalties further on. With stored 100 and
                            // penalty 10, an arrival of 103 is queued again and 106 is skipped.
                            if (cost_from_start + neighbor.Value.Item2 + turn_penalty >= toNode.CumulativeDistance + turnPenaltyValue * 0.5)
                                continue;
                        }
                        else
                        {
                            // Without turn penalties this test matches the outer one, so a
                            // non-improving arrival is skipped.
                            if (cost_from_start + neighbor.Value.Item2 >= toNode.CumulativeDistance)
                                continue;
                        }
                    }
                    else
                    {
                        toNode.CumulativeDistance = cost_from_start + neighbor.Value.Item2 + turn_penalty;
                        toNode.From = startNode;
                    }
                    // The queued cost is the node's stored cost, which may be lower than this
                    // arrival's, and dir is this step's direction; without turn penalties dir
                    // stays the zero vector and is not read.
                    collection.Add(new Tuple<int, double, Rhino.Geometry.Vector3d>(neighbor.Value.Item1, toNode.CumulativeDistance, dir));
                }
            }
            #endregion

            // CleanGradient is called before the Gradient is refilled from this search.
            _AccessPoints[access_id].CleanGradient();
            foreach (var item in nodes)
            {
                int node_key = item.Key;
                var node = item.Value;

                // Nodes left at infinite cost get no entry from this call, and
                // BuildOriginNeighbors and BuildEdgeMap treat a missing node as unreachable.
                if (double.IsInfinity(node.CumulativeDistance))
                    continue;
                // Entry is (previous node, cost from the access point); for the two seed ends the
                // previous node is the opposite end of the access edge.
                _AccessPoints[access_id].Gradient[node_key] = new Tuple<int, double>(node.From, node.CumulativeDistance);
            }

        }

        /// <summary>
        /// Runs the same Dijkstra search as BuildAccessGradient_NG, but results go to each network
        /// node's NetworkDistanceMap and FromMap under access_id instead of the access point's
        /// Gradient, and a node is updated only by a strictly cheaper arrival. How the search is
        /// seeded depends on whether the SimpleNode cache is built on this call or reused. With
        /// update_node_map off, only visited_edges and the cache carry results out.
        /// </summary>
        public void BuildAccessGradient(Guid access_id, ref Dictionary<int, SimpleNode> nodes, ref HashSet<Guid> visited_edges, double radius = double.PositiveInfinity, bool collecte_edges = true, bool update_node_map = true, bool tight_edge_collection = false, bool turnPenalty = false, double angleThreshold = 45, double turnPenaltyValue = 10)
        {
            if (IsConnectionDirty)
                return;
            if (!_AccessPoints[access_id].IsConnected)
                return;

            var edge_id = _AccessPoints[access_id].Edge;
            int start_node = _Edges[edge_id].StartNode;
            int end_node = _Edges[edge_id].EndNode;
            int startNode, endNode;
            double start_distance;
            List<Tuple<int, double, Rhino.Geometry.Vector3d>> collection = new List<Tuple<int, double, Rhino.Geometry.Vector3d>>();
            SimpleNode toNode;
            Rhino.Geometry.Point3d pt = _AccessPoints[access_id].Point;

            //Turn
            Rhino.Geometry.Vector3d dir = new Rhino.Geometry.Vector3d(0, 0, 0);
            Rhino.Geometry.Vector3d dir_temp = new Rhino.Geometry.Vector3d(0, 0, 0);
            double turn = 0;
            double angleThresholdRadian = Rhino.RhinoMath.ToRadians(angleThreshold);

            DateTime before = DateTime.Now;
            DateTime after;
            TimeSpan duration;


            //data collection
            if (nodes.Count != _Nodes.Count)
            {
                foreach (var node in _Nodes)
                {
                    startNode = node.Key;
                    SimpleNode simple_node = new SimpleNode();

                    // On a first build the seeds are the nodes whose LocalDistanceMap holds this
                    // access point, each queued at that distance.
                    if (node.Value.LocalDistanceMap.ContainsKey(access_id))
                    {
                        simple_node.CumulativeDistance = node.Value.LocalDistanceMap[access_id];
                        if (turnPenalty)
                        {
                            var t_edge = _AccessPoints[access_id].Edge;
                            // With turn penalties the seed's From is the other end of the access
                            // edge, and its direction points from there into this node; without
                            // them From is not set on this path.
                            endNode = (_Edges[t_edge].StartNode == startNode) ? _Edges[t_edge].EndNode : _Edges[t_edge].StartNode;
                            simple_node.From = endNode;
                            dir = _Nodes[startNode].Point - _Nodes[endNode].Point;
                        }
                        // dir is shared across iterations, so with turnPenalty off each seed
                        // carries the zero vector.
                        collection.Add(new Tuple<int, double, Rhino.Geometry.Vector3d>(startNode, simple_node.CumulativeDistance, dir));
                    }

                    foreach (var edge in _Nodes[startNode].Edges)
                    {
                        endNode = (_Edges[edge].StartNode == startNode) ? _Edges[edge].EndNode : _Edges[edge].StartNode;

                        simple_node.Edges[edge] = new Tuple<int, double>(endNode, _Edges[edge].Cost);

                        if (simple_node.Neighbors.ContainsKey(endNode) && (simple_node.Neighbors[endNode] < _Edges[edge].Cost))
                            continue;

                        simple_node.Neighbors[endNode] = _Edges[edge].Cost;
                        simple_node.EdgeByNeighbor[endNode] = edge;
                        if (turnPenalty)
                        {
                            simple_node.DirectionToNextNode[endNode] = _Nodes[endNode].Point - _Nodes[startNode].Point;
                        }
                    }
                    nodes[startNode] = simple_node;
                }
            }
            else
            {
                //cleaning
                foreach (var node in nodes)
                    node.Value.Clean();

                //assigning
                start_node = _Edges[_AccessPoints[access_id].Edge].StartNode;
                // When the cache is reused it is cleaned and seeded from the two ends of the
                // access edge, as in BuildAccessGradient_NG.
                end_node = _Edges[_AccessPoints[access_id].Edge].EndNode;
                nodes[start_node].CumulativeDistance = _Nodes[start_node].LocalDistanceMap[access_id];
                nodes[end_node].CumulativeDistance = _Nodes[end_node].LocalDistanceMap[access_id];
                nodes[start_node].From = end_node;
                nodes[end_node].From = start_node;

                if(turnPenalty)
                    dir = _Nodes[start_node].Point - _Nodes[end_node].Point;
                collection.Add(new Tuple<int, double, Rhino.Geometry.Vector3d>(start_node, nodes[start_node].CumulativeDistance, dir));

                if (turnPenalty)
                    dir = _Nodes[end_node].Point - _Nodes[start_node].Point;
                collection.Add(new Tuple<int, double, Rhino.Geometry.Vector3d>(end_node, nodes[end_node].CumulativeDistance, dir));

            }

            // The access point's own edge counts as visited even if the search reaches nothing
            // else.
            if (collecte_edges)
                visited_edges.Add(_AccessPoints[access_id].Edge);

            #region NG-Dijkstra

            while (collection.Count > 0)
            {


                // Popping, turn measuring and edge recording follow BuildAccessGradient_NG.
                collection = collection.OrderBy(x => x.Item2).ToList();
                start_distance = collection[0].Item2;
                startNode = collection[0].Item1;
                dir_temp = collection[0].Item3;
                collection.RemoveAt(0);

                foreach (var neighbor in nodes[startNode].Edges)
                {

                    double turn_penalty = 0;
                    if (turnPenalty)
                    {
                        dir = nodes[startNode].DirectionToNextNode[neighbor.Value.Item1];
                        turn = Rhino.Geometry.Vector3d.VectorAngle(dir, dir_temp);

                        if (turn > angleThresholdRadian)
                        {
                            turn_penalty = turnPenaltyValue;
                        }
                    }

                    if (collecte_edges && !tight_edge_collection)
                        visited_edges.Add(neighbor.Key);

                    if (start_distance + neighbor.Value.Item2 + turn_penalty >= radius)
                        continue;

                    if (collecte_edges)
                        visited_edges.Add(neighbor.Key);

                    toNode = nodes[neighbor.Value.Item1];
                    // Unlike the _NG variant, a node is queued again only when this arrival,
                    // penalty included, is strictly cheaper than its stored cost.
                    if (start_distance + neighbor.Value.Item2 + turn_penalty >= toNode.CumulativeDistance)
                        continue;

                    toNode.CumulativeDistance = start_distance + neighbor.Value.Item2 + turn_penalty;
                    toNode.From = startNode;
                    collection.Add(new Tuple<int, double, Rhino.Geometry.Vector3d>(neighbor.Value.Item1, toNode.CumulativeDistance, dir));
                }
            }
            #endregion

            //update node on Network nodes
            if (update_node_map)
            {
                foreach (var node in _Nodes)
                {
                    // A node left at infinite cost loses any earlier entry for this access point,
                    // so a distance from a previous run is not kept.
                    if (double.IsInfinity(nodes[node.Key].CumulativeDistance))
                    {
                        if (node.Value.NetworkDistanceMap.ContainsKey(access_id))
                        {
                            node.Value.NetworkDistanceMap.Remove(access_id);
                        }

                        if (node.Value.FromMap.ContainsKey(access_id))
                        {
                            node.Value.FromMap.Remove(access_id);
                        }

                        continue;
                    }

                    // Reached nodes get their cost and predecessor, and FromMap can be followed
                    // node by node back to the access edge.
                    node.Value.NetworkDistanceMap[access_id] = nodes[node.Key].CumulativeDistance;
                    node.Value.FromMap[access_id] = nodes[node.Key].From;

                }
            }

            after = DateTime.Now;
            duration = after - before;

        }

        //only works with destinations
        public void BuildRedundancyIndexNG(bool only_nearest = false, double detour = 1, double search_radius = double.PositiveInfinity)
        {
            Dictionary<int, SimpleNode> nd_map = new Dictionary<int, SimpleNode>();
            HashSet<Guid> h_map = new HashSet<Guid>();

            // While adjacency data is marked dirty, AdjacencyRadius is set to 0.
            if (IsAdjacencyDirty)
                AdjacencyRadius = 0;


            // Sets RedundancyIndex to 1 for each origin access point.
            foreach (var access in _Origins)
            {
                var ap = _AccessPoints[access];
                ap.RedundancyIndex = 1;
            }
        }




        /// <summary>
        /// For each edge and each origin-destination pair already in the origin's Neighbors, tests
        /// whether a route from origin to destination forced through that edge stays within a
        /// detour allowance, and if so records the route length in EdgeMap_byOD under the pair.
        /// Lengths come from the Gradients of both access points, so gradients must exist for
        /// origins and destinations. Work grows with edges times origins times destinations.
        /// Entries are added or overwritten; the map is not cleared first.
        /// </summary>
        public void BuildEdgeMap(ref Dictionary<Tuple<Guid, Guid>, Dictionary<Guid, double>> EdgeMap_byOD, double detour = 1.0, bool turnPenalty = false, double angleThreshold = 45, double turnPenaltyValue = 10)
        {
            //start at each edge  (one by one)
            Guid current_edge;

            double distance;
            bool valid_edge_distance;

            double turn = 0;
            double angleThresholdRadian = Rhino.RhinoMath.ToRadians(angleThreshold);


            Tuple<Guid, Guid> item;


            // Any meter left open is hidden before a new one opens with a range from 0 to the edge
            // count.
            Rhino.UI.StatusBar.HideProgressMeter();
            int result = Rhino.UI.StatusBar.ShowProgressMeter(0, _Edges.Count, "Calculating EdgeMap", true, true);

            foreach (var edges in _Edges)
            {
                // The meter advances by one relative step per edge, only when it opened, which the
                // call reports as 1.
                if (result == 1) Rhino.UI.StatusBar.UpdateProgressMeter(1, false);

                current_edge = edges.Key;
                int edge_start_node = Edges[current_edge].StartNode;
                int edge_end_node = Edges[current_edge].EndNode;
                NetworkNode start_node_item = Nodes[edge_start_node];
                NetworkNode end_node_item = Nodes[edge_end_node];
                double cost_of_edge = Edges[current_edge].Cost;
                NetworkEdge current_edge_value = edges.Value;

                //by origin
                foreach (var origin_id in Origins)
                {
                    foreach (var destination_id in Destinations)
                    {

                        distance = double.PositiveInfinity; //step_distance + dist to origin + dist to destination
                            valid_edge_distance = false;

                        // Only pairs present in the origin's Neighbors are tested; others get no
                        // entry.
                        if (!_AccessPoints[origin_id].Neighbors.ContainsKey(destination_id))
                            continue;

                        var origin_to_destination = _AccessPoints[origin_id].Neighbors[destination_id];
                                // The allowance is the shortest distance times detour, plus 10
                                // percent of it, plus one turn penalty, which is added even when
                                // turnPenalty is off. Distance 200 and detour 1.2 give 240 + 20 +
                                // 10 = 270.
                                var allowance = origin_to_destination * detour + origin_to_destination * 0.1 + turnPenaltyValue ; // roudning
                        double turn_penalty = 0;

                        //Gradient check, start
                        if (_AccessPoints[origin_id].Gradient.ContainsKey(edge_start_node) && _AccessPoints[destination_id].Gradient.ContainsKey(edge_end_node))
                        {
                            // Forward direction: origin to the edge's start node, across the edge,
                            // then from the end node to the destination, using the destination's
                            // own gradient for that last leg. For example, 120 + 40 + 90 = 250,
                            // under 270.
                            distance = (_AccessPoints[origin_id].Gradient[edge_start_node].Item2 + cost_of_edge + _AccessPoints[destination_id].Gradient[edge_end_node].Item2);

                            // Penalties are worked out only for routes already under the
                            // allowance, and the test is repeated after adding them.
                            if (distance < allowance)
                            {

                                //Turn Penality
                                double turn_penalty_gd=0;
                                if (turnPenalty)
                                {
                                    // Turn where the origin's path into the start node continues
                                    // onto this edge.
                                    int node_before = _AccessPoints[origin_id].Gradient.ContainsKey(edge_start_node) ? _AccessPoints[origin_id].Gradient[edge_start_node].Item1 : -1;
                                    if (node_before > -1)
                                    {
                                        var a1 = _Nodes[edge_start_node].Point - _Nodes[node_before].Point;
                                        var a2 = _Nodes[edge_end_node].Point - _Nodes[edge_start_node].Point;
                                        turn = Rhino.Geometry.Vector3d.VectorAngle(a1, a2);
                                        if (turn > angleThresholdRadian)
                                        {
                                            turn_penalty_gd = turnPenaltyValue;
                                            turn_penalty += turn_penalty_gd;
                                        }
                                    }

                                    // At the far end the destination's path is compared with the
                                    // edge walked backwards, so both ends are measured as arrivals
                                    // from their own side. Two sharp ends add 20 with the default
                                    // penalty.
                                    int node_after = _AccessPoints[destination_id].Gradient.ContainsKey(edge_end_node) ? _AccessPoints[destination_id].Gradient[edge_end_node].Item1 : -1;
                                    if (node_after > -1)
                                    {
                                        var a1 = _Nodes[edge_end_node].Point - _Nodes[node_after].Point;
                                        var a2 = _Nodes[edge_start_node].Point - _Nodes[edge_end_node].Point;
                                        turn = Rhino.Geometry.Vector3d.VectorAngle(a1, a2);
                                        if (turn > angleThresholdRadian)
                                        {
                                            turn_penalty_gd = turnPenaltyValue;
                                            turn_penalty += turn_penalty_gd;
                                        }
                                    }
                                }

                                // For example, 250 plus two penalties of 10 gives 270, which fails
                                // the strict test below against 270.
                                distance += turn_penalty;

                                if (distance < allowance)
                                    valid_edge_distance = true;
                            }
                        }


                        //Gradient check, end
                        turn_penalty = 0;
                        // The reverse direction is tried only when the forward one failed:
                        // destination side at the start node, origin side at the end node.
                        if (!valid_edge_distance)
                        {
                            if (_AccessPoints[destination_id].Gradient.ContainsKey(edge_start_node) && _AccessPoints[origin_id].Gradient.ContainsKey(edge_end_node))
                            {
                                // Mirrors the forward sum with the roles of origin and destination
                                // swapped.
                                double distance2 = (_AccessPoints[destination_id].Gradient[edge_start_node].Item2 + cost_of_edge + _AccessPoints[origin_id].Gradient[edge_end_node].Item2);

                                if (distance2 < allowance)
                                {
                                    //Turn Penality
                                    double turn_penalty_gd = 0;
                                    if (turnPenalty)
                                    {
                                        int node_before = _AccessPoints[destination_id].Gradient.ContainsKey(edge_start_node) ? _AccessPoints[destination_id].Gradient[edge_start_node].Item1 : -1;
                                        if (node_before > -1)
                                        {
                                            var a1 = _Nodes[edge_start_node].Point - _Nodes[node_before].Point;
                                            var a2 = _Nodes[edge_end_node].Point - _Nodes[edge_start_node].Point;
                                            turn = Rhino.Geometry.Vector3d.VectorAngle(a1, a2);
                                            if (turn > angleThresholdRadian)
                                            {
                                                turn_penalty_gd = turnPenaltyValue;
                                                turn_penalty += turn_penalty_gd;
                                            }
                                        }

                                        int node_after = _AccessPoints[origin_id].Gradient.ContainsKey(edge_end_node) ? _AccessPoints[origin_id].Gradient[edge_end_node].Item1 : -1;
                                        if (node_after > -1)
                                        {
                                            var a1 = _Nodes[edge_end_node].Point - _Nodes[node_after].Point;
                                            var a2 = _Nodes[edge_start_node].Point - _Nodes[edge_end_node].Point;
                                            turn = Rhino.Geometry.Vector3d.VectorAngle(a1, a2);
                                            if (turn > angleThresholdRadian)
                                            {
                                                turn_penalty_gd = turnPenaltyValue;
                                                turn_penalty += turn_penalty_gd;
                                            }
                                        }
                                    }

                                    distance2 += turn_penalty;

                                    if (distance2 < allowance)
                                    {
                                        // distance still holds the failed forward value or
                                        // infinity, both at least the allowance, so the minimum is
                                        // distance2.
                                        distance = Math.Min(distance2, distance);
                                        valid_edge_distance = true;
                                    }
                                }

                            }
                        }

                        if (!valid_edge_distance)
                            continue;

                        if (distance > allowance)
                            continue;


                        // Tuples compare by value, so the same origin and destination pair finds
                        // the same inner map.
                        item = new Tuple<Guid, Guid>(origin_id, destination_id);
                        if (!EdgeMap_byOD.ContainsKey(item))
                            EdgeMap_byOD[item] = new Dictionary<Guid, double>();
                        // The stored value is the penalized route length through this edge, which
                        // CollectValidEdges_woProbaility later compares with a tighter allowance.
                        EdgeMap_byOD[item][current_edge] = distance;
                    }
                }
            }
            // The meter is hidden once all edges are processed.
            Rhino.UI.StatusBar.HideProgressMeter();
        }


        /// <summary>
        /// Passes two new empty lists and true to the fuller BuildNodeDistanceMap overload;
        /// whatever that overload puts into the lists is not returned to the caller.
        /// </summary>
        public void BuildNodeDistanceMap(ref Dictionary<Tuple<Guid, Guid>, HashSet<Guid>> edge_map, bool only_nearest = false, double detour = 1, double? quota_raw = null, RhinoDoc doc = null)
        {
            List<Guid> edges_networkdistance_less_than_allowance = new List<Guid>();
            List<Guid> edges_networkdistance_greater_than_allowance = new List<Guid>();
            BuildNodeDistanceMap(ref edge_map, only_nearest, detour, quota_raw, doc, ref edges_networkdistance_less_than_allowance, ref edges_networkdistance_greater_than_allowance, true);
        }




        //Old Draw. Prunned - Do not use
        public void CollectValidEdges(ref Dictionary<Tuple<Guid, Guid>, Dictionary<Guid, double>> edge_map, double detour, bool draw = false)
        {
            // For each origin, rebuilds EdgesOnPath for each destination in its PartialProbability
            // from the pair's entry in edge_map.
            foreach (var origin_id in Origins)
            {
                var origin = AccessPoints[origin_id];
                // Both branches below add the edge, so every edge in the pair's map ends up on the
                // path whatever its cost. Pairs come from PartialProbability; a pair with no whole
                // street between them has no entry in edge_map, and its path is its two edges.
                origin.RedundancyCoefficent = detour;

                foreach (var item in origin.PartialProbability)
                {
                    Guid destination_id = item.Key;
                    // Neighbors is indexed without a check, so each PartialProbability destination
                    // needs a Neighbors entry.
                    double distance = origin.Neighbors[destination_id];
                    double allowance = distance * detour + Tolerance;

                    var edge_probability_map = edge_map.TryGetValue(new Tuple<Guid, Guid>(origin_id, destination_id), out var edges_between) ? edges_between : new Dictionary<Guid, double>();
                    // A new set replaces any earlier path for this destination, and the two end
                    // edges go in first.
                    origin.EdgesOnPath[destination_id] = new HashSet<Guid>();
                    origin.EdgesOnPath[destination_id].Add(origin.Edge);
                    origin.EdgesOnPath[destination_id].Add(AccessPoints[destination_id].Edge);

                    foreach (var edge in edge_probability_map)
                    {

                        if (edge.Value <= allowance + 1)
                        {
                            origin.EdgesOnPath[destination_id].Add(edge.Key);
                        }
                        else
                        {
                            origin.EdgesOnPath[destination_id].Add(edge.Key);

                        }
                    }

                    // With draw set, each path edge's curve is added to the active Rhino document,
                    // so an edge shared by several pairs is added once per pair.
                    if (draw)
                    {
                        foreach (var edge_id in origin.EdgesOnPath[destination_id])
                        {
                            RhinoDoc.ActiveDoc.Objects.AddCurve(Edges[edge_id].Curve);
                        }
                    }
                }
            }
        }

        //primary
        public void CollectValidEdges_woProbaility(ref Dictionary<Tuple<Guid, Guid>, Dictionary<Guid, double>> edge_map, double detour)
        {
            // For each origin, fills EdgesOnPath for each destination in its Neighbors with the
            // two end edges plus each edge from BuildEdgeMap whose stored route length is within
            // distance times detour plus Tolerance.
            foreach (var origin_id in Origins)
            {
                var origin = AccessPoints[origin_id];
                // Records the detour used for this origin's paths.
                origin.RedundancyCoefficent = detour;

                foreach (var destination_id in Destinations)
                {
                    if(!origin.Neighbors.ContainsKey(destination_id))
                        continue;

                    double distance = origin.Neighbors[destination_id];
                    // Tighter than BuildEdgeMap's allowance, which also adds 10 percent and a turn
                    // penalty. With distance 200 and detour 1.2 this is 240 plus Tolerance, so an
                    // edge stored at 255 passes the map but is left out here unless Tolerance is
                    // at least 15.
                    double allowance = distance * detour + Tolerance;

                    // A pair with no qualifying edge in BuildEdgeMap keeps only its two end edges.
                    var edge_probability_map = edge_map.TryGetValue(new Tuple<Guid, Guid>(origin_id, destination_id), out var edges_between) ? edges_between : new Dictionary<Guid, double>();
                    // A new set replaces any earlier path for this destination, and the two end
                    // edges go in first.
                    origin.EdgesOnPath[destination_id] = new HashSet<Guid>();
                    origin.EdgesOnPath[destination_id].Add(origin.Edge);
                    origin.EdgesOnPath[destination_id].Add(AccessPoints[destination_id].Edge);

                    foreach (var edge in edge_probability_map)
                    {

                        // A value equal to the allowance still counts.
                        if (edge.Value <= allowance)
                        {
                            origin.EdgesOnPath[destination_id].Add(edge.Key);
                        }
                    }
                }
            }
        }
    }

}
