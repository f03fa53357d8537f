/*
 * Computes travel costs between origin and destination access points on a street network held in
 * _Nodes, _Edges and _AccessPoints, and searches single routes between two access points. Access
 * points lie part-way along an edge, so every cost begins and ends with a share of an edge's Cost,
 * scaled by how far along the curve the point sits. Node-level maps of the cost to each access
 * point can be rebuilt first; the distance-map builders then run per-origin and per-destination
 * searches and write the results onto each origin's DistanceMap and ShortestPaths and into the
 * caller's edge_map. The three single-pair searches share one setup and frontier, differ in how
 * they extend a path, and report every edge they touch in the caller's visited_edges set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;

namespace LANMEREN
{
    public partial class Network : IDisposable
    {
        /// <summary>
        /// For each origin–destination path held in paths_off_edge, stores the path cost on the
        /// origin and collects the edges a route could use without exceeding the path cost times
        /// detour. Both the origin's and the destination's own edges are always included, and the
        /// chosen set goes into edge_map and the origin's EdgesOnPath. The test relies on each
        /// node's NetworkDistanceMap already holding costs to both ids.
        /// </summary>
        public void BuildNodeDistanceMap_fromOrigin(
            ref Dictionary<Tuple<Guid, Guid>, HashSet<Guid>> edge_map,
            bool only_nearest,
            double detour,
            double? quota_raw,
            RhinoDoc doc
        )
        {
            // Debug switches, all off: when set they add node distance labels, node index labels
            // or edge curves to doc as extra geometry.
            bool debug_values = false;
            bool debug_indicies = false;
            bool DEBUG_paths = false;

            HashSet<Guid> origins = _Origins;
            HashSet<Guid> destinations = _Destinations;

            double quota = 0;
            if (quota_raw != null)
            {
                quota = (double) quota_raw;
            }

            Dictionary<Guid, Path> paths_off_edge = new Dictionary<Guid, Path>();
            Path path;
            Guid destination;

            var visited_edges = new Dictionary<Guid, List<Guid>>();
            var maps_edge = new HashSet<Guid>();
            var nodes_visited_edge = new Dictionary<Guid, HashSet<Guid>>();

            var nodes_visited = new HashSet<Guid>();
            var od_edges = new HashSet<Guid>();
            HashSet<int> indices = new HashSet<int>();

            // t1 is taken before the origin loop, so the time logged at the end covers the whole
            // method.
            System.DateTime t1 = System.DateTime.Now;
            // Any meter left open is hidden first; the new one spans 0 to origins.Count, and later
            // updates and the final hide run only when it returned 1. Each update adds one step
            // because absolute is false.
            Rhino.UI.StatusBar.HideProgressMeter();
            int progress_meter = Rhino.UI.StatusBar.ShowProgressMeter(0, origins.Count, "Calculating OriginDistanceMap", true, true);
            foreach (Guid origin_id in origins)
            {
                // The meter advances before the connection check, so skipped origins still count
                // and the meter reaches origins.Count.
                if (progress_meter == 1) Rhino.UI.StatusBar.UpdateProgressMeter(1, false);
                // CHECK IF ORIGIN IS CONNECTED
                if (!_AccessPoints[origin_id].IsConnected)
                {
                    // Origins not connected to the network get no distances and no edge sets.
                    continue;
                }

                // maps_edge starts empty for each origin; only edges in it are tested against the
                // detour budget below.
                maps_edge = new HashSet<Guid>();
                var edges_on_path = new HashSet<Guid>();
                if (DEBUG_paths)
                {
                    // Draws each edge in maps_edge as a DeepSkyBlue curve; the looked-up end nodes
                    // are not used for drawing.
                    foreach (Guid edge_id in maps_edge)
                    {
                        ObjectAttributes atts = new ObjectAttributes();
                        atts.ObjectColor = System.Drawing.Color.DeepSkyBlue;
                        atts.ColorSource = ObjectColorSource.ColorFromObject;
                        var edge_start_node = _Nodes[_Edges[edge_id].StartNode];
                        var edge_end_node = _Nodes[_Edges[edge_id].EndNode];
                        doc.Objects.AddCurve(_Edges[edge_id].Curve, atts);
                    }
                }

                foreach (var path_obj in paths_off_edge)
                {
                    path = path_obj.Value;
                    destination = path_obj.Key;
                    // The cost is stored under the destination key, and detour is recorded on the
                    // origin as its RedundancyCoefficent.
                    _AccessPoints[path.Origin].DistanceMap[destination] = path.Distance;
                    _AccessPoints[path.Origin].RedundancyCoefficent = detour;

                    var od_tuple = new Tuple<Guid, Guid>(path.Origin, path.Destination);

                    // od_edges is refilled for each path and always starts with the edges of both
                    // access points, since a route begins and ends part-way along them.
                    od_edges.Clear();
                    od_edges.Add(_AccessPoints[path.Origin].Edge);
                    od_edges.Add(_AccessPoints[path.Destination].Edge);

                    // max_dist is the detour budget: a shortest path of cost 100 with detour 1.2
                    // allows routes up to 120.
                    double max_dist = path.Distance * detour;
                    foreach (var edge_id in maps_edge)
                    {
                        int node_start = Edges[edge_id].StartNode;
                        int node_end = Edges[edge_id].EndNode;

                        double edge_cost = Edges[edge_id].Cost;

                        //Compute total distance for route passing through this edge
                        double d1 = Nodes[node_start].NetworkDistanceMap[origin_id];
                        // d1 and d3 are the costs from the origin to the edge's start and end
                        // nodes, d2 and d4 those from the destination; both end nodes must hold
                        // entries for both ids.
                        double d2 = Nodes[node_start].NetworkDistanceMap[destination];
                        double d3 = Nodes[node_end].NetworkDistanceMap[origin_id];
                        double d4 = Nodes[node_end].NetworkDistanceMap[destination];

                        // An edge is kept when origin to start node, across the edge, then end
                        // node to destination, or the same in reverse, stays under max_dist. For
                        // example d1 = 50, cost 10 and d4 = 55 give 115 < 120, so the edge is kept
                        // though it is off the shortest path; a total exactly equal to max_dist is
                        // left out.
                        if (d1 + edge_cost + d4 < max_dist)
                        {
                            od_edges.Add(edge_id);
                        }
                        else if (d2 + edge_cost + d3 < max_dist)
                        {
                            od_edges.Add(edge_id);
                        }
                    }

                    // The same set is stored in edge_map under (origin, destination) and in the
                    // origin's EdgesOnPath under the destination.
                    edge_map[od_tuple] = od_edges;
                    _AccessPoints[path.Origin].EdgesOnPath[destination] = od_edges;
                }
            }
            if (progress_meter == 1) Rhino.UI.StatusBar.HideProgressMeter();

            DateTime t2 = System.DateTime.Now;
            TimeSpan ts = t2 - t1;
            // Only runs longer than half a second are reported to the command line.
            if (ts.TotalMilliseconds > 500) Rhino.RhinoApp.WriteLine("BuildNodeDistanceMap: {0} ms", ts.TotalMilliseconds);

            // Labels each node that has distances with one line per entry: the first two
            // characters of the id's text, then the cost.
            if (debug_values)
            {
                StringBuilder sb = new StringBuilder();
                foreach (int i in _Nodes.Keys)
                {
                    var node = _Nodes[i];
                    if (node.NetworkDistanceMap.Values.Count > 0)
                    {
                        sb.Clear();
                        foreach (var kvp in node.NetworkDistanceMap)
                        {
                            sb.Append(kvp.Key.ToString().Substring(0, 2) + " : " + kvp.Value.ToString() + "\n");
                        }
                        var pl = new Rhino.Geometry.Plane(node.Point, new Rhino.Geometry.Vector3d(0, 0, 1));
                        doc.Objects.AddText(sb.ToString(), pl, 2.0, "Arial", false, false);
                    }
                }
            }
            if (debug_indicies)
            {
                foreach (int i in _Nodes.Keys)
                {
                    var node = _Nodes[i];
                    if (node.NetworkDistanceMap.Values.Count > 0)
                    {
                        // Subtracting (-3, 0, 0) places the index label 3 units along +x from the
                        // node, beside any distance label at the node itself.
                        var pl = new Rhino.Geometry.Plane(node.Point - new Rhino.Geometry.Vector3d(-3, 0, 0), new Rhino.Geometry.Vector3d(0, 0, 1));
                        doc.Objects.AddText(i.ToString(), pl, 2.0, "Arial", false, false);
                    }
                }
            }
        }

        /// <summary>
        /// Runs in two passes. First, each connected origin allowed by origin_filter is searched
        /// with BuildShortesPaths_byOriginNeigbors, each resulting path's cost and Path are stored
        /// on that origin under its destination, and every destination reached is collected.
        /// Second, each collected connected destination is searched back to all origins with
        /// BuildShortestPaths; only pairs the first pass left empty are filled, and their edges are
        /// stored or merged under the reversed key.
        /// </summary>
        public void BuildNodeDistanceMap(
            ref Dictionary<Tuple<Guid, Guid>, HashSet<Guid>> edge_map,
            bool only_nearest,
            double detour,
            double? quota_raw,
            RhinoDoc doc,
            ref List<Guid> origin_filter,
            ref List<Guid> destination_selection,
            bool clear_local_map
        )
        {
            // Debug switches, all off: node distance labels, node index labels, per-origin
            // distance text and edge curves drawn into doc.
            bool debug_values = false;
            bool debug_indicies = false;
            bool DEBUG_distance_text = false;
            bool DEBUG_paths = false;

            HashSet<Guid> origins = _Origins;
            HashSet<Guid> destinations = _Destinations;

            double quota = 0;
            if (quota_raw != null)
            {
                quota = (double) quota_raw;
            }

            Dictionary<Guid, Path> paths_off_edge = new Dictionary<Guid, Path>();
            Path path;
            Guid destination;

            var visited_edges = new Dictionary<Guid, List<Guid>>();
            var maps_edge = new HashSet<Guid>();

            HashSet<Guid> DpsColored = new HashSet<Guid>();
            HashSet<int> indices = new HashSet<int>();

            System.DateTime t1 = System.DateTime.Now;
            // With clear_local_map, every node's LocalDistanceMap is emptied and rebuilt from the
            // current access points before any search runs.
            if (clear_local_map) BuildNodeLocalDistanceMap(true);
            // gradient_nodes is shared by the BuildAccessGradient calls of all destinations, which
            // also receive maps_edge; maps_edge is replaced per origin afterwards.
            Dictionary<int, Core.SimpleNode> gradient_nodes = new Dictionary<int, Core.SimpleNode>();
            foreach (Guid destination_id in destinations)
                BuildAccessGradient(destination_id, ref gradient_nodes, ref maps_edge);
            Rhino.UI.StatusBar.HideProgressMeter();
            int progress_meter = Rhino.UI.StatusBar.ShowProgressMeter(0, origins.Count, "Calculating OriginDistanceMap", true, true);
            foreach (Guid origin_id in origins)
            {
                // The meter advances before the skips below, so filtered and unconnected origins
                // still count as one step each.
                if (progress_meter == 1) Rhino.UI.StatusBar.UpdateProgressMeter(1, false);
                // CHECK IF ORIGIN IS CONNECTED
                if (!_AccessPoints[origin_id].IsConnected)
                {
                    continue;
                }

                // A fresh set per origin, made before the filter check; the search below fills it
                // through ref.
                maps_edge = new HashSet<Guid>();
                // An empty origin_filter lets every origin through; otherwise only listed origins
                // are searched, each check being a linear scan of the list.
                if (origin_filter.Count > 0)
                {
                    if (!origin_filter.Contains(origin_id))
                    {
                        continue;
                    }
                }

                HashSet<Guid> dest_ids = new HashSet<Guid>();
                if (destination_selection.Count > 0)
                {
                    dest_ids = new HashSet<Guid>(destination_selection);
                }
                else
                {
                    dest_ids = new HashSet<Guid>(destinations);
                }

                // only_nearest and quota_raw are passed straight through; paths_off_edge comes
                // back keyed by destination and is the dictionary read in the loop below.
                BuildShortesPaths_byOriginNeigbors(origin_id, ref paths_off_edge, ref maps_edge, ref indices, only_nearest, quota_raw, false);

                if (DEBUG_paths)
                {
                    foreach (Guid edge_id in maps_edge)
                    {
                        ObjectAttributes atts = new ObjectAttributes();
                        atts.ObjectColor = System.Drawing.Color.DeepSkyBlue;
                        atts.ColorSource = ObjectColorSource.ColorFromObject;
                        var edge_start_node = _Nodes[_Edges[edge_id].StartNode];
                        var edge_end_node = _Nodes[_Edges[edge_id].EndNode];
                        doc.Objects.AddCurve(_Edges[edge_id].Curve, atts);
                    }
                }

                foreach (var path_obj in paths_off_edge)
                {
                    path = path_obj.Value;
                    destination = path_obj.Key;

                    // Each path's cost and the Path itself are stored on its origin, keyed by
                    // destination.
                    _AccessPoints[path.Origin].DistanceMap[destination] = path.Distance;
                    _AccessPoints[path.Origin].ShortestPaths[path.Destination] = path;

                    // Writes all of the origin's current distances, one per line, at the origin's
                    // point; this runs once per path, so labels for one origin are stacked.
                    if (DEBUG_distance_text)
                    {
                        var centoid_origin = _AccessPoints[path.Origin].Point;

                        var plane = new Rhino.Geometry.Plane(centoid_origin, new Rhino.Geometry.Vector3d(0, 0, 1));
                        doc.Objects.AddText(
                            String.Join("\n", _AccessPoints[path.Origin].DistanceMap.Values.ToArray())
                            , plane, 2.0, "Arial", false, false);
                    }

                    var od_tuple = new Tuple<Guid, Guid>(path.Origin, path.Destination);
                    // Every destination pair of this origin maps to the same maps_edge object
                    // rather than a per-pair copy.
                    edge_map[od_tuple] = maps_edge;
                    // Only destinations reached from some origin are searched back in the second
                    // pass.
                    DpsColored.Add(path.Destination);
                }
            }
            if (progress_meter == 1) Rhino.UI.StatusBar.HideProgressMeter();

            // The meter is restarted without hiding first; its range is the number of destinations
            // reached in the origin pass.
            progress_meter = Rhino.UI.StatusBar.ShowProgressMeter(0, DpsColored.Count, "DestinationDistanceMap", true, true);
            // u1 restarts the clock, so the time logged below covers only the destination pass,
            // not BuildAccessGradient or the origin pass.
            DateTime u1 = System.DateTime.Now;

            foreach (Guid destination_id in DpsColored)
            {
                // One meter step per reached destination, counted even when it is skipped as
                // unconnected.
                if (progress_meter == 1) Rhino.UI.StatusBar.UpdateProgressMeter(1, false);
                // CHECK IF DESTINATION IS CONNECTED
                if (!_AccessPoints[destination_id].IsConnected)
                {
                    continue;
                }

                maps_edge = new HashSet<Guid>();
                // Searches from this destination to every origin; a fresh maps_edge per
                // destination collects the edges, and detour and quota_raw are passed through.
                BuildShortestPaths(destination_id, new HashSet<Guid>(origins), ref paths_off_edge,
                                ref maps_edge, ref indices, false, detour, quota_raw, false);

                foreach (var path_obj in paths_off_edge)
                {
                    path = path_obj.Value;
                    destination = path_obj.Key;

                    // A pair the origin pass already filled is logged as ERROR and left unchanged,
                    // so origin-pass values win for pairs both passes find.
                    if (_AccessPoints[path.Origin].DistanceMap.ContainsKey(destination))
                    {
                        Rhino.RhinoApp.WriteLine("ERROR {0}, {1}", path.Origin, destination);
                        continue;
                    }

                    _AccessPoints[path.Origin].DistanceMap[destination] = path.Distance;
                    _AccessPoints[path.Origin].ShortestPaths[destination] = path;

                    if (DEBUG_distance_text)
                    {
                        var centoid_origin = _AccessPoints[path.Origin].Point;

                        var plane = new Rhino.Geometry.Plane(centoid_origin, new Rhino.Geometry.Vector3d(0, 0, 1));
                        doc.Objects.AddText(
                            String.Join("\n", _AccessPoints[path.Origin].DistanceMap.Values.ToArray())
                            , plane, 2.0, "Arial", false, false);
                    }
                    // The key is built as (path.Destination, path.Origin), the reverse field order
                    // of the origin pass.
                    var od_tuple = new Tuple<Guid, Guid>(path.Destination, path.Origin);

                    // An existing entry is merged with UnionWith, so a set the origin pass shared
                    // among pairs grows for all of them; otherwise this destination's maps_edge is
                    // stored as is.
                    if (edge_map.ContainsKey(od_tuple)) edge_map[od_tuple].UnionWith(maps_edge);
                    else edge_map[od_tuple] = maps_edge;
                }
            }
            if (progress_meter == 1) Rhino.UI.StatusBar.HideProgressMeter();

            DateTime t2 = System.DateTime.Now;
            TimeSpan ts = t2 - u1;
            if (ts.TotalMilliseconds > 500) Rhino.RhinoApp.WriteLine("BuildNodeDistanceMap: {0} ms", ts.TotalMilliseconds);

            // Same node labels as the debug_values block of the origin-only builder: two id
            // characters and a cost per line.
            if (debug_values)
            {
                StringBuilder sb = new StringBuilder();
                foreach (int i in _Nodes.Keys)
                {
                    var node = _Nodes[i];
                    if (node.NetworkDistanceMap.Values.Count > 0)
                    {
                        sb.Clear();
                        foreach (var kvp in node.NetworkDistanceMap)
                        {
                            sb.Append(kvp.Key.ToString().Substring(0, 2) + " : " + kvp.Value.ToString() + "\n");
                        }
                        var pl = new Rhino.Geometry.Plane(node.Point, new Rhino.Geometry.Vector3d(0, 0, 1));
                        doc.Objects.AddText(sb.ToString(), pl, 2.0, "Arial", false, false);
                    }
                }
            }
            if (debug_indicies)
            {
                foreach (int i in _Nodes.Keys)
                {
                    var node = _Nodes[i];
                    if (node.NetworkDistanceMap.Values.Count > 0)
                    {
                        // The index label sits 3 units along +x from the node.
                        var pl = new Rhino.Geometry.Plane(node.Point - new Rhino.Geometry.Vector3d(-3, 0, 0), new Rhino.Geometry.Vector3d(0, 0, 1));
                        doc.Objects.AddText(i.ToString(), pl, 2.0, "Arial", false, false);
                    }
                }
            }
        }


        /// <summary>
        /// Stores, on both end nodes of each connected access point's edge, the cost of reaching
        /// that point from the node, keyed by the access point's id; destinations are written
        /// before origins. With an impedance cost the edge's Cost is split in proportion to
        /// NetworkDistanceAlongEdge over CurveLength, otherwise raw lengths are used: CurveLength
        /// 200, distance along 50 and Cost 400 give 100 at the start node and 300 at the end node,
        /// or 50 and 150 without impedance.
        /// </summary>
        public void BuildNodeLocalDistanceMap(bool clean_before = true)
        {
            AccessPoint access_point;
            NetworkEdge edge;
            int index;

            // With clean_before false, entries from earlier calls stay, and the ContainsKey checks
            // below keep them instead of overwriting them.
            if (clean_before)
            {
                foreach (var kvp in _Nodes)
                {
                    kvp.Value.LocalDistanceMap.Clear();
                }
            }

            foreach (Guid id in _Destinations)
            {
                access_point = _AccessPoints[id];
                // Access points not connected to the network have no edge to measure along and are
                // skipped.
                if (!access_point.IsConnected)
                {
                    continue;
                }

                edge = _Edges[access_point.Edge];
                index = edge.StartNode;

                // Only the first value written for an id at a node is kept; an id that is both a
                // destination and an origin keeps the destination-pass value, which uses the same
                // formula.
                if (!_Nodes[index].LocalDistanceMap.ContainsKey(id))
                {

                    if (edge.HasImpedanceCost)
                    {
                        _Nodes[index].LocalDistanceMap[id] = (
                            access_point.NetworkDistanceAlongEdge
                            / edge.CurveLength
                            ) * edge.Cost;
                    }
                    else
                    {
                        _Nodes[index].LocalDistanceMap[id] = access_point.NetworkDistanceAlongEdge;
                    }
                }

                // The end node takes the remaining part of the edge, CurveLength minus the
                // distance along it.
                index = edge.EndNode;
                if (!_Nodes[index].LocalDistanceMap.ContainsKey(id))
                {

                    if (edge.HasImpedanceCost)
                    {
                        _Nodes[index].LocalDistanceMap[id] = (
                            (edge.CurveLength - access_point.NetworkDistanceAlongEdge)
                            / edge.CurveLength
                            ) * edge.Cost;
                    }
                    else
                    {
                        _Nodes[index].LocalDistanceMap[id] = edge.CurveLength - access_point.NetworkDistanceAlongEdge;
                    }
                }
            }

            // Origins are handled exactly like the destinations above.
            foreach (Guid id in _Origins)
            {
                access_point = _AccessPoints[id];
                if (!access_point.IsConnected)
                {
                    continue;
                }

                edge = _Edges[access_point.Edge];
                index = edge.StartNode;

                if (!_Nodes[index].LocalDistanceMap.ContainsKey(id))
                {
                    if (edge.HasImpedanceCost)
                    {
                        _Nodes[index].LocalDistanceMap[id] = (
                            access_point.NetworkDistanceAlongEdge
                            / edge.CurveLength
                            ) * edge.Cost;
                    }
                    else
                    {
                        _Nodes[index].LocalDistanceMap[id] = access_point.NetworkDistanceAlongEdge;
                    }
                }

                index = edge.EndNode;
                if (!_Nodes[index].LocalDistanceMap.ContainsKey(id))
                {
                    if (edge.HasImpedanceCost)
                    {
                        _Nodes[index].LocalDistanceMap[id] = (
                            (edge.CurveLength - access_point.NetworkDistanceAlongEdge)
                            / edge.CurveLength
                            ) * edge.Cost;
                    }
                    else
                    {
                        _Nodes[index].LocalDistanceMap[id] = edge.CurveLength - access_point.NetworkDistanceAlongEdge;
                    }
                }
            }
        }

        /// <summary>
        /// Best-first search from origin to destination: each frontier path ends at a node,
        /// Distance is its cost so far and Sum adds the straight-line distance from that node to
        /// the destination's point on its edge. The lowest Sum is taken each round and extended
        /// over every edge of its last node; reaching the destination's edge records a candidate,
        /// and the best candidate's cost then prunes extensions whose Sum exceeds it by more than
        /// Tolerance. The search runs until the frontier empties, prints the round count and
        /// returns the cheapest candidate.
        /// </summary>
        public Path SolveAStart(
            Guid origin_id, Guid destination_id, double detour, double search_radius,
            ref HashSet<Guid> visited_edges
        )
        {
            Dictionary<Guid, Path> paths_all = new Dictionary<Guid, Path>();
            List<Path> paths = new List<Path>();
            int iteration = 0;

            // final_path stays a new, empty Path when no route is found within search_radius.
            Path final_path = new Path();
            Path shortest_path;

            NetworkEdge edge;
            Rhino.Geometry.Point3d pS, pD;
            AccessPoint origin, destination;
            double new_sum;

            int node_id;
            int edge_other_node;
            // Cost of the best route found so far; infinity means there is no bound yet.
            double min_distance = double.PositiveInfinity;

            origin = _AccessPoints[origin_id];
            destination = _AccessPoints[destination_id];

            // pD is the destination's point on its edge and the target of every straight-line
            // estimate.
            pS = origin.PointOnEdge;
            pD = destination.PointOnEdge;

            Guid destination_edge = destination.Edge;

            // The origin's own edge is always reported in visited_edges, even when no route is
            // found.
            visited_edges.Add(origin.Edge);

            // When both points lie on the same edge, the direct cost is their gap as a share of
            // the edge's Cost: positions 30 and 80 on a curve of 100 with Cost 200 give 100. It
            // becomes the first bound if within search_radius plus Tolerance, but the node search
            // still runs and replaces it with any strictly cheaper route; this path has no Nodes
            // list and never enters the frontier.
            if (origin.Edge == destination.Edge)
            {
                shortest_path = new Path();
                shortest_path.Origin = origin_id;
                shortest_path.Destination = destination_id;
                shortest_path.Edges = new List<Guid>();
                shortest_path.Edges.Add(origin.Edge);
                shortest_path.Distance = Math.Abs(destination.NetworkDistanceAlongEdge - origin.NetworkDistanceAlongEdge) / Edges[origin.Edge].CurveLength * Edges[origin.Edge].Cost;
                if (shortest_path.Distance < search_radius + Tolerance)
                {
                    final_path = shortest_path;
                    min_distance = shortest_path.Distance;
                    paths_all[shortest_path.Destination] = shortest_path;
                }
            }

            edge = Edges[origin.Edge];
            shortest_path = new Path();
            shortest_path.Origin = origin_id;
            shortest_path.Edges = new List<Guid>();
            shortest_path.Edges.Add(origin.Edge);
            shortest_path.Nodes = new List<int>();
            shortest_path.Nodes.Add(edge.StartNode);
            // Cost from the origin back to its edge's start node: distance along 30 on a curve of
            // 100 with Cost 200 gives 60.
            shortest_path.Distance = origin.NetworkDistanceAlongEdge / edge.CurveLength * edge.Cost;
            // Two starting paths leave the origin towards either end of its edge, both measured in
            // the edge's cost.
            shortest_path.Sum = shortest_path.Distance + _Nodes[edge.StartNode].Point.DistanceTo(pD);
            // Sum is Distance plus the straight-line distance from the start node to pD, the value
            // the frontier is ordered by.
            paths.Add(shortest_path);

            edge = Edges[origin.Edge];
            shortest_path = new Path();
            shortest_path.Origin = origin_id;
            shortest_path.Edges = new List<Guid>();
            shortest_path.Edges.Add(origin.Edge);
            shortest_path.Nodes = new List<int>();
            shortest_path.Nodes.Add(edge.EndNode);
            // The end-node path takes the rest of the edge's cost: 200 minus 60 gives 140 in the
            // same example.
            shortest_path.Distance = edge.Cost - origin.NetworkDistanceAlongEdge / edge.CurveLength * edge.Cost;
            shortest_path.Sum = shortest_path.Distance + _Nodes[edge.EndNode].Point.DistanceTo(pD);
            paths.Add(shortest_path);

            while (paths.Count > 0)
            {
                iteration++;
                // The whole frontier is re-sorted by Sum each round and the first path taken;
                // OrderBy keeps the earlier path first on equal Sums.
                paths = paths.OrderBy(x => x.Sum).ToList();

                shortest_path = paths[0];
                paths.RemoveAt(0);
                // Every frontier path holds at least one node, so Last always has an element.
                node_id = shortest_path.Nodes.Last<int>();

                foreach (Guid edge_id in _Nodes[node_id].Edges)
                {
                    edge = _Edges[edge_id];
                    // The neighbour across this edge from the current node.
                    edge_other_node = edge.StartNode == node_id ? edge.EndNode : edge.StartNode;

                    // The destination's street may be entered from a node already on the path.
                    if (destination_edge == edge_id)
                    {
                        // Check if path to destination has been found, on a copy: later branches
                        // from this node start from the popped path.
                        Path found_path = shortest_path;
                        found_path.Edges = shortest_path.Edges.ToList();
                        found_path.Edges.Add(edge_id);

                        // Identify direction of distance
                        if (node_id == edge.StartNode)
                        {
                            // Entering from the edge's start node adds the share up to the
                            // destination's position, from the end node the rest: position 25 on a
                            // curve of 100 with Cost 40 adds 10 from the start, 30 from the end.
                            found_path.Distance += destination.NetworkDistanceAlongEdge / edge.CurveLength * edge.Cost;
                        }
                        else
                        {
                            found_path.Distance += edge.Cost - destination.NetworkDistanceAlongEdge / edge.CurveLength * edge.Cost;
                        }

                        found_path.Destination = destination_id;

                        // Ensure this is the shortest path
                        if (min_distance > found_path.Distance)
                        {
                            // A candidate replaces the current one only when strictly cheaper, and
                            // its cost then becomes the bound for pruning further extensions.
                            final_path = found_path;
                            min_distance = found_path.Distance;

                            paths_all[destination_id] = found_path;

                            // The destination's edge is reported as visited only when it yields a
                            // new best route.
                            visited_edges.Add(edge_id);
                        }
                    }
                    else
                    {
                        //Skip already visited nodes
                        if (shortest_path.Nodes.Contains(edge_other_node)) continue;

                        // new_sum is the cost to reach the neighbour plus its straight-line
                        // distance to pD; it is compared with min_distance and with search_radius,
                        // each with Tolerance slack, so search_radius bounds this estimate rather
                        // than the cost alone.
                        new_sum = shortest_path.Distance + edge.Cost + _Nodes[edge_other_node].Point.DistanceTo(pD);
                        if (new_sum > min_distance + Tolerance)
                        {
                            continue;
                        }
                        if (new_sum > search_radius + Tolerance)
                        {
                            continue;
                        }

                        // Add to iterating paths if it's shorter than the known shortest path

                        var new_path = new Path();
                        new_path.Nodes = shortest_path.Nodes.ToList(); new_path.Nodes.Add(edge_other_node);
                        new_path.Edges = shortest_path.Edges.ToList(); new_path.Edges.Add(edge_id);
                        // FullEdgeDistance sums only whole edges added here; the partial first
                        // edge is not counted in it.
                        new_path.FullEdgeDistance = shortest_path.FullEdgeDistance + edge.Cost;
                        new_path.Distance = shortest_path.Distance + edge.Cost;
                        new_path.Origin = shortest_path.Origin;
                        new_path.Sum = new_sum;
                        paths.Add(new_path);
                        // Every edge that yields a new frontier path is reported, so visited_edges
                        // shows the explored area, not only the final route.
                        visited_edges.Add(edge_id);
                    }
                }
            }
            // Prints how many paths were taken from the frontier.
            Rhino.RhinoApp.WriteLine("counter: {0}", iteration);
            return final_path;
        }

        /// <summary>
        /// Same search as SolveAStart, except that neighbours already on the path are skipped
        /// before the destination-edge test. A path that has passed node A and now ends at node B
        /// therefore cannot reach a destination lying on edge A–B from B, which SolveAStart would
        /// count as a candidate.
        /// </summary>
        public Path SolveAStartByNodes(
            Guid origin_id, Guid destination_id, double detour, double search_radius,
            ref HashSet<Guid> visited_edges
        )
        {
            Dictionary<Guid, Path> paths_all = new Dictionary<Guid, Path>();
            List<Path> paths = new List<Path>();
            int iteration = 0;

            Path final_path = new Path();
            Path shortest_path;

            NetworkEdge edge;
            Rhino.Geometry.Point3d pS, pD;
            AccessPoint origin, destination;
            double new_sum;

            int node_id;
            int edge_other_node;
            double min_distance = double.PositiveInfinity;

            origin = _AccessPoints[origin_id];
            destination = _AccessPoints[destination_id];

            pS = origin.PointOnEdge;
            pD = destination.PointOnEdge;

            Guid destination_edge = destination.Edge;

            // The origin's own edge is reported as visited before any search.
            visited_edges.Add(origin.Edge);

            // Same-edge direct cost as in SolveAStart: the gap between the two positions as a
            // share of the edge's Cost, kept only within search_radius plus Tolerance.
            if (origin.Edge == destination.Edge)
            {
                shortest_path = new Path();
                shortest_path.Origin = origin_id;
                shortest_path.Destination = destination_id;
                shortest_path.Edges = new List<Guid>();
                shortest_path.Edges.Add(origin.Edge);
                shortest_path.Distance = Math.Abs(destination.NetworkDistanceAlongEdge - origin.NetworkDistanceAlongEdge) / Edges[origin.Edge].CurveLength * Edges[origin.Edge].Cost;
                if (shortest_path.Distance < search_radius + Tolerance)
                {
                    final_path = shortest_path;
                    min_distance = shortest_path.Distance;
                    paths_all[shortest_path.Destination] = shortest_path;
                }
            }

            edge = Edges[origin.Edge];
            shortest_path = new Path();
            shortest_path.Origin = origin_id;
            shortest_path.Edges = new List<Guid>();
            shortest_path.Edges.Add(origin.Edge);
            shortest_path.Nodes = new List<int>();
            shortest_path.Nodes.Add(edge.StartNode);
            // Starting path towards the start node, costed by the share of the edge behind the
            // origin.
            shortest_path.Distance = origin.NetworkDistanceAlongEdge / edge.CurveLength * edge.Cost;
            shortest_path.Sum = shortest_path.Distance + _Nodes[edge.StartNode].Point.DistanceTo(pD);
            paths.Add(shortest_path);

            edge = Edges[origin.Edge];
            shortest_path = new Path();
            shortest_path.Origin = origin_id;
            shortest_path.Edges = new List<Guid>();
            shortest_path.Edges.Add(origin.Edge);
            shortest_path.Nodes = new List<int>();
            shortest_path.Nodes.Add(edge.EndNode);
            // Starting path towards the end node, costed by the rest of the edge.
            shortest_path.Distance = edge.Cost - origin.NetworkDistanceAlongEdge / edge.CurveLength * edge.Cost;
            shortest_path.Sum = shortest_path.Distance + _Nodes[edge.EndNode].Point.DistanceTo(pD);
            paths.Add(shortest_path);

            while (paths.Count > 0)
            {
                iteration++;
                // Lowest Sum first, re-sorted every round.
                paths = paths.OrderBy(x => x.Sum).ToList();

                shortest_path = paths[0];
                paths.RemoveAt(0);
                node_id = shortest_path.Nodes.Last<int>();

                foreach (Guid edge_id in _Nodes[node_id].Edges)
                {
                    edge = _Edges[edge_id];
                    edge_other_node = edge.StartNode == node_id ? edge.EndNode : edge.StartNode;

                    //Skip already visited nodes
                    if (shortest_path.Nodes.Contains(edge_other_node)) continue;


                    // Reached only when the far node of the destination's edge is not yet on the
                    // path.
                    if (destination_edge == edge_id)
                    {
                        // Check if path to destination has been found, on a copy: later branches
                        // from this node start from the popped path.
                        Path found_path = shortest_path;
                        found_path.Edges = shortest_path.Edges.ToList();
                        found_path.Edges.Add(edge_id);

                        // Identify direction of distance
                        if (node_id == edge.StartNode)
                        {
                            // Share of the edge up to the destination when entering from its start
                            // node; the else branch adds the remainder.
                            found_path.Distance += destination.NetworkDistanceAlongEdge / edge.CurveLength * edge.Cost;
                        }
                        else
                        {
                            found_path.Distance += edge.Cost - destination.NetworkDistanceAlongEdge / edge.CurveLength * edge.Cost;
                        }

                        found_path.Destination = destination_id;

                        // Ensure this is the shortest path
                        if (min_distance > found_path.Distance)
                        {
                            // Strictly cheaper candidates replace the current one and tighten the
                            // pruning bound.
                            final_path = found_path;
                            min_distance = found_path.Distance;

                            paths_all[destination_id] = found_path;

                            visited_edges.Add(edge_id);
                        }
                    }
                    else
                    {
                        // Estimated total through the neighbour, pruned against the best cost and
                        // the search radius, each with Tolerance slack.
                        new_sum = shortest_path.Distance + edge.Cost + _Nodes[edge_other_node].Point.DistanceTo(pD);
                        if (new_sum > min_distance + Tolerance)
                        {
                            continue;
                        }
                        if (new_sum > search_radius + Tolerance)
                        {
                            continue;
                        }

                        // Add to iterating paths if it's shorter than the known shortest path

                        var new_path = new Path();
                        new_path.Nodes = shortest_path.Nodes.ToList(); new_path.Nodes.Add(edge_other_node);
                        new_path.Edges = shortest_path.Edges.ToList(); new_path.Edges.Add(edge_id);
                        // Only whole edges are added to FullEdgeDistance.
                        new_path.FullEdgeDistance = shortest_path.FullEdgeDistance + edge.Cost;
                        new_path.Distance = shortest_path.Distance + edge.Cost;
                        new_path.Origin = shortest_path.Origin;
                        new_path.Sum = new_sum;
                        paths.Add(new_path);
                        // Each edge that produced a new frontier path is reported in
                        // visited_edges.
                        visited_edges.Add(edge_id);
                    }
                }
            }
            // Prints the round count before returning the best path or the empty one.
            Rhino.RhinoApp.WriteLine("counter: {0}", iteration);
            return final_path;
        }

        /// <summary>
        /// Greedy variant of the same search: a taken path is not branched but extended in place
        /// along the one neighbour edge with the lowest edge Cost plus straight-line distance from
        /// the new node to pD, then put back on the frontier. The frontier starts with the two
        /// paths leaving the origin's edge and each round returns at most one path, so it never
        /// holds more than two. A path drops out when its last node has no usable neighbour, and
        /// the search ends when both are gone.
        /// </summary>
        public Path SolveGreedy(
            Guid origin_id, Guid destination_id, double detour, double search_radius,
            ref HashSet<Guid> visited_edges
        )
        {
            Dictionary<Guid, Path> paths_all = new Dictionary<Guid, Path>();
            List<Path> paths = new List<Path>();
            int iteration = 0;

            Path final_path = new Path();
            Path start_path;

            NetworkEdge edge;
            Rhino.Geometry.Point3d pS, pD;
            AccessPoint origin, destination;

            int start_node_id;
            int new_node_id;

            double best_sum;
            Guid best_edge_id;
            int best_node_id;
            double best_extra;

            double extra;

            double min_distance = double.PositiveInfinity;
            origin = _AccessPoints[origin_id];
            destination = _AccessPoints[destination_id];

            pS = origin.PointOnEdge;
            pD = destination.PointOnEdge;

            Guid destination_edge = destination.Edge;

            // Set line start links as best path
            visited_edges.Add(origin.Edge);

            // Same-edge direct cost, kept as the first bound only within search_radius plus
            // Tolerance.
            if (origin.Edge == destination.Edge)
            {
                start_path = new Path();
                start_path.Origin = origin_id;
                start_path.Destination = destination_id;
                start_path.Edges = new List<Guid>();
                start_path.Edges.Add(origin.Edge);
                start_path.Distance = Math.Abs(destination.NetworkDistanceAlongEdge - origin.NetworkDistanceAlongEdge) / Edges[origin.Edge].CurveLength * Edges[origin.Edge].Cost;
                if (start_path.Distance < search_radius + Tolerance)
                {
                    final_path = start_path;
                    min_distance = start_path.Distance;
                    paths_all[start_path.Destination] = start_path;
                }
            }

            edge = Edges[origin.Edge];
            start_path = new Path();
            start_path.Origin = origin_id;
            start_path.Edges = new List<Guid>();
            start_path.Edges.Add(origin.Edge);
            start_path.Nodes = new List<int>();
            start_path.Nodes.Add(edge.StartNode);
            start_path.Distance = origin.NetworkDistanceAlongEdge / edge.CurveLength * edge.Cost;
            // Sum here is the straight-line estimate alone, without Distance, unlike the
            // best-first searches.
            start_path.Sum = _Nodes[edge.StartNode].Point.DistanceTo(pD);
            paths.Add(start_path);

            edge = Edges[origin.Edge];
            start_path = new Path();
            start_path.Origin = origin_id;
            start_path.Edges = new List<Guid>();
            start_path.Edges.Add(origin.Edge);
            start_path.Nodes = new List<int>();
            start_path.Nodes.Add(edge.EndNode);
            start_path.Distance = edge.Cost - origin.NetworkDistanceAlongEdge / edge.CurveLength * edge.Cost;
            start_path.Sum = _Nodes[edge.EndNode].Point.DistanceTo(pD);
            paths.Add(start_path);

            while (paths.Count > 0)
            {
                iteration++;

                //Choose the path with the least d + h
                paths = paths.OrderBy(x => x.Sum).ToList();
                start_path = paths[0];
                paths.RemoveAt(0);

                start_node_id = start_path.Nodes.Last<int>();

                // Reset each round; best_sum left at infinity means no neighbour qualified.
                best_sum = double.PositiveInfinity;
                best_edge_id = Guid.Empty;
                best_node_id = -1;
                best_extra = 0;

                foreach (Guid edge_id in _Nodes[start_node_id].Edges)
                {
                    edge = _Edges[edge_id];
                    new_node_id = edge.StartNode == start_node_id ? edge.EndNode : edge.StartNode;
                    // Neighbours already on the path are skipped before the destination-edge test,
                    // so a destination edge whose far node is on the path is never entered.
                    if (start_path.Nodes.Contains(new_node_id)) continue;

                    if (destination_edge == edge_id)
                    {
                        // Check if path to destination has been found, on a copy: the path itself
                        // is extended further below.
                        Path found_path = start_path;
                        found_path.Nodes = start_path.Nodes.ToList();
                        found_path.Edges = start_path.Edges.ToList();
                        found_path.Edges.Add(edge_id);

                        // Identify direction of distance
                        if (start_node_id == edge.StartNode)
                        {
                            // Share of the edge up to the destination when entering from its start
                            // node; the else branch adds the remainder.
                            found_path.Distance += destination.NetworkDistanceAlongEdge / edge.CurveLength * edge.Cost;
                        }
                        else
                        {
                            found_path.Distance += edge.Cost - destination.NetworkDistanceAlongEdge / edge.CurveLength * edge.Cost;
                        }

                        found_path.Destination = destination_id;

                        // Ensure this is the shortest path
                        if (min_distance > found_path.Distance)
                        {
                            // Strictly cheaper candidates replace the current one and become the
                            // bound for the tests below.
                            final_path = found_path;
                            min_distance = found_path.Distance;

                            paths_all[destination_id] = found_path;

                            visited_edges.Add(edge_id);
                        }
                    }
                    else
                    {
                        // extra is only this step's Cost plus the estimate from the new node,
                        // without the path's earlier cost, so neighbours are ranked by the step
                        // alone.
                        extra = edge.Cost + _Nodes[new_node_id].Point.DistanceTo(pD);

                        // Throw away new_paths if they are too long
                        if (start_path.Distance > min_distance + Tolerance)
                        {
                            continue;
                        }
                        // Like the min_distance test above, this checks the path's cost before the
                        // step, so once either limit is passed every other neighbour is skipped
                        // and the path drops out.
                        if (start_path.Distance > search_radius + Tolerance)
                        {
                            continue;
                        }

                        // Add to iterating paths if it's shorter than the known shortest path
                        if (extra < best_sum)
                        {
                            // The test is strict, so on equal values the first edge in the node's
                            // Edges order wins.
                            best_sum = extra;
                            best_edge_id = edge_id;
                            best_node_id = new_node_id;
                            // best_extra is the chosen edge's Cost alone, the amount added to
                            // Distance.
                            best_extra = edge.Cost;
                        }
                    }
                }

                // With no qualifying neighbour the taken path is not put back.
                if (best_sum < double.PositiveInfinity)
                {
                    start_path.Nodes.Add(best_node_id);
                    start_path.Edges.Add(best_edge_id);
                    start_path.FullEdgeDistance = start_path.FullEdgeDistance + best_extra;
                    start_path.Distance = start_path.Distance + best_extra;
                    // Sum becomes the chosen step's cost plus estimate, not a running total, so
                    // the two frontier paths are ordered by their latest step.
                    start_path.Sum = best_sum;
                    // The same path is extended in place and put back on the frontier.
                    paths.Add(start_path);
                    // Only the chosen edge is reported for this round.
                    visited_edges.Add(best_edge_id);
                }
            }
            // Prints the round count before returning the best path, or the empty one if none was
            // found.
            Rhino.RhinoApp.WriteLine("counter: {0}", iteration);
            return final_path;
        }
    }
}
