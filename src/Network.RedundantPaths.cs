/*
 * Enumerates every route between pairs of access points whose cost stays within a bound built from
 * the origin's Neighbors distance, its redundancy coefficient and a tolerance, and uses these
 * route sets in two ways. PathsBetweenOrignAndDestination runs the depth-first search, pruning
 * with the per-node Gradient maps and optional turn penalties tested by Eval_Angle.
 * BuildDistributedWeightByWeight spreads each origin's amount over the observers its routes pass,
 * then writes the totals to access point weights and Rhino user strings. BuildRedundandPaths
 * counts the routes per origin, can draw them as polylines and stores count statistics for
 * visualization.
 */
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;


namespace LANMEREN
{
    public partial class Network: IDisposable
    {
        /// <summary>
        /// provides user edits to the Betweenness Centrality weight and updates the network user string
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="weight_name"></param>
        /// <param name="use_weights"></param>
        /// <param name="clean_touched_weights"></param>
        /// <param name="save_weight_as"></param>
        /// <param name="coefficient"></param>
        /// <param name="beta"></param>
        /// <param name="remove_empty_paths"></param>
        public void BuildDistributedWeightByWeight(Rhino.RhinoDoc doc, string weight_name, bool use_weights = false, bool clean_touched_weights = false, string save_weight_as = "", double coefficient = 1.0, double beta = 0.001, bool remove_empty_paths = true)
        {
            // Each origin is processed on its own, and its observers' shares are reset below so
            // that one origin's totals never carry into the next.
            var origins = this._Origins.ToList();
            List<Path> paths_between = new List<Path>();

            // edge_map counts, for one destination at a time, how many of the redundant routes
            // cross each interior edge; it is cleared for every destination.
            Dictionary<Guid, int> edge_map = new Dictionary<Guid, int>();

            int count;
            double fraction;
            double path_length = -1;
            double path_len_to_observer = -1;

            double weight = 0;

            Guid path_edge0_id;
            Guid path_edge1_id;
            Guid mem_edge;
            double mem_edge_point;
            Guid mem_id;

            int single_edge_paths = 0;

            // These counters record how routes use the first and last edges of the stored shortest
            // path: an s counter when the route's node at that edge is the edge's StartNode, an m
            // counter when it is its EndNode.
            int observer_to_edge0m = 0;
            int observer_to_edge0s = 0;

            int observer_to_edge1m = 0;
            int observer_to_edge1s = 0;


            HashSet<Guid> touched_nodes = new HashSet<Guid>();
            // touched_observers holds the observers credited for the current origin; only they
            // take part in the normalization after all its destinations are processed.
            HashSet<Guid> touched_observers = new HashSet<Guid>();
            // When there are no observers, interior edges are collected into redundancy_wp_members
            // instead.
            bool computeObservers = this._Observers.Count > 0;
            List<double> iog_list = new List<double>();


            // Spaces become underscores before the name is used as a weight key and as a user
            // string key.
            save_weight_as = save_weight_as.Replace(' ', '_');

            HashSet<Guid> redundancy_wp_members = new HashSet<Guid>();
            HashSet<Guid> touched_wp = new HashSet<Guid>();

            // touched_weights2 holds each observer's unnormalized share for the current origin,
            // summed over all of that origin's destinations.
            var touched_weights2 = new Dictionary<Guid, double>();


            HashSet<Guid> _ids;
            double lost_weight = 0;

            foreach (Guid origin_id in origins)
            {
                touched_wp.Clear();
                touched_observers.Clear();



                // Keys are created only for the observers in _Observers, so every observer
                // credited below must be one of them.
                foreach (Guid _mem_id in _Observers)
                {
                    touched_weights2[_mem_id] = 0;
                }

                // Destinations are the keys of the origin's ShortestPaths; the stored shortest
                // path supplies the first and last edges used to classify each redundant route.
                foreach (KeyValuePair<Guid, Path> access_path in this._AccessPoints[origin_id].ShortestPaths)
                {
                    Guid destination_id = access_path.Key;

                    touched_wp.Add(destination_id);


                    // Refills paths_between with every route from this origin to this destination
                    // that lies within the redundancy bound.
                    Tuple<double, int> paths_computed = this.PathsBetweenOrignAndDestination(origin_id, destination_id, ref paths_between);
                    double shortet_paths_length = paths_computed.Item1;


                    // The count accumulates on the origin's RedundandPathCount over all its
                    // destinations, and over repeated calls, since it is not reset here.
                    _AccessPoints[origin_id].RedundandPathCount += paths_between.Count();




                    path_edge0_id = access_path.Value.Edges.First();
                    path_edge1_id = access_path.Value.Edges.Last();
                    touched_nodes.Add(path_edge0_id);
                    touched_nodes.Add(path_edge1_id);

                    // path_length is the origin's position along its own edge and
                    // path_len_to_observer the destination's along its own edge; observer
                    // positions on the first and last edges are compared against these.
                    path_length = AccessPoints[origin_id].NetworkDistanceAlongEdge;
                    path_len_to_observer = AccessPoints[destination_id].NetworkDistanceAlongEdge;
    

                    count = paths_between.Count();
                    // fraction splits one unit of flow evenly across the redundant paths, for
                    // example 4 paths give 0.25 each; with no path, nothing is credited.
                    fraction = count > 0 ? (1.0d / count) : 0;

                    // The counters are reset per destination so that each destination's routes are
                    // classified separately.
                    single_edge_paths = 0;

                    observer_to_edge0m = 0;
                    observer_to_edge0s = 0;

                    observer_to_edge1m = 0;
                    observer_to_edge1s = 0;

                    edge_map.Clear();
                    foreach (var path in paths_between)
                    {
                        // A one-edge route is the direct run along an edge shared by origin and
                        // destination; it is resolved later by position tests instead of edge by
                        // edge.
                        if (path.Edges.Count == 1)
                        {
                            single_edge_paths++;
                            continue;
                        }


                        for (int index_edg = 0; index_edg < path.Edges.Count; index_edg++)
                        {
                            mem_edge = path.Edges[index_edg];

                            // The first and last edges are only partly walked, so rather than
                            // crediting every observer on them the direction of travel is recorded
                            // and later matched against observer positions.
                            if (mem_edge == path_edge0_id)
                            {
                                // path.Nodes starts with the far end of the origin edge; the path
                                // leaves the edge at the next node.
                                int fromNode; if (!(path.Nodes.Count > index_edg + 1)) { fromNode = path.Nodes.Last(); RhinoApp.WriteLine("origin_id {0}", origin_id.ToString()); RhinoApp.WriteLine("Bug out of scope : @BuildDistributedWeight"); } else { fromNode = path.Nodes[index_edg + 1]; }
                                // Example: on an edge with StartNode 5 and EndNode 9, a route
                                // leaving through node 5 increments observer_to_edge0s.
                                if (Edges[mem_edge].StartNode == fromNode) observer_to_edge0s++;
                                if (Edges[mem_edge].EndNode == fromNode) observer_to_edge0m++;
                            }
                            else if (mem_edge == path_edge1_id)
                            {
                                // The last edge is entered from path.Nodes[index_edg], the path's
                                // last node.
                                int fromNode = path.Nodes[index_edg];
                                if (Edges[mem_edge].StartNode == fromNode) observer_to_edge1s++;
                                if (Edges[mem_edge].EndNode == fromNode) observer_to_edge1m++;
                            }
                            else
                            {
                                // Interior edges are walked end to end, so every observer on them
                                // is credited; the count lets several routes through the same edge
                                // add up.
                                if (edge_map.ContainsKey(mem_edge)) edge_map[mem_edge]++;
                                else edge_map[mem_edge] = 1;

                                if (!computeObservers) redundancy_wp_members.Add(mem_edge);
                            }
                        }
                    }


                    // Each interior edge gives its route count times fraction to every observer on
                    // it, for example 3 of 4 routes through an edge give each of its observers
                    // 0.75.
                    foreach (var item in edge_map)
                    {
                        mem_edge = item.Key;
                        weight = item.Value * fraction;

                        foreach (var tuple in _Edges[mem_edge].SortedObservers)
                        {
                            touched_observers.Add(tuple.Item2);
                            touched_weights2[tuple.Item2] += weight;
                        }
                    }


                    // When a direct one-edge route exists, the observers on the first edge are
                    // sorted by where they lie relative to the origin and destination positions;
                    // each observer takes only the first case that matches.
                    if (single_edge_paths > 0)
                    {
                        // This branch is for a destination lying farther along the edge than the
                        // origin, so the stretch between them runs from path_length to
                        // path_len_to_observer.
                        if (path_len_to_observer > path_length)
                        {
                            foreach (var tuple in _Edges[path_edge0_id].SortedObservers)
                            {
                                mem_edge_point = tuple.Item1;
                                mem_id = tuple.Item2;


                                // Strictly between the two points only the direct routes pass.
                                // Example: origin at 10, destination at 40, 4 routes of which 1 is
                                // direct; an observer at 25 gains 0.25.
                                if (mem_edge_point > path_length && mem_edge_point < path_len_to_observer)
                                {
                                    touched_observers.Add(mem_id);
                                    touched_weights2[mem_id] += fraction * single_edge_paths;
                                }
                                else if (observer_to_edge0s > 0 && mem_edge_point < path_length)
                                {
                                    // Before the origin, toward StartNode: reached by the routes
                                    // that leave the origin edge through its StartNode.
                                    touched_observers.Add(mem_id);
                                    touched_weights2[mem_id] += fraction * observer_to_edge0s;
                                }
                                else if (observer_to_edge1m > 0 && mem_edge_point > path_len_to_observer)
                                {
                                    // Past the destination: reached by the routes that enter the
                                    // last edge through its EndNode.
                                    touched_observers.Add(mem_id);
                                    touched_weights2[mem_id] += fraction * observer_to_edge1m;
                                }
                                else if (mem_id == origin_id)
                                {
                                    // The origin, the destination and observers at their positions
                                    // within 0.00001 receive the direct routes plus the routes
                                    // that leave or enter on their side.
                                    touched_observers.Add(mem_id);
                                    touched_weights2[mem_id] += fraction * (observer_to_edge0s + single_edge_paths);
                                }
                                else if (mem_id == destination_id)
                                {
                                    touched_observers.Add(mem_id);
                                    touched_weights2[mem_id] += fraction * (observer_to_edge1m + single_edge_paths);
                                }
                                else if (Math.Abs(path_length - mem_edge_point) < 0.00001)
                                {
                                    touched_observers.Add(mem_id);
                                    touched_weights2[mem_id] += fraction * (observer_to_edge0s + single_edge_paths);
                                }
                                else if (Math.Abs(path_len_to_observer - mem_edge_point) < 0.00001)
                                {
                                    touched_observers.Add(mem_id);
                                    touched_weights2[mem_id] += fraction * (observer_to_edge1m + single_edge_paths);
                                }

                            }

                        }
                        else
                        {
                            // Mirror of the branch above for a destination nearer StartNode than
                            // the origin: the m and s roles swap, and position matches use a
                            // 0.0001 tolerance.
                            foreach (var tuple in _Edges[path_edge0_id].SortedObservers)
                            {
                                mem_edge_point = tuple.Item1;
                                mem_id = tuple.Item2;





                                if (mem_edge_point < path_length && mem_edge_point > path_len_to_observer)
                                {
                                    touched_observers.Add(mem_id);
                                    touched_weights2[mem_id] += fraction * single_edge_paths;
                                }
                                else if (observer_to_edge0m > 0 && mem_edge_point > path_length)
                                {
                                    touched_observers.Add(mem_id);
                                    touched_weights2[mem_id] += fraction * observer_to_edge0m;
                                }
                                else if (observer_to_edge1s > 0 && mem_edge_point < path_len_to_observer)
                                {
                                    touched_observers.Add(mem_id);
                                    touched_weights2[mem_id] += fraction * observer_to_edge1s;
                                }
                                else if (mem_id == origin_id)
                                {
                                    touched_observers.Add(mem_id);
                                    touched_weights2[mem_id] += fraction * (observer_to_edge0m + single_edge_paths);
                                }
                                else if (mem_id == destination_id)
                                {
                                    touched_observers.Add(mem_id);
                                    touched_weights2[mem_id] += fraction * (observer_to_edge1s + single_edge_paths);
                                }
                                else if (Math.Abs(path_length - mem_edge_point) < 0.0001)
                                {
                                    touched_observers.Add(mem_id);
                                    touched_weights2[mem_id] += fraction * (observer_to_edge0m + single_edge_paths);
                                }
                                else if (Math.Abs(path_len_to_observer - mem_edge_point) < 0.0001)
                                {
                                    touched_observers.Add(mem_id);
                                    touched_weights2[mem_id] += fraction * (observer_to_edge1s + single_edge_paths);
                                }

                            }

                        }
 

                    }
                    else
                    {
                        // With no direct route, the first and last edges are handled separately,
                        // each only when some route used it in a recorded direction.
                        if(observer_to_edge0s > 0 || observer_to_edge0m > 0 )
                        {
                            foreach (var tuple in _Edges[path_edge0_id].SortedObservers)
                            {
                                

                                mem_edge_point = tuple.Item1;
                                mem_id = tuple.Item2;
                               

                                // Example: 4 routes, 3 leaving through StartNode and 1 through
                                // EndNode, give observers before the origin 0.75, observers after
                                // it 0.25, and the origin itself 1.0.
                                if(observer_to_edge0s > 0 && mem_edge_point < path_length)
                                {
                                    touched_observers.Add(mem_id);
                                    touched_weights2[mem_id] += fraction * observer_to_edge0s;
                                }

                                else if(observer_to_edge0m > 0 && mem_edge_point > path_length)
                                {
                                    touched_observers.Add(mem_id);
                                    touched_weights2[mem_id] += fraction * observer_to_edge0m;
                                }
                                else if (mem_id == origin_id)
                                {
                                    touched_observers.Add(mem_id);
                                    touched_weights2[mem_id] += fraction * (observer_to_edge0m + observer_to_edge0s);
                                }

                                else if (Math.Abs(path_length - mem_edge_point) < 0.00001){

                                    touched_observers.Add(mem_id);
                                    touched_weights2[mem_id] += fraction * (observer_to_edge0m + observer_to_edge0s);
                                }

                            }

                        }

                        // The last edge is treated the same way around the destination's position:
                        // s counts routes entering from its StartNode, m those entering from its
                        // EndNode.
                        if (observer_to_edge1s > 0 || observer_to_edge1m > 0)
                        {
                            foreach (var tuple in _Edges[path_edge1_id].SortedObservers)
                            {
                             

                                mem_edge_point =tuple.Item1;
                                mem_id = tuple.Item2;
                                

                                if (observer_to_edge1s > 0 && mem_edge_point < path_len_to_observer)
                                {
                                    touched_observers.Add(mem_id);
                                    touched_weights2[mem_id] += fraction * observer_to_edge1s;
                                }
                                else if(observer_to_edge1m > 0 && mem_edge_point > path_len_to_observer)
                                {
                                    touched_observers.Add(mem_id);
                                    touched_weights2[mem_id] += fraction * observer_to_edge1m;
                                }
                                else if(destination_id  == mem_id)
                                {
                                    touched_observers.Add(mem_id);
                                    touched_weights2[mem_id] += fraction * (observer_to_edge1m + observer_to_edge1s);
                                }
                                else if (Math.Abs(path_len_to_observer - mem_edge_point) < 0.0001)
                                {
                                    touched_observers.Add(mem_id);
                                    touched_weights2[mem_id] += fraction * (observer_to_edge1m + observer_to_edge1s);
                                }

                            }
                        }

                    }



                    // count * fraction is 1 when at least one route exists and 0 otherwise, so
                    // each destination adds at most 1 to the first and last edges of its shortest
                    // path, and a one-edge shortest path is credited only once.
                    if (path_edge0_id == path_edge1_id)
                    {
                        _Edges[path_edge0_id].Betweenness += (count * fraction);
                    }
                    else
                    {
                        _Edges[path_edge0_id].Betweenness += (count * fraction);
                        _Edges[path_edge1_id].Betweenness += (count * fraction);
                    }
                


                }

                





                // Normalization: each touched observer's share is divided by the sum of shares, so
                // the origin's amount is split in proportion to route coverage. Example: shares
                // 1.0 and 3.0, origin weight 10, coefficient 1 add 2.5 and 7.5.
                double total_weight = 0;
                foreach (var _id in touched_observers)
                {
                    total_weight += touched_weights2[_id];
                }

                double update_weight = 0;
                foreach (var _id in touched_observers)
                {
                    // With use_weights the amount handed out is the origin's weight_name weight
                    // times coefficient; otherwise it is coefficient alone, the same for every
                    // origin.
                    if (use_weights)
                    {
                        _AccessPoints[_id].Betweenness += touched_weights2[_id] / total_weight * _AccessPoints[origin_id].Weight(weight_name) * coefficient;
                        // update_weight sums what was actually handed out so it can be compared
                        // with the intended amount below.
                        update_weight += touched_weights2[_id] / total_weight * _AccessPoints[origin_id].Weight(weight_name) * coefficient;
                    }
                    else
                    {
                        _AccessPoints[_id].Betweenness += touched_weights2[_id] / total_weight * coefficient;
                    }
                }


                iog_list.Add(_AccessPoints[origin_id].RedundandPathCount);

                if (use_weights)
                {
                    // A gap above 1.0 is reported and added to lost_weight; this happens, for
                    // example, when no observer was touched and so nothing was handed out.
                    if (Math.Abs(_AccessPoints[origin_id].Weight(weight_name) * coefficient - update_weight) > 1.0)
                    {
                        RhinoApp.WriteLine("{1} Weights lost from {0}, observers between o and d", origin_id, Math.Abs(_AccessPoints[origin_id].Weight(weight_name) * coefficient - update_weight), touched_observers.Count);
                        lost_weight += Math.Abs(_AccessPoints[origin_id].Weight(weight_name) * coefficient - update_weight);
                    }


                }
                
                

            }



            // The write-back runs once after all origins, so it sees Betweenness summed over every
            // origin.
            _ids = new HashSet<Guid>();
            foreach (Guid _id in _Observers)
            {
                
                // The key is resolved on each pass: Count_Fraction for unweighted runs, overridden
                // by save_weight_as whenever that is not blank.
                if (!use_weights)
                    weight_name = "Count_Fraction";    

                if (save_weight_as.Trim() != "")
                    weight_name = save_weight_as.ToString();

                // Only observers with positive Betweenness are written; this method never resets
                // Betweenness, so the value also includes whatever it held before the call.
                if (_AccessPoints[_id].Betweenness > 0)
                {
                    // clean_touched_weights replaces the stored weight; otherwise Betweenness is
                    // added to it.
                    if (clean_touched_weights)
                    {
                        _AccessPoints[_id].SetWeight(weight_name, _AccessPoints[_id].Betweenness);
                    }
                    else
                    {
                        _AccessPoints[_id].AddWeight(weight_name, _AccessPoints[_id].Betweenness);
                    }
                    // The attributes are duplicated, edited and written back so that the Rhino
                    // object's user string matches the stored weight.
                    var attr = doc.Objects.Find(_id).Attributes.Duplicate();
                    attr.SetUserString(weight_name, _AccessPoints[_id].Weight(weight_name).ToString());
                    doc.Objects.ModifyAttributes(_id, attr, true);
                    _ids.Add(_id);
                }
            }

            // The observer set for this weight name is replaced rather than merged, and only when
            // at least one observer was written.
            if (_ids.Count > 0)
            {
                WeightPointMembers[weight_name] = _ids;
                _WeightNames.Add(weight_name);
            }
            if (lost_weight > 0.01)
            {
                RhinoApp.WriteLine("Total lost weight {0}", lost_weight);
            }

    
        }


        /// <summary>
        /// Counts the routes from each selected origin to each of its Neighbors within the origin's
        /// redundancy bound, and can optionally draw them. Empty selection sets mean all origins or
        /// all neighbors. start_from_network decides whether polylines start and end at the access
        /// points' own points or only at their points on the network.
        /// </summary>
        public void BuildRedundandPaths(Rhino.RhinoDoc doc, bool start_from_network, bool draw, List<Guid> origin_selection,HashSet<Guid> destination_selection , int max_returned_paths = 0, string group_id = "", bool turnPenalty = false, double angleThreshold = 45.0, double turnPenaltyValue = 10.0)
        {
            var origins = this._Origins.ToList();
            List<Path> paths_between = new List<Path>();
            List<Point3d> polyline_points = new List<Point3d>();
            List<double> iog_list = new List<double>();
            List<Tuple<Polyline, Rhino.DocObjects.ObjectAttributes>> poly_attributes = new List<Tuple<Polyline, Rhino.DocObjects.ObjectAttributes>>();
            Rhino.DocObjects.ObjectAttributes attributes;


            foreach (Guid origin_id in origins)
            {
                if (origin_selection.Count > 0 && origin_selection.Contains(origin_id) == false) continue;

                foreach (KeyValuePair<Guid, double> kp in this.AccessPoints[origin_id].Neighbors)
                {
                    if (destination_selection.Count > 0 && !destination_selection.Contains(kp.Key)) continue;
                    // Each destination adds only its own polylines.
                    poly_attributes.Clear();
                    // The search bound includes one turnPenaltyValue of slack when turnPenalty is
                    // set; the returned minimum drives the tighter filter below.
                    Tuple<double, int> paths_computed = PathsBetweenOrignAndDestination(origin_id, kp.Key, ref paths_between , turnPenalty , angleThreshold, turnPenaltyValue);
                    double shortet_paths_length = paths_computed.Item1;
                    List<Path> new_paths= new List<Path>();

                    foreach (Path path in paths_between)
                    {
                        // Keeps the routes whose cost plus turn penalties stays below the best
                        // such cost times RedundancyCoefficent plus Tolerance. Example: a best of
                        // 100, a coefficient of 1.2 and a Tolerance of 0.01 keep routes under
                        // 120.01.
                        if ((path.Distance + path.TurnPenaltySum) < shortet_paths_length * AccessPoints[origin_id].RedundancyCoefficent + Tolerance)
                        {
                            new_paths.Add(path);
                        }
                    }
                    paths_between = new_paths;

                    this._AccessPoints[origin_id].RedundandPathCount += paths_between.Count();

                    // Without draw, only the counts and the statistics below are produced.
                    if (!draw )continue;


                    // Sequence numbers are assigned before any sampling, so a sampled set can show
                    // gaps in SequenceNumber.
                    int path_sequence = 0;
               

                    foreach (Path path in paths_between)
                    {
                        Path mem_path = path;
                        path_sequence += 1;

                        polyline_points.Clear();

                        if (!start_from_network)
                            polyline_points.Add(this._AccessPoints[origin_id].Point);

                        polyline_points.Add(this._AccessPoints[origin_id].PointOnEdge);

                        // Starts at Nodes[1] because Nodes[0] is the far end of the origin edge,
                        // which the route does not walk; the origin's PointOnEdge takes its place.
                        for (int i = 1; i < mem_path.Nodes.Count; i++)
                        {
                            polyline_points.Add(this.Nodes[mem_path.Nodes[i]].Point);
                        }


                        // The destination edge's far node is never in Nodes, so the polyline ends
                        // at the destination's PointOnEdge.
                        polyline_points.Add(this.AccessPoints[kp.Key].PointOnEdge);

                        if (!start_from_network)
                            polyline_points.Add(this._AccessPoints[kp.Key].Point);

                        if (polyline_points.Count == 0) continue;


                        Polyline _new_pline = new Polyline(polyline_points.ToArray());


                        attributes = new Rhino.DocObjects.ObjectAttributes();
                        attributes.LayerIndex = doc.Layers.CurrentLayerIndex;
                        // User strings tie each polyline to its origin, destination, group and
                        // place in the sequence; the object name repeats the group and the
                        // sequence.
                        attributes.SetUserString("Origin", mem_path.Origin.ToString());
                        attributes.SetUserString("Destination", mem_path.Destination.ToString());
                        attributes.SetUserString("GroupID", group_id);
                        attributes.SetUserString("SequenceNumber", path_sequence.ToString());
                        attributes.Name = string.Format("{0}_{1}", group_id, path_sequence.ToString());



                        poly_attributes.Add(new Tuple<Polyline, Rhino.DocObjects.ObjectAttributes>(_new_pline, attributes));


                    }

                    // When there are more polylines than max_returned_paths, a random subset of
                    // that size is added. Example: 5 polylines and a limit of 3 add 3 picked at
                    // random; a limit of 0 adds them all.
                    if (max_returned_paths > 0 && max_returned_paths < poly_attributes.Count)
                    {
                        Random rnd = new Random();
                        foreach (var poly_attr in poly_attributes.OrderBy(x => rnd.Next()).Take(max_returned_paths))
                        {
                            doc.Objects.AddPolyline(poly_attr.Item1, poly_attr.Item2);
                        }

                    }
                    else
                    {
                        foreach (var poly_attr in poly_attributes)
                        {
                            doc.Objects.AddPolyline(poly_attr.Item1, poly_attr.Item2);
                        }
                    }







                }
                // One entry per processed origin, holding its cumulative RedundandPathCount, feeds
                // the statistics.
                iog_list.Add(this._AccessPoints[origin_id].RedundandPathCount);
            }



            // The redundant path count statistics are removed first so that an empty selection
            // leaves no stale statistics behind.
            this.MELDETRAIndexStatistics.Remove((int)MELDETRAIndices.RedundancyCount);
            if (iog_list.Count > 0)
            {
                // Sorting makes First and Last the minimum and the maximum.
                iog_list.Sort();
                LANMEREN.Core.Statistics statistics = default(LANMEREN.Core.Statistics);


                statistics.Min = iog_list.First();
                statistics.Max = iog_list.Last();
                statistics.Average = iog_list.Average();
                statistics.StandardDeviation = statistics.buildSampleStandardDeviation(iog_list.ToArray(), statistics.Average);
                this.MELDETRAIndexStatistics[(int)MELDETRAIndices.RedundancyCount] = statistics;

                // The redundancy count becomes the active visualization, with a color gradient
                // spanning the observed minimum and maximum.
                this.VisualizationIndex = (int)MELDETRAIndices.RedundancyCount;
                this.VisualizationGradient = new LANMEREN.Core.Utilities.Visualization.ColorGradient(NetworkAnalyst.net.VisualizationColorSchemeIndex, statistics.Min, statistics.Max);
            }

        }


        /// <summary>
        /// Depth-first enumeration of every route from the origin access point to the destination
        /// access point whose cost stays within max_dist. paths is cleared first and replaced at
        /// the end. Returns the lowest cost plus turn penalties found, positive infinity if none,
        /// and that route's index in paths, or -1.
        /// </summary>
        private Tuple<double, int> PathsBetweenOrignAndDestination(Guid orign_id, Guid destination_id, ref List<Path> paths, bool turnPenalty = false, double angleThreshold = 45.0, double turnPenaltyValue = 10.0)
        {
            Stack<Path> paths_stack = new Stack<Path>();
            List<Path> found_paths = new List<Path>();
            paths.Clear();
            


            Path mem_path;
            Path next_path;
            // Routes start and end partway along edges, so the costs on the origin and destination
            // edges are partial.
            AccessPoint orign = this._AccessPoints[orign_id];

            double min_dist = double.PositiveInfinity;
            int min_index = -1;

            Guid destination_edje = this._AccessPoints[destination_id].Edge;


            NetworkEdge destination_edge = this.Edges[destination_edje];
            NetworkEdge mem_edge = this.Edges[destination_edje];

            int start_point0;
            int start_point1;
            // Bound on route cost: the origin's Neighbors distance to this destination times its
            // RedundancyCoefficent plus Tolerance. Example: 100, 1.2 and 0.01 give 120.01.
            double max_dist = orign.Neighbors[destination_id] * orign.RedundancyCoefficent + Tolerance;

            // With turnPenalty, one penalty of slack is added to the bound; without it the penalty
            // value is set to zero so it never adds cost.
            if (turnPenalty) max_dist += turnPenaltyValue;
            else turnPenaltyValue = 0;

            double mem_targe_edge_add;
            double mem_turn_penalties;


            // Start time for the slow-search log at the end.
            DateTime dt1 = DateTime.Now;
            mem_edge = this._Edges[orign.Edge];





            //The origin is on the destination
            if (this._AccessPoints[destination_id].Edge == orign.Edge)
            {
                mem_path = new Path();
                mem_path.Origin = orign_id;
                mem_path.Destination = destination_id;
                mem_path.Nodes = new List<int>();
                mem_path.Edges = new List<Guid>();
                mem_path.Edges.Add(orign.Edge);


                if (mem_edge.HasImpedanceCost)
                {
                    // With an impedance cost the partial length is scaled by Cost / CurveLength,
                    // otherwise the plain distance along the edge is used. Example: 30 along a
                    // 60-long edge costing 90 gives 45.
                    mem_path.Distance = (Math.Abs(this._AccessPoints[destination_id].NetworkDistanceAlongEdge - orign.NetworkDistanceAlongEdge) / mem_edge.CurveLength) * mem_edge.Cost;
                }
                else
                {
                    mem_path.Distance = Math.Abs(this._AccessPoints[destination_id].NetworkDistanceAlongEdge - orign.NetworkDistanceAlongEdge);
                }


                //Both points are on the same path
                if (mem_path.Distance <= max_dist)
                {

                    // This direct route lowers min_dist but does not set min_index.
                    found_paths.Add(mem_path);

                    if (mem_path.Distance + mem_path.TurnPenaltySum < min_dist)
                        min_dist = mem_path.Distance + mem_path.TurnPenaltySum;


                }


                double or_dist = this._AccessPoints[orign_id].NetworkDistanceAlongEdge;
                double de_dist = this._AccessPoints[destination_id].NetworkDistanceAlongEdge;

                //Pointing from the origin to one of the edges
                if (or_dist > de_dist)
                {
                    // With the origin past the destination, only the departure toward EndNode,
                    // away from the destination, is seeded; the stretch between them is covered by
                    // the direct route. Nodes lists the far node first and the node the route
                    // leaves by last.
                    mem_path = new Path();
                    mem_path.Origin = orign_id;
                    mem_path.Edges = new List<Guid>();
                    mem_path.Edges.Add(orign.Edge);

                    mem_path.Nodes = new List<int>();
                    mem_path.Nodes.Add(this.Edges[orign.Edge].StartNode);
                    mem_path.Nodes.Add(this.Edges[orign.Edge].EndNode);

                    if (mem_edge.HasImpedanceCost)
                    {
                        mem_path.Distance = ((mem_edge.CurveLength - orign.NetworkDistanceAlongEdge) / mem_edge.CurveLength) * mem_edge.Cost;
                    }
                    else
                    {
                        mem_path.Distance = mem_edge.CurveLength - orign.NetworkDistanceAlongEdge;
                    }

                    // A seed is pushed only if its partial cost is already within max_dist.
                    if (mem_path.Distance <= max_dist)
                        paths_stack.Push(mem_path);


                }

                //Pointing from the origin to one of the edges
                else
                {
                    // Otherwise the departure toward StartNode is seeded, again pointing away from
                    // the destination.
                    mem_path = new Path();
                    mem_path.Origin = orign_id;
                    mem_path.Edges = new List<Guid>();
                    mem_path.Edges.Add(orign.Edge);

                    mem_path.Nodes = new List<int>();
                    mem_path.Nodes.Add(this.Edges[orign.Edge].EndNode);
                    mem_path.Nodes.Add(this.Edges[orign.Edge].StartNode);

                    if (mem_edge.HasImpedanceCost)
                    {
                        mem_path.Distance = (orign.NetworkDistanceAlongEdge / mem_edge.CurveLength) * mem_edge.Cost;
                    }
                    else
                    {
                        mem_path.Distance = orign.NetworkDistanceAlongEdge;
                    }

                    if (mem_path.Distance <= max_dist)
                        paths_stack.Push(mem_path);

                }


            }
            else
            {

                //Pointing from the origin to one of the edges
                mem_path = new Path();
                // On different edges both departures are seeded: toward StartNode here and toward
                // EndNode below.
                mem_path.Origin = orign_id;
                mem_path.Edges = new List<Guid>();
                mem_path.Edges.Add(orign.Edge);

                mem_path.Nodes = new List<int>();
                mem_path.Nodes.Add(this.Edges[orign.Edge].EndNode);
                mem_path.Nodes.Add(this.Edges[orign.Edge].StartNode);

                if (mem_edge.HasImpedanceCost)
                {
                    mem_path.Distance = (orign.NetworkDistanceAlongEdge / mem_edge.CurveLength) * mem_edge.Cost;
                }
                else
                {
                    mem_path.Distance = orign.NetworkDistanceAlongEdge;
                }

                if (mem_path.Distance <= max_dist)
                    paths_stack.Push(mem_path);



                //Pointing from the origin to one of the edges
                mem_path = new Path();
                mem_path.Origin = orign_id;
                mem_path.Edges = new List<Guid>();
                mem_path.Edges.Add(orign.Edge);

                mem_path.Nodes = new List<int>();
                mem_path.Nodes.Add(this.Edges[orign.Edge].StartNode);
                mem_path.Nodes.Add(this.Edges[orign.Edge].EndNode);

                if (mem_edge.HasImpedanceCost)
                {
                    mem_path.Distance = ((mem_edge.CurveLength - orign.NetworkDistanceAlongEdge) / mem_edge.CurveLength) * mem_edge.Cost;
                }
                else
                {
                    mem_path.Distance = mem_edge.CurveLength - orign.NetworkDistanceAlongEdge;
                }

                if (mem_path.Distance <= max_dist)
                    paths_stack.Push(mem_path);

            }



            // Stack order makes the search depth first; every path on the stack ends at the node
            // it will be expanded from, its last Nodes entry.
            while (paths_stack.Count > 0)
            {

                mem_path = paths_stack.Pop();
                
                    
                foreach (Guid edge in this._Nodes[mem_path.Nodes.Last()].Edges)
                {

                    
                    mem_edge = this._Edges[edge];


                  
                    // start_point1 is the node being expanded, and start_point0 is the opposite
                    // end of the candidate edge.
                    start_point1 = mem_path.Nodes.Last();
                    start_point0 = (mem_edge.StartNode == start_point1) ? mem_edge.EndNode : mem_edge.StartNode;



                    //Found path
                    if (edge == destination_edje)
                    {



                        // LocalDistanceMap gives the remaining cost from this node to the
                        // destination along the destination edge; a missing entry adds 0.
                        mem_targe_edge_add = 0.0;
                        if (this._Nodes[start_point1].LocalDistanceMap.ContainsKey(destination_id))
                        {
                            mem_targe_edge_add = this._Nodes[start_point1].LocalDistanceMap[destination_id];
                        }
                      




                        //this stopp searching for shorter paths that the max accepted

                        if ((mem_path.Distance + mem_path.TurnPenaltySum + mem_targe_edge_add) > max_dist)
                        {
                            continue;
                        }


                        // The turn is tested from the path's last two nodes toward the destination
                        // edge's other end; a penalized turn that pushes the total over max_dist
                        // drops the route.
                        mem_turn_penalties = 0.0;
                        if (turnPenalty)
                        {
                            if (this.Eval_Angle(mem_path, start_point0, angleThreshold))
                            {
                                mem_turn_penalties = turnPenaltyValue;
                                if (mem_path.Distance + mem_path.TurnPenaltySum + mem_targe_edge_add + turnPenaltyValue > max_dist) continue;
                            }
                        }



                        // Avoid the origin to be on the same edge as the destination, without being the destination
                        if (mem_path.Edges.Last() == edge) { continue; }
                        // The destination must be listed in this edge's AccessKeys for the route
                        // to count.
                        if (!this.Edges[edge].AccessKeys.Contains(destination_id)) continue;

                        // Fresh Edges and Nodes lists are assigned before appending. The
                        // destination edge is added to Edges, but its far node is not added to
                        // Nodes.
                        next_path = mem_path;

                        next_path.Edges = mem_path.Edges.ToList();
                        next_path.Nodes = mem_path.Nodes.ToList();

                        next_path.Edges.Add(edge);
                        next_path.Distance = mem_path.Distance + mem_targe_edge_add;
                        next_path.TurnPenaltySum = mem_path.TurnPenaltySum + mem_turn_penalties;
                        next_path.Destination = destination_id;


                        // min_index is the position this route will take in found_paths, and so in
                        // paths.
                        if (next_path.Distance + next_path.TurnPenaltySum < min_dist)
                        {
                            min_dist = next_path.Distance + next_path.TurnPenaltySum;
                            min_index = found_paths.Count;
                        }

                        found_paths.Add(next_path);

                    }
                    else
                    {


                        // Pruning by the Gradient maps: the origin's and the destination's Item2
                        // values are summed and compared with max_dist, and a node missing from
                        // either map is never expanded through.
                        if (!orign.Gradient.ContainsKey(start_point1)) { continue;}
                        if (!AccessPoints[destination_id].Gradient.ContainsKey(start_point1)) { continue;}
                        if (!AccessPoints[destination_id].Gradient.ContainsKey(start_point0)) { continue;}
                        if ((orign.Gradient[start_point1].Item2 + AccessPoints[destination_id].Gradient[start_point1].Item2) > max_dist) { continue;}
                        // Without turn penalties, a tighter test adds the candidate edge's Cost
                        // and the destination's Item2 at the far node.
                        if (turnPenalty == false  && orign.Gradient[start_point1].Item2 + AccessPoints[destination_id].Gradient[start_point0].Item2 + mem_edge.Cost  > max_dist) { continue; }

                        //Cyclying the nodes
                        if (mem_path.Nodes.Contains(start_point0))
                        {
                            // Revisiting a node ends the branch, except for Nodes[0], the far end
                            // of the origin edge, which the route has not actually walked.
                            if (start_point0 != mem_path.Nodes[0])
                                continue;
                        }

                        //Cylying the edges
                        if (mem_path.Edges.Contains(edge)) continue;


                       
                        // When the turn is penalized, the branch is dropped if the cost so far,
                        // this edge, the destination's Item2 at the far node and the penalty
                        // together exceed max_dist.
                        mem_turn_penalties = 0.0;
                        if (turnPenalty)
                        {

                            if (this.Eval_Angle(mem_path, start_point0, angleThreshold))
                            {                                
                                mem_turn_penalties = turnPenaltyValue;
                                if (mem_path.Distance + mem_path.TurnPenaltySum + mem_edge.Cost + AccessPoints[destination_id].Gradient[start_point0].Item2 + turnPenaltyValue > max_dist) continue;
                            }
                        }


                        


                        // Extends a copy: new Edges and Nodes lists with the far node appended,
                        // and Cost added to both Distance and FullEdgeDistance.
                        next_path = mem_path;

                        next_path.Edges = mem_path.Edges.ToList();
                        next_path.Nodes = mem_path.Nodes.ToList();

                        next_path.Edges.Add(edge);
                        next_path.Nodes.Add(start_point0);
                        next_path.Distance = mem_path.Distance + mem_edge.Cost;
                        next_path.TurnPenaltySum = mem_path.TurnPenaltySum + mem_turn_penalties;
                        next_path.FullEdgeDistance = mem_path.FullEdgeDistance + mem_edge.Cost;



                        // Checked after extension, so only branches still within max_dist are
                        // expanded further.
                        if (next_path.Distance + next_path.TurnPenaltySum  > max_dist ) continue;

                        paths_stack.Push(next_path);
         

                    }


                }



            }


            // paths is replaced by a new list of the found routes, in the order they were found.
            paths = found_paths.ToList();

            DateTime dt2 = DateTime.Now;
            TimeSpan diffResult = dt2 - dt1;


            // Searches that take longer than 500 ms are logged to the Rhino command line.
            if (diffResult.TotalMilliseconds > 500) Rhino.RhinoApp.WriteLine("PathsBetweenOrignAndDestination: {0} ms ", diffResult.TotalMilliseconds);
            return new Tuple<double,int>(min_dist, min_index);

        }

        /// <summary>
        /// Checks the angle of a Path by its node sequence. Does not checks distance, Nodes Count must be more than 1 with the last node like what is at current location
        /// </summary>
        /// <param name="path"></param>
        /// <param name="next_node_id"></param>
        /// <param name="angleThreshold"></param>
        /// <returns></returns>
        public bool Eval_Angle(Path path, int next_node_id , double angleThreshold)
        {
            // Compares the path's last step, from its second-to-last to its last node, with the
            // step to next_node_id; true when the angle exceeds angleThreshold degrees. Example: a
            // right-angle turn is 90°, above a threshold of 45, so true. For a seed path, the
            // first vector spans the whole origin edge.
            double angle_threshold_rad = Rhino.RhinoMath.ToRadians(angleThreshold);

            int current_node_id = path.Nodes[path.Nodes.Count - 2];
            int last_node_id = path.Nodes[path.Nodes.Count - 1];


            Vector3d v1 = _Nodes[last_node_id].Point - _Nodes[current_node_id].Point;
            Vector3d v2 = _Nodes[next_node_id].Point  - _Nodes[last_node_id].Point;


            // VectorAngle returns 0 to π radians, so going straight on gives 0 and a reversal
            // gives the largest angle.
            double angle = Vector3d.VectorAngle(v1, v2);

            if (angle > angle_threshold_rad) return true;

            return false;
        }

        /// <summary>
        /// Evaluate the angles on the currnet node. Destination provides aditional information about the past
        /// </summary>
        /// <param name="current_node_id"></param>
        /// <param name="destination_id"></param>
        /// <param name="angleThreshold"></param>
        /// <returns></returns>
        public bool Eval_Angle(int current_node_id, int next_node_id, Guid destination_id, double angleThreshold)
        {
            // Angles above 90° are folded back as |angle − π|, so a near reversal counts like a
            // near straight line. Example: 170° becomes 10°, below a 45° threshold; 120° becomes
            // 60° and is penalized.
            double half_angle_threshold_rad = 0.5 * Math.PI;
            double angle_threshold_rad = Rhino.RhinoMath.ToRadians(angleThreshold);


            // The previous node comes from the current node's FromMap for this destination; when
            // there is none, -1 is used and no turn is reported.
            int last_node_id = this._Nodes[current_node_id].FromMap.ContainsKey(destination_id) ? this._Nodes[current_node_id].FromMap[destination_id] : -1;

            //that is no previous angle, meaning last node.  current is the origin crossing

            if (last_node_id > -1) {

                Vector3d v1 = _Nodes[current_node_id].Point - _Nodes[last_node_id].Point;
                Vector3d v2 = _Nodes[next_node_id].Point - _Nodes[current_node_id].Point;
                double angle = Vector3d.VectorAngle(v1, v2);

                if (angle > half_angle_threshold_rad) angle = Math.Abs(angle - Math.PI);
                if (angle > angle_threshold_rad) return true;
            }


            return false;


        }

        /// <summary>
        /// Compare the predefine paths with the new turn penalties. Returns NewMin. Convinient for PathsVizualization
        /// </summary>
        /// <param name="angleThreshoild"></param>
        /// <param name="penalty"></param>
        /// <param name="search_radius"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        public double EvaluatePaths_wAngle(double angleThreshoild, double penalty,double search_radius, ref List<Path> paths)
        {
       
            List<int> exclude_edges = new List<int>();

            List<Vector3d> segments = new List<Vector3d>();
            

            Point3d p0;
            Point3d p1;
            Vector3d v0;
            Vector3d v1;

            double angle;
            double angle_threshold_rad = RhinoMath.ToRadians(angleThreshoild);

            // Stays positive infinity when no multi-edge path is kept; one-edge paths are kept but
            // never lower it.
            double min_new_path = double.PositiveInfinity;
            List<Path> new_paths = new List<Path>();

            bool append_path;
            for (int i = 0; i < paths.Count; i++)
            {
                Path path = paths[i];

                
                // Penalties are recomputed from scratch, replacing any earlier TurnPenaltySum.
                path.TurnPenaltySum = 0.0;


                // A one-edge path has no turns, so it is kept with no penalty.
                if (path.Edges.Count == 1)
                {
                    new_paths.Add(path);
                    continue;
                }


                // Penalties may use up only the slack between search_radius and the path's
                // Distance. Example: radius 120, Distance 100, penalty 10: two turns leave 0 and
                // the path is kept; a third takes the budget to -10 and drops it.
                double penalty_budget = (search_radius - path.Distance);
                segments.Clear();


                // path.Nodes starts with the far end of the origin edge, which the path does not
                // walk: it leaves the edge at path.Nodes[1].
                p0 = this._AccessPoints[path.Origin].PointOnEdge;
                p1 = this._Nodes[path.Nodes[1]].Point;

                // Zero-length end segments, where an access point sits on a node, are skipped so
                // they take no part in the angle tests.
                if (p1.DistanceTo(p0) > 0.0)
                {
                    segments.Add(p1 - p0);
                }
                
                Point3d last_point = p1;

                // Interior segments run node to node from Nodes[2]; they are straight lines
                // between node points, not the edge curves.
                for (int j = 2; j < path.Nodes.Count; j++)
                {
                    p1 = this._Nodes[path.Nodes[j]].Point;
                    segments.Add(p1 - last_point);
                    last_point = p1;

                }

                p1 = this._AccessPoints[path.Destination].PointOnEdge;
                if (p1.DistanceTo(last_point) > 0.0)
                {
                    segments.Add(p1 - last_point);
                }


                
                append_path = true;
                // Each pair of consecutive segments is one turn; every angle above the threshold
                // costs one penalty.
                for (int j = 0; j < segments.Count-1; j++)
                {
                    v0 = segments[j];
                    v1 = segments[j + 1];


                    angle = Vector3d.VectorAngle(v0, v1);

                    if (angle > angle_threshold_rad)
                    {
                        path.TurnPenaltySum += penalty;
                        penalty_budget -= penalty;

                        if (penalty_budget < 0.0)
                        {
                            append_path = false;
                            break;
                        }
                       
                    }

                }

                

                if (append_path) {
                    new_paths.Add(path);
                    min_new_path =  Math.Min(min_new_path, path.Distance + path.TurnPenaltySum);

                }



            }

            // paths is replaced by the kept paths, in their original order.
            paths = new_paths;
            return min_new_path;
        }




    }


}
