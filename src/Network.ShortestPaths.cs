using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.UI;
using LANMEREN.Core.Utilities.Visualization;


namespace LANMEREN
{
    public partial class Network : IDisposable
    {
        /// <summary>
        ///  Build shortest paths between an origin and destinations searching among origin's neighbors in the shortest path tree and
        ///  comparing the final results. Apparent advantage: it will take larger radiuses in short time. Because instead of searching on
        ///  ALL edges it will search only along shortest path tree full edges.Its advantage is that the maximum radiuse for search can be
        ///   high, but the query time is relatively low.
        /// </summary>
        /// <param name="origin_id"></param>
        /// <param name="shortest_paths"></param>
        /// <param name="visited_edges"></param>
        /// <param name="visited_nodes"></param>
        /// <param name="only_nearest"></param>
        /// <param name="search_quota"></param>
        /// <param name="use_edge_weights"></param>
        public void BuildShortesPaths_byOriginNeigbors(Guid origin_id, ref Dictionary<Guid, Path> shortest_paths,
            ref HashSet<Guid> visited_edges, ref HashSet<int> visited_nodes, bool only_nearest = false, double? search_quota = null, bool use_edge_weights = false)
        {
            // Detour is fixed at 1.0 in this method, so the clamp below never changes it here.
            double detour = 1.0;


            // The ref collections are cleared because the caller reuses them across origins, and
            // leftover entries would mix results together.
            shortest_paths.Clear();
            visited_edges.Clear();
            visited_nodes.Clear();

            List<Path> solution_paths = new List<Path>();

            AccessPoint origin = _AccessPoints[origin_id];
            visited_edges.Add(origin.Edge);

            Dictionary<Guid, double> destination_ids = new Dictionary<Guid, double>();
            int skipped_count = 0;

            if (detour < 1.0) detour = 1.0;
            foreach (KeyValuePair<Guid, double> ngb in origin.Neighbors)
            {
                if (search_quota != null)
                {
                    // Neighbours beyond search_quota are dropped as destinations before any search
                    // starts.
                    if(ngb.Value<=(double)search_quota)
                    {
                        destination_ids[ngb.Key] = ngb.Value;
                    }
                }
                else
                {
                    destination_ids[ngb.Key] = ngb.Value;
                }

            }

            List<System.Tuple<Guid, double>> derivative_tuple = new List<System.Tuple<Guid, double>>();
            foreach (KeyValuePair<Guid, double> tup in destination_ids)
            {
                derivative_tuple.Add(new System.Tuple<Guid, double>(tup.Key, tup.Value));
            }

            //special case for origins/dest which are coleinear with its neighbors.
            if (destination_ids.Count == 0)
                return;

            if (only_nearest)
            {
                derivative_tuple = derivative_tuple.OrderBy(x => x.Item2).ToList<System.Tuple<Guid, double>>();
                Guid closest_destination_id = derivative_tuple.First().Item1;
                double distance_to_first = derivative_tuple.First().Item2;
                destination_ids.Clear();
                destination_ids[closest_destination_id] = distance_to_first;
            }

            //You dont want your algorithm to try tro reach the destination while traveling the current edge.
            //Because it is simply illogical and makes no sense. Also, to the algorithms interpretation it does not 
            //exist that the origin and destination are on the same edge. Because the algorithm deals with
            //nodes and full edges. and because the origin/dest are actually only a point projection on a full edge.
            //You will want to add the known paths (direct paths) to the shortest path tree but move on with the
            //algorithms search after that. Because the origin edge will always be illegible for search,
            //In order to prevent double counting the for loop will examined the direct paths to origin/destination edge so that these paths
            //dont come up twice in the later search.
            //Finally you will want to remove these destinations from the valid destination set
            //so that the edge(that the orign is on) will not be examined later in the algorithm. Everything else, ie
            //everything besides the trivial cases(direct path, on edge), will be examened as usually
            NetworkEdge origin_edge = Edges[origin.Edge];
            Path path;
            foreach (KeyValuePair<Guid, double> ngb in destination_ids.ToList())
            {
                Guid destination_id = ngb.Key;
                double neighbor_distance = ngb.Value;

                if (_AccessPoints[destination_id].Edge == origin.Edge)
                {
                    origin_edge = Edges[origin.Edge];
                    path = new Path();
                    path.Origin = origin_id;
                    path.Destination = destination_id;
                    path.Edges = new List<Guid>();
                    path.Edges.Add(origin.Edge);
                    if (origin_edge.HasImpedanceCost)
                    {
                        // Impedance is prorated by how far along the edge each point lies.
                        // Example: position 30 on a 100-long edge with cost 50 costs 15.
                        double d1 = origin.NetworkDistanceAlongEdge / origin_edge.CurveLength * origin_edge.Cost; //cost from first node to origin
                        double d2 = _AccessPoints[destination_id].NetworkDistanceAlongEdge / origin_edge.CurveLength * origin_edge.Cost; //cost from first node to destination
                        path.Distance = Math.Abs(d1 - d2);
                    }
                    else
                    {
                        double d1 = origin.NetworkDistanceAlongEdge; //cost from first node to origin
                        double d2 = _AccessPoints[destination_id].NetworkDistanceAlongEdge; //cost from first node to destination
                        path.Distance = Math.Abs(d1 - d2);
                    }
                    shortest_paths[destination_id] = path;

                    destination_ids.Remove(ngb.Key);
                }
            }

            //if the destination_ids.Count==0 we found only distances along the edge the steiner points were. We are therefore done with the algorithm.
            if (destination_ids.Count == 0)
                return;

            ////////////////origin edge start point//////////
            origin_edge = Edges[origin.Edge];//the edge that the given origin was on
            path = new Path();
            path.Origin = origin_id;
            path.Edges = new List<Guid>();
            path.Edges.Add(origin.Edge);//both the path start and curr edge are the same
            path.Nodes = new List<int>();
            //navigate to the first node of the edge the origin was on
            path.Nodes.Add(origin_edge.StartNode);
            if (origin_edge.HasImpedanceCost)
            {
                // This is the cost of walking back from the origin to StartNode. It seeds the
                // first of the two searches, one leaving from each end of the origin edge.
                path.Distance = (origin.NetworkDistanceAlongEdge / origin_edge.CurveLength) * origin_edge.Cost; //cost from first node to origin
            }
            else
            {
                path.Distance = (origin.NetworkDistanceAlongEdge); //cost from first node to origin
            }
            solution_paths.Add(path);
            visited_nodes.Add(origin_edge.StartNode);

            NetworkEdge curr_edge;
            ////////path for origin edge end point/////
            origin_edge = Edges[origin.Edge];//the edge that the given origin was on
            path = new Path();//create new path object
            path.Origin = origin_id;
            path.Edges = new List<Guid>();
            path.Edges.Add(origin.Edge);//both the path start and curr edge are the same
            path.Nodes = new List<int>();
            //navigate to the last node of the edge the origin was on
            path.Nodes.Add(origin_edge.EndNode);
            if (origin_edge.HasImpedanceCost)
            {
                // This is the remaining fraction of the edge cost. Example: (100 - 30) / 100 * 50
                // = 35.
                path.Distance = ((origin_edge.CurveLength - origin.NetworkDistanceAlongEdge) / origin_edge.CurveLength) * origin_edge.Cost; //cost from origin to last node
            }
            else
            {
                path.Distance = (origin_edge.CurveLength - origin.NetworkDistanceAlongEdge); //cost from origin to last node
            }
            solution_paths.Add(path);
            visited_nodes.Add(origin_edge.EndNode);
            ///////////////////////

            //now lets get the rest of the pathsw
            while (solution_paths.Count > 0)
            {
                // The list is re-sorted on every pass so the cheapest open path is always expanded
                // next, giving a Dijkstra-like order. The early returns below depend on this
                // order.
                solution_paths = solution_paths.OrderBy(x => x.Distance).ToList<Path>();
                path = solution_paths[0];
                solution_paths.RemoveAt(0);

                //see if under the current path that we can reach a destination without any further searching
                if (Nodes[path.Nodes.Last()].LocalDistanceMap.Count > 0)
                {
                    foreach (KeyValuePair<Guid, double> distance2destination in Nodes[path.Nodes.Last()].LocalDistanceMap)
                    {
                        Guid destination_id = distance2destination.Key;
                        double local_distance = distance2destination.Value;
                        if (!destination_ids.ContainsKey(destination_id)) continue;
                        // A destination is accepted only if the path is no longer than its stored
                        // neighbour distance times detour. With detour fixed at 1.0 here, that
                        // means no longer than the stored neighbour distance itself.
                        if (path.Distance + local_distance > origin.Neighbors[destination_id] * detour) continue;

                        if (shortest_paths.ContainsKey(destination_id))
                        {
                            if (path.Distance + local_distance < shortest_paths[destination_id].Distance)
                            {
                                Path local_path = new Path();
                                local_path.Nodes = path.Nodes.ToList<int>();
                                local_path.Edges = path.Edges.ToList<Guid>();
                                local_path.Edges.Add(_AccessPoints[destination_id].Edge);
                                local_path.Distance = path.Distance + local_distance;
                                local_path.FullEdgeDistance = path.FullEdgeDistance;
                                local_path.Origin = path.Origin;
                                local_path.Destination = destination_id;
                                shortest_paths[destination_id] = local_path;

                            }
                        }
                        else
                        {
                            Path local_path = new Path();
                            local_path.Nodes = path.Nodes.ToList<int>();
                            local_path.Edges = path.Edges.ToList<Guid>();
                            local_path.Edges.Add(_AccessPoints[destination_id].Edge);
                            local_path.Distance = path.Distance + distance2destination.Value;
                            local_path.FullEdgeDistance = path.FullEdgeDistance;
                            local_path.Origin = path.Origin;
                            local_path.Destination = destination_id;
                            visited_edges.Add(_AccessPoints[destination_id].Edge);
                            shortest_paths[local_path.Destination] = local_path;

                        }
                    }
                }

                if (search_quota != null)
                {
                    // Every path still in the list costs at least as much as this one because of
                    // the sort. Once this one exceeds search_quota times detour, no later path can
                    // come in under it, so the whole search ends here.
                    if (path.Distance > (double)search_quota * detour)
                        return;
                }

                //traverse the node at the end of the current path
                foreach (Guid edge_id in _Nodes[path.Nodes.Last()].Edges)
                {
                    //dont go back the current edge
                    if (path.Edges.Last() == edge_id) continue;
                    curr_edge = Edges[edge_id];
                    double edge_weight = curr_edge.Cost;
                    int opposite_node = curr_edge.StartNode == path.Nodes.Last() ? curr_edge.EndNode : curr_edge.StartNode;

                    // Only the current path is checked for repeated nodes, which keeps each path
                    // free of loops. There is no global closed set, so different paths may still
                    // pass through the same node.
                    if (path.Nodes.Contains(opposite_node)) continue; //dont go back to the ndoes you've been in before

                    //see if any of the terminals would shorten any of the known paths by going thorough opposite node
                    bool found_shorter_path = false;
                    foreach (KeyValuePair<Guid, double> kvp in destination_ids)
                    {
                        double neighbor_limit = origin.Neighbors[kvp.Key] * detour;
                        // This skips a destination whose limit is already passed just by crossing
                        // this edge. Example: limit 120, path 100, edge 30 gives 130, so it is
                        // skipped.
                        if (path.Distance + edge_weight > neighbor_limit) continue;
                        if (_Nodes[opposite_node].NetworkDistanceMap.ContainsKey(kvp.Key))
                        {
                            // The edge is expanded only if the node on the far side can still
                            // reach some remaining destination inside its limit, according to that
                            // node's NetworkDistanceMap. Otherwise the branch is cut.
                            if (_Nodes[opposite_node].NetworkDistanceMap[kvp.Key] + path.Distance + edge_weight < neighbor_limit + Tolerance)
                            {
                                found_shorter_path = true;
                                break;
                            }
                        }
                    }

                    //path can not go any further, there is no other destinations to be found with this path
                    if (!found_shorter_path)
                    {
                        skipped_count++;
                        // Progress is reported only every 200 pruned branches, which keeps the
                        // command line from flooding.
                        if (skipped_count % 200 == 0)
                            RhinoApp.WriteLine("{0} {1}", skipped_count, solution_paths.Count);
                        continue;
                    }

                    Path new_path = new Path();
                    new_path.Nodes = path.Nodes.ToList<int>();
                    new_path.Nodes.Add(opposite_node);
                    new_path.Edges = path.Edges.ToList<Guid>();
                    new_path.Edges.Add(edge_id);
                    // FullEdgeDistance adds up only whole traversed edges. The partial pieces at
                    // the origin and destination edges stay in Distance alone, so Distance -
                    // FullEdgeDistance gives just those partial pieces.
                    new_path.FullEdgeDistance = path.FullEdgeDistance + curr_edge.Cost;
                    new_path.Distance = path.Distance + edge_weight;
                    new_path.Origin = path.Origin;
                    visited_nodes.Add(opposite_node);
                    visited_edges.Add(edge_id);
                    solution_paths.Add(new_path);
                }
            }
        }
        /// <summary>
        /// /// This version of the algorithm does not search on full edges, it expands along nodes. 
        ///     So if a node connects 5 other nodes and all 5 of the edges are not over and none of the 
        ///     nodes are not over the the algorithm will go though them visitin all known nodes and edges.
        ///     Finally, it will find all the origins/destinations and build the shortest path tree from
        ///     from origin to each destination. Its advantage is the speed on the smaller search radiuses.
        /// </summary>
        /// <param name="origin_id"></param>
        /// <param name="destination_ids"></param>
        /// <param name="shortest_paths"></param>
        /// <param name="visited_edges"></param>
        /// <param name="visited_nodes"></param>
        /// <param name="only_nearest"></param>
        /// <param name="search_quota"></param>
        /// <param name="use_edge_weights"></param>
        /// <param name="detour"></param>
        public void BuildShortestPaths(Guid origin_id, HashSet<Guid> destination_ids,
            ref Dictionary<Guid, Path> shortest_paths, ref HashSet<Guid> visited_edges, ref HashSet<int> visited_nodes, bool only_nearest = false,
            double detour = 1.0, double? search_quota = null, bool use_edge_weights = false)
        {
            shortest_paths.Clear();
            visited_edges.Clear();
            visited_nodes.Clear();

            //used in determining when we've found at least 1 and only first nearest point
            Guid? closest_destination_id = null;

            AccessPoint origin = _AccessPoints[origin_id];
            visited_edges.Add(origin.Edge);

            int skipped_count = 0;
            if (detour < 1.0) detour = 1.0;

            //revise the source-destination out of search_quota set
            if (search_quota != null && !use_edge_weights)
            {
                //not applied to obstructions
                Point3d origin_point = origin.Point;
                // This iterates over a copy so that removing from destination_ids inside the loop
                // is allowed.
                Guid[] temp_destination_ids = destination_ids.ToArray();
                foreach (Guid dest_id in temp_destination_ids)
                {
                    // The straight-line distance between the points is a lower bound on network
                    // length only when cost equals length. That is why this filter is applied only
                    // when edge weights are off. It removes entries from the caller's
                    // destination_ids set itself.
                    if (origin_point.DistanceTo(_AccessPoints[dest_id].Point) > (double)search_quota)
                    {
                        destination_ids.Remove(dest_id);
                    }
                }
            }

            //You dont want your algorithm to try tro reach the destination while traveling the current edge.
            //Because it is simply illogical and makes no sense. Also, to the algorithms interpretation it does not exist 
            //that the origin and destination are on the same edge. Because the algorithm deals with
            //nodes and full edges. You will want to add the known paths (direct paths) to the shortest path tree but
            //move on with the algorithms search after that. Because the origin edge will always be illegible for search,
            //In order to prevent double counting the for loop will examined the direct paths to origin/destination edge so that these paths
            //dont come up twice in the later search.
            //Finally you will want to remove these destinations from the valid destination set
            //so that the edge(that the orign is on) will not be examined later in the algorithm. Everything else, ie
            //everything besides the trivial cases(direct path, on edge), will be examened as usually
            Dictionary<Guid, double> neighbors = new Dictionary<Guid, double>();
            // Access points lying on the origin's own edge are collected from both its origin and
            // destination lists. Their value is their position along that edge.
            foreach (KeyValuePair<Guid, double> kvp in _Edges[origin.Edge].Origins)
            {
                if (destination_ids.Contains(kvp.Key)) neighbors[kvp.Key] = kvp.Value;
            }

            foreach (KeyValuePair<Guid, double> kvp in _Edges[origin.Edge].Destinations)
            {
                if (destination_ids.Contains(kvp.Key)) neighbors[kvp.Key] = kvp.Value;
            }

            NetworkEdge origin_edge;
            foreach (KeyValuePair<Guid, double> kvp in neighbors)
            {
                Guid neighbor_id = kvp.Key;
                double neighbor_distance = kvp.Value;
                origin_edge = Edges[origin.Edge];
                Path straight_path = new Path();
                straight_path.Origin = origin_id;
                straight_path.Destination = neighbor_id;
                straight_path.Edges = new List<Guid>();
                straight_path.Edges.Add(origin.Edge);
                if (origin_edge.HasImpedanceCost)
                {
                    // The straight path is the gap between the two positions along the same edge.
                    // Example: positions 70 and 30 give 40, or 40 / 100 * 50 = 20 with impedance.
                    straight_path.Distance = (Math.Abs(neighbor_distance - origin.NetworkDistanceAlongEdge) / origin_edge.CurveLength) * origin_edge.Cost;
                }
                else
                {
                    straight_path.Distance = Math.Abs(neighbor_distance - origin.NetworkDistanceAlongEdge);
                }

                if (search_quota != null)
                {
                    // A same-edge neighbour beyond the quota is skipped and never enters the
                    // result.
                    if (straight_path.Distance > (double)search_quota)
                    {
                        continue;
                    }
                }

                //the closest point is initlized as the first point. If a closer point is found and its path made it into the solulution its assigned to this value as well
                if (closest_destination_id is null)
                {
                    closest_destination_id = straight_path.Destination;
                    shortest_paths[straight_path.Destination] = straight_path;
                }
                else //if the path is solved closer (than the closest) or if only_nearest = False than put it in the solution
                {
                    if (only_nearest)
                    {
                        // With only_nearest, at most one entry is kept in shortest_paths, and it
                        // is replaced only by a strictly shorter path.
                        if (shortest_paths[(Guid)closest_destination_id].Distance > straight_path.Distance)//if its shorter than put it in solution
                        {
                            //if a shorter path is found remove the original solution
                            shortest_paths.Remove((Guid)closest_destination_id);
                            closest_destination_id = neighbor_id;
                            shortest_paths[neighbor_id] = straight_path;
                        }
                    }
                    else
                    {

                        shortest_paths[neighbor_id] = straight_path;
                        if (shortest_paths[(Guid)closest_destination_id].Distance > straight_path.Distance) //if its shorter than closest update the shortest point
                            closest_destination_id = neighbor_id;
                    }

                }

                // A destination lying at the origin itself, within Tolerance, is removed so the
                // node search does not look for it again.
                if (straight_path.Distance < Tolerance) //if the points are one in the same than pop
                    destination_ids.Remove(straight_path.Destination);

                visited_edges.Add(origin.Edge);
            }
            //if the destination_ids.Count==0 we found only distances along the edge the steiner points were. We are therefore done with the algorithm.
            if (destination_ids.Count == 0)
                return;

            ////////////////origin edge start point//////////
            origin_edge = Edges[origin.Edge];//the edge that the given origin was on
            List<Path> sp_progress = new List<Path>();
            Path path = new Path();
            path.Origin = origin_id;
            path.Edges = new List<Guid>();
            path.Edges.Add(origin.Edge);//both the path start and curr edge are the same
            path.Nodes = new List<int>();
            //navigate to the first node of the edge the origin was on
            path.Nodes.Add(origin_edge.StartNode);
            if (origin_edge.HasImpedanceCost)
            {
                path.Distance = origin.NetworkDistanceAlongEdge / origin_edge.CurveLength * origin_edge.Cost; //cost from first node to origin
            }
            else
            {
                path.Distance = origin.NetworkDistanceAlongEdge; //cost from first node to origin
            }
            sp_progress.Add(path);
            visited_nodes.Add(origin_edge.StartNode);

            //////path for origin edge end point/////
            origin_edge = Edges[origin.Edge];//the edge that the given origin was on
            path = new Path();//create new path object
            path.Origin = origin_id;
            path.Edges = new List<Guid>();
            path.Edges.Add(origin.Edge);//both the path start and curr edge are the same
            path.Nodes = new List<int>();
            //navigate to the last node of the edge the origin was on
            path.Nodes.Add(origin_edge.EndNode);
            if (origin_edge.HasImpedanceCost)
            {
                path.Distance = (origin_edge.CurveLength - origin.NetworkDistanceAlongEdge) / origin_edge.CurveLength * origin_edge.Cost; //cost from origin to last node
            }
            else
            {
                path.Distance = origin_edge.CurveLength - origin.NetworkDistanceAlongEdge; //cost from origin to last node
            }
            sp_progress.Add(path);
            visited_nodes.Add(origin_edge.EndNode);
            ///////////////////////

            //now lets get the rest of the pathsw
            while (sp_progress.Count > 0)
            {
                sp_progress = sp_progress.OrderBy(x => x.Distance).ToList<Path>();
                path = sp_progress[0];
                sp_progress.RemoveAt(0);

                //see if under the current path that we can reach a destination without any further searching
                if (Nodes[path.Nodes.Last()].LocalDistanceMap.Count > 0)
                {
                    foreach (KeyValuePair<Guid, double> distance2destination in Nodes[path.Nodes.Last()].LocalDistanceMap)
                    {
                        Guid destination_id = distance2destination.Key;
                        double local_distance = distance2destination.Value;
                        if (!destination_ids.Contains(destination_id)) continue;

                        if (search_quota != null)
                        {
                            // A destination reached beyond search_quota times detour through this
                            // node is ignored. A later, cheaper path may still reach it.
                            if (path.Distance + local_distance > (double)search_quota * detour)
                                continue;
                        }

                        if (shortest_paths.ContainsKey(destination_id))
                        {
                            if (path.Distance + local_distance < shortest_paths[destination_id].Distance)
                            {
                                Path local_path = new Path();
                                local_path.Nodes = path.Nodes.ToList<int>();
                                local_path.Edges = path.Edges.ToList<Guid>();
                                local_path.Edges.Add(_AccessPoints[destination_id].Edge);
                                local_path.Distance = path.Distance + local_distance;
                                local_path.FullEdgeDistance = path.FullEdgeDistance;
                                local_path.Origin = path.Origin;
                                local_path.Destination = destination_id;
                                shortest_paths[destination_id] = local_path;

                                if (!only_nearest)
                                {
                                    // closest_destination_id is not null here, because
                                    // shortest_paths already held this destination and every
                                    // insertion sets it.
                                    if (shortest_paths[destination_id].Distance < shortest_paths[((Guid)closest_destination_id)].Distance)
                                    {
                                        closest_destination_id = destination_id;
                                    }
                                }
                            }
                        }
                        else
                        {
                            Path local_path = new Path();
                            local_path.Nodes = path.Nodes.ToList<int>();
                            local_path.Edges = path.Edges.ToList<Guid>();
                            local_path.Edges.Add(_AccessPoints[destination_id].Edge);
                            local_path.Distance = path.Distance + distance2destination.Value;
                            local_path.FullEdgeDistance = path.FullEdgeDistance;
                            local_path.Origin = path.Origin;
                            local_path.Destination = destination_id;
                            visited_edges.Add(_AccessPoints[destination_id].Edge);

                            if (closest_destination_id is null)
                            {
                                closest_destination_id = local_path.Destination;
                                shortest_paths[local_path.Destination] = local_path;
                            }
                            else
                            {
                                if (only_nearest)
                                {
                                    if (shortest_paths[((Guid)closest_destination_id)].Distance > local_path.Distance)//if its shorter than put it in solution
                                    {
                                        //if a shorter path is found remove the original solution
                                        shortest_paths.Remove((Guid)closest_destination_id);
                                        shortest_paths[destination_id] = local_path;
                                        closest_destination_id = destination_id;
                                    }
                                }
                                else
                                {
                                    shortest_paths[destination_id] = local_path;
                                    if (shortest_paths[((Guid)closest_destination_id)].Distance > local_path.Distance) //if its shorter than closest update the shortest point
                                        closest_destination_id = destination_id;
                                }
                            }

                        }
                    }
                }

                //Search_Quota might come out wong from wrrong user imput
                if (search_quota != null)
                {
                    if (path.Distance > (double)search_quota * detour)
                        return;
                }

                if (only_nearest)
                {
                    // Once the cheapest open path costs more than the nearest found distance times
                    // detour, no better nearest can appear, so the search stops.
                    if (closest_destination_id != null && path.Distance > shortest_paths[(Guid)closest_destination_id].Distance * detour)
                        return;
                }
                else
                {
                    // The search stops when every destination has a path and none of them, times
                    // detour, exceeds the current open path. Any further path would be longer than
                    // every allowed detour.
                    if (destination_ids.All(shortest_paths.ContainsKey))
                    {
                        bool all_done = true;
                        foreach (KeyValuePair<Guid, Path> path_pair in shortest_paths)
                        {
                            if (path_pair.Value.Distance * detour > path.Distance)
                            {
                                all_done = false;
                                break;
                            }
                        }
                        if (all_done)
                            return;
                    }
                }

                //traverse the node at the end of the current path
                foreach (Guid edge_id in _Nodes[path.Nodes.Last()].Edges)
                {
                    //dont go back the current edge
                    if (path.Edges.Last() == edge_id) continue;
                    NetworkEdge curr_edge = Edges[edge_id];
                    double edge_weight = curr_edge.Cost;
                    int opposite_node = curr_edge.StartNode == path.Nodes.Last() ? curr_edge.EndNode : curr_edge.StartNode;

                    if (path.Nodes.Contains(opposite_node)) continue; //dont go back to the ndoes you've been in before

                    if (search_quota != null)
                    {
                        // Crossing this edge would already pass the quota, so the branch is pruned
                        // before checking the terminals.
                        if (path.Distance + edge_weight > (double)search_quota * detour) continue;
                    }

                    bool found_shorter_path = false;
                    // Without a quota the limit is infinite, so any terminal that the far node can
                    // reach keeps the branch alive.
                    double curr_search = search_quota != null ? (double)search_quota * detour : double.PositiveInfinity;
                    foreach (Guid terminal_id in destination_ids)
                    {
                        if (_Nodes[opposite_node].NetworkDistanceMap.ContainsKey(terminal_id))
                        {
                            if (_Nodes[opposite_node].NetworkDistanceMap[terminal_id] + path.Distance + edge_weight < curr_search)
                            {
                                found_shorter_path = true;
                                break;
                            }
                        }
                    }

                    if (!found_shorter_path)
                    {
                        skipped_count++;
                        // Progress is reported every 10 pruned branches.
                        if (skipped_count % 10 == 0)
                            RhinoApp.WriteLine("{0} {1}", skipped_count, sp_progress.Count);
                        continue;
                    }

                    Path new_path = new Path();
                    new_path.Nodes = path.Nodes.ToList<int>();
                    new_path.Nodes.Add(opposite_node);
                    new_path.Edges = path.Edges.ToList<Guid>();
                    new_path.Edges.Add(edge_id);
                    new_path.FullEdgeDistance = path.FullEdgeDistance + curr_edge.Cost;
                    new_path.Distance = path.Distance + edge_weight;
                    new_path.Origin = path.Origin;
                    visited_nodes.Add(opposite_node);
                    visited_edges.Add(edge_id);
                    sp_progress.Add(new_path);
                }
            }
        }

        public void BuildRedundancyIndex(ref Dictionary<Tuple<Guid, Guid>, HashSet<Guid>> edge_map, double detour = 1.0, bool draw_edges = false, RhinoDoc doc = null, bool build_statistics = true)
        {
            List<Guid> visited_origins = new List<Guid>();
            // This overload starts with an empty list of visited origins.
            BuildRedundancyIndex(ref edge_map, detour,draw_edges,doc,build_statistics, visited_origins);

        }

        public void BuildRedundancyIndex_wShortesPath(double search_radius, bool turnPenalty = false, double angleThreshold = 45.0,double turnPenaltyValue = 10.0, double detour = 1.0, bool nearist = false)
        {
            bool build_statistics = true;
            List<double> all_scores = new List<double>();


            int progress_meter = StatusBar.ShowProgressMeter(0, Origins.Count, "RedundancyIndex", true, true);
            foreach (Guid origin_id in Origins)
            {

                if (progress_meter == 1)
                    StatusBar.UpdateProgressMeter(1, false);

                // The coefficient is set to detour and then used as the multiplier in the path
                // filter below.
                AccessPoints[origin_id].RedundancyCoefficent = detour;

                //For each destination find the shortest path detours at threshold RedundancyDetour
                double total_shortest_cost = 0;
                double total_unique_cost = 0;

                // This refers to the shared Destinations set, not a copy. The nearist branch
                // replaces it with a new one-element set instead of changing it.
                HashSet<Guid> available_destinations = Destinations;
                if (nearist)
                {
                    available_destinations = new HashSet<Guid>();
                    // An origin with no neighbours gets no index and adds no score to the
                    // statistics.
                    if (AccessPoints[origin_id].Neighbors.Count() == 0)
                    {
                        continue; //no neighbors ~ no shortest paths. no reason to continue,
                    }
                    double minVal = double.PositiveInfinity;
                    Guid nearNeigbor = new Guid();


                    foreach (KeyValuePair<Guid, double> ngb in AccessPoints[origin_id].Neighbors)
                    {
                        Guid id = ngb.Key;
                        double val = ngb.Value;


                        if (ngb.Value < minVal)
                        {
                            minVal = ngb.Value;
                            nearNeigbor = ngb.Key;

                        }
                    }

                    available_destinations.Add(nearNeigbor);
                }

                foreach (Guid dest_id in available_destinations)
                {

                    // Only destinations listed among the origin's neighbours are scored, and all
                    // others are skipped.
                    if(!AccessPoints[origin_id].Neighbors.ContainsKey(dest_id))
                    {
                        continue; 
                    }

                    List<Path> solution_paths = new List<Path>();
                    Dictionary<Guid, double> unique_edges = new Dictionary<Guid, double>();

                //get the solution path for the given access point
                    Tuple<double,int> solution = PathsBetweenOrignAndDestination(origin_id, dest_id, ref solution_paths, turnPenalty, angleThreshold, turnPenaltyValue);
                    List<Path> adjusted_solution_paths = new List<Path>();
                    // Item2 indexes the list before the filter below, or is -1 for a same-street
                    // pair, whose shortest is the direct piece along the street.
                    Path shortest_path = solution.Item2 >= 0 ? solution_paths[solution.Item2] : new Path { Distance = solution.Item1 };





                    foreach (Path pt in solution_paths)
                    {
                        // Alternatives are kept when their length plus turn penalty stays within
                        // shortest length times coefficient, plus Tolerance. Example: shortest
                        // 100, detour 1.2 keeps paths up to 120 + Tolerance.
                        if (pt.Distance + pt.TurnPenaltySum < solution.Item1 * AccessPoints[origin_id].RedundancyCoefficent + Tolerance)
                            adjusted_solution_paths.Add(pt);
                    }
                   
                    solution_paths = adjusted_solution_paths;

                    total_shortest_cost += solution.Item1; //total network cost from origin access point to shortest destination (along edge)


                    Guid origin_edge_id = AccessPoints[origin_id].Edge;
                    Guid destination_edge_id = AccessPoints[dest_id].Edge;
                    // The partial edge pieces of the shortest path are counted once here. The loop
                    // below skips the origin and destination edges, so those pieces are not
                    // counted there.
                    total_unique_cost += shortest_path.Distance - shortest_path.FullEdgeDistance;



                    foreach (Path pt in solution_paths)
                    {
                        foreach (Guid edge_id in pt.Edges)
                        {
                            // in drawing we keep the origin and destination edge draw so we have more readable results
                            // if everyone draws them it looks like junk. because all people share the origin and destination

                            if (edge_id == origin_edge_id)
                                continue;
                            if (edge_id == destination_edge_id)
                                continue;

                            // Each edge's cost is counted once per destination, however many
                            // alternative paths share it.
                            if (!unique_edges.ContainsKey(edge_id))
                            {
                                unique_edges[edge_id] = Edges[edge_id].Cost;
                                total_unique_cost += Edges[edge_id].Cost;
                            }
                        }


                    }
                }

                // An origin that reaches no destination gets no index, as in the nearist branch.
                if (total_shortest_cost == 0 && total_unique_cost == 0)
                    continue;
                // The index is the unique edge cost over the shortest cost. Example: 250 / 100 =
                // 2.5.
                AccessPoints[origin_id].RedundancyIndex = total_unique_cost  /  total_shortest_cost;


                if (build_statistics)
                {
                    all_scores.Add(AccessPoints[origin_id].RedundancyIndex);
                }
            }

            if (progress_meter == 1)
                StatusBar.HideProgressMeter();

            // Old redundancy statistics are removed first so that an empty run does not leave
            // stale values behind.
            MELDETRAIndexStatistics.Remove((int)MELDETRAIndices.RedundancyIndex);
            if (build_statistics)
            {
                if (all_scores.Count > 0)
                {
                    // Sorting makes First and Last the minimum and maximum of the scores.
                    all_scores.Sort();
                    LANMEREN.Core.Statistics stats = new LANMEREN.Core.Statistics();
                    stats.Min = all_scores.First();
                    stats.Max = all_scores.Last();
                    stats.Average = all_scores.Average();
                    stats.StandardDeviation = stats.buildSampleStandardDeviation(all_scores.ToArray(), stats.Average);
                    MELDETRAIndexStatistics[(int)MELDETRAIndices.RedundancyIndex] = stats;
                    VisualizationIndex = (int)MELDETRAIndices.RedundancyIndex;
                    // The gradient spans the observed score range so that colours follow the
                    // spread of this run.
                    VisualizationGradient = new ColorGradient(NetworkAnalyst.net.VisualizationColorSchemeIndex,stats.Min, stats.Max);
                }

            }

            // This marks the redundancy scores as matching the current network.
            IsRedundancyDirty = false;
        }
    }
}
