/*
 * Computes, for each connected origin access point, a redundancy index: the network cost that
 * stays usable within a detour allowance, divided by the summed shortest-path distance to its
 * destinations. It also computes a betweenness that is spread over several alternative paths per
 * origin–destination pair. Every method walks this.Origins under a Rhino progress meter, skips
 * unconnected access points, and writes results into AccessPoint and NetworkEdge fields. At the
 * end, each method rebuilds its entry in MELDETRAIndexStatistics, points VisualizationIndex and
 * VisualizationGradient at it, and clears the matching dirty flag. All methods read shared network
 * state (_AccessPoints, Edges/_Edges, Nodes/_Nodes, NetworkDistanceMap, ShortestPaths), so those
 * must be filled before any of them is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Collections;
using Rhino.UI;
using LANMEREN;
using LANMEREN.Core;
using LANMEREN.Commands;
using LANMEREN.Core.Utilities;
using LANMEREN.Core.Utilities.Visualization;
using System.Data.SQLite;

namespace LANMEREN
{
  public partial class Network : IDisposable
  {
    /// <summary>
    /// Builds the index from each origin's Neighbors within search_radius. For each neighbour it
    /// fetches paths with PathsBetweenOrignAndDestination and uses the first path's end nodes to
    /// add the usable share of the origin and destination edges. It then adds the Cost of every
    /// edge in EdgeMap_byOD[OD] whose mapped value is within threshold. Example: a neighbour at 200
    /// with detour 1.5 gives threshold 300 and adds 200 to potential. Each mapped edge valued at
    /// most 300, other than the two end edges, then adds its Cost to redundant.
    /// </summary>
    public void BuildRedundancyIndex_wShortesPath(ref Dictionary<Tuple<Guid, Guid>, Dictionary<Guid, double>> EdgeMap_byOD, double search_radius = 1, double detour = 1, bool nearist = false)
    {
      bool build_stats = true;
      double redundant;
      double potential;
      HashSet<Guid> redundantEdges = new HashSet<Guid>();
      AccessPoint origin;
      double threshold;
      double total_distance;

      Guid destinationAccessPointNetworkEdge;
      List<double> listIndex = new List<double>();
      List<Path> Ps = new List<Path>();

      // The update and hide calls below run only when this call returned 1, so a meter that was
      // not shown is never touched.
      int m = Rhino.UI.StatusBar.ShowProgressMeter(0, this.Origins.Count, "RedundancyIndex", true, true);
      foreach (Guid origin_id in this.Origins)
      {
        if (m == 1) Rhino.UI.StatusBar.UpdateProgressMeter(1, false);
        if (!_AccessPoints[origin_id].IsConnected)
          continue;
        origin = _AccessPoints[origin_id];
        // The coefficient stays 1 while this origin's neighbours are processed and is set to
        // detour only after the neighbour loop.
        origin.RedundancyCoefficent = 1;

        redundant = 0;
        potential = 0;
        Guid originNetworkEdge = _AccessPoints[origin_id].Edge;

        // get the nearest
        double smallest = double.PositiveInfinity;
        // nearestOD is read only when nearist is true.
        Guid nearestOD = new Guid();
        if(nearist)
        {
          // A strict less-than keeps the first of several equally near neighbours.
          foreach (KeyValuePair<Guid, double> pairOD in   AccessPoints[origin_id].Neighbors)
          {
            if (pairOD.Value < smallest)
            {
              smallest = pairOD.Value;
              nearestOD = pairOD.Key;
            }
          }
        }

        foreach (KeyValuePair<Guid, double> pairOD in AccessPoints[origin_id].Neighbors)
        {
          // The neighbour key is used as an access point id: it indexes _AccessPoints and forms
          // the second half of the OD key.
          destinationAccessPointNetworkEdge = pairOD.Key;
          if (nearist)
          {
            if (destinationAccessPointNetworkEdge != nearestOD)
              continue;
          }


          total_distance = pairOD.Value;
          // A neighbour beyond search_radius adds nothing to either potential or redundant, so it
          // does not affect the ratio.
          if (total_distance > search_radius)
            continue;

          // Example: total_distance 120 with detour 1.25 gives threshold 150, the cost budget
          // every test below compares against.
          threshold = total_distance * detour;
          potential += total_distance;

          // Ps is refilled through the ref parameter, and only Ps[0] is read below to find the
          // path's first and last nodes.
          Tuple<double, int> result = PathsBetweenOrignAndDestination(origin_id, destinationAccessPointNetworkEdge, ref Ps, false, 45, 10);
          double count = result.Item1;
          if(Ps.Count<1)
            RhinoApp.WriteLine("BuildRedundancyIndex_wShortesPath: There are no paths!");
          Guid destinationNetworkEdge = _AccessPoints[destinationAccessPointNetworkEdge].Edge;
          Tuple<Guid, Guid> OD = new Tuple<Guid, Guid>(origin_id, destinationAccessPointNetworkEdge);

          // When no path or no path node exists, the end-edge shares are skipped, but the EdgeMap
          // step below still runs for this pair.
          if(Ps.Count>0 && Ps.First().Nodes.Count>0)
          {

            // first node on the path 
            int fristNode = Ps[0].Nodes[0];
            // for the origin access point network edge
            int far_side_node = Edges[originNetworkEdge].StartNode == fristNode ? Edges[originNetworkEdge].EndNode : Edges[originNetworkEdge].StartNode;


            RhinoApp.WriteLine("I am here!");
            // The origin edge is counted once: by the origin's gradient where it holds the first
            // node, else by the node distance maps.
            if (_AccessPoints[origin_id].Gradient.ContainsKey(fristNode))
            {
            // If going from the origin to the far node and then on to the destination stays within
            // threshold plus Tolerance, the whole origin edge counts. Otherwise only the origin's
            // gradient cost to the first node counts.
            if (_AccessPoints[destinationAccessPointNetworkEdge].Gradient.ContainsKey(far_side_node) && _AccessPoints[origin_id].Gradient.ContainsKey(far_side_node))
            {
              if (_AccessPoints[destinationAccessPointNetworkEdge].Gradient[far_side_node].Item2 + _AccessPoints[origin_id].Gradient[far_side_node].Item2 < threshold + Tolerance)
              {
                redundant += Edges[originNetworkEdge].Cost;
              }
              else
              {
                redundant += _AccessPoints[origin_id].Gradient[fristNode].Item2;
              }
            }
            else
            {
              redundant += _AccessPoints[origin_id].Gradient[fristNode].Item2;
            }
            }
            else if (Nodes[far_side_node].NetworkDistanceMap.ContainsKey(destinationAccessPointNetworkEdge))
            {
              // Same test as the gradient check above but on node distance maps.
              if (Nodes[far_side_node].NetworkDistanceMap[destinationAccessPointNetworkEdge] + Nodes[far_side_node].NetworkDistanceMap[origin_id] < threshold + Tolerance)
              {
                // The route through the far node fits the budget, so the full origin edge Cost is
                // added.
                redundant += Edges[originNetworkEdge].Cost;
              }
              else
              {
                // The route does not fit, so only the cost from the first node back to the origin
                // is added.
                redundant += Nodes[fristNode].NetworkDistanceMap[origin_id];
              }
            }
            else
            {
              redundant += Nodes[fristNode].NetworkDistanceMap[origin_id];
            }
            // far node for the destination network edge

            int lastNode = Ps[0].Nodes.Last();
            // for the destination access point network edge
            far_side_node = Edges[destinationNetworkEdge].StartNode == lastNode ? Edges[destinationNetworkEdge].EndNode : Edges[destinationNetworkEdge].StartNode;

            // get the network distance of the node to the reference OD
            if (Nodes[far_side_node].NetworkDistanceMap.ContainsKey(origin_id))
            {
              // The test sums the far node's distances to destination and origin and compares the
              // sum with threshold plus Tolerance.
              if (Nodes[far_side_node].NetworkDistanceMap[destinationAccessPointNetworkEdge] + Nodes[far_side_node].NetworkDistanceMap[origin_id] < threshold + Tolerance)
              {
                redundant += Edges[destinationNetworkEdge].Cost;
              }
              else
              {
                // Only the part of the destination edge between the last node and the destination
                // is counted.
                redundant += Nodes[lastNode].NetworkDistanceMap[destinationAccessPointNetworkEdge];
              }
            }
            else
            {
              redundant += Nodes[lastNode].NetworkDistanceMap[destinationAccessPointNetworkEdge];
            }



          }


          // Any exception in this block, such as a missing OD key in EdgeMap_byOD, is caught. A
          // message is printed and processing continues with the next neighbour.
          try
          {
            foreach (KeyValuePair<Guid, double> pair in EdgeMap_byOD[OD])
            {
              // Edges mapped above threshold are beyond the detour budget. The origin and
              // destination edges are skipped because their shares were already added above.
              if (pair.Value > threshold)
                continue;
              if (pair.Key == originNetworkEdge)
                continue;
              if (pair.Key == destinationNetworkEdge)
                continue;
              redundant += Edges[pair.Key].Cost;
            }
          }
          catch
          {
            RhinoApp.WriteLine("Call BuildEdgeMap before BuildRedundancyIndex_byEdge");
          }




        }
        // An origin with no neighbour within search_radius (potential 0) gets no index.
        if (potential > 0)
          origin.RedundancyIndex = redundant / potential;
        // The coefficient is set even for an origin whose potential was 0, whose index is left
        // untouched.
        origin.RedundancyCoefficent = detour;
        // build the statistics....
        if (build_stats && potential > 0)
          listIndex.Add(origin.RedundancyIndex);
      }
      if (m == 1) Rhino.UI.StatusBar.HideProgressMeter();



      // The redundancy statistics are cleared first so a run with no values leaves no
      // old figures behind.
      MELDETRAIndexStatistics.Remove((int)MELDETRAIndices.RedundancyIndex);
      // The list is sorted so that Min and Max are its first and last values. The standard
      // deviation is the sample form built by Statistics.
      if (build_stats)
      {
        if (listIndex.Count > 0)
        {
          listIndex.Sort();
          Statistics idxStats = new Statistics();
          idxStats.Min = listIndex.First();
          idxStats.Max = listIndex.Last();
          idxStats.Average = listIndex.Average();
          idxStats.StandardDeviation = idxStats.buildSampleStandardDeviation(listIndex.ToArray(), idxStats.Average);
          MELDETRAIndexStatistics[(int)MELDETRAIndices.RedundancyIndex] = idxStats;
          VisualizationIndex = (int)MELDETRAIndices.RedundancyIndex;
          // The colour gradient spans the smallest to the largest index, so colours are relative
          // to this run only.
          VisualizationGradient = new ColorGradient(NetworkAnalyst.net.VisualizationColorSchemeIndex, idxStats.Min, idxStats.Max);
        }
      }
      // The dirty flag is cleared on every path through the method, including runs where no origin
      // produced a value.
      IsRedundancyDirty = false;
      return;
    }



    /// <summary>
    /// This variant reuses each origin's ShortestPaths and the EdgesOnPath sets already recorded
    /// for each destination, such as those filled by the edge-map overload. It performs no new path
    /// search. potential sums the path distances, and redundant sums each path's partial end
    /// distance plus the Cost of every recorded edge except the first and last.
    /// </summary>
    public void BuildRedundancyIndex(RhinoDoc doc = null, bool build_statistics = true)
    {
      List<Guid> origins = new List<Guid>();
      double redundant;
      double potential;
      Path path;
      HashSet<Guid> redundantEdges = new HashSet<Guid>();
      AccessPoint origin;
      Guid key;
      List<double> listIndex = new List<double>();

      int m = Rhino.UI.StatusBar.ShowProgressMeter(0, Origins.Count, "RedundancyIndex", true, true);
      foreach (Guid origin_id in this.Origins)
      {
        if (m == 1) Rhino.UI.StatusBar.UpdateProgressMeter(1, false);
        if (!_AccessPoints[origin_id].IsConnected)
          continue;

        origin = _AccessPoints[origin_id];

        redundant = 0;
        potential = 0;

        // An origin with no shortest paths keeps potential 0, so the division below gives 0/0,
        // which is NaN in double arithmetic. That value is still added to the statistics list.
        foreach (KeyValuePair<Guid, Path> pair in origin.ShortestPaths)
        {
          key = pair.Key;
          path = pair.Value;

          potential += path.Distance;
          // This adds the part of the path distance that FullEdgeDistance leaves out, which stands
          // in for the first and last edges skipped in the loop below.
          redundant += path.Distance - path.FullEdgeDistance;

          // EdgesOnPath must hold a set for every key in ShortestPaths, or the dictionary lookup
          // throws.
          foreach (Guid edgeGuid in origin.EdgesOnPath[key])
          {
            // The first and last edges are skipped because their share is already in the distance
            // difference above.
            if (edgeGuid == path.Edges.First())
              continue;
            if (edgeGuid == path.Edges.Last())
              continue;
            redundant += Edges[edgeGuid].Cost;

          }
        }

        origin.RedundancyIndex = redundant / potential;
        // build the statistics....
        if (build_statistics)
          listIndex.Add(origin.RedundancyIndex);
      }
      if (m == 1) Rhino.UI.StatusBar.HideProgressMeter();
      MELDETRAIndexStatistics.Remove((int)MELDETRAIndices.RedundancyIndex);
      if (build_statistics)
      {
        if (listIndex.Count > 0)
        {
          listIndex.Sort();
          Statistics idxStats = new Statistics();
          idxStats.Min = listIndex.First();
          idxStats.Max = listIndex.Last();
          idxStats.Average = listIndex.Average();
          idxStats.StandardDeviation = idxStats.buildSampleStandardDeviation(listIndex.ToArray(), idxStats.Average);
          MELDETRAIndexStatistics[(int)MELDETRAIndices.RedundancyIndex] = idxStats;
          VisualizationIndex = (int)MELDETRAIndices.RedundancyIndex;
          VisualizationGradient = new ColorGradient(NetworkAnalyst.net.VisualizationColorSchemeIndex, idxStats.Min, idxStats.Max);
        }
      }
      IsRedundancyDirty = false;
      return;
    }
    /// <summary>
    /// For each selected origin, this method finds every edge in edge_map[OD] that a trip from
    /// origin to destination can pass within path distance times detour, in either direction. It
    /// records each such edge in EdgesOnPath, adds its Cost, and adds once the remaining part of
    /// the origin or destination edge when a counted edge meets that edge's far node. edge_map must
    /// hold every OD pair of ShortestPaths, and doc must be non-null when draw_edges is true.
    /// </summary>
    public void BuildRedundancyIndex(ref Dictionary<Tuple<Guid, Guid>, HashSet<Guid>> edge_map, double detour, bool draw_edges, RhinoDoc doc, bool build_statistics, List<Guid> origin_selection)
    {

      List<Guid> origins = this.Origins.ToList();
      double redundant;
      double potential;
      Path path;
      NetworkEdge edge;
      HashSet<Guid> redundantEdges = new HashSet<Guid>();
      AccessPoint origin;
      AccessPoint destination;
      double total_distance;
      NetworkEdge destinationNetworkEdge;
      List<double> listIndex = new List<double>();

      int m = Rhino.UI.StatusBar.ShowProgressMeter(0, origins.Count, "RedundancyIndex", true, true);
      foreach (Guid origin_id in origins)
      {
        if (m == 1) Rhino.UI.StatusBar.UpdateProgressMeter(1, false);
        if (!_AccessPoints[origin_id].IsConnected)
          continue;

        // An empty origin_selection means all origins are processed; a non-empty one limits the
        // run to the listed ids.
        if (origin_selection.Count > 0 && !origin_selection.Contains(origin_id))
          continue;

        origin = _AccessPoints[origin_id];

        origin.RedundancyCoefficent = detour;
        redundant = 0;
        potential = 0;
        // The set is cleared per origin so that a drawn group shows only that origin's edges.
        redundantEdges.Clear();
        var startNetworkEdge = _Edges[origin.Edge];
        double cost_from_far_node_to_origin;
        double cost_from_far_node_to_destination;
        double distance_from_origin;
        double distance_from_destination;
        double non_redudant_cost;

        foreach (KeyValuePair<Guid, Path> pair in origin.ShortestPaths)
        {
          destination = _AccessPoints[pair.Key];
          destinationNetworkEdge = _Edges[destination.Edge];
          path = pair.Value;
          // total_distance is the detour allowance for this pair. Example: a path of 400 with
          // detour 1.25 allows 500.
          total_distance = path.Distance * origin.RedundancyCoefficent;
          redundant += path.Distance - path.FullEdgeDistance;
          potential += path.Distance;
          Guid current_destination_id = path.Destination;
          // This pair's set is replaced rather than extended, and it always starts with the path's
          // first and last edges.
          origin.EdgesOnPath[current_destination_id] = new HashSet<Guid>();
          origin.EdgesOnPath[current_destination_id].Add(path.Edges.First());
          origin.EdgesOnPath[current_destination_id].Add(path.Edges.Last());
          redundantEdges.Add(path.Edges.First());
          redundantEdges.Add(path.Edges.Last());
          // find far node for the origin and destination, if the origin or destination have edges...
          int endNode1 = -1;
          int endNode2 = -1;
          double pdistance_to_first_node = 0;
          double pdistance_to_last_node = 0;
          // pdistance_to_first_node is the cost from the origin along its own edge to that edge's
          // far node, scaled by Cost/CurveLength when the edge has an impedance cost. Example:
          // length 100, origin at 30, cost 200 gives (100-30)/100*200 = 140.
          if (path.Nodes != null && path.Nodes.Count > 0)
          {
            // path_far_node is first headed to the target. 
            // first potential path far node is where we start
            // second where we end
            // we will always need to join the near node with the edges...
            // we can check and see if the edge is unassigned
            if (startNetworkEdge.StartNode == path.Nodes.First())
            {
              endNode1 = startNetworkEdge.EndNode;
              if (startNetworkEdge.HasImpedanceCost)
                pdistance_to_first_node = (startNetworkEdge.CurveLength - origin.NetworkDistanceAlongEdge) / startNetworkEdge.CurveLength * startNetworkEdge.Cost;
              else
                pdistance_to_first_node = startNetworkEdge.CurveLength - origin.NetworkDistanceAlongEdge;
            }
            else
            {
              endNode1 = startNetworkEdge.StartNode;
              if (startNetworkEdge.HasImpedanceCost)
                pdistance_to_first_node = origin.NetworkDistanceAlongEdge / startNetworkEdge.CurveLength * startNetworkEdge.Cost;
              else
                pdistance_to_first_node = origin.NetworkDistanceAlongEdge;
            }

            // The destination edge is handled the same way: its far node is the end the path's
            // last node is not on, and the distance is measured from the destination.
            if (destinationNetworkEdge.StartNode == path.Nodes.Last())
            {
              endNode2 = destinationNetworkEdge.EndNode;
              if (destinationNetworkEdge.HasImpedanceCost)
                pdistance_to_last_node = (destinationNetworkEdge.CurveLength - destination.NetworkDistanceAlongEdge) / destinationNetworkEdge.CurveLength * destinationNetworkEdge.Cost;
              else
                pdistance_to_last_node = destinationNetworkEdge.CurveLength - destination.NetworkDistanceAlongEdge;
            }
            else
            {
              endNode2 = destinationNetworkEdge.StartNode;
              if (destinationNetworkEdge.HasImpedanceCost)
                pdistance_to_last_node = destination.NetworkDistanceAlongEdge / destinationNetworkEdge.CurveLength * destinationNetworkEdge.Cost;
              else
                pdistance_to_last_node = destination.NetworkDistanceAlongEdge;
            }
          }

          // get the edges that touch
          Tuple<Guid, Guid> OD = new Tuple<Guid, Guid>(origin_id, current_destination_id);

          // The Dictionary indexer throws KeyNotFoundException if this OD pair is missing from
          // edge_map.
          foreach (Guid edgeGuid in edge_map[OD])
              {
            if (edgeGuid == path.Edges.First())
              continue;
            if (edgeGuid == path.Edges.Last())
              continue;
            edge = Edges[edgeGuid];
            // get the distance from each end node to the origin and the destination
            if (!Nodes[edge.StartNode].NetworkDistanceMap.ContainsKey(origin_id)) continue;
            if (!Nodes[edge.StartNode].NetworkDistanceMap.ContainsKey(current_destination_id)) continue;
            if (!Nodes[edge.EndNode].NetworkDistanceMap.ContainsKey(origin_id)) continue;
            if (!Nodes[edge.EndNode].NetworkDistanceMap.ContainsKey(current_destination_id)) continue;
            // get the distance to travel onto the edge at hand from origin to the destination 
            cost_from_far_node_to_origin = Nodes[edge.StartNode].NetworkDistanceMap[origin_id];
            cost_from_far_node_to_destination = Nodes[edge.StartNode].NetworkDistanceMap[current_destination_id];
            non_redudant_cost = edge.Cost;
            distance_from_destination = Nodes[edge.EndNode].NetworkDistanceMap[current_destination_id];
            distance_from_origin = Nodes[edge.EndNode].NetworkDistanceMap[origin_id];
            // check if the distance of the edge traveled is less than the total distance times the redundancy value...
            if (cost_from_far_node_to_origin + non_redudant_cost + distance_from_destination > total_distance &&
              cost_from_far_node_to_destination + non_redudant_cost + distance_from_origin > total_distance)
              continue;

            // This tests origin to StartNode, across the edge, then EndNode to destination.
            // Example: allowance 500 with 150 + 80 + 200 = 430 qualifies.
            if (cost_from_far_node_to_origin + non_redudant_cost + distance_from_destination < total_distance)
            {

              origin.EdgesOnPath[current_destination_id].Add(edgeGuid);
              redundant += edge.Cost;
              redundantEdges.Add(edgeGuid);

              // When the edge starts at the origin edge's far node, the rest of the origin edge
              // becomes usable. It is added once and zeroed so later edges do not add it again.
              if (endNode1 == edge.StartNode)
              {
                redundant += pdistance_to_first_node;
                pdistance_to_first_node = 0;
              }
              // The same one-time addition applies to the rest of the destination edge when the
              // edge ends at that edge's far node.
              if (endNode2 == edge.EndNode)
              {
                redundant += pdistance_to_last_node;
                pdistance_to_last_node = 0;
              }

            }
            else if (cost_from_far_node_to_destination + non_redudant_cost + distance_from_origin < total_distance)
            {
              // This is the reverse direction, origin to EndNode and StartNode to destination, so
              // the far-node matches use the swapped ends.
              origin.EdgesOnPath[current_destination_id].Add(edgeGuid);
              redundant += edge.Cost;
              redundantEdges.Add(edgeGuid);

              if (endNode1 == edge.EndNode)
              {
                redundant += pdistance_to_first_node;
                pdistance_to_first_node = 0;
              }
              if (endNode2 == edge.StartNode)
              {
                redundant += pdistance_to_last_node;
                pdistance_to_last_node = 0;
              }
            }
          }
        }


        // With no shortest paths, potential is 0 and the division gives NaN.
        origin.RedundancyIndex = redundant / potential;
        if (draw_edges)
        {
          // The group name uses the first five characters of the origin id. An existing group of
          // that name is reused, and a new one is added only when Find returns -1.
          string n = origin_id.ToString().Substring(0, 5) + "_redundant_edges";
          int current_group_id = doc.Groups.Find(n, true);
          if (current_group_id == -1) current_group_id = doc.Groups.Add(n);
          foreach (Guid edge_id in redundantEdges)
          {
            ObjectAttributes attr = new ObjectAttributes();
            attr.AddToGroup(current_group_id);
            // Each run adds new curve objects, so drawing the same origin twice places duplicate
            // curves in its group.
            doc.Objects.Add(_Edges[edge_id].Curve, attr);
          }
        }

        // build the statistics....
        if (build_statistics)
          listIndex.Add(origin.RedundancyIndex);

      }
      if (m == 1) Rhino.UI.StatusBar.HideProgressMeter();
      MELDETRAIndexStatistics.Remove((int)MELDETRAIndices.RedundancyIndex);
      if (build_statistics)
      {
        if (listIndex.Count > 0)
        {
          listIndex.Sort();
          Statistics idxStats = new Statistics();
          idxStats.Min = listIndex.First();
          idxStats.Max = listIndex.Last();
          idxStats.Average = listIndex.Average();
          idxStats.StandardDeviation = idxStats.buildSampleStandardDeviation(listIndex.ToArray(), idxStats.Average);
          MELDETRAIndexStatistics[(int)MELDETRAIndices.RedundancyIndex] = idxStats;
          VisualizationIndex = (int)MELDETRAIndices.RedundancyIndex;
          VisualizationGradient = new ColorGradient(NetworkAnalyst.net.VisualizationColorSchemeIndex, idxStats.Min, idxStats.Max);
        }
      }
      IsRedundancyDirty = false;
      return;
    }

    /// <summary>
    /// For every origin and every destination in its ShortestPaths, this method fetches alternative
    /// paths and spreads a weight per path over their edges. Each path's weight is 1, or a gravity
    /// decay of its distance when use_gravity is on, and the total for a pair is divided by the
    /// number of paths. Interior edges and their observers are credited directly, while observers
    /// on the first and last edges are credited by their position relative to the origin and
    /// destination. When observers exist, edge and node-observer values are then derived from each
    /// other before the statistics are built.
    /// </summary>
    public void BuildRedundantBetweenness(string weight_name, ref List<Path> all_paths, bool use_weights = false, bool keep_balanced = false, bool use_gravity = false, double beta = 0.0, double alpha = 1, double plateau = 0, double intercept_distance = 1000.0, double midpoint = 300.0, int decayMode = 0, bool draw_paths = true, bool collect_paths = true)
    {
      // search for the grahp nodes connected to the betweenness
      List<Guid> origins = new List<Guid>(this.Origins);
      List<Path> list_a_paths = new List<Path>();
      Dictionary<Guid, double> selectedEdges = new Dictionary<Guid, double>();
      int num_of_paths;

      double local_betweenness_contrib_nr = 0;

      // The per-path weight starts at 1.0 and changes only when use_gravity is set. A decayMode
      // that matches none of the three modes leaves grav at 1.
      double local_betweenness_contrib_int1 = 1.0;
      double local_betweenness_contrib_int2 = 0.0;

      double rx = -1;
      double ry = -1;
      double first;
      double middle;
      double firstmid;
      double lastmid;
      double last;
      HashSet<Guid> list_of_touched_edges = new HashSet<Guid>();
      HashSet<Guid> redundant = new HashSet<Guid>();
      // Without observers, interior edges are collected in redundant so that they enter the
      // statistics.
      bool has_observer = _Observers.Count > 0;
      List<double> listVizPaths = new List<double>();

      var m = Rhino.UI.StatusBar.ShowProgressMeter(0, origins.Count, "Betweenness", true, true);
      // A null all_paths is replaced with a new list, so callers may pass null.
      if (all_paths == null) { all_paths = new List<Path>(); }
      // we are looping through all the points that have been connected...
      foreach (Guid originGuid in origins)
      {
        if (m == 1) Rhino.UI.StatusBar.UpdateProgressMeter(1, false);
        foreach (KeyValuePair<Guid, Path> key_value_pair in _AccessPoints[originGuid].ShortestPaths)
        {
          Guid destinationAccessPointID = key_value_pair.Key;
          Tuple<double, int> result = PathsBetweenOrignAndDestination(originGuid, destinationAccessPointID, ref list_a_paths, false, 45, 10);
          double path_count = result.Item1;

          // The count is only added to here, never reset, so it accumulates over all destinations
          // of the origin.
          _AccessPoints[originGuid].RedundandPathCount += list_a_paths.Count();


          // for paths along the same edge
          // reset the network edge distance params
          // we know we are actually taking a short cut and want to use the 
          // preset distances
          if (draw_paths == true)
          {
            // collect_paths takes effect only inside this block, so paths are gathered into
            // all_paths only when draw_paths is also true.
            RhinoDoc active_doc = RhinoDoc.ActiveDoc;
            foreach (Path a_path in list_a_paths)
            {
              if (collect_paths)
              {
                all_paths.Add(a_path);
              }
              List<Point3d> line_points = new List<Point3d>();
              line_points.Add(_AccessPoints[a_path.Origin].Point);
              line_points.Add(_AccessPoints[a_path.Origin].PointOnEdge);
              foreach (int graph_node_id in a_path.Nodes)
              {
                line_points.Add(_Nodes[graph_node_id].Point);
              }
              line_points.Add(_AccessPoints[a_path.Destination].PointOnEdge);
              line_points.Add(_AccessPoints[a_path.Destination].Point);
            }
          }
          // These are the shortest path's end edges. Alternative paths are compared against them
          // to tell end-edge travel from interior travel.
          Guid firstEdgeGuid = key_value_pair.Value.Edges.First();
          Guid lastEdgeGuid = key_value_pair.Value.Edges.Last();

          list_of_touched_edges.Add(firstEdgeGuid);
          list_of_touched_edges.Add(lastEdgeGuid);
          // rx and ry are the origin's and destination's positions along their edges. They are
          // compared with each observer's stored relative position.
          rx = AccessPoints[originGuid].NetworkDistanceAlongEdge;
          ry = AccessPoints[destinationAccessPointID].NetworkDistanceAlongEdge;
          // These accumulators are per OD pair and are reset before its paths are scanned.
          local_betweenness_contrib_int2 = 0;
          first = 0;
          middle = 0;
          firstmid = 0;
          lastmid = 0;
          last = 0;
          selectedEdges.Clear();


          foreach (Path a_path in list_a_paths)
          {


            if (use_gravity)
            {
              double grav = 1;

              if (decayMode == (int)_betweeness_decay_mode.Exponential)
              {
                grav = Formulas.Gravity_byExponential(a_path.Distance, plateau, double.PositiveInfinity, beta);
              }
              if (decayMode == (int)_betweeness_decay_mode.Logistic)
              {
                grav = Formulas.Gravity_byLogistic(a_path.Distance, plateau, double.PositiveInfinity, midpoint);
              }
              if (decayMode == (int)_betweeness_decay_mode.Linear)
              {
                grav = Formulas.Gravity_byLinear(a_path.Distance, plateau, double.PositiveInfinity, intercept_distance);
              }
              local_betweenness_contrib_int1 = grav;
            }


            local_betweenness_contrib_int2 += local_betweenness_contrib_int1;




            // A one-edge path stays on a single edge, so its whole weight goes to first and is
            // later credited to observers lying between rx and ry.
            if (a_path.Edges.Count == 1)
            {
              first += local_betweenness_contrib_int1;
            }
            else
            {
              for (int k = 0; k < a_path.Edges.Count; k++)
              {
                Guid p_edge_id = a_path.Edges[k];
                // On the first edge, which end matches a_path.Nodes[k+1] decides the side. A
                // StartNode match feeds firstmid, credited below rx, and an EndNode match feeds
                // middle, credited above rx.
                if (p_edge_id == firstEdgeGuid && k == 0)
                {
                  int observerStart = a_path.Nodes[k + 1];
                  if (Edges[p_edge_id].StartNode == observerStart)
                    firstmid += local_betweenness_contrib_int1;
                  if (Edges[p_edge_id].EndNode == observerStart)
                    middle += local_betweenness_contrib_int1;

                }
                else if (p_edge_id == lastEdgeGuid)
                {
                  // On the last edge the node a_path.Nodes[k] decides the side. A StartNode match
                  // feeds last, credited below ry, and an EndNode match feeds lastmid, credited
                  // above ry.
                  int observerEnd = a_path.Nodes[k];
                  if (Edges[p_edge_id].StartNode == observerEnd)
                    last += local_betweenness_contrib_int1;
                  if (Edges[p_edge_id].EndNode == observerEnd)
                    lastmid += local_betweenness_contrib_int1;
                }
                else
                {
                  // Interior edges accumulate the weights of all paths that use them before the
                  // pair's factor is applied.
                  if (selectedEdges.ContainsKey(p_edge_id))
                    selectedEdges[p_edge_id] += local_betweenness_contrib_int1;
                  else
                    selectedEdges[p_edge_id] = local_betweenness_contrib_int1;
                  if (!has_observer)
                  {
                    redundant.Add(p_edge_id);
                  }
                }
              }
            }
          }
          num_of_paths = list_a_paths.Count;

          // With no path found, nothing is credited.
          double factor = num_of_paths > 0 ? 1.0 / num_of_paths : 0;
          local_betweenness_contrib_nr = _AccessPoints[originGuid].Weight(weight_name, 0.0);

          // With use_weights, the pair's share is also scaled by the origin's weight for
          // weight_name.
          if (use_weights == true)
            factor *= _AccessPoints[originGuid].Weight(weight_name, 0.0);


          foreach (KeyValuePair<Guid, double> pair in selectedEdges)
          {
            Guid sel_edge_id = pair.Key;
            double value = pair.Value * factor;
            // The same scaled value is added to every observer on the interior edge.
            _Edges[sel_edge_id].Betweenness += value;
            foreach (Tuple<double, Guid> tuple in _Edges[sel_edge_id].SortedObservers)
            {
              _AccessPoints[tuple.Item2].Betweenness += value;
            }
          }

          // first > 0 means some path stayed on a single edge. Observers strictly between rx and
          // ry get first, and those beyond either end get that side's end-edge weight. The
          // positional tests run before the identity tests, so the order of this chain decides
          // which share a point receives.
          if (first > 0)
          {
            // Here the destination lies above the origin on the edge, so the below-rx side uses
            // firstmid and the above-ry side uses lastmid.
            if (ry > rx)
            {
              foreach (Tuple<double, Guid> tuple in _Edges[firstEdgeGuid].SortedObservers)
              {
                Guid ap_id2 = tuple.Item2;
                double relative_pos = tuple.Item1;
                if (relative_pos > rx && relative_pos < ry)
                {
                  _AccessPoints[ap_id2].Betweenness += factor * first;
                }
                else if (firstmid > 0 && relative_pos < rx)
                {
                  _AccessPoints[ap_id2].Betweenness += factor * firstmid;
                }
                else if (lastmid > 0 && relative_pos > ry)
                {
                  _AccessPoints[ap_id2].Betweenness += factor * lastmid;
                }
                else if (ap_id2 == originGuid)
                {
                  _AccessPoints[ap_id2].Betweenness += factor * (firstmid + first);
                }
                else if (ap_id2 == destinationAccessPointID)
                {
                  _AccessPoints[ap_id2].Betweenness += factor * (lastmid + first);
                }
                else if (Math.Abs(rx - relative_pos) < 1e-5)
                {
                  _AccessPoints[ap_id2].Betweenness += factor * (firstmid + first);
                }
                else if (Math.Abs(ry - relative_pos) < 1e-5)
                {
                  _AccessPoints[ap_id2].Betweenness += factor * (lastmid + first);
                }
                else
                {

                }
              }
            }
            else
            {
              // Here ry is at or below rx, so the sides flip: above rx uses middle and below ry
              // uses last. The closeness tests use Tolerance rather than 1e-5.
              foreach (Tuple<double, Guid> tuple in _Edges[firstEdgeGuid].SortedObservers)
              {
                Guid ap_id2 = tuple.Item2;
                double relative_pos = tuple.Item1;
                if (relative_pos < rx && relative_pos > ry)
                {
                  _AccessPoints[ap_id2].Betweenness += factor * first;
                }
                else if (middle > 0 && relative_pos > rx)
                {
                  _AccessPoints[ap_id2].Betweenness += factor * middle;
                }
                else if (last > 0 && relative_pos < ry)
                {
                  _AccessPoints[ap_id2].Betweenness += factor * last;
                }
                else if (ap_id2 == originGuid)
                {
                  _AccessPoints[ap_id2].Betweenness += factor * (middle + first);
                }
                else if (ap_id2 == destinationAccessPointID)
                {
                  _AccessPoints[ap_id2].Betweenness += factor * (last + first);
                }
                else if (Math.Abs(rx - relative_pos) < Tolerance)
                {
                  _AccessPoints[ap_id2].Betweenness += factor * (middle + first);
                }
                else if (Math.Abs(ry - relative_pos) < Tolerance)
                {
                  _AccessPoints[ap_id2].Betweenness += factor * (last + first);
                }
                else
                {

                }
              }
            }
          }
          else
          {
            // No path stayed on one edge, so the first edge's observers are split by which side of
            // rx they are on.
            if (firstmid > 0 || middle > 0)
            {
              foreach (Tuple<double, Guid> tuple in _Edges[firstEdgeGuid].SortedObservers)
              {
                Guid ap_id2 = tuple.Item2;
                double relative_pos = tuple.Item1;
                if (firstmid > 0 && relative_pos < rx)
                {
                  _AccessPoints[ap_id2].Betweenness += factor * firstmid;
                }
                else if (middle > 0 && relative_pos > rx)
                {
                  _AccessPoints[ap_id2].Betweenness += factor * middle;
                }
                else if (ap_id2 == originGuid)
                {
                  _AccessPoints[ap_id2].Betweenness += factor * (middle + firstmid);
                }
                else if (Math.Abs(rx - relative_pos) < Tolerance)
                {

                  _AccessPoints[ap_id2].Betweenness += factor * (middle + firstmid);

                }
                else
                {

                }
              }
            }
            // The last edge's observers are split by which side of ry they are on.
            if (lastmid > 0 || last > 0)
            {
              foreach (Tuple<double, Guid> tuple in _Edges[lastEdgeGuid].SortedObservers)
              {
                Guid ap_id2 = tuple.Item2;
                double relative_pos = tuple.Item1;
                if (last > 0 && relative_pos < ry)
                {
                  _AccessPoints[ap_id2].Betweenness += factor * last;
                }
                else if (lastmid > 0 && relative_pos > ry)
                {
                  _AccessPoints[ap_id2].Betweenness += factor * lastmid;
                }
                else if (destinationAccessPointID == ap_id2)
                {
                  _AccessPoints[ap_id2].Betweenness += factor * (last + lastmid);
                }
                else if (Math.Abs(ry - relative_pos) < Tolerance)
                {

                  _AccessPoints[ap_id2].Betweenness += factor * (last + lastmid);

                }
                else
                {

                }
              }
            }
          }

          // The end edges receive the pair's total path weight times factor. When both ends share
          // one edge, it is credited only once.
          if (firstEdgeGuid == lastEdgeGuid)
          {
            _Edges[firstEdgeGuid].Betweenness += local_betweenness_contrib_int2 * factor;
          }
          else
          {
            _Edges[firstEdgeGuid].Betweenness += local_betweenness_contrib_int2 * factor;
            _Edges[lastEdgeGuid].Betweenness += local_betweenness_contrib_int2 * factor;
          }
        }
        listVizPaths.Add(AccessPoints[originGuid].RedundandPathCount);
      }
      if (m == 1) Rhino.UI.StatusBar.HideProgressMeter();
      // When observers exist, each touched edge that has an observer with a betweenness takes the
      // average of those observers' values. Then each observer sitting at a node takes the largest
      // betweenness among its node's edges, or 0 if none has one.
      if (has_observer)
      {
        bool isedgeobserverbuild = false;
        List<double> ap_required_values = new List<double>();
        foreach (Guid current_guid in list_of_touched_edges)
        {
          isedgeobserverbuild = false;
          ap_required_values.Clear();
          if (_Edges[current_guid].SortedObservers.Count > 0)
          {
            foreach (Tuple<double, Guid> o in _Edges[current_guid].SortedObservers)
            {
              AccessPoint ap = _AccessPoints[o.Item2];
              if (ap.HasBetweenness)
              {
                isedgeobserverbuild = true;
                ap_required_values.Add(ap.Betweenness);
              }
            }
            if (isedgeobserverbuild)
            {
              _Edges[current_guid].Betweenness = ap_required_values.Average();
            }
          }
        }
        double largest;
        AccessPoint ap_on_node;
        foreach (Guid observer_id in _Observers)
        {
          ap_on_node = _AccessPoints[observer_id];
          if (ap_on_node.AtNode)
          {
            // get the node first
            int graph_node;
            // An observer at a node is placed at its edge's StartNode when its distance along the
            // edge is below Tolerance, and at the EndNode otherwise.
            if (ap_on_node.NetworkDistanceAlongEdge < Tolerance)
            {
              graph_node = _Edges[ap_on_node.Edge].StartNode;
            }
            else
            {
              graph_node = _Edges[ap_on_node.Edge].EndNode;
            }
            largest = 0;
            foreach (Guid current_edge_id in _Nodes[graph_node].Edges)
            {
              if (_Edges[current_edge_id].HasBetweenness)
              {
                if (_Edges[current_edge_id].Betweenness > largest)
                  largest = _Edges[current_edge_id].Betweenness;
              }
            }
            ap_on_node.Betweenness = largest;
          }
        }
      }

      // The statistics combine observer values, touched edges and redundant edges. An edge present
      // in both sets contributes twice.
      List<double> listBuildStats = new List<double>();
      foreach (Guid observer in _Observers)
      {
        AccessPoint access_point_observer = _AccessPoints[observer];
        if (access_point_observer.HasBetweenness) listBuildStats.Add(access_point_observer.Betweenness);
      }
      foreach (Guid edge in list_of_touched_edges)
      {
        listBuildStats.Add(_Edges[edge].Betweenness);
      }
      foreach (Guid edge in redundant)
      {
        listBuildStats.Add(_Edges[edge].Betweenness);
      }
      // sort
      listBuildStats.Sort();

      // The redundancy count is cleared with the betweenness and is not refilled here.
      MELDETRAIndexStatistics.Remove((int)MELDETRAIndices.Betweenness);
      MELDETRAIndexStatistics.Remove((int)MELDETRAIndices.RedundancyCount);
      // The betweenness entry, gradient and VisualizationIndex are set only when at least one
      // value was collected.
      if (listBuildStats.Count > 0)
      {
        Statistics b = new Statistics();
        b.Min = listBuildStats.First();
        b.Max = listBuildStats.Last();
        b.Average = listBuildStats.Average();
        b.StandardDeviation = b.buildSampleStandardDeviation(listBuildStats.ToArray(), b.Average);
        MELDETRAIndexStatistics[(int)MELDETRAIndices.Betweenness] = b;
        VisualizationIndex = (int)MELDETRAIndices.Betweenness;
        VisualizationGradient = new ColorGradient(NetworkAnalyst.net.VisualizationColorSchemeIndex, b.Min, b.Max);
      }


      // The per-origin path counts are summarised separately under the Paths entry.
      if (listVizPaths.Count > 0)
      {
        listVizPaths.Sort();

        Statistics pathStat = new Statistics();
        pathStat.Min = listVizPaths.First();
        pathStat.Max = listVizPaths.Last();
        pathStat.Average = listVizPaths.Average();
        pathStat.StandardDeviation = pathStat.buildSampleStandardDeviation(listVizPaths.ToArray(), pathStat.Average);
        MELDETRAIndexStatistics[(int)MELDETRAIndices.Paths] = pathStat;

      }

      // The dirty flag is cleared even when no statistics could be built.
      IsBetweennessDirty = false;
      return;

    }

    
  }
}
