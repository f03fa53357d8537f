/*
 * Spreads flow between access points onto network edges and onto the observer access points that
 * sit on those edges. Each method asks PathsBetweenOrignAndDestination for the routes of an
 * origin-destination pair, counts how many routes cross each interior edge, and splits the origin
 * and destination edges by where each observer lies along them (the distance in every
 * SortedObservers tuple) and by which end node a route leaves or enters.
 * BuildPairwiseRedundantBetweenness keeps only near-shortest routes for one pair, adds the shares
 * to edge and observer Betweenness, then rebuilds the summary statistics and the visualization
 * gradient. BuildDistributedWeight and DistributedWeight_ByOrigin normalize each origin's shares
 * over the observers it reaches, then either store them as named weights on Rhino objects or
 * return them per origin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using LANMEREN.Core.Utilities;
using System.Diagnostics;
using System.Data.SQLite;
using Newtonsoft.Json;
using Rhino.Display;
using LANMEREN.Core.Utilities.Visualization;

namespace LANMEREN
{
    /// <summary>
    /// Represents a network containing nodes, edges, and access points, and provides methods for network analysis.
    /// </summary>
    public partial class Network : IDisposable
    {

        /// <summary>
        /// Builds the pairwise redundant betweenness for a given origin-destination pair, considering the specified search radius.
        /// </summary>
        /// <param name="weight">The weight to be applied.</param>
        /// <param name="origin_id">The ID of the origin access point.</param>
        /// <param name="destination_id">The ID of the destination access point.</param>
        /// <param name="paths">The list of paths between the origin and destination.</param>
        /// <param name="search_radius">The search radius for the analysis. Determines the cutoff distance.</param>
        public void BuildPairwiseRedundantBetweenness(double weight,Guid origin_id,Guid destination_id,ref List<Path> paths,double search_radius, bool turnPenalty = false, double angleThreshold = 45, double turnPenaltyValue = 10, bool bakeResults = false)
        {           
            List<Guid> _OriginsList = _Origins.ToList();

             // The caller's list is replaced before either early return below, so a skipped pair
             // hands back an empty list; otherwise the caller ends up holding only the qualifying
             // routes.
             paths = new List<Path>();

            Dictionary<Guid, double> thisPathBetweenness = new Dictionary<Guid, double>();

            int paths_length;
            double per_path_weight;
            // Every qualifying route counts once here. The pair's real weight is applied later
            // through per_path_weight, so these counters stay plain route counts.
            double path_weight = 1; 
            double originNetworkDistance = -1;
            double destinationNetworkDistance = -1;

            double otherPointNetworkDistance;
            Guid otherEdgeID;


            // ODPathEdges collects the origin and destination edges, and IntermediateEdges the
            // edges crossed in between. Both feed the statistics at the end of the method, but
            // IntermediateEdges is only filled when there are no observers.
            HashSet<Guid> ODPathEdges = new HashSet<Guid>();
            HashSet<Guid> IntermediateEdges = new HashSet<Guid>();
            // When observers exist, the method later overwrites origin and destination edge values
            // with observer averages, and the statistics are built from observer values rather
            // than from interior edges.
            bool outputObserverResults = _Observers.Count > 0;

            List<double> ODPathCounts = new List<double>();
            // A destination missing from the origin's Neighbors is skipped. The stored value is
            // the straight-line distance, which is checked against search_radius before any
            // routing is done, so far pairs cost no path search.
            if (!_AccessPoints[origin_id].Neighbors.ContainsKey(destination_id)) return;
            double crowFlyDistance = _AccessPoints[origin_id].Neighbors[destination_id];

            Stopwatch sw = new Stopwatch();

            if (crowFlyDistance > search_radius) return;
            // Fills paths through the ref argument. Item1 is the shortest route cost and becomes
            // the baseline for the redundancy cutoff below.
            Tuple<double, int> r_defaultAndCulledPathCount = PathsBetweenOrignAndDestination(origin_id, destination_id, ref paths, turnPenalty, angleThreshold, turnPenaltyValue);
            double shortestPathDistance = r_defaultAndCulledPathCount.Item1;

            List<Path> qualifyingPaths = new List<Path>();
            foreach (Path p in paths)
            {
                // A route qualifies when its length plus turn penalty stays under the shortest
                // cost times the origin's RedundancyCoefficent, plus Tolerance. For example, with
                // a shortest cost of 100 and a coefficient of 1.2, routes costing up to about 120
                // are kept; with a coefficient of 1 only routes tied with the shortest survive.
                if (p.Distance + p.TurnPenaltySum < shortestPathDistance * _AccessPoints[origin_id].RedundancyCoefficent + Tolerance)
                {
                    qualifyingPaths.Add(p);
                }
            }
            paths = qualifyingPaths;

            // RedundandPathCount is never reset in this method, so it grows with every pair
            // processed for this origin, and the redundancy statistic below reports that running
            // total.
            _AccessPoints[origin_id].RedundandPathCount += paths.Count();

            // If origin and destination lie on the same edge, the set keeps a single entry for it.
            Guid originEdge = _AccessPoints[origin_id].Edge;
            Guid destinationEdge = _AccessPoints[destination_id].Edge;

            ODPathEdges.Add(originEdge);
            ODPathEdges.Add(destinationEdge);

            // These positions along the edge are compared with the observer positions in
            // SortedObservers, which use the same measure, to decide which observers a route
            // passes.
            originNetworkDistance = AccessPoints[origin_id].NetworkDistanceAlongEdge;
            destinationNetworkDistance = AccessPoints[destination_id].NetworkDistanceAlongEdge;


            // non_leg_segment_weight counts every qualifying route. segment_origin_weight counts
            // routes that never leave the shared edge. The start/end counters record through which
            // end node routes leave the origin edge and through which end node they enter the
            // destination edge.
            double non_leg_segment_weight = 0;

            double segment_origin_weight = 0;
            double segment_origin_start_weight = 0;
            double segment_origin_end_weight = 0;

            double segment_dest_start_weight = 0;
            double segment_dest_end_weight = 0;

            thisPathBetweenness.Clear();

            foreach (Path p in paths)
            {

               
                // Because every route adds 1, this total equals the route count after the loop.
                // Multiplied by per_path_weight it later gives the origin and destination edges
                // exactly the pair weight.
                non_leg_segment_weight += path_weight;

                // A one-edge route stays on the edge that holds both access points and crosses no
                // node, so only observers between the two points see it.
                if (p.Edges.Count == 1)
                {
                    segment_origin_weight += path_weight;
                }
                else
                {
                    for (int i = 0; i < p.Edges.Count; i++)
                    {
                        Guid eid = p.Edges[i];

                        // The origin edge is treated as the departure leg only in first position.
                        // Any later occurrence falls through to the destination or interior cases.
                        if (eid == originEdge && i == 0)
                        {
                            // The node after the first one is where the route leaves the origin
                            // edge. Matching it with StartNode means the flow runs toward lower
                            // positions along the edge; matching EndNode means toward higher
                            // positions. For example, on an edge from node 7 to node 9, a next
                            // node of 7 adds to the start counter.
                            int node_id = p.Nodes[i + 1];

                            if (Edges[eid].StartNode == node_id) segment_origin_start_weight += path_weight;
                            if (Edges[eid].EndNode == node_id) segment_origin_end_weight += path_weight;
                        }
                        else if (eid == destinationEdge)
                        {
                            // p.Nodes starts with the far end of the origin edge, so the
                            // destination edge is entered from p.Nodes[i], the path's last node.
                            int node_id = p.Nodes[i];
                            if (Edges[eid].StartNode == node_id) segment_dest_start_weight += path_weight;
                            if (Edges[eid].EndNode == node_id) segment_dest_end_weight += path_weight;
                        }
                        else
                        {
                            // Counts how many routes cross each interior edge. An edge that
                            // appears twice in one route counts twice.
                            if(thisPathBetweenness.ContainsKey(eid)) thisPathBetweenness[eid]+= path_weight;
                            else thisPathBetweenness[eid]= path_weight;
                       
                            // Interior edges are recorded for statistics only without observers,
                            // because with observers the statistics come from observer values
                            // instead.
                            if (!outputObserverResults) IntermediateEdges.Add(eid);

                        }
                    }
                }

            }

            paths_length = paths.Count();

            per_path_weight = 0;

            // With no qualifying routes, per_path_weight stays 0 and every later addition adds
            // nothing. Otherwise each route carries an equal share of weight: for a weight of 10
            // and 4 routes, each carries 2.5.
            if (paths_length > 0)
            {
                per_path_weight = 1.0 / paths_length;

                per_path_weight *= weight;
            }

            foreach (var kv in thisPathBetweenness)
            {
                Guid eid = kv.Key;

                // Edge share is its route count times the per-route weight. For example, an edge
                // crossed by 3 of 4 routes with a weight of 10 gets 3 × 2.5 = 7.5.
                double tmp_path_weight = kv.Value * per_path_weight;

                _Edges[eid].Betweenness += tmp_path_weight;

               
                // Every observer on an interior edge gets the full edge share whatever its
                // position, since the routes traverse that whole edge.
                foreach (Tuple<double, Guid> t in _Edges[eid].SortedObservers)
                {
                     _AccessPoints[t.Item2].Betweenness += tmp_path_weight;
                }
       
            }


            // Some routes stay on the shared edge, so observers on the origin edge are split by
            // position relative to both access points. Observers on a separate destination edge
            // are not visited in this branch.
            if (segment_origin_weight > 0)
            {
                // we have segement weighting
                if (destinationNetworkDistance > originNetworkDistance)
                {
                    // flows to increasing parameters
                    foreach(Tuple<double,Guid> t in _Edges[originEdge].SortedObservers)
                    {
                        otherPointNetworkDistance = t.Item1;
                        otherEdgeID = t.Item2;
  

                        // The else-if order matters: the first matching case wins, so an observer
                        // strictly between the two points gets only the one-edge routes' share,
                        // even if it has the origin's or destination's id.
                        if (otherPointNetworkDistance > originNetworkDistance && otherPointNetworkDistance < destinationNetworkDistance)
                        {
                            _AccessPoints[otherEdgeID].Betweenness += per_path_weight * segment_origin_weight;
                        }
                        else if (segment_origin_start_weight > 0 && otherPointNetworkDistance < originNetworkDistance)
                        {
                            _AccessPoints[otherEdgeID].Betweenness += per_path_weight * segment_origin_start_weight;
                        }
                        else if (segment_dest_end_weight > 0 && otherPointNetworkDistance > destinationNetworkDistance)
                        {
                            _AccessPoints[otherEdgeID].Betweenness += per_path_weight * segment_dest_end_weight;
                        }
                        else if (otherEdgeID == origin_id)
                        {
                            _AccessPoints[otherEdgeID].Betweenness += per_path_weight * (segment_origin_start_weight + segment_origin_weight);
                        }
                        else if(otherEdgeID == destination_id)
                        {
                            _AccessPoints[otherEdgeID].Betweenness += per_path_weight * (segment_dest_end_weight + segment_origin_weight);
                        }
                        else if (Math.Abs(originNetworkDistance -otherPointNetworkDistance) < 0.00001)
                        {
                            _AccessPoints[otherEdgeID].Betweenness += per_path_weight * (segment_origin_start_weight + segment_origin_weight);
                        }
                        else if (Math.Abs(destinationNetworkDistance - otherPointNetworkDistance) < 0.00001)
                        {
                            _AccessPoints[otherEdgeID].Betweenness += per_path_weight * (segment_dest_end_weight + segment_origin_weight);
                        }
                        else
                        {
                            // no flows! The subsegment of interest is extened passing origionNetworkDistance or destinationNetworkDistance
                        }

                    }
                }
                else
                {

                    // Mirror of the branch above for a destination at or before the origin along
                    // the edge, so it also handles equal positions. The span is (destination,
                    // origin); routes leaving through the end node reach observers above the
                    // origin; routes entering through the start node reach observers below the
                    // destination. Coincidence here is tested against Tolerance rather than a
                    // literal.
                    foreach (Tuple<double, Guid> t in _Edges[originEdge].SortedObservers)
                    {
                        otherPointNetworkDistance = t.Item1;
                        otherEdgeID = t.Item2;


                        // For example, with the origin at 40 and the destination at 15, an
                        // observer at 30 lies in the span and gets per_path_weight ×
                        // segment_origin_weight, while one at 50 only gets the end-leaving share
                        // if some routes leave that way.
                        if (otherPointNetworkDistance < originNetworkDistance && otherPointNetworkDistance > destinationNetworkDistance)
                        {
                            _AccessPoints[otherEdgeID].Betweenness += per_path_weight * segment_origin_weight;
                        }
                        else if (segment_origin_end_weight > 0 && otherPointNetworkDistance > originNetworkDistance)
                        {
                            _AccessPoints[otherEdgeID].Betweenness += per_path_weight * segment_origin_end_weight;
                        }
                        else if (segment_dest_start_weight > 0 && otherPointNetworkDistance < destinationNetworkDistance)
                        {
                            _AccessPoints[otherEdgeID].Betweenness += per_path_weight * segment_dest_start_weight;
                        }
                        else if (otherEdgeID == origin_id)
                        {
                            _AccessPoints[otherEdgeID].Betweenness += per_path_weight * (segment_origin_end_weight + segment_origin_weight);
                        }
                        else if (otherEdgeID == destination_id)
                        {
                            _AccessPoints[otherEdgeID].Betweenness += per_path_weight * (segment_dest_start_weight + segment_origin_weight);
                        }
                        else if (Math.Abs(originNetworkDistance - otherPointNetworkDistance) < Tolerance)
                        {
                            _AccessPoints[otherEdgeID].Betweenness += per_path_weight * (segment_origin_end_weight + segment_origin_weight);
                        }
                        else if (Math.Abs(destinationNetworkDistance - otherPointNetworkDistance) < Tolerance)
                        {
                            _AccessPoints[otherEdgeID].Betweenness += per_path_weight * (segment_dest_start_weight + segment_origin_weight);
                        }
                        else
                        {
                            // no flows! The subsegment of interest is extened passing origionNetworkDistance or destinationNetworkDistance
                        }

                    }
                    
                    // flows to decreasing parameters
                }
            }
            else
            {
                    // With no one-edge routes, the origin edge and destination edge are handled
                    // separately, each according to the end node its routes use.
                    if(segment_origin_start_weight > 0 || segment_origin_end_weight > 0)
                    {
                    foreach (Tuple<double, Guid> t in _Edges[originEdge].SortedObservers)
                    {
                        otherPointNetworkDistance = t.Item1;
                        otherEdgeID = t.Item2;

                        // For example, with the origin at 40 and a weight of 10 over 4 routes (2.5
                        // each), where 3 routes leave by the start node and 1 by the end node: an
                        // observer at 20 gets 7.5, one at 60 gets 2.5, and the origin itself gets
                        // 10.
                        if (segment_origin_start_weight > 0 && otherPointNetworkDistance < originNetworkDistance)
                        {
                            _AccessPoints[otherEdgeID].Betweenness += per_path_weight * segment_origin_start_weight;
                        }
                        else if (segment_origin_end_weight > 0 && otherPointNetworkDistance > originNetworkDistance)
                        {
                            _AccessPoints[otherEdgeID].Betweenness += per_path_weight * segment_origin_end_weight;
                        }
                        else if (otherEdgeID == origin_id)
                        {
                            _AccessPoints[otherEdgeID].Betweenness += per_path_weight * (segment_origin_end_weight + segment_origin_start_weight);
                        }
                        else if (Math.Abs(originNetworkDistance - otherPointNetworkDistance) < Tolerance)
                        {
                            _AccessPoints[otherEdgeID].Betweenness += per_path_weight * (segment_origin_end_weight + segment_origin_start_weight);
                        }
                        else
                        {
                            // no flows! The subsegment of interest is extened passing origionNetworkDistance or destinationNetworkDistance
                        }

                    }

                    }

                    // On the destination edge, routes entering from the start node pass observers
                    // below the destination's position, and routes entering from the end node pass
                    // those above it. The destination point collects both.
                    if (segment_dest_start_weight > 0 || segment_dest_end_weight > 0)
                    {
                    foreach (Tuple<double, Guid> t in _Edges[destinationEdge].SortedObservers)
                    {
                        otherPointNetworkDistance = t.Item1;
                        otherEdgeID = t.Item2;

                        if (segment_dest_start_weight > 0 && otherPointNetworkDistance < destinationNetworkDistance)
                        {
                            _AccessPoints[otherEdgeID].Betweenness += per_path_weight * segment_dest_start_weight;
                        }
                        else if (segment_dest_end_weight > 0 && otherPointNetworkDistance > destinationNetworkDistance)
                        {
                            _AccessPoints[otherEdgeID].Betweenness += per_path_weight * segment_dest_end_weight;
                        }
                        else if (destination_id == otherEdgeID)
                        {
                            _AccessPoints[otherEdgeID].Betweenness += per_path_weight * (segment_dest_end_weight + segment_dest_start_weight);
                        }
                        else if (Math.Abs(destinationNetworkDistance - otherPointNetworkDistance) < Tolerance)
                        {
                            _AccessPoints[otherEdgeID].Betweenness += per_path_weight * (segment_dest_end_weight + segment_dest_start_weight);
                        }
                        else
                        {
                            // no flows! The subsegment of interest is extened passing origionNetworkDistance or destinationNetworkDistance
                        }

                    }
                    }
 
                }

            // Each end edge gets the route count times per_path_weight, which is the full pair
            // weight when any route qualified. A shared edge is credited once rather than twice.
            if(originEdge == destinationEdge)
            {
                _Edges[originEdge].Betweenness += non_leg_segment_weight * per_path_weight;
            }
            else
            {

                _Edges[originEdge].Betweenness += non_leg_segment_weight * per_path_weight;
                _Edges[destinationEdge].Betweenness += non_leg_segment_weight * per_path_weight;

            }


            // A NaN on the origin edge is only reported by printing the edge id to the Rhino
            // command line; the value itself is left in place.
            if (Double.IsNaN(_Edges[originEdge].Betweenness))
            {
                RhinoApp.WriteLine(originEdge.ToString());
            }

            // At this point the list holds exactly one value, this origin's running redundant
            // route count.
            ODPathCounts.Add(_AccessPoints[origin_id].RedundandPathCount);

            // With observers present, each origin or destination edge that has observers with
            // betweenness takes the average of those observers' values, replacing what was
            // accumulated on the edge. For example, observers holding 4 and 8 set the edge to 6.
            // Edges without such observers keep their accumulated value.
            if(outputObserverResults)
            {
                bool hasObservers = false;
                List<double> betweennessRegister = new List<double>();
                foreach(Guid eid in ODPathEdges)
                {
                    hasObservers = false;
                    betweennessRegister.Clear();
                    if (_Edges[eid].SortedObservers.Count > 0)
                    {
                        foreach(Tuple<double,Guid> t in _Edges[eid].SortedObservers)
                        {
                            AccessPoint ap = _AccessPoints[t.Item2]; 
                            if (ap.HasBetweenness)
                            {
                                hasObservers = true;
                                betweennessRegister.Add(ap.Betweenness);
                            }
                            
                        }
                        if (hasObservers)
                        {
                            _Edges[eid].Betweenness = betweennessRegister.Average();
                        }
                    }
                }

                double nearest_node_extent = 0;
        
                foreach(Guid observer in _Observers) {

                    AccessPoint ap = _AccessPoints[observer];
                    // An observer at a node is given the largest betweenness among the edges
                    // meeting there, replacing its own accumulated value. The node is the edge's
                    // start when the observer's position is below Tolerance, otherwise the edge's
                    // end.
                    if (ap.AtNode)
                    {
                        int node_id;
                        if(ap.NetworkDistanceAlongEdge < Tolerance)
                        {
                           node_id = _Edges[ap.Edge].StartNode;
                        }
                        else
                        {
                            node_id = _Edges[ap.Edge].EndNode;
                        }

                        // Reset for each observer so the maximum covers only that observer's node.
                        // If none of the node's edges has betweenness, the observer ends at 0.
                        nearest_node_extent = 0;
                    
                        foreach(Guid in_eid in _Nodes[node_id].Edges)
                        {
                            if (_Edges[in_eid].HasBetweenness)
                            {
                                if (_Edges[in_eid].Betweenness > nearest_node_extent) nearest_node_extent = _Edges[in_eid].Betweenness;
                            }
                        }

                        ap.Betweenness = nearest_node_extent;

                    }
                }


             
            }

            // Values for the statistics come from observers with betweenness, the origin and
            // destination edges, and the interior edges (filled only without observers). An edge
            // in both sets is counted twice.
            List<double> betweennesses = new List<double>();
            
            foreach (Guid observer in _Observers)
            {
                AccessPoint o = _AccessPoints[observer];
                if (o.HasBetweenness) betweennesses.Add(o.Betweenness);
            }

            foreach (Guid eid in ODPathEdges)
            {
                betweennesses.Add(_Edges[eid].Betweenness); 
            }

            foreach (Guid eid in IntermediateEdges)
            {
                betweennesses.Add(_Edges[eid].Betweenness);
            }

            // After sorting, the first and last entries are the minimum and maximum used below.
            betweennesses.Sort();

            // Old betweenness and redundancy count statistics are removed first. When nothing is
            // collected, they stay absent rather than keeping stale values.
            MELDETRAIndexStatistics.Remove((int)MELDETRAIndices.Betweenness);
            MELDETRAIndexStatistics.Remove((int)MELDETRAIndices.RedundancyCount);

            // With nothing collected, no betweenness statistic is stored and the visualization
            // index and gradient keep their previous settings.
            if(betweennesses.Count > 0)
            {
                Core.Statistics betweenness_stats = new Core.Statistics();
                betweenness_stats.Min = betweennesses.First();
                betweenness_stats.Max = betweennesses.Last();
                betweenness_stats.Average = betweennesses.Average();
                betweenness_stats.StandardDeviation = betweenness_stats.buildSampleStandardDeviation(betweennesses.ToArray(), betweenness_stats.Average);
                MELDETRAIndexStatistics[(int)MELDETRAIndices.Betweenness] = betweenness_stats;
                // Betweenness is selected for display, and the gradient spans exactly its min to
                // max.
                VisualizationIndex = (int)MELDETRAIndices.Betweenness;
                // The colour scheme index is read from the NetworkAnalyst.net instance, so the
                // gradient follows whichever scheme is active there.
                VisualizationGradient = new Core.Utilities.Visualization.ColorGradient(NetworkAnalyst.net.VisualizationColorSchemeIndex,betweenness_stats.Min, betweenness_stats.Max);
            }

            // With its single entry, this statistic's minimum, maximum and average all equal the
            // origin's running redundant route count.
            if (ODPathCounts.Count > 0)
            {
            
                ODPathCounts.Sort();
                Core.Statistics pathCountStats = new Core.Statistics();
                pathCountStats.Min = ODPathCounts.First();
                pathCountStats.Max = ODPathCounts.Last();
                pathCountStats.Average = ODPathCounts.Average();
                pathCountStats.StandardDeviation = pathCountStats.buildSampleStandardDeviation(ODPathCounts.ToArray(), pathCountStats.Average);
                MELDETRAIndexStatistics[(int)MELDETRAIndices.RedundancyCount] = pathCountStats;
                
            }

            

            // Both flags are cleared whenever the method runs past the early returns, even when no
            // route qualified.
            IsBetweennessDirty = false;
            IsRedundancyDirty = false;


        }

        /// <summary>
        /// For each origin, spreads its weight (or 1 when use_weights is off) times coefficient
        /// over the observers passed by routes to every destination listed in its
        /// PartialProbability. Each observer's share is proportional to the fraction of routes
        /// passing it. Results accumulate in observer Betweenness, then go into a named weight on
        /// each observer and into a user string on its Rhino object.
        /// </summary>
        public void BuildDistributedWeight(RhinoDoc doc, string weight_name, bool use_weights= false, bool clean_touched_weights = false, string save_weight_as = "", double coefficient = 1)
        {
            List<Guid> _OriginsList = _Origins.ToList();

            List<Path> paths = new List<Path>();

            Dictionary<Guid, int> edgeToCounts = new Dictionary<Guid, int>();

            int paths_length;
            double per_path_weight;


            double originNetworkDistance = -1;
            double destinationNetworkDistance = -1;



            HashSet<Guid> ODPathEdges = new HashSet<Guid>();
            HashSet<Guid> IntermediateEdges = new HashSet<Guid>();
            bool outputObserverResults = _Observers.Count > 0;

            List<double> ODPathCounts = new List<double>();

            // Spaces in the save name become underscores, so the weight key and user-string key
            // carry no spaces.
            save_weight_as = save_weight_as.Replace(' ', '_');
 
            HashSet<Guid> partials = new HashSet<Guid>();
            HashSet<Guid> observers = new HashSet<Guid>();
            // Holds each observer's accumulated route fraction for the current origin and is reset
            // to 0 for every observer at the start of each origin. Since += needs the key to
            // exist, each access point listed in an edge's SortedObservers must also be in
            // _Observers.
            Dictionary<Guid,double> partialWeightObservers = new Dictionary<Guid, double>();
            // Sums, across all origins, the gap between an origin's weight and what was actually
            // handed to observers. It is printed at the end only when above 0.01.
            double lost_weights = 0;
            foreach (Guid origin_id in _OriginsList)
            {
                partials.Clear();
                observers.Clear();
                foreach (Guid o in _Observers) partialWeightObservers[o] = 0;
   
                // Destinations are the keys of PartialProbability; the values are not read here.
                // No search radius or redundancy cutoff applies, so every returned route counts
                // equally.
                foreach (var kv in _AccessPoints[origin_id].PartialProbability)
                {
                    Guid destination_id = kv.Key;
                    partials.Add(destination_id);
                    // Called without turn-penalty arguments, so routes are compared by whatever
                    // defaults PathsBetweenOrignAndDestination applies.
                    Tuple<double, int> r_defaultAndCulledPathCount = PathsBetweenOrignAndDestination(origin_id, destination_id, ref paths);
                    double shortestPathDistance = r_defaultAndCulledPathCount.Item1;
                    _AccessPoints[origin_id].RedundandPathCount += paths.Count();

                    Guid originEdge = AccessPoints[origin_id].Edge;
                    Guid destinationEdge = AccessPoints[destination_id].Edge;

                    ODPathEdges.Add(originEdge);
                    ODPathEdges.Add(destinationEdge);

                    originNetworkDistance = AccessPoints[origin_id].NetworkDistanceAlongEdge;
                    destinationNetworkDistance = AccessPoints[destination_id].NetworkDistanceAlongEdge;

                    paths_length = paths.Count();
                    // Each destination contributes a total of 1 route fraction: with 4 routes,
                    // each counts 0.25.
                    per_path_weight = 1.0 / paths_length;

                    // Unlike the pairwise method, this counter counts only one-edge routes, not
                    // every route. All counters here are integers, turned into fractions by
                    // per_path_weight.
                    int non_leg_segment_weight_count = 0;

                    int segment_origin_start_weight_count = 0;
                    int segment_origin_end_weight_count = 0;

                    int segment_dest_start_weight_count = 0;
                    int segment_dest_end_weight_count = 0;
                    edgeToCounts.Clear();

                    foreach (Path p in paths)
                    {

                        if (p.Edges.Count == 1)
                        {
                            non_leg_segment_weight_count += 1;
                        }
                        else
                        {
                            for (int i = 0; i < p.Edges.Count; i++)
                            {
                                Guid eid = p.Edges[i];

                                // Same end-node classification as in the pairwise method: the
                                // departure end of the origin edge and the arrival end of the
                                // destination edge.
                                if (eid == originEdge && i == 0)
                                {
                                    // p.Nodes[0] is the far end of the origin edge; the route leaves
                                    // it at p.Nodes[1].
                                    int node_id = p.Nodes[1];
                                    if (Edges[eid].StartNode == node_id) segment_origin_start_weight_count += 1;
                                    if (Edges[eid].EndNode == node_id) segment_origin_end_weight_count += 1;
                                }
                                else if (eid == destinationEdge)
                                {
                                    int node_id = p.Nodes[i];
                                    if (Edges[eid].StartNode == node_id) segment_dest_start_weight_count += 1;
                                    if (Edges[eid].EndNode == node_id) segment_dest_end_weight_count += 1;
                                }
                                else
                                {
                                    // Interior edges count how many routes cross them. They feed
                                    // only observer fractions here; edge Betweenness is not raised
                                    // for interior edges in this method.
                                    if(edgeToCounts.ContainsKey(eid)) edgeToCounts[eid]++;
                                    else edgeToCounts[eid] = 1;

                                    if (!outputObserverResults) IntermediateEdges.Add(eid);
                                }
                            }
                        }

                    }

                    // Every observer on an interior edge gets the edge's route fraction, for
                    // example 0.75 for an edge crossed by 3 of 4 routes. Entering it in the
                    // observers set includes it in this origin's normalization.
                    foreach(var kve in edgeToCounts)
                    {
                        Guid eid = kve.Key;
                        double tmpPathWeightFraction = kve.Value * per_path_weight;

                        foreach(Tuple<double,Guid> t in _Edges[eid].SortedObservers)
                        {
                            observers.Add(t.Item2);
                            partialWeightObservers[t.Item2] += tmpPathWeightFraction;
                        }
                 
                    }

                    // One-edge routes exist, so observers on the origin edge are split by position
                    // as in the pairwise method, adding route fractions instead of weighted
                    // betweenness.
                    if(non_leg_segment_weight_count > 0)
                    {
                        if (destinationNetworkDistance > originNetworkDistance)
                        {
                            
                            foreach (Tuple<double, Guid> t in _Edges[originEdge].SortedObservers)
                            {
                                double otherPointNetworkDistance = t.Item1;
                                Guid otherEdgeID = t.Item2;
                                

                                // First matching case wins: an observer strictly between the two
                                // points gets only the one-edge share.
                                if (otherPointNetworkDistance > originNetworkDistance && otherPointNetworkDistance < destinationNetworkDistance)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * non_leg_segment_weight_count;
                                }
                                else if (segment_origin_start_weight_count > 0 && otherPointNetworkDistance < originNetworkDistance)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * segment_origin_start_weight_count;

                                }
                                else if (segment_dest_end_weight_count > 0 && otherPointNetworkDistance > destinationNetworkDistance)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * segment_dest_end_weight_count;
                                }
                                else if (otherEdgeID == origin_id)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * (segment_origin_start_weight_count+ non_leg_segment_weight_count);
                                    
                                }
                                else if (otherEdgeID == destination_id)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * (segment_dest_end_weight_count + non_leg_segment_weight_count);

                                }
                                else if (Math.Abs(originNetworkDistance - otherPointNetworkDistance) < 0.00001)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * (segment_origin_start_weight_count + non_leg_segment_weight_count);

                                }
                                else if (Math.Abs(destinationNetworkDistance - otherPointNetworkDistance) < 0.00001)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * (segment_dest_end_weight_count + non_leg_segment_weight_count);

                                }
                                else
                                {

                                }

                            }
                        }
                        else
                        {

                            // Destination at or before the origin along the edge: the span is
                            // (destination, origin), and the end-leaving and start-entering
                            // counters take the places of their opposites.
                            foreach (Tuple<double, Guid> t in _Edges[originEdge].SortedObservers)
                            {
                                double otherPointNetworkDistance = t.Item1;
                                Guid otherEdgeID = t.Item2;


                                if (otherPointNetworkDistance < originNetworkDistance && otherPointNetworkDistance > destinationNetworkDistance)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * non_leg_segment_weight_count;
                                }
                                else if (segment_origin_end_weight_count > 0 && otherPointNetworkDistance > originNetworkDistance)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * segment_origin_end_weight_count;
                                }
                                else if (segment_dest_start_weight_count > 0 && otherPointNetworkDistance < destinationNetworkDistance)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * segment_dest_start_weight_count;
                                }
                                else if (otherEdgeID == origin_id)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * (segment_origin_end_weight_count + non_leg_segment_weight_count);
                                }
                                else if (otherEdgeID == destination_id)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * (segment_dest_start_weight_count + non_leg_segment_weight_count);
                                }
                                else if (Math.Abs(originNetworkDistance - otherPointNetworkDistance) < 0.0001)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * (segment_origin_end_weight_count + non_leg_segment_weight_count);
                                }
                                else if (Math.Abs(destinationNetworkDistance - otherPointNetworkDistance) < 0.0001)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * (segment_dest_start_weight_count + non_leg_segment_weight_count);
                                }
                                else
                                {
                    
                                }

                            }
                        }
                    }
                    else
                    {
                        // No one-edge routes: the origin edge and the destination edge are each
                        // split by the end node their routes use, independently of each other.
                        if (segment_origin_start_weight_count > 0 || segment_origin_end_weight_count > 0)
                        {
                            foreach (Tuple<double, Guid> t in _Edges[originEdge].SortedObservers)
                            {
                                double otherPointNetworkDistance = t.Item1;
                                Guid otherEdgeID = t.Item2;

                                // For example, with the origin at 40, 3 of 4 routes leaving by the
                                // start node and 1 by the end node, an observer at 20 gets 0.75,
                                // one at 60 gets 0.25, and the origin itself gets 1.
                                if (segment_origin_start_weight_count > 0 && otherPointNetworkDistance < originNetworkDistance)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * segment_origin_start_weight_count;

                                }
                                else if (segment_origin_end_weight_count > 0 && otherPointNetworkDistance > originNetworkDistance)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * segment_origin_end_weight_count;
                                }
                                else if (otherEdgeID == origin_id)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * (segment_origin_end_weight_count + segment_origin_start_weight_count);
                                }
                                else if (Math.Abs(originNetworkDistance - otherPointNetworkDistance) < 0.00001)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * (segment_origin_end_weight_count + segment_origin_start_weight_count);
                                }
                                else
                                {

                                }

                            }

                        }

                        // Routes entering the destination edge from its start node pass observers
                        // below the destination's position; routes entering from its end node pass
                        // those above it.
                        if (segment_dest_start_weight_count > 0 || segment_dest_end_weight_count > 0)
                        {
                            foreach (Tuple<double, Guid> t in _Edges[destinationEdge].SortedObservers)
                            {
                                double otherPointNetworkDistance = t.Item1;
                                Guid otherEdgeID = t.Item2;

                                if (segment_dest_start_weight_count > 0 && otherPointNetworkDistance < destinationNetworkDistance)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * segment_dest_start_weight_count;
                                }
                                else if (segment_dest_end_weight_count > 0 && otherPointNetworkDistance > destinationNetworkDistance)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * segment_dest_end_weight_count;
                                }
                                else if (destination_id == otherEdgeID)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * (segment_dest_end_weight_count + segment_dest_start_weight_count);
                                }
                                else if (Math.Abs(destinationNetworkDistance - otherPointNetworkDistance) < 0.0001)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * (segment_dest_end_weight_count + segment_dest_start_weight_count);

                                }
                                else
                                {
                              
                                }

                            }
                        }

                    }

                    // The origin and destination edges each gain 1 per destination (route count
                    // times 1/count), or 1 in total when they share an edge. These edge values are
                    // not normalized like the observer shares.
                    if (originEdge == destinationEdge)
                    {
                        _Edges[originEdge].Betweenness += paths_length * per_path_weight;
                    }
                    else
                    {

                        _Edges[originEdge].Betweenness += paths_length * per_path_weight;
                        _Edges[destinationEdge].Betweenness += paths_length * per_path_weight;

                    }

                }

                // Sum of fractions over the observers this origin reached. Dividing by it makes
                // the shares sum to 1, so each origin hands out its whole weight once regardless
                // of how many destinations it has.
                double totalPartialWeights = 0;
                foreach (Guid o in observers) 
                {
                    totalPartialWeights += partialWeightObservers[o];
                }

                double totalDistributedWeight = 0;
             
                // For example, with an origin weight of 100, a coefficient of 1 and fractions 0.5,
                // 1.0 and 0.5 (total 2), the observers receive 25, 50 and 25. Betweenness
                // accumulates across origins and is not reset in this method. If no observer was
                // reached, nothing is handed out for this origin.
                foreach (Guid o in observers)
                {
                    if (use_weights) 
                    {
                        _AccessPoints[o].Betweenness += partialWeightObservers[o] / totalPartialWeights * _AccessPoints[origin_id].Weight(weight_name) * coefficient;
                        totalDistributedWeight += partialWeightObservers[o] / totalPartialWeights * _AccessPoints[origin_id].Weight(weight_name) * coefficient;
                    }
                    else
                    {
                        _AccessPoints[o].Betweenness += (partialWeightObservers[o] / totalPartialWeights) *coefficient;
                    }
                }

                ODPathCounts.Add(_AccessPoints[origin_id].RedundandPathCount);
                if (use_weights)
                {
                    // Only gaps larger than 1 are logged and added to lost_weights; smaller
                    // rounding differences are ignored. A reached-nothing origin shows up here
                    // with its full weight.
                    if (Math.Abs(_AccessPoints[origin_id].Weight(weight_name) * coefficient - totalDistributedWeight) > 1)
                    {
                        RhinoApp.WriteLine("{1} Weights lost from {0}, observers between o and d", origin_id, Math.Abs(_AccessPoints[origin_id].Weight(weight_name) * coefficient - totalDistributedWeight), observers.Count);
                        lost_weights += Math.Abs(_AccessPoints[origin_id].Weight(weight_name) * coefficient - totalDistributedWeight);
                    }
                }

            }

            // Runs after all origins, so each observer's Betweenness already holds its total from
            // every origin.
            HashSet<Guid> touched = new HashSet<Guid>();
            foreach (Guid o in _Observers)
            {
                // The stored name is "Count_Fraction" when weights are not used; a non-blank
                // save_weight_as overrides either choice. The result is the same on every pass,
                // and it is also the name registered below.
                if (!use_weights) weight_name = "Count_Fraction";


                if (save_weight_as.Trim() != "") weight_name = save_weight_as.ToString();

                // Observers with no positive total are left untouched, so existing weights on them
                // keep their values.
                if (_AccessPoints[o].Betweenness > 0)
                { 
                // SetWeight is used when clean_touched_weights is set, AddWeight otherwise, both
                // with the same third argument.
                if (clean_touched_weights)
                {
                    _AccessPoints[o].SetWeight(weight_name, _AccessPoints[o].Betweenness, true);
                }else
                {   
                    _AccessPoints[o].AddWeight(weight_name, _AccessPoints[o].Betweenness, true);
                }

                // Rhino attributes are edited on a copy and written back through ModifyAttributes,
                // with quiet set to true. The user string holds the value read back from the
                // access point after the call above. Each observer id must be an object in doc,
                // since Find is used directly on it.
                ObjectAttributes outAtt = doc.Objects.Find(o).Attributes.Duplicate();
                outAtt.SetUserString(weight_name, _AccessPoints[o].Weight(weight_name).ToString());
                doc.Objects.ModifyAttributes(o, outAtt, true);

                touched.Add(o);
                }
            }

            // Only observers that were written are registered under the weight name, with its
            // member set created on first use. The name is added to _WeightNames only when at
            // least one observer was written.
            if(touched.Count > 0)
            {
                if (!WeightPointMembers.ContainsKey(weight_name))
                {
                    WeightPointMembers[weight_name]= new HashSet<Guid>();
                }

                foreach(Guid o in touched)
                {
                    WeightPointMembers[weight_name].Add(o);
                }
                
                _WeightNames.Add(weight_name);
            }

            // The total gap over all origins is printed only when it exceeds 0.01.
            if (lost_weights > 0.01)
            {
                RhinoApp.WriteLine("Total lost weight {0}", lost_weights);
            }
        }

        /// <summary>
        /// Runs the same per-origin normalization as BuildDistributedWeight, but takes destinations
        /// from the origin's ShortestPaths and writes nothing to a Rhino document. Instead, for
        /// each origin, observer_pts receives the point and value of every observer with a positive
        /// result, and those values are then reset to 0 so the next origin starts from zero.
        /// </summary>
        public void DistributedWeight_ByOrigin(string weight_name,ref Dictionary<Guid,List<Tuple<Point3d,double>>> observer_pts, bool use_weights = false, double coefficient = 1)
        {
            List<Guid> _OriginsList = _Origins.ToList();

            // All working collections are declared inside this loop, so each origin starts with
            // fresh counters and sets.
            for (int oCounter = 0; oCounter < _OriginsList.Count; oCounter++)
            {
                Guid origin_id = _OriginsList[oCounter];
                // Progress uses the zero-based counter, so the first of 12 origins prints "0/12".
                RhinoApp.WriteLine("{0}/{1}", oCounter, _OriginsList.Count);
                List<Path> paths = new List<Path>();

                Dictionary<Guid, int> edgeToCounts = new Dictionary<Guid, int>();

                int paths_length;
                double per_path_weight;


                double originNetworkDistance = -1;
                double destinationNetworkDistance = -1;



                HashSet<Guid> ODPathEdges = new HashSet<Guid>();
                HashSet<Guid> IntermediateEdges = new HashSet<Guid>();
                bool outputObserverResults = _Observers.Count > 0;

                List<double> ODPathCounts = new List<double>();

                HashSet<Guid> partials = new HashSet<Guid>();
                HashSet<Guid> observers = new HashSet<Guid>();
                Dictionary<Guid, double> partialWeightObservers = new Dictionary<Guid, double>();
                double lost_weights = 0;

                partials.Clear();
                observers.Clear();


                foreach (Guid o in _Observers) partialWeightObservers[o] = 0;
                // Destinations are the keys of the origin's ShortestPaths, and each value's edge
                // list supplies the end edges used below.
                foreach (var kv in _AccessPoints[origin_id].ShortestPaths)
                {
                    Guid destination_id = kv.Key;
                    partials.Add(destination_id);
                    Tuple<double, int> r_defaultAndCulledPathCount = PathsBetweenOrignAndDestination(origin_id, destination_id, ref paths);
                    double shortestPathDistance = r_defaultAndCulledPathCount.Item1;

                    _AccessPoints[origin_id].RedundandPathCount += paths.Count();



                    // The origin and destination edges come from the first and last edges of the
                    // stored shortest route rather than from each access point's Edge. First and
                    // Last throw on an empty edge list, so every stored route must have at least
                    // one edge.
                    Guid originEdge = kv.Value.Edges.First();
                    Guid destinationEdge = kv.Value.Edges.Last();

                    ODPathEdges.Add(originEdge);
                    ODPathEdges.Add(destinationEdge);

                    originNetworkDistance = AccessPoints[origin_id].NetworkDistanceAlongEdge;
                    destinationNetworkDistance = AccessPoints[destination_id].NetworkDistanceAlongEdge;

                    paths_length = paths.Count();
                    // Each destination again contributes a total of 1 route fraction, split evenly
                    // over its routes.
                    per_path_weight = 1.0 / paths_length;

                    int non_leg_segment_weight_count = 0;

                    int segment_origin_start_weight_count = 0;
                    int segment_origin_end_weight_count = 0;

                    int segment_dest_start_weight_count = 0;
                    int segment_dest_end_weight_count = 0;
                    edgeToCounts.Clear();

                    foreach (Path p in paths)
                    {

                        if (p.Edges.Count == 1)
                        {
                            non_leg_segment_weight_count += 1;
                        }
                        else
                        {
                            for (int i = 0; i < p.Edges.Count; i++)
                            {
                                Guid eid = p.Edges[i];

                                // A route counts as leaving the origin edge only when that edge is
                                // its first; the node after it tells which end was used.
                                if (eid == originEdge && i == 0)
                                {
                                    int node_id = p.Nodes[1];
                                    if (Edges[eid].StartNode == node_id) segment_origin_start_weight_count += 1;
                                    if (Edges[eid].EndNode == node_id) segment_origin_end_weight_count += 1;
                                }
                                else if (eid == destinationEdge)
                                {
                                    int node_id = p.Nodes[i];
                                    if (Edges[eid].StartNode == node_id) segment_dest_start_weight_count += 1;
                                    if (Edges[eid].EndNode == node_id) segment_dest_end_weight_count += 1;
                                }
                                else
                                {
                                    if (edgeToCounts.ContainsKey(eid)) edgeToCounts[eid]++;
                                    else edgeToCounts[eid] = 1;

                                    if (!outputObserverResults) IntermediateEdges.Add(eid);
                                }
                            }
                        }

                    }

                    // Each observer on an interior edge gets that edge's route fraction and joins
                    // this origin's normalization set.
                    foreach (var kve in edgeToCounts)
                    {
                        Guid eid = kve.Key;
                        double tmpPathWeightFraction = kve.Value * per_path_weight;

                        foreach (Tuple<double, Guid> t in _Edges[eid].SortedObservers)
                        {
                            observers.Add(t.Item2);
                            partialWeightObservers[t.Item2] += tmpPathWeightFraction;
                        }

                    }

                    // One-edge routes exist: observers on the origin edge are split by position
                    // relative to both access points, as in BuildDistributedWeight.
                    if (non_leg_segment_weight_count > 0)
                    {
                        if (destinationNetworkDistance > originNetworkDistance)
                        {
                            
                            foreach (Tuple<double, Guid> t in _Edges[originEdge].SortedObservers)
                            {
                                double otherPointNetworkDistance = t.Item1;
                                Guid otherEdgeID = t.Item2;
                                

                                if (otherPointNetworkDistance > originNetworkDistance && otherPointNetworkDistance < destinationNetworkDistance)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * non_leg_segment_weight_count;
                                }
                                else if (segment_origin_start_weight_count > 0 && otherPointNetworkDistance < originNetworkDistance)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * segment_origin_start_weight_count;

                                }
                                else if (segment_dest_end_weight_count > 0 && otherPointNetworkDistance > destinationNetworkDistance)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * segment_dest_end_weight_count;
                                }
                                else if (otherEdgeID == origin_id)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * (segment_origin_start_weight_count + non_leg_segment_weight_count);
                                    
                                }
                                else if (otherEdgeID == destination_id)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * (segment_dest_end_weight_count + non_leg_segment_weight_count);

                                }
                                else if (Math.Abs(originNetworkDistance - otherPointNetworkDistance) < 0.00001)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * (segment_origin_start_weight_count + non_leg_segment_weight_count);

                                }
                                else if (Math.Abs(destinationNetworkDistance - otherPointNetworkDistance) < 0.00001)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * (segment_dest_end_weight_count + non_leg_segment_weight_count);

                                }
                                else
                                {

                                }

                            }
                        }
                        else
                        {

                            // Mirror case for a destination at or before the origin; coincidence
                            // here is tested against 0.0001.
                            foreach (Tuple<double, Guid> t in _Edges[originEdge].SortedObservers)
                            {
                                double otherPointNetworkDistance = t.Item1;
                                Guid otherEdgeID = t.Item2;


                                if (otherPointNetworkDistance < originNetworkDistance && otherPointNetworkDistance > destinationNetworkDistance)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * non_leg_segment_weight_count;
                                }
                                else if (segment_origin_end_weight_count > 0 && otherPointNetworkDistance > originNetworkDistance)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * segment_origin_end_weight_count;
                                }
                                else if (segment_dest_start_weight_count > 0 && otherPointNetworkDistance < destinationNetworkDistance)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * segment_dest_start_weight_count;
                                }
                                else if (otherEdgeID == origin_id)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * (segment_origin_end_weight_count + non_leg_segment_weight_count);
                                }
                                else if (otherEdgeID == destination_id)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * (segment_dest_start_weight_count + non_leg_segment_weight_count);
                                }
                                else if (Math.Abs(originNetworkDistance - otherPointNetworkDistance) < 0.0001)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * (segment_origin_end_weight_count + non_leg_segment_weight_count);
                                }
                                else if (Math.Abs(destinationNetworkDistance - otherPointNetworkDistance) < 0.0001)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * (segment_dest_start_weight_count + non_leg_segment_weight_count);
                                }
                                else
                                {

                                }

                            }
                        }
                    }
                    else
                    {
                        // Without one-edge routes, each end edge is split by the end node its
                        // routes use.
                        if (segment_origin_start_weight_count > 0 || segment_origin_end_weight_count > 0)
                        {
                            foreach (Tuple<double, Guid> t in _Edges[originEdge].SortedObservers)
                            {
                                double otherPointNetworkDistance = t.Item1;
                                Guid otherEdgeID = t.Item2;

                                if (segment_origin_start_weight_count > 0 && otherPointNetworkDistance < originNetworkDistance)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * segment_origin_start_weight_count;

                                }
                                else if (segment_origin_end_weight_count > 0 && otherPointNetworkDistance > originNetworkDistance)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * segment_origin_end_weight_count;
                                }
                                else if (otherEdgeID == origin_id)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * (segment_origin_end_weight_count + segment_origin_start_weight_count);
                                }
                                else if (Math.Abs(originNetworkDistance - otherPointNetworkDistance) < 0.00001)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * (segment_origin_end_weight_count + segment_origin_start_weight_count);
                                }
                                else
                                {

                                }

                            }

                        }

                        if (segment_dest_start_weight_count > 0 || segment_dest_end_weight_count > 0)
                        {
                            foreach (Tuple<double, Guid> t in _Edges[destinationEdge].SortedObservers)
                            {
                                double otherPointNetworkDistance = t.Item1;
                                Guid otherEdgeID = t.Item2;

                                if (segment_dest_start_weight_count > 0 && otherPointNetworkDistance < destinationNetworkDistance)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * segment_dest_start_weight_count;
                                }
                                else if (segment_dest_end_weight_count > 0 && otherPointNetworkDistance > destinationNetworkDistance)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * segment_dest_end_weight_count;
                                }
                                else if (destination_id == otherEdgeID)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * (segment_dest_end_weight_count + segment_dest_start_weight_count);
                                }
                                else if (Math.Abs(destinationNetworkDistance - otherPointNetworkDistance) < 0.0001)
                                {
                                    observers.Add(otherEdgeID);
                                    partialWeightObservers[otherEdgeID] += per_path_weight * (segment_dest_end_weight_count + segment_dest_start_weight_count);

                                }
                                else
                                {

                                }

                            }
                        }

                    }

                    // The end edges each gain 1 per destination, or 1 in total when shared, and
                    // these edge values persist across origins.
                    if (originEdge == destinationEdge)
                    {
                        _Edges[originEdge].Betweenness += paths_length * per_path_weight;
                    }
                    else
                    {

                        _Edges[originEdge].Betweenness += paths_length * per_path_weight;
                        _Edges[destinationEdge].Betweenness += paths_length * per_path_weight;

                    }

                }

                // Normalizes this origin's fractions so the shares of the observers it reached sum
                // to 1 before weighting.
                double totalPartialWeights = 0;
                foreach (Guid o in observers)
                {
                    totalPartialWeights += partialWeightObservers[o];
                }

                double totalDistributedWeight = 0;
             
                // Same share rule as BuildDistributedWeight: fraction over total, times the
                // origin's weight when use_weights is set, times coefficient.
                foreach (Guid o in observers)
                {
                    if (use_weights)
                    {
                        _AccessPoints[o].Betweenness += partialWeightObservers[o] / totalPartialWeights * _AccessPoints[origin_id].Weight(weight_name) * coefficient;
                        totalDistributedWeight += partialWeightObservers[o] / totalPartialWeights * _AccessPoints[origin_id].Weight(weight_name) * coefficient;
                    }
                    else
                    {
                        _AccessPoints[o].Betweenness += (partialWeightObservers[o] / totalPartialWeights) *coefficient;
                    }
                }



                if (use_weights)
                {
                    // Gaps over 1 between the origin's weight and what was handed out are logged
                    // to the Rhino command line.
                    if (Math.Abs(_AccessPoints[origin_id].Weight(weight_name) * coefficient - totalDistributedWeight) > 1)
                    {
                        RhinoApp.WriteLine("{1} Weights lost from {0}, observers between o and d", origin_id, Math.Abs(_AccessPoints[origin_id].Weight(weight_name) * coefficient - totalDistributedWeight), observers.Count);
                        lost_weights += Math.Abs(_AccessPoints[origin_id].Weight(weight_name) * coefficient - totalDistributedWeight);
                    }
                }

                // Any earlier list for this origin is replaced, not extended.
                observer_pts[origin_id] = new List<Tuple<Point3d, double>>();

                foreach(Guid o in _Observers)
                {
                    if (!use_weights) weight_name = "Count_Fraction";
                    // Only observers with a positive value are captured and reset, so each
                    // origin's list holds that origin's contribution alone. For the first origin,
                    // this includes any betweenness the observers already held before the call.
                    if (_AccessPoints[o].Betweenness > 0)
                    {
                        observer_pts[origin_id].Add(new Tuple<Point3d, double>(_AccessPoints[o].Point, _AccessPoints[o].Betweenness));
                        _AccessPoints[o].Betweenness = 0;
                    }
                }
            }

        }

    }
}
