/*
 * Turns a set of curve edges into a graph and links access points to it: edge endpoints are merged
 * into numbered nodes with a spatial index, each access point is snapped to its nearest edge, and
 * neighbor relations with network distances are then built between access points. The steps must
 * run in order, and dirty flags enforce it. BuildEdgeTopology clears IsNetworkDirty,
 * BuildAccessConnections needs that and clears IsConnectionDirty, and both adjacency builders need
 * clean topology and connections. All of them share _Edges, _Nodes and _AccessPoints. Node ids
 * written onto edges, along-edge lengths written onto access points, and the per-edge access
 * registers carry results from one step to the next. Progress is reported through Rhino's status
 * bar meter.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using Rhino.Input;
using LANMEREN.Core;
using Rhino.Input.Custom;
using Rhino.UI;
using System.Linq;
using static LANMEREN.NetworkAnalyst;
using System.Text.RegularExpressions;
using System.ComponentModel.Design.Serialization;

namespace LANMEREN{
    public partial class Network:IDisposable {
        /// <summary>
        /// Rebuilds all nodes from scratch out of edge endpoints, then a search box per node and an
        /// average search radius. It does nothing while IsNetworkDirty is false, so callers must
        /// mark the network dirty after changing edges.
        /// </summary>
        public void BuildEdgeTopology() {
            //Set false if existing topology is enough for speedy performance
            if (!IsNetworkDirty) return;
            if (_Debug)RhinoApp.WriteLine("BuildEdgeTopology");
            // Both maps are emptied so node ids restart at zero; every edge's StartNode and
            // EndNode is rewritten by the loop below.
            _NodeAddress.Clear();
            _Nodes.Clear();
            //Group edges by verticies
            Point3d point_A, point_B;
            // The meter is advanced and hidden only when ShowProgressMeter returned 1; the same
            // check guards the second meter over nodes.
            int bar_id = StatusBar.ShowProgressMeter(0, _Edges.Count(), "AddEdgeTopology", true, true);
            foreach (KeyValuePair<Guid, NetworkEdge> kv in _Edges) {
                point_A = kv.Value.Curve!.PointAtStart;
                point_B = kv.Value.Curve.PointAtEnd;
                int A, B;
                // Endpoints are keyed by an address string built with Tolerance. Two endpoints
                // that give the same string share one node, which is how separate curves become
                // connected.
                string hash_A = Core.Utilities.Geometry.pointAddress(point_A, Tolerance);
                string hash_B = Core.Utilities.Geometry.pointAddress(point_B, Tolerance);
                //Create start node and connect start
                if (!_NodeAddress.ContainsKey(hash_A)) {
                    NetworkNode node = new NetworkNode(point_A);
                    // A new id equals the current node count, so ids are dense and follow first
                    // appearance. The first edge yields nodes 0 and 1, and a second edge starting
                    // where the first ended reuses 1 and adds 2.
                    A = _Nodes.Count;
                    _Nodes[A] = node;
                    _NodeAddress[hash_A] = A;
                }
                else {
                    A = _NodeAddress[hash_A];
                }
                //Create end node and connect start
                if (!_NodeAddress.ContainsKey(hash_B)){
                    NetworkNode node = new NetworkNode(point_B);
                    B = _Nodes.Count;
                    _Nodes[B] = node;
                    _NodeAddress[hash_B] = B;
                }
                else {
                    B = _NodeAddress[hash_B];
                }
                //Save edge ids to nodes as observer
                _Nodes[A].AddEdge(kv.Key);
                _Nodes[B].AddEdge(kv.Key);
                //Save node ids to edges
                kv.Value.StartNode = A;
                kv.Value.EndNode = B;
                if(bar_id == 1) StatusBar.UpdateProgressMeter(1, false);
            }
            if (bar_id == 1) StatusBar.HideProgressMeter();
            bar_id = StatusBar.ShowProgressMeter(0, _Nodes.Count(), "BuildEdgeTopology", true, true);
            _NodesSpatialIndex.Clear();
            _SpatialIndexBoundary.Clear();
            _EdgeLengths.Clear();
            Vector3d X = new Vector3d(1.0, 0.0, 0.0);
            Vector3d Y = new Vector3d(0.0, 1.0, 0.0);
            double max_edge = 0;
            // For each node, the longest incident curve length sets the half-width of a square box
            // in X and Y with no extent in Z. This box is what access point searches hit.
            foreach (KeyValuePair<int, NetworkNode> kv in _Nodes) {
                max_edge = 0;
                foreach (Guid id in _Nodes[kv.Key].Edges) {
                    double l = _Edges[id].Curve.GetLength();
                    if (max_edge < l) max_edge = l;
                }
                // Example: a node at (10, 5, 0) whose longest edge is 3 gets the box from (7, 2,
                // 0) to (13, 8, 0).
                Vector3d XY = X * max_edge + Y * max_edge;
                _EdgeLengths.Add(max_edge);
                BoundingBox bb = new BoundingBox(kv.Value.Point - XY, kv.Value.Point + XY);
                _NodesSpatialIndex.Insert(bb, kv.Key);
                // The min and max corners of the box become a rectangle on the world XY plane,
                // kept in _SpatialIndexBoundary next to the index entry.
                Point3d p1 = bb.Corner(true, true, true);
                Point3d p2 = bb.Corner(false, false, false);
                Rectangle3d br = new Rectangle3d(new Plane(new Point3d(0, 0, 0), new Vector3d(0.0, 0.0, 1.0)), p1, p2);
                _SpatialIndexBoundary.Add(br);
                if (bar_id == 1) StatusBar.UpdateProgressMeter(1, false);
            }
            if (bar_id == 1) StatusBar.HideProgressMeter();
            //Save average network length for later as radius of spatial search.
            if (_EdgeLengths.Count > 0) _EdgeLength = _EdgeLengths.Average();

            //Tell our system the networ toplogy is clean.
            IsNetworkDirty = false;
            //Network topology changes must reset other dependent variables such as visibility.
            IsBetweennessDirty = true;
            IsCentralityDirty = true;
            IsRedundancyDirty = true;
        }
        /// <summary>
        /// Snaps access points onto their nearest edge and registers each on that edge. It runs
        /// only when topology is clean, edges and access points exist, and IsConnectionDirty is
        /// set. An empty point_ids means a full rebuild: every edge's access register is cleared
        /// and the caller's list is filled with all access point keys. A non-empty list reconnects
        /// only the listed points.
        /// </summary>
        public void BuildAccessConnections(ref List<Guid> point_ids, double max_distance = Double.PositiveInfinity, double min_distance = 0.0) {
            if (IsNetworkDirty) return;
            if (_Edges.Count == 0) return;
            if (_AccessPoints.Keys.Count == 0) return;
            if (!(IsConnectionDirty)) return;
            bool RecordTime = false;
            DateTime Then = System.DateTime.Now;
            List<int> entrySucess = new List<int>();
            List<int> entryFailure = new List<int>();
            int search_hits;
            int filter_counts;
            int count_hits = 0;
            // With harsh_filter on, an edge touched by only one found node is skipped unless one
            // of its end nodes is Naked.
            bool harsh_filter = true;//Reject if edge connection contains separate node.
            Dictionary<Guid, int> conn_hits = new Dictionary<Guid, int>();
            Guid line_id;
            double param, distance;
            Point3d point_on_line;
            NetworkEdge edge;
            bool hasSearch;
            BoundingBox bb;
            Sphere sphere;
            Interval range;
            AccessPoint point;
            // This stays true for a given list, so each listed point is first removed from the
            // edge it was connected to. A full rebuild has already cleaned every edge, so this
            // step is turned off.
            bool ignore_connection_check = true;
            if (point_ids.Count == 0) {
                foreach (NetworkEdge line in _Edges.Values) {
                    line.CleanAccess();
                }
                point_ids.AddRange(_AccessPoints.Keys.ToArray());
                ignore_connection_check = false;
            }
            int bar_id = StatusBar.ShowProgressMeter(0, point_ids.Count, "BuildPointEntry", true, true);
            foreach (Guid id in point_ids) {
                point = _AccessPoints[id];              
                if (ignore_connection_check) {
                    //Unregister this access point in the edge from where it was connected.
                    if (point.IsConnected) {
                        if (_Edges.ContainsKey(point.Edge)) {
                            _Edges[point.Edge].RemoveAccess(id);
                        }
                        else {
                            RhinoApp.WriteLine("Skip edge cleaning since this edge is removed.");
                        }
                    }
                }
                //Does point recall where it was connected?
                if (point.HasSavedEdge) {
                    Guid recaptured_ID = point.SavedEdge;
                    //Is the saved edge still present in the network.
                    if (_Edges.ContainsKey(recaptured_ID)) {
                        edge = _Edges[recaptured_ID];
                        //Find closest point and params
                        if (edge.Curve.ClosestPoint(point.Point, out param)) {
                            // The curve length from the start to the closest parameter becomes
                            // NetworkDistanceAlongEdge. The adjacency builders subtract these
                            // lengths to get gaps between points on the same edge.
                            range = new Interval(0, param);
                            point_on_line = edge.Curve.PointAt(param);
                            distance = point_on_line.DistanceTo(point.Point);
                            //Update!
                            point.IsConnected = true;
                            point.NetworkDistanceAlongEdge = edge.Curve.GetLength(range);
                            point.PointOnEdge = point_on_line;
                            point.DistanceFromEdge = distance;
                            point.Edge = recaptured_ID;
                            // SnapType is 2 for an interior snap and 1 when the closest parameter
                            // is below Tolerance or the along-edge length is within Tolerance of
                            // the full curve length. For example, on a curve of length 10 with
                            // Tolerance 0.001, a length of 9.9995 gives 1.
                            point.SnapType = 2;
                            if (param < Tolerance) {
                                point.SnapType = 1;
                            }
                            //Is this point at or near end vertex.
                            if (Math.Abs(point.NetworkDistanceAlongEdge - edge.Curve.GetLength()) < Tolerance) {
                                point.SnapType = 1;
                            }
                            // The edge records the along-edge length, the id and the origin,
                            // destination and observer roles; continue then skips the search for
                            // this point.
                            _Edges[point.Edge].AddAccess(point.NetworkDistanceAlongEdge,id, point.IsDestination,point.IsOrigin,point.IsObserver);
                            point.Connection = new Line(point.PointOnEdge, point.Point);
                            count_hits++;
                            continue;
                        }
                    }
                }
                //Build spatial search with search_radius.
                point.IsConnected = false;
                // The found-node list and edge tally are cleared per point, so only nodes gathered
                // for this point are counted below.
                NodesAroundAccessPoint.Clear();
                conn_hits.Clear();
                hasSearch = false;
                // In 3D the query is a sphere of radius _EdgeLength around the point. In 2D it is
                // the point itself, widened by MinDistance in X and Y when that is positive. Both
                // are tested against the node boxes from BuildEdgeTopology.
                if (IsGraph3d) {
                    sphere = new Sphere(point.Point, _EdgeLength);
                    hasSearch = this._NodesSpatialIndex.Search(sphere, new EventHandler<RTreeEventArgs>(e.OnFindingLines));
                }
                else {
                    bb = new BoundingBox(point.Point, point.Point);
                    double dist = point.MinDistance;
                    // Example: MinDistance 5 at (0, 0, 0) gives the query box from (-5, -5, 0) to
                    // (5, 5, 0).
                    if (dist > 0) {
                        Vector3d vector = new Vector3d(dist, dist, 0.0);
                        bb = new BoundingBox( point.Point - vector, point.Point + vector);
                    }
                    hasSearch = this._NodesSpatialIndex.Search(bb, new EventHandler<RTreeEventArgs>(e.OnFindingLines));
                }
                // When the search reports no hit, nothing is printed and the point stays
                // unconnected.
                if (hasSearch) {
                    //Invert the log to acumulate edges within the search boundary.
                    foreach (int node_id in NodesAroundAccessPoint) {
                        foreach (Guid edge_id in _Nodes[node_id].Edges) {
                            if (conn_hits.ContainsKey(edge_id)) {
                                conn_hits[edge_id]++;
                            }
                            else {
                                conn_hits[edge_id] = 1;
                            }
                        }
                    }
                    //Examine each edge        
                    search_hits = 0;
                    filter_counts = 0;
                    foreach (KeyValuePair<Guid, int> kv in conn_hits) {
                        line_id = kv.Key;
                        edge = _Edges[line_id];
                        if (harsh_filter) {
                            // Example: an edge between nodes 3 and 7 with only node 3 found has a
                            // count of 1. It is skipped unless node 3 or node 7 is Naked, and each
                            // such skip adds to filter_counts.
                            if (kv.Value < 2) {
                                if (!(_Nodes[_Edges[line_id].EndNode].Naked) && !(_Nodes[_Edges[line_id].StartNode].Naked)){
                                    filter_counts++;
                                    continue;
                                }
                            }
                        }
                        // search_hits counts edges that passed the filter, including ones later
                        // dropped by a failed ClosestPoint or by max_distance.
                        search_hits++;
                        //Find closest point and params
                        if (!edge.Curve.ClosestPoint(point.Point, out param)) continue;
                        range = new Interval(0, param);
                        point_on_line = edge.Curve.PointAt(param);
                        distance = point_on_line.DistanceTo(point.Point);
                        // max_distance bounds the gap between the point and the edge; with the
                        // default of positive infinity, no edge is rejected here.
                        if (distance > max_distance) {
                            continue;
                        }
                        //Choose closet edge for the first search result
                        if (!point.IsConnected) {
                            point.IsConnected = true;
                            point.NetworkDistanceAlongEdge = edge.Curve.GetLength(range);
                            point.DistanceFromEdge = distance;
                            point.Edge = line_id;
                            point.PointOnEdge = point_on_line;
                            point.SnapType = 2;
                            if (param < Tolerance) {
                                point.SnapType = 1;
                            }
                            //Is this point at or near end vertex.
                            if (Math.Abs(point.NetworkDistanceAlongEdge - edge.Curve.GetLength()) < Tolerance) {
                                point.SnapType = 1;
                            }
                        }
                        //New result must replace the older one if it's closer
                        else if (point.DistanceFromEdge > distance) {
                            point.NetworkDistanceAlongEdge = edge.Curve.GetLength(range);
                            point.DistanceFromEdge = distance;
                            point.Edge = line_id;
                            point.PointOnEdge = point_on_line;
                            point.SnapType = 2;
                            if (param < Tolerance) {
                                point.SnapType = 1;
                            }
                            //Is this point at or near end enfd vertex.
                            if (Math.Abs(point.NetworkDistanceAlongEdge - edge.Curve.GetLength()) < Tolerance) {
                                point.SnapType = 1;
                            }
                        }
                    }
                    entrySucess.Add(search_hits);
                    entryFailure.Add(filter_counts);
                    //Connection succesful. Save edge information into the register
                    if (search_hits > 0 && point.IsConnected) {
                        _Edges[point.Edge].AddAccess(
                            point.NetworkDistanceAlongEdge, id,
                            point.IsDestination, point.IsOrigin,point.IsObserver
                        );
                        point.Connection = new Line(point.PointOnEdge, point.Point);
                    }
                    //Connection not successful. Don't register as an destination, since it's unreachable by network.
                    else {
                        if (IsGraph3d) {
                            RhinoApp.WriteLine("Can not connect access point {0} with line.", id.ToString());
                        }else {
                            RhinoApp.WriteLine("Can not connect access point {0} in 2D with any line.", id.ToString());
                        }
                    }
                }
                if (bar_id == 1) StatusBar.UpdateProgressMeter(1, false);
            }
            if (bar_id == 1) StatusBar.HideProgressMeter();
            // The flag clears even when some points failed to connect. Timing is printed only when
            // RecordTime is set true.
            IsConnectionDirty = false;
            if (RecordTime) {
                DateTime Now = System.DateTime.Now;
                TimeSpan Dur = Now.Subtract(Then);
                RhinoApp.WriteLine("BuildAccessConnections in {0:0.0000} [ms]", Dur.TotalMilliseconds);
            }
        }
        #region BuildAdjacencyDev 1/2
        /// <summary>
        /// Builds access point neighbors through per-point gradient passes and needs clean topology
        /// and connections. Unless force_rebuild is set, it returns when adjacency is clean and the
        /// radius is not larger than the one already built. With AdjacencyRadius at 500, a request
        /// of 300 returns at once while 800 rebuilds.
        /// </summary>
        public void BuildAdjacencyDev(
            double search_radius = double.PositiveInfinity,
            bool cover_all_accesspoints = true,
            bool force_rebuild = false, 
            bool turnPenalty = false, 
            double angleThreshold = 45.0, 
            double turnPenaltyValue = 10.0
        ) {
            if (IsNetworkDirty) return;
            if (IsConnectionDirty) return;
            if (!force_rebuild) {
                if (!IsAdjacencyDirty)
                    if (search_radius <= AdjacencyRadius) return;
            }
            //Clear old adjancy data
            foreach (AccessPoint point in _AccessPoints.Values) {
                point.CleanNeighbors();
            }
            //Build Direct Adjancy (new method).
            if(IsAdjacencyDirty) BuildNodeLocalDistanceMap(true);
            DateTime Then = System.DateTime.Now;
            int count_gradient = 0;
            // gradient_global is shared by all points in this call and never cleared between them.
            // edges is reset before each point, so BuildOriginNeighbors works only with the edges
            // gathered by that point's BuildAccessGradient_NG call.
            Dictionary<int, LANMEREN.Core.SimpleNode> gradient_global = new Dictionary<int, LANMEREN.Core.SimpleNode>();
            HashSet<Guid> edges = new HashSet<Guid>();
            // The passes run when there are no more origins than destinations, when there are no
            // destinations, or when cover_all_accesspoints is set. Otherwise the block is skipped,
            // and the radius and clean flag are still recorded below.
            if ((_Origins.Count <= _Destinations.Count || _Destinations.Count == 0) | cover_all_accesspoints) {
                //Intialize gradient table
                count_gradient = _Origins.Count;
                // The meter total is the origins plus, with cover_all_accesspoints, the
                // destinations, which matches one update per processed point.
                if (cover_all_accesspoints) count_gradient += _Destinations.Count;
                int bar_id = StatusBar.ShowProgressMeter(0, count_gradient, "Adjacency", true, true);
                //Do origin related jobs
                foreach (Guid id in _Origins) {
                    edges.Clear();
                    BuildAccessGradient_NG(
                        id, ref gradient_global, ref edges,
                        search_radius, true, false,
                        turnPenalty, angleThreshold, turnPenaltyValue
                    );
                    BuildOriginNeighbors(
                        id, ref edges, search_radius,
                        turnPenalty, angleThreshold, turnPenaltyValue
                    );
                    if (bar_id == 1) StatusBar.UpdateProgressMeter(1, false);
                }
                //Do destination related jobs
                if (cover_all_accesspoints) {
                    foreach (Guid id in _Destinations) {
                        edges.Clear();
                        BuildAccessGradient_NG(
                            id, ref gradient_global, ref edges,
                            search_radius, true, false,
                            turnPenalty, angleThreshold, turnPenaltyValue
                        );
                        if (bar_id == 1) StatusBar.UpdateProgressMeter(1, false);
                    }
                }
                if (bar_id == 1) StatusBar.HideProgressMeter();
            }
            // Recording the radius is what lets a later call with a smaller or equal radius return
            // early.
            AdjacencyRadius = search_radius;
            _IsAdjacencyDirty = false;
            DateTime Now = System.DateTime.Now;
            TimeSpan Dur = Now.Subtract(Then);
            RhinoApp.WriteLine("BuildAdjacencyDev: {0} [ms]", Dur.TotalMilliseconds);
        }
        #endregion
        #region BuildAccessAdjacency 1/3
        //Build All adjacncy map. Maybe smaller radius version.
        public void BuildAccessAdjacency(double max_search_distance = 1000.0, int max_steps = 7) {
            // Builds neighbors by walking from each connected point: first to the nearest
            // destinations on its own edge, then along paths to destinations beyond that edge's
            // ends. It runs only with clean topology and connections and dirty adjacency.
            bool record_time = false;
            if (IsNetworkDirty) return;
            if (IsConnectionDirty) return;
            if (!IsAdjacencyDirty) return;
            DateTime Then = System.DateTime.Now;
            RhinoApp.WriteLine("BuildAccessAdjacency");
            // Neighbors and centrality are reset for every point, including unconnected ones that
            // the loop below skips.
            foreach (AccessPoint ap in _AccessPoints.Values)
            {
                ap.CleanNeighbors();
                ap.CleanCentrality();
            }
            // With fewer than two points, no neighbors are built and IsAdjacencyDirty stays set in
            // this branch.
            if (AccessPoints.Count < 2) {
                IsConnectionDirty = false;
            }
            else {
                List<Guid> edge_accesspoints;
                List<Tuple<double, Guid>> destinations;
                Dictionary<Guid, double> map_destinations;
                Guid public_id;
                AccessPoint point;
                int index_of;
                double measure;
                int j;
                Guid neighbor_id;
                double length_along_edge, distance_to_neighbor;
                bool found_left, found_right;
                Guid left_neighbor = Guid.Empty, right_neigbor = Guid.Empty;
                double right_measure = double.NaN, left_measure = double.NaN;
                foreach (KeyValuePair<Guid, AccessPoint> kv in _AccessPoints) {
                    point = kv.Value;
                    // Unconnected points, and observers that are neither origin nor destination,
                    // get no neighbors.
                    if (!point.IsConnected) {
                        continue;
                    }
                    if (point.IsObserver && !point.IsDestination && !point.IsOrigin) { 
                        continue;
                    }
                    public_id = kv.Key;
                    index_of = -1;
                    found_left = false;
                    found_right = false;
                    left_neighbor = Guid.Empty;
                    right_neigbor = Guid.Empty;
                    left_measure = double.NaN;
                    right_measure = double.NaN;
                    //Build neighbor relations with same direction access points on same edges.
                    if (point.IsDestination) {
                        edge_accesspoints = Edges[point.Edge].SortedDestinationKeys;
                        map_destinations = Edges[point.Edge].Destinations;
                        index_of = edge_accesspoints.IndexOf(public_id);
                        if (index_of > 0) {
                            j = index_of;
                            while (j > 0) {
                                j--;
                                neighbor_id = edge_accesspoints[j];
                                distance_to_neighbor = point.NetworkDistanceAlongEdge - map_destinations[neighbor_id];
                                point.AddNeighbor(neighbor_id, distance_to_neighbor);
                                found_left = true;
                                break;
                            }
                        }
                        if (index_of < edge_accesspoints.Count - 1) {
                            j = index_of;
                            while (j < edge_accesspoints.Count - 1) {
                                j++;
                                neighbor_id = edge_accesspoints[j];
                                distance_to_neighbor = map_destinations[neighbor_id] - point.NetworkDistanceAlongEdge;
                                point.AddNeighbor(neighbor_id, distance_to_neighbor);
                                found_right = true;
                                break;
                            }
                        }
                    }
                    else {
                        //Do fast job for non-destination points
                        destinations = Edges[point.Edge].SortedDestinations;
                        
                        length_along_edge = point.NetworkDistanceAlongEdge;
                        foreach (Tuple<double, Guid> tp in destinations) {
                            neighbor_id = tp.Item2;
                            measure = tp.Item1;
                            if (length_along_edge >= measure) {
                                left_measure = measure;
                                left_neighbor = neighbor_id;
                                found_left = true;
                            }
                            if (length_along_edge <= measure) {
                                right_measure = measure;
                                right_neigbor = neighbor_id;
                                found_right = true;
                                break;
                            }
                        }
                        // A point sitting exactly on a destination's length gets that destination
                        // on both sides, so a single neighbor at distance 0 is added. When neither
                        // side is found, both stay Empty and nothing is added. Destinations at 2
                        // and 9 around a point at 5 give distances 3 and 4.
                        if (left_neighbor == right_neigbor) {
                            if(left_neighbor != Guid.Empty) {
                                point.AddNeighbor(left_neighbor, left_measure - length_along_edge);
                            }
                        }else {
                            if (left_neighbor != Guid.Empty) {
                                point.AddNeighbor(left_neighbor, length_along_edge - left_measure);
                            }
                            if (right_neigbor != Guid.Empty) {
                                point.AddNeighbor(right_neigbor, right_measure - length_along_edge);
                            }
                        }
                    }
                    //Build point-to point adjacency including network distance.
                    List<Path> nextPaths = new List<Path>();
                    Path p;
                    if (!found_left) {
                        p = new Path();
                        p.Origin = public_id;
                        p.Nodes = new List<int>();
                        p.Nodes.Add(Edges[point.Edge].StartNode);
                        p.Edges = new List<Guid>();
                        p.Edges.Add(point.Edge);
                        p.Distance = point.NetworkDistanceAlongEdge;
                        nextPaths.Add(p);
                    }
                    if (!found_right) {
                        p = new Path();
                        p.Origin = public_id;
                        p.Nodes = new List<int>();
                        p.Nodes.Add(Edges[point.Edge].EndNode);
                        p.Edges = new List<Guid>();
                        p.Edges.Add(point.Edge);
                        p.Distance = Edges[point.Edge].Cost - point.NetworkDistanceAlongEdge;
                        nextPaths.Add(p);
                    }
                    // The walk depth is fixed at 7 here. Each returned path adds its destination
                    // as a neighbor with the path distance, except a path that ends back at the
                    // starting point.
                    Path[] paths = FindAdjacnecyPaths(nextPaths.ToArray(), 7);
                    foreach (Path path in paths) {
                        if (path.Destination != path.Origin) { 
                            point.AddNeighbor(path.Destination, path.Distance);
                        }
                    }
                } //Each connected access points.
                // Node degree and neighbor count statistics are printed only when record_time is
                // set true.
                if (record_time) {
                    DateTime Now = System.DateTime.Now;
                    TimeSpan Dur = Now.Subtract(Then);
                    RhinoApp.WriteLine("BuildAccessAdjacency in {0:0.000} [ms]",Dur.TotalMilliseconds);
                    int num_nonde = _AccessPoints.Count;
                    int num_lookupDepth = 5;
                    List<int> num_edge = new List<int>();
                    foreach (NetworkNode nt in Nodes.Values) {
                        num_edge.Add(nt.Edges.Count);
                    }
                    num_edge.Sort();
                    int num_nv_min = num_edge.First();
                    int num_nv_max = num_edge.Last();
                    double num_nv_Mean = num_edge.Average();
                    num_edge.Clear();
                    foreach (AccessPoint ap in _AccessPoints.Values) {
                        num_edge.Add(ap.Neighbors.Count);
                    }
                    num_edge.Sort();
                    int num_nvap_min = num_edge.First();
                    int num_nvap_max = num_edge.Last();
                    double num_nvap_mean = num_edge.Average();
 
                    RhinoApp.WriteLine("Nodes\t{0:0}", num_nonde);
                    RhinoApp.WriteLine("Edges\t{0:0}", Edges.Count);
                    RhinoApp.WriteLine("LookupDept\t{0:0}", num_lookupDepth);
                    RhinoApp.WriteLine("nvMin\t{0:0}", num_nv_min);
                    RhinoApp.WriteLine("nvMean\t{0:0.00}", num_nv_Mean);
                    RhinoApp.WriteLine("nvMax\t{0:0}", num_nv_max);
                    RhinoApp.WriteLine("nnMin\t{0:0}", num_nvap_min);
                    RhinoApp.WriteLine("nnMean\t{0:0.00}", num_nvap_mean);
                    RhinoApp.WriteLine("nnMax\t{0:0}", num_nvap_max);
                }
                IsAdjacencyDirty = false;
            }
        }
        #endregion
        #region FindAccesNeighbor_SubroutineForBuildAccessAdjacency2/3
        /// <summary>
        /// Extends each path outward and returns paths that reach the nearest destination on an
        /// edge beyond its last node. counter drops by one per branching recursion, and a negative
        /// value returns nothing, so a start of 7 allows eight nested levels.
        /// </summary>
        private Path[] FindAdjacnecyPaths(Path[] paths, int counter = 3, double? search_quota = null, bool ignore_origins = true) { // Originally design as private
            List<Path> results = new List<Path>();
            if (counter < 0) return results.ToArray();
            for (int i = 0; i < paths.Length; i++) {
                Path read = paths[i];
                int node = read.Nodes.Last();
                Guid edge_;
                int next_node;
                // Through nodes with exactly two edges, the walk follows the other edge without
                // using up counter, adding that edge's Cost. It stops when the next edge holds
                // destinations or leads back to a node already on the path.
                while (Nodes[node].Edges.Count == 2) {
                    int local_index = Nodes[node].Edges.IndexOf(read.Edges.Last());
                    edge_ = Nodes[node].Edges[(local_index + 1) % 2];
                    if (Edges[edge_].Destinations.Keys.Count > 0) {
                        // Stopping here leaves the destination-holding edge to the loop below,
                        // which turns it into a result.
                        break;
                    }
                    if (Edges[edge_].StartNode == read.Nodes.Last()) {
                        next_node = Edges[edge_].EndNode;
                    }
                    else {
                        next_node = Edges[edge_].StartNode;
                    }
                    if (read.Nodes.IndexOf(next_node) > 0) {
                        break;
                    }
                    else {
                        read.Edges.Add(edge_);
                        read.Nodes.Add(next_node);
                        read.Distance = read.Distance + Edges[edge_].Cost;
                    }
                    node = next_node;
                }
                // At the node where the walk stopped, every edge except the one just arrived on is
                // tried.
                foreach (Guid edge_id in Nodes[node].Edges)
                {
                    if (read.Edges[(read.Edges.Count - 1)] == edge_id) {
                        continue;
                    }
                    // Entering an edge at its start node picks the first sorted destination,
                    // adding its along-edge length. Entering at the end node picks the last one,
                    // adding curve length minus its along-edge length. Example: arriving with
                    // distance 8 at the start of an edge with destinations at 1.5 and 6 gives 9.5
                    // to the one at 1.5. An edge starting and ending at this node matches both
                    // cases.
                    if (Edges[edge_id].Destinations.Count > 0)
                    {
                        bool has_finall = false;
                        Path finall = new Path();
                        finall.Edges = new List<Guid>(read.Edges);
                        finall.Edges.Add(edge_id);
                        finall.Nodes = new List<int>(read.Nodes);
                        finall.Origin = read.Origin;
                        if (Edges[edge_id].StartNode == read.Nodes.Last())
                        {
                            Tuple<double, Guid> tp = Edges[edge_id].SortedDestinations[0];
                            finall.Destination = tp.Item2;
                            finall.Distance = read.Distance + tp.Item1;
                            results.Add(finall);
                            has_finall = true;
                        }
                        if (Edges[edge_id].EndNode == read.Nodes.Last())
                        {
                            Tuple<double, Guid> tp = Edges[edge_id].SortedDestinations.Last();
                            finall.Destination = tp.Item2;
                            finall.Distance = read.Distance + (Edges[edge_id].Curve.GetLength() - tp.Item1);
                            results.Add(finall);
                            has_finall = true;
                        }
                        // Once a destination is found on an edge, the walk does not continue past
                        // that edge.
                        if (has_finall) { 
                            continue;
                        }
                    }                  
                    if (Edges[edge_id].StartNode == read.Nodes.Last())
                    {
                        next_node = Edges[edge_id].EndNode;
                    }
                    else
                    {
                        next_node = Edges[edge_id].StartNode;
                    }
                    // Nodes already on the path are not entered again, which keeps branches from
                    // cycling.
                    if (read.Nodes.IndexOf(next_node) > 0) { 
                        continue;
                    }
                    // Each branch gets its own copies of the edge and node lists, so sibling
                    // branches do not share them.
                    Path[] nextPaths = new Path[1];
                    nextPaths[0].Edges = new List<Guid>(read.Edges);
                    nextPaths[0].Edges.Add(edge_id);
                    nextPaths[0].Nodes = new List<int>(read.Nodes);
                    nextPaths[0].Nodes.Add(next_node);
                    nextPaths[0].Origin = read.Origin;
                    nextPaths[0].Distance = read.Distance + Edges[edge_id].Cost;
                    int c = counter;
                    c--;
                    Path[] newPaths = FindAdjacnecyPaths(nextPaths,c);
                    foreach (Path print in newPaths) {                   
                        results.Add(print);
                    }
                }
            }
            return results.ToArray();
        }
        #endregion
        #region BuildOriginNeighbors_SubroutineForBuildAccessAdjacency3/3       
        /// <summary>
        /// For one destination, adds it as a neighbor of every origin on the given edges that lies
        /// within search_radius. The stored distance is the shortest route through either end node
        /// and, on the destination's own edge, the direct along-edge gap.
        /// </summary>
        public void BuildOriginNeigborsByDestination(
            Guid destination_id,
            ref HashSet<Guid> edges,
            double search_radius = Double.PositiveInfinity,
            bool turnPenalty = false, double angleThreshold = 45.0, double turnPenaltyValue = 10.0
        ) {
            AccessPoint destination_pt = _AccessPoints[destination_id];
            Guid home_edge = destination_pt.Edge;
            double length_along_home_edge = destination_pt.NetworkDistanceAlongEdge;
            //Anchor internal nodes for destination
            int point_A, point_B;
            double dist_A, dist_B;
            NetworkEdge edge;
            double direct_distance = 0, access_A_distance, access_B_distance, min_dist;
            double angle = 0.0;
            double halfPi = Math.PI / 2;
            double angleValue = Rhino.RhinoMath.ToRadians(angleThreshold);
            //Find the direct distance from origin.
            foreach (Guid edge_id in edges) {
                edge = _Edges[edge_id];
                point_A = edge.StartNode;
                point_B = edge.EndNode;
                // An end node with no entry for this destination in NetworkDistanceMap gets
                // infinity, so routes through that end can never win the minimum.
                dist_A = _Nodes[point_A].NetworkDistanceMap.ContainsKey(destination_id) ? _Nodes[point_A].NetworkDistanceMap[destination_id] : double.PositiveInfinity;
                dist_B = _Nodes[point_B].NetworkDistanceMap.ContainsKey(destination_id) ? _Nodes[point_B].NetworkDistanceMap[destination_id] : double.PositiveInfinity;
                double penalty = 0.0;
                // With turnPenalty on, FromMap gives the previous node on the route recorded for
                // this destination at an end node. The turn is the angle between the direction of
                // arrival at that node and the direction along this edge to the other end.
                if (turnPenalty) {
                    int pt_A_from = _Nodes[point_A].FromMap.ContainsKey(destination_id) ? _Nodes[point_A].FromMap[destination_id] : -1;
                    if (pt_A_from > -1) {
                        Vector3d v1 = _Nodes[point_A].Point - _Nodes[pt_A_from].Point;
                        Vector3d v2 = _Nodes[point_B].Point - _Nodes[point_A].Point;
                        angle = Vector3d.VectorAngle(v1, v2);
                        // Angles above 90 degrees are folded to 180 minus the angle, so a near
                        // reversal counts like a near straight line: 170 becomes 10 and 120
                        // becomes 60. With the default 45 degree threshold, a folded angle of 90
                        // adds turnPenaltyValue to that end's distance.
                        if (angle > halfPi) angle = Math.Abs(angle - Math.PI);
                        if (angle > angleValue) {
                            penalty = turnPenaltyValue;
                            dist_A += penalty;
                        }
                    }
                    int pt_B_from = _Nodes[point_B].FromMap.ContainsKey(destination_id) ? _Nodes[point_B].FromMap[destination_id] : -1;
                    if (pt_B_from > -1) {
                        Vector3d v1 = _Nodes[point_B].Point - _Nodes[pt_B_from].Point;
                        Vector3d v2 = _Nodes[point_A].Point - _Nodes[point_B].Point;
                        angle = Vector3d.VectorAngle(v1, v2);
                        if (angle > halfPi) angle = Math.Abs(angle - Math.PI);
                        if (angle > angleValue) {
                            penalty = turnPenaltyValue;
                            dist_B += penalty;
                        }
                    }
                }
                // Each origin's distance to an end node comes from that node's LocalDistanceMap,
                // which must hold the origin or the dictionary indexer throws.
                foreach (KeyValuePair<Guid, double> pair in edge.Origins) {
                    if (pair.Key == destination_id) continue; //Don't test self
                    if (edge_id == home_edge) {
                        // On the home edge both points lie on the same curve, so the direct gap
                        // between their along-edge lengths also competes. An origin at 2 and a
                        // destination at 7 give 5.
                        direct_distance = Math.Abs(pair.Value - length_along_home_edge);
                        access_A_distance = _Nodes[point_A].LocalDistanceMap[pair.Key] + dist_A;
                        access_B_distance = _Nodes[point_B].LocalDistanceMap[pair.Key] + dist_B;
                        min_dist = Math.Min(access_A_distance, access_B_distance);
                        min_dist = Math.Min(min_dist, direct_distance);
                    }
                    else {                        
                        access_A_distance = _Nodes[point_A].LocalDistanceMap[pair.Key] + dist_A;
                        access_B_distance = _Nodes[point_B].LocalDistanceMap[pair.Key] + dist_B;
                        min_dist = Math.Min(access_A_distance, access_B_distance);
                    }
                    if (min_dist > search_radius) {
                        continue;
                    }
                    // An existing entry is reported and then overwritten with the new value.
                    // Neighbors are stored on the origin, keyed by the destination.
                    if (_AccessPoints[pair.Key].Neighbors.ContainsKey(destination_id)) {
                        RhinoApp.WriteLine("BuildOriginNeigborsByDestination:AP{0}",pair.Key.ToString());
                    }
                    _AccessPoints[pair.Key].Neighbors[destination_id] = min_dist;
                }
            }
        }
        #endregion
    }//class
}//namespace
