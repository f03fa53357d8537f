/*
 * Keeps the network model of a Rhino document. Curves become NetworkEdge entries keyed by object
 * id, and points become AccessPoint entries that carry roles (origin, destination, observer), plus
 * numeric weights, flags and keys read from their attributes. The mutating methods edit these
 * dictionaries and raise dirty flags for the network, connections, adjacency, centrality,
 * redundancy and betweenness; AddCurves and AddAccessPoints are the ones that call
 * BuildEdgeTopology and BuildAccessConnections. WeightPointMembers and WeightEdgeMembers map each
 * weight name to the ids that carry it, alongside _WeightNames. BuildActiveWeightGradient turns
 * the active weight into statistics and colours, patronage and clustering read the neighbour and
 * partial-probability tables of the points, and CleanNetwork (also run by Dispose) empties
 * everything.
 */
using Rhino;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using LANMEREN;
using System.Xml.Linq;
using LANMEREN.Core.Utilities.Visualization;
using LANMEREN.Core;
using LANMEREN.Commands.Interfaces;

namespace LANMEREN
{
    #region Network (0.1.7)

    public partial class Network : IDisposable
    {
        #region Construct Network-Class

        /// <summary>
        /// Dynamic container of the access points
        /// </summary>
        private Dictionary<Guid, NetworkEdge> _Edges;
        /// <summary>
        /// Access points keyed by the Rhino object id of their point; the role sets and
        /// WeightPointMembers hold ids that removal and gradient code index here without checking,
        /// so every such id is expected to be a key.
        /// </summary>
        private Dictionary<Guid, AccessPoint> _AccessPoints;

        /// <summary>
        /// Shorthand lists of access point ids that are origins, destinations, and observers
        /// </summary>
        private HashSet<Guid> _Origins;
        /// <summary>
        /// Each role set mirrors the IsOrigin, IsDestination and IsObserver flags of the access
        /// points, and the add and remove methods change the set and the flag together.
        /// </summary>
        private HashSet<Guid> _Destinations;
        private HashSet<Guid> _Observers;
      

        /// <summary>
        /// Dynamic container of the points and its index as a string
        /// </summary>
        private Dictionary<int, NetworkNode> _Nodes;
        /// <summary>
        /// Looks up a node index in _Nodes by a string key; it is cleared together with _Nodes and
        /// the spatial index in CleanNetwork.
        /// </summary>
        private Dictionary<string, int> _NodeAddress;

        /// <summary>
        /// Dynamic container of the node ids that are present in the spatial index.
        /// this can be filtered later
        /// </summary>
        private RTree _NodesSpatialIndex;

        /// <summary>
        /// Public list of node indices, emptied by CleanNetwork together with the spatial index.
        /// </summary>
        public List<int> NodesAroundAccessPoint;

        /// <summary>
        /// Boundaries of the index edge
        /// </summary>
        private List<Rectangle3d> _SpatialIndexBoundary;

        // STATISTICS
        private List<double> _EdgeLengths;
        private double _EdgeLength;

        /// <summary>
        /// Weight container, for string identifiers
        /// </summary>
        private HashSet<string> _WeightNames;
        /// <summary>
        /// Maps a weight name to the access point ids that carry it; a name leaves _WeightNames
        /// only when its set here is empty and WeightEdgeMembers has no entry for it.
        /// </summary>
        public Dictionary<string, HashSet<System.Guid>> WeightPointMembers;
        /// <summary>
        /// Same mapping for network edges, filled by UpdateEdgeWeight and emptied by RemoveWeight.
        /// </summary>
        public Dictionary<string, HashSet<System.Guid>> WeightEdgeMembers;
        private HashSet<string> _CurveNumbericAttributeNames;
        /// <summary>
        /// Gathers every name parsed from access points, flags and keys included; the remove
        /// methods and CleanNetwork leave it as it is.
        /// </summary>
        private HashSet<string> _AllKeys;


        #endregion


        #region Network Analysis and Simulation


        // active weight gradient reference
        public Statistics ActiveWeightStatistics;

        // visualization color gradient
        public ColorGradient ActiveGradient;
        /// <summary>
        /// Name of the weight currently coloured; the empty string means none, and the removal code
        /// resets it to empty once the name disappears from WeightNames.
        /// </summary>
        public string ActiveWeightName = "";
        public ColorGradient VisualizationGradient;
        /// <summary>
        /// _IsNetworkDirty starts true, so the first use finds the topology stale; the connection
        /// and adjacency flags start false and are raised as edges or access points are added.
        /// </summary>
        private bool _IsNetworkDirty = true, _IsConnectionDirty = false, _IsAdjacencyDirty = false;

        public double AdjacencyRadius = 0;
        /// <summary>
        /// Analysis results are invalidated by raising these flags, never recomputed in this file;
        /// CentralityWeight names the weight whose changes must raise them.
        /// </summary>
        public bool IsCentralityDirty = true, IsRedundancyDirty = true, IsBetweennessDirty = true;
        public string CentralityWeight = "";
        /// <summary>
        /// Scheme index handed to ColorGradient each time the active weight statistics are rebuilt.
        /// </summary>
        public int VisualizationColorSchemeIndex = 8;
        public int VisualizationIndex = (int)MELDETRAIndices.Reach;


        #endregion



        #region attribute definitions
        /// <summary>
        /// Maps an index to the user-dictionary key of a result: 0 reach, 1 gravity, 2
        /// straightness, 3 betweenness, 4 redundancy index, 5 redundancy count, and -1 the
        /// saved-edge key.
        /// </summary>
        public Dictionary<int, string> MELDETRAAttributeNames;
        public Dictionary<int, Statistics> MELDETRAIndexStatistics = new Dictionary<int, Statistics>();
        /// <summary>
        /// key_name_edge is the user-dictionary key on a point object whose value AddAccessPoints
        /// reads as the Guid of a saved edge.
        /// </summary>
        public string key_name_edge = "_edge", key_name_reach = "_reach", key_name_gravity = "_gravity";
        public string key_name_straightness = "_straightness", key_name_betweenness = "_betweenness";
        public string key_name_redundancy_idnex = "_redundancy_index", key_name_redundancy_count = "_redundancy_count";
        #endregion

        // OPEN VARIABLES //
        public bool IsGraph3d = false;
        private bool disposed = false;
        private bool _Debug = true;
        public double Tolerance = 1E-4;

        /// <summary>
        /// Creates every collection up front, so the other methods never meet a null container;
        /// ActiveWeightStatistics and ActiveGradient are left unset. "Count" is seeded as a weight
        /// and key name, and MELDETRAAttributeNames gets its fixed indices.
        /// </summary>
        public Network ()
        {
            _Edges = new Dictionary <Guid, NetworkEdge>();
            _AccessPoints = new Dictionary<Guid, AccessPoint>();

            _Origins = new HashSet<Guid>();
            _Destinations = new HashSet<Guid>();
            _Observers = new HashSet<Guid>();

            _Nodes = new Dictionary <int, NetworkNode>();
            _NodeAddress = new Dictionary <string, int>();

            _NodesSpatialIndex = new RTree();
            NodesAroundAccessPoint = new List <int>();

            _SpatialIndexBoundary = new List <Rectangle3d>();

            _EdgeLengths = new List<double>();
            _WeightNames = new HashSet<string>();
            WeightEdgeMembers= new Dictionary<string, HashSet<Guid>>();
            WeightPointMembers = new Dictionary<string, HashSet<Guid>>();

            _AllKeys = new HashSet<string>();
            MELDETRAAttributeNames = new Dictionary<int, string>();
            // "Count" is never stored on a point: SumWeightsBySegment and the patronage code treat
            // it as one per point.
            _WeightNames.Add("Count");
            _AllKeys.Add("Count");
            MELDETRAAttributeNames[0] = key_name_reach;
            MELDETRAAttributeNames[1] = key_name_gravity;
            MELDETRAAttributeNames[2] = key_name_straightness;
            MELDETRAAttributeNames[3] = key_name_betweenness;
            MELDETRAAttributeNames[5] = key_name_redundancy_count;
            MELDETRAAttributeNames[4] = key_name_redundancy_idnex;
            MELDETRAAttributeNames[-1] = key_name_edge;

        }

       // GEOMETRY CONSTRUCTION //
        public void AddCurves(RhinoDoc doc, Rhino.DocObjects.ObjRef[] curve_refs, Dictionary<Guid,Dictionary<string,double>> weights, bool clear = false
            ,bool build_topology = false, string weight = "Lenght", double default_value = 1.0, bool fallback_toLength = true)
        {
            // A curve is accepted only if it is open and at least the model tolerance long; a
            // curve id already in _Edges is skipped and its edge kept. Topology is rebuilt only
            // when build_topology is set and this call really added an edge.
            var ignored_curves = new HashSet<Guid>();
            // clear network elements

            bool added_edge = false;
            // With clear set, access points, roles and weights are dropped too, not only the
            // edges.
            if (clear) CleanNetwork();


            // build a curve edge, that stores a pointer to the curve geometry with additional attributes
            double rh_tol = doc.ModelAbsoluteTolerance;
            
            foreach(var c_o in curve_refs)
            {
                
                var curveId = c_o.ObjectId;
                // Curves shorter than the document's absolute tolerance are counted as ignored and
                // reported after the loop, e.g. a curve 0.0001 long in a model with tolerance
                // 0.001.
                if (c_o.Curve().GetLength() < rh_tol)
                {
                    ignored_curves.Add(curveId);
                    continue;
                }
                
                // Closed curves are ignored as well, so a loop never becomes an edge.
                if (c_o.Curve().IsClosed)
                {
                    ignored_curves.Add(curveId);
                    continue;
                }

                // Duplicates are skipped silently and not counted as ignored, so adding the same
                // selection twice keeps the first edges and their weights.
                if (_Edges.ContainsKey(curveId)) continue;

                added_edge = true;
                // weights must hold an entry for every accepted curve id: the indexer throws
                // KeyNotFoundException otherwise.
                _Edges[curveId] = new NetworkEdge(c_o, weights[curveId], weight, default_value, fallback_toLength);
                // A new edge can change nodes, connections, adjacency and every analysis, so all
                // six flags are raised.
                IsNetworkDirty = true;
                IsConnectionDirty = true;
                IsAdjacencyDirty = true;
                IsCentralityDirty = true;
                IsRedundancyDirty = true;
                IsBetweennessDirty = true;
            }

            
            // The & evaluates both sides; the rebuild runs only when build_topology is set and at
            // least one edge was added.
            if (added_edge & build_topology)
            {
                var changed_nodes = new List<Guid>();
                // Edges must have their topology before access points can be attached to them, so
                // this comes before BuildAccessConnections.
                BuildEdgeTopology();
                

                // An empty change list, an infinite maximum and a zero minimum distance are passed
                // here.
                BuildAccessConnections(ref changed_nodes, double.PositiveInfinity, 0);
            }

            // report ignored curve ids
            if (ignored_curves.Count > 0)
            {
                // Only the count is reported; the ids gathered in ignored_curves are not printed.
                RhinoApp.WriteLine("@AddCurves: There are {0} curves, which are ignored", ignored_curves.Count);
            }
          

            return;
        }

        /// <summary>
        /// With safe false the guid must be a key of Edges, or the indexer throws. The edge's
        /// access keys are appended to removed_access_points for the caller, while the points
        /// themselves stay in _AccessPoints and the role sets.
        /// </summary>
        public void RemoveEdge(Guid guid, ref List<Guid> removed_access_points, bool safe = false)
        {

            if (safe)
                if (!_Edges.ContainsKey(guid)) return;

            removed_access_points.AddRange(_Edges[guid].AccessKeys);
            Edges.Remove(guid);
            IsNetworkDirty = true;
            // The count covers the whole list, including ids the caller put in before, so a
            // non-empty list passed in also marks connections dirty.
            if (removed_access_points.Count > 0)
            {
                IsConnectionDirty = true;
            }
            IsAdjacencyDirty = true;
            
            IsBetweennessDirty = true;
            IsRedundancyDirty = true;
            IsCentralityDirty = true;
        }

        public bool HasEdge(Guid guid)
        {
            if (Edges.ContainsKey(guid)) return true;
            else return false;
        }

        /// <summary>
        /// Swaps the curve of an existing edge (guid must be a key) and hands its access keys back
        /// to the caller, because their positions along the old curve no longer hold; every dirty
        /// flag is raised.
        /// </summary>
        public void UpdateEdgeGeometry(Guid guid,Curve curve, ref List<Guid> changed_points)
        {
            Edges[guid].Curve = curve;
            changed_points.AddRange(Edges[guid].AccessKeys);
            IsNetworkDirty = true;
            IsConnectionDirty = true;
            IsAdjacencyDirty = true;
            IsCentralityDirty = true;
            IsBetweennessDirty = true;
            IsRedundancyDirty = true;
        }

        /* Management of access points in the active network */
        // function to add an MELDETRA access point to the network

        public void AddAccessPoints(RhinoDoc doc, Rhino.DocObjects.ObjRef[] points_refs, bool allow_connection_solving = true
            , bool allow_weights = false, bool allow_saved_edge = false, bool rebuild = false, bool rebuild_weights = false, bool is_origins = false, bool is_destinations = false, bool is_observers = false
            , double max_distance = double.PositiveInfinity, double min_distance = 0)
        {

            // keep track if a new point has been added, to maintain the spatial access index
            bool new_point = false;
            // changed_adjacency is raised only by a new origin or destination role, so a call that
            // only adds observers never marks adjacency dirty.
            bool changed_adjacency = false;
            bool changed_access_point = false;
            // Set when a point held no role before this call; it forces the reconnection pass at
            // the end.
            bool has_unregistered_point = false;

            var changed_points = new List<Guid>();

            foreach (var p_o in points_refs)
            {
                bool is_new_adjacency_point = false;
                bool is_known_point = false;

                var new_access_point = default(AccessPoint);
                var point_guid = p_o.ObjectId;
                // Every point of the call is queued for reconnection, whether or not it changed.
                changed_points.Add(point_guid);

                // build a new point
                if (!_AccessPoints.ContainsKey(p_o.ObjectId) | rebuild)
                {
                    // Reached for an unknown point, or for any point when rebuild is set (the |
                    // evaluates both sides). new_point is never reset inside the loop, so once one
                    // point sets it, the weight and saved-edge branches also run for every later
                    // point of this call.
                    new_access_point = new AccessPoint(doc, p_o);
                    // A rebuilt point keeps the roles that the role sets still hold for it.
                    new_access_point.IsOrigin = _Origins.Contains(point_guid);
                    new_access_point.IsDestination = _Destinations.Contains(point_guid);
                    new_access_point.IsObserver = _Observers.Contains(point_guid);
                    _AccessPoints[point_guid] = new_access_point;
                    new_point = true;
                    new_access_point.MinDistance = min_distance;
                }
                else
                {
                    // A known point counts as new while it is still unconnected. A changed
                    // min_distance is stored on it, but the flag rises only if the point is
                    // unconnected.
                    new_access_point = _AccessPoints[point_guid];
                    if (!new_access_point.IsConnected) new_point = true;
                    if (new_access_point.MinDistance != min_distance)
                    {
                        new_access_point.MinDistance = min_distance;
                        if (!new_access_point.IsConnected) new_point = true;
                    }
                }

                // parse additional attributes
                if (allow_weights && (new_point | rebuild_weights))
                {
                    // Runs only with allow_weights, and only for a new point or when
                    // rebuild_weights asks. Each parsed name goes into _WeightNames, its
                    // membership set and _AllKeys, and a hit on the active weight schedules a
                    // gradient rebuild after the loop.
                    List<String> debug_names;

                    // scalar weight
                    if (new_access_point.ParseWeights(out debug_names))
                    {

                        foreach (var n in debug_names)
                        {
                            _WeightNames.Add(n);
                            if (!WeightPointMembers.ContainsKey(n)) WeightPointMembers[n] = new HashSet<Guid>();
                            WeightPointMembers[n].Add(point_guid);
                            if (n == ActiveWeightName) changed_access_point = true;
                            _AllKeys.Add(n);
                        }


                    }
                    // string flag
                    new_access_point.ParseFlags(out debug_names);
                    // Flag and key names go only into _AllKeys; they are not weights and get no
                    // membership set.
                    foreach (var n in debug_names)
                    {

                        _AllKeys.Add(n);
                    }

                    new_access_point.ParseKeys(out debug_names);
                    foreach (var n in debug_names)
                    {

                        _AllKeys.Add(n);
                    }
                }

                if (allow_saved_edge && (new_point | rebuild))
                {
                    
                    // The saved edge comes from the point object's user dictionary under
                    // key_name_edge. Its value must parse as a Guid and name an object still in
                    // the document; otherwise SavedEdge is left as it was.
                    if(p_o.Object().Attributes.UserDictionary.ContainsKey(key_name_edge))
                    {
                       
                        var edgeGUID = p_o.Object().Attributes.UserDictionary[key_name_edge];
                        Guid saved_edge;
                        if (Guid.TryParse(edgeGUID.ToString(), out saved_edge))
                        {
                            var saved_edge_object = doc.Objects.Find(saved_edge);
                            if(saved_edge_object != null)
                            {
                                new_access_point.SavedEdge = saved_edge;
                            }
                        }
                    }
                }
                
                

                // add/rem origins/destinations/observers
                if(is_origins)
                {
                    // For each requested role, a point that already holds it counts as known;
                    // otherwise the role is set on both the point and the set and counts as a new
                    // role. Without the request, holding the role still marks the point as known.
                    if(_Origins.Contains(p_o.ObjectId))
                    {
                        is_known_point = true;
                    }
                    else
                    {
                        new_access_point.IsOrigin = true;
                        _Origins.Add(p_o.ObjectId);
                        is_new_adjacency_point = true;
                        changed_adjacency = true;
                    }
                }
                else
                {
                    if (_Origins.Contains(p_o.ObjectId)) is_known_point = true;
                }
                if(is_destinations)
                {
                    if (_Destinations.Contains(p_o.ObjectId))
                    {
                        is_known_point = true;
                    }
                    else
                    {
                        new_access_point.IsDestination = true;
                        _Destinations.Add(p_o.ObjectId);
                        is_new_adjacency_point = true;
                        changed_adjacency = true;
                    }
                }
                else
                {
                    if (_Destinations.Contains(p_o.ObjectId)) is_known_point = true;
                }
                if (is_observers)
                {
                    if (_Observers.Contains(p_o.ObjectId))
                    {
                        is_known_point = true;
                    }
                    else
                    {
                        // A new observer role sets is_new_adjacency_point but not
                        // changed_adjacency, so the adjacency flag stays untouched for observers.
                        new_access_point.IsObserver = true;
                        _Observers.Add(p_o.ObjectId);
                        is_new_adjacency_point = true;
                    }
                }
                else
                {
                    if (_Observers.Contains(p_o.ObjectId)) is_known_point = true;
                }
                if (!is_known_point && !is_new_adjacency_point)
                {
                    // A point with no role at all is only reported; it stays in _AccessPoints.
                    RhinoApp.WriteLine(" Access Points needs to be part of at least one Observers, Destinations or Observers. ");
                }



                // update the kinds on the edge of an already registered point
                if (is_known_point & is_new_adjacency_point) {
                    // Only a point that already had a role and gains one here has its edge record
                    // updated in place. With no edges the rest of the loop body is skipped; such a
                    // point is known, so has_unregistered_point would not change anyway.
                    if (_Edges.Count == 0) {
                        // The network has no graph yet, but is cleared with all information
                        continue;
                    }

                    // Any exception is swallowed, for example when the point's Edge is not a key
                    // of _Edges. The point then holds its new role in the sets and on itself, but
                    // not on an edge.
                    try
                    {
                        _Edges[new_access_point.Edge].ModifyAccess(point_guid, new_access_point.IsOrigin, new_access_point.IsDestination, new_access_point.IsObserver);
                    }
                    catch
                    {
                    }
                }

                // A point entering with its first role counts as unregistered and forces the
                // reconnection below.
                if (!is_known_point) has_unregistered_point = true;
            }

            // update gradient
            if (changed_access_point) BuildActiveWeightGradient(ActiveWeightName, true, true, true, false);
            // After the loop, an unconnected or rebuilt point marks connections dirty and a new
            // origin or destination marks adjacency dirty; either one invalidates all analyses.
            if (new_point) IsConnectionDirty = true;
            
            if (changed_adjacency) IsAdjacencyDirty = true;

            if (new_point | changed_adjacency)
            {
                SetCalculationsDirty();
            }

            // All points of the call, not only the changed ones, are handed to
            // BuildAccessConnections with the given distance range.
            if (has_unregistered_point | new_point) BuildAccessConnections(ref changed_points, max_distance, min_distance);

            return;
        }




        /// <summary>
        /// A destination that also has another role only loses the destination role, here and on
        /// its edge; one with no other role is deleted from the network with its weight
        /// memberships. Ids not in _Destinations are skipped, allow_adjacency_solving is not read,
        /// and the gradient is rebuilt only with allow_weight_solving when a deleted point carried
        /// the active weight.
        /// </summary>
        public void RemoveDestinations(HashSet<Guid> destinations, bool allow_adjacency_solving = true,
             bool allow_weight_solving = true)
        {
            bool had_gravity = false;
            var id = new Guid();
            // Iterating a copy lets the caller pass _Destinations itself, which this loop shrinks.
            foreach (var item in destinations.ToArray())
            {
                if (_Destinations.Contains(item))
                {
                    // remove from access point
                    // if also not observer or origin

                    if (_AccessPoints[item].IsOrigin || _AccessPoints[item].IsObserver)
                    {
                        _AccessPoints[item].IsDestination = false;
                        id = _AccessPoints[item].Edge;
                        SetCalculationsDirty();
                        // The edge is touched only for a connected point, and adjacency turns
                        // dirty when the edge reports that it removed the destination.
                        if (_AccessPoints[item].IsConnected && _Edges[id].RemoveDestination(item))
                        {
                            IsAdjacencyDirty = true;
                        }
                    }
                    else
                    {
                        // Each weight name of the point must have a membership set, since
                        // WeightPointMembers is indexed without a check; a name is dropped once no
                        // point and no edge carries it.
                        foreach (var weight in _AccessPoints[item].Weights.Keys)
                        {
                            if(weight == ActiveWeightName) had_gravity = true;
                            WeightPointMembers[weight].Remove(item);
                            if(WeightPointMembers[weight].Count == 0 && !WeightEdgeMembers.ContainsKey(weight))
                                _WeightNames.Remove(weight);

                        }
                        // Connection state and edge id are read before the point is removed,
                        // because the dictionary lookup no longer works afterwards.
                        var is_connected = _AccessPoints[item].IsConnected;
                        id = _AccessPoints[item].Edge;
                        _AccessPoints.Remove(item);
                        
                        if (is_connected) _Edges[id].RemoveAccess(item);
                        IsAdjacencyDirty = true;
                        SetCalculationsDirty();
                    }
                    // The role set is updated in both branches.
                    _Destinations.Remove(item);
                }
            }

            if(allow_weight_solving & had_gravity)
            {
                BuildActiveWeightGradient(ActiveWeightName, true, true, true, false);
            }

            
        }

        /// <summary>
        /// Mirrors RemoveDestinations for the origin role: a point that is also a destination or
        /// observer stays and only leaves its edge's origin list. allow_adjacency_solving is not
        /// read here either.
        /// </summary>
        public void RemoveOrigins(HashSet<Guid> origins, bool allow_adjacency_solving = false,
             bool allow_weight_solving = true)
        {
            var id = new Guid();
            bool had_gravity = false;
            foreach (var item in origins.ToArray())
            {
                if (_Origins.Contains(item))
                {
    
                    // remove from access point
                    // if also not observer or destination

                    if (_AccessPoints[item].IsDestination || _AccessPoints[item].IsObserver)
                    {
                        _AccessPoints[item].IsOrigin = false;
                        id = _AccessPoints[item].Edge;
                        SetCalculationsDirty();
                        if (_AccessPoints[item].IsConnected && _Edges[id].RemoveOrigin(item))
                        {
                            IsAdjacencyDirty = true;
                            
                        }       
                    }
                    else
                    {
                        foreach(var weight in _AccessPoints[item].Weights.Keys)
                        {
                            if (weight == ActiveWeightName) had_gravity = true;
                            WeightPointMembers[weight].Remove(item);
                            if (WeightPointMembers[weight].Count == 0 && !WeightEdgeMembers.ContainsKey(weight))
                                _WeightNames.Remove(weight);

                        }
                        var is_connected = _AccessPoints[item].IsConnected;
                        id = _AccessPoints[item].Edge;
                        _AccessPoints.Remove(item);
                        if (is_connected) Edges[id].RemoveAccess(item);
                        IsAdjacencyDirty = true;
                        SetCalculationsDirty();
                    }
                    _Origins.Remove(item);
                }
            }

            if(allow_weight_solving & had_gravity)
            {
                BuildActiveWeightGradient(ActiveWeightName, true, true, true, false);
            }
        }

        /// <summary>
        /// Removing an observer never touches IsAdjacencyDirty or IsCentralityDirty. A deleted
        /// point always marks betweenness and redundancy dirty; a point that keeps other roles does
        /// so only when its edge dropped it and it had betweenness results.
        /// </summary>
        public void RemoveObserver(HashSet<Guid> observers, bool allow_weight_solving = true)
        {
            var id = new Guid();
            bool had_closeness = false;
          
            foreach (var item in observers.ToArray())
            {
                if (_Observers.Contains(item))
                {
                    // remove from access point
                    // if also not origin or destination

                    if (_AccessPoints[item].IsOrigin || _AccessPoints[item].IsDestination)
                    {
                        _AccessPoints[item].IsObserver = false;
                        id = _AccessPoints[item].Edge;
                        if (_AccessPoints[item].IsConnected && _Edges[id].RemoveObserver(item))
                        {
                            if (_AccessPoints[item].HasBetweenness)
                            {
                                IsBetweennessDirty = true;
                                IsRedundancyDirty = true;
                            }
                        }

                    }
                    else
                    {
                        foreach (var weight in _AccessPoints[item].Weights.Keys)
                        {
                            if (weight == ActiveWeightName) had_closeness = true;
                            WeightPointMembers[weight].Remove(item);
                            if (WeightPointMembers[weight].Count == 0 && !WeightEdgeMembers.ContainsKey(weight))
                                _WeightNames.Remove(weight);

                        }
                        var is_connected = _AccessPoints[item].IsConnected;
                        id = _AccessPoints[item].Edge;
                        _AccessPoints.Remove(item);
                        if (is_connected) Edges[id].RemoveAccess(item);
                        IsBetweennessDirty = true;
                        IsRedundancyDirty = true;
                    }

                    _Observers.Remove(item);
                }
            }

            if (allow_weight_solving & had_closeness)
            {
                BuildActiveWeightGradient(ActiveWeightName, true, true, true, false);
            }
        }

        /// <summary>
        /// Deletes a point whatever its roles; an unknown id does nothing. Unlike the role-specific
        /// removers, it resets or rebuilds the active weight for each weight the point carried.
        /// </summary>
        public void RemoveAccessPoint(Guid point_id)
        {
            if (_AccessPoints.ContainsKey(point_id))
            {
                var point = _AccessPoints[point_id];
                // An Edge of Guid.Empty skips the edge update below.
                Guid edge_id = _AccessPoints[point_id].Edge;
                if (point.IsOrigin)
                {

                    _Origins.Remove(point_id);
                    IsAdjacencyDirty = true;
                    SetCalculationsDirty();
                }
                if (point.IsDestination)
                {
                    _Destinations.Remove(point_id);
                    IsAdjacencyDirty = true;
                    SetCalculationsDirty();
                }
                if (point.IsObserver)
                {
                    _Observers.Remove(point_id);
                    if (point.HasBetweenness)
                    {
                        IsBetweennessDirty = true;
                        IsRedundancyDirty = true;
                    }
                }

                foreach(var weight in _AccessPoints[point_id].Weights.Keys)
                {
                    WeightPointMembers[weight].Remove(point_id);
                    if (WeightPointMembers[weight].Count == 0 && !WeightEdgeMembers.ContainsKey(weight))
                    {
                        _WeightNames.Remove(weight);
                    }
                    // The gradient is rebuilt after the point left WeightPointMembers, so its
                    // value is already out of the statistics; e.g. weights 2, 5 and 9 with the 9
                    // removed give a range of 2 to 5.
                    if (ActiveWeightName == weight)
                    {
                        if (!_WeightNames.Contains(weight))
                        {
                            ActiveWeightName = "";
                        }
                        else
                        {
                            BuildActiveWeightGradient(weight, true, true, true, false);
                        }
                    }
                }
                
                _AccessPoints.Remove(point_id);

                // The edge may already be gone through RemoveEdge, so its presence is checked
                // before RemoveAccess.
                if (edge_id!= Guid.Empty)
                {
                    if(Edges.ContainsKey( edge_id ))
                    {
                        Edges[edge_id].RemoveAccess(point_id);
                    }
                }
            }
        }

        public bool HasAccess(Guid point_id)
        {
            if (_AccessPoints.ContainsKey(point_id)) return true; else return false;
        }

        /// <summary>
        /// Forwards to the overload below; point_id must be a key of _AccessPoints.
        /// </summary>
        public void UpdateAccessPoint(Guid point_id, Point3d point)
        {
            UpdateAccessPoint(_AccessPoints[point_id], point);
        }

        /// <summary>
        /// Moves a point and drops its neighbours, centrality and connection, so no result measured
        /// at the old position survives. It raises IsConnectionDirty instead of reconnecting, and
        /// adjacency turns dirty only for an origin or destination.
        /// </summary>
        public void UpdateAccessPoint(AccessPoint access_point, Point3d point)
        {
            if (access_point.IsOrigin || access_point.IsDestination)
                IsAdjacencyDirty = true;
            access_point.CleanNeighbors();
            access_point.CleanCentrality();
            access_point.CleanConnection();
            access_point.Point = point;
            access_point.IsConnected = false;

            
            IsConnectionDirty = true;
            SetCalculationsDirty();
        }

        /* Access Function to be used in Rhino3D */
        public Dictionary<Guid, AccessPoint> AccessPoints { get { return _AccessPoints; } }
        /// <summary>
        /// These properties hand out the live collections, so changes made through them bypass the
        /// dirty flags.
        /// </summary>
        public Dictionary<Guid, NetworkEdge> Edges { get { return _Edges; } }
        public Dictionary<int, NetworkNode> Nodes { get { return _Nodes; } }
        public HashSet<Guid> Origins { get { return _Origins; } }
        public HashSet<Guid> Destinations { get { return _Destinations; } }
        public HashSet<Guid> Observers { get { return _Observers; } }
        /// <summary>
        /// The weight names in the order they were first registered; "Count" is always first.
        /// </summary>
        public List<string> WeightNames { get { return _WeightNames.ToList(); } }

        public bool IsNetworkDirty { get { return _IsNetworkDirty; } set { _IsNetworkDirty = value; } }
        public bool IsConnectionDirty { get { return _IsConnectionDirty; } set { _IsConnectionDirty = value; } }
        public bool IsAdjacencyDirty { get { return _IsAdjacencyDirty; } set { _IsAdjacencyDirty = value; } }

        /// <summary>
        /// Prints the adjacency table: for each origin, its neighbouring destinations and their
        /// network distance, nearest first.
        /// </summary>
        public void plotdAdjacencyTable()
        {
            // Every origin must be a key of _AccessPoints. Ties in distance are broken by Guid
            // order, since Tuple compares its items in turn.
            RhinoApp.WriteLine("Origin\tDestination\tDistance");
            foreach (Guid origin in _Origins)
            {
                // Tuples sort by their distance first, so the nearest neighbour comes first.
                List<Tuple<double, Guid>> neighbors = new List<Tuple<double, Guid>>();
                foreach (KeyValuePair<Guid, double> neighbor in _AccessPoints[origin].Neighbors)
                {
                    neighbors.Add(new Tuple<double, Guid>(neighbor.Value, neighbor.Key));
                }
                neighbors.Sort();
                foreach (Tuple<double, Guid> neighbor in neighbors)
                {
                    RhinoApp.WriteLine("{0}\t{1}\t{2}", origin, neighbor.Item2, neighbor.Item1);
                }
            }
        }

        /// <summary>
        /// Every key found on the access points: weights, flags and other keys, with "Count".
        /// </summary>
        public List<string> AllNames { get { return _AllKeys.ToList(); } }

        /// <summary>
        /// Prints each access point: its roles, its edge, and its distances along and from it.
        /// </summary>
        public void plotAccessNodes()
        {
            // One tab-separated row per access point, in dictionary order.
            RhinoApp.WriteLine("Point\tOrigin\tDestination\tObserver\tEdge\tAlongEdge\tFromEdge");
            foreach (KeyValuePair<Guid, AccessPoint> access in _AccessPoints)
            {
                RhinoApp.WriteLine("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}", access.Key, access.Value.IsOrigin, access.Value.IsDestination,
                    access.Value.IsObserver, access.Value.Edge, access.Value.NetworkDistanceAlongEdge, access.Value.DistanceFromEdge);
            }
        }

        /// <summary>
        /// Adds the boundary of each node's box in the spatial index to the document.
        /// </summary>
        public void drawSpatialIndex(RhinoDoc doc)
        {
            // Each call adds new polylines to the document, so calling it twice draws every box
            // twice.
            foreach (var boundary in _SpatialIndexBoundary)
            {
                doc.Objects.AddPolyline(boundary.ToPolyline());
            }
            doc.Views.Redraw();
        }

        /// <summary>
        /// Writes on each network curve the sum of weight_name ("Count": the number) over the
        /// access points on it that lie within max_distance of it. With keep_existing, a curve
        /// that already holds the key keeps its value. group_name is not read.
        /// </summary>
        public void SumWeightsBySegment(string weight_name, string group_name, RhinoDoc doc, bool keep_existing, double max_distance)
        {
            // Each edge id must be an object in the document. Example: with max_distance 3 and
            // points 0.5, 2 and 5 from the curve, "Count" writes 2, and weights 4, 1 and 7 on them
            // write 5. The sum is stored as a user string via ToString, so it follows the current
            // culture's number format.
            foreach (KeyValuePair<Guid, NetworkEdge> edge in _Edges)
            {
                ObjectAttributes attributes = doc.Objects.Find(edge.Key).Attributes.Duplicate();
                // GetUserString returns null for a missing key, so only curves that already hold
                // the key are skipped.
                if (keep_existing && attributes.GetUserString(weight_name) != null) continue;
                double sum = 0;
                foreach (Guid id in edge.Value.AccessKeys)
                {
                    if (_AccessPoints[id].DistanceFromEdge > max_distance) continue;
                    if (weight_name == "Count") sum += 1;
                    else sum += _AccessPoints[id].Weight(weight_name);
                }
                attributes.SetUserString(weight_name, sum.ToString());
                doc.Objects.ModifyAttributes(edge.Key, attributes, true);
            }
        }

        /// <summary>
        /// Clusters the origins by density: an origin with at least min_points destinations
        /// (itself included) within radius starts or grows a cluster, and every such destination
        /// joins it. Returns the members by cluster id; mark saves the id as the weight "Cluster".
        /// </summary>
        public Dictionary<int, HashSet<Guid>> BuildClusters(RhinoDoc doc, HashSet<Guid> origins, HashSet<Guid> destinations, double radius, int min_points, bool mark)
        {
            // Cluster ids run 0, 1, 2 in order of creation, since each new id is clusters.Count.
            // Example with min_points 3: an origin A with destinations d1 and d2 within radius has
            // three near members and starts cluster 0 = {A, d1, d2}; if d1 is itself an origin
            // with three near members, its destinations join too.
            Dictionary<int, HashSet<Guid>> clusters = new Dictionary<int, HashSet<Guid>>();
            Dictionary<Guid, int> cluster_of = new Dictionary<Guid, int>();
            // Each origin with the destinations within radius of it, itself included.
            Dictionary<Guid, HashSet<Guid>> near_by = new Dictionary<Guid, HashSet<Guid>>();
            foreach (Guid id in origins)
            {
                // Because the origin counts itself, min_points 1 makes every origin a seed, and
                // min_points 2 needs one destination nearby.
                HashSet<Guid> near = new HashSet<Guid>();
                near.Add(id);
                foreach (KeyValuePair<Guid, double> neighbor in _AccessPoints[id].Neighbors)
                {
                    // radius is compared with the values stored in Neighbors, and only ids in the
                    // given destinations set count.
                    if (neighbor.Value <= radius && destinations.Contains(neighbor.Key)) near.Add(neighbor.Key);
                }
                near_by[id] = near;
            }
            foreach (Guid id in origins)
            {
                // An origin already claimed by an earlier cluster, or with too few near members,
                // does not start a new one.
                if (cluster_of.ContainsKey(id) || near_by[id].Count < min_points) continue;
                int cluster = clusters.Count;
                clusters[cluster] = new HashSet<Guid>();
                Queue<Guid> queue = new Queue<Guid>();
                queue.Enqueue(id);
                while (queue.Count > 0)
                {
                    Guid p = queue.Dequeue();
                    // A point can be queued more than once before it is dequeued; this check keeps
                    // it in the first cluster that reached it.
                    if (cluster_of.ContainsKey(p)) continue;
                    cluster_of[p] = cluster;
                    clusters[cluster].Add(p);
                    // Only an origin with enough destinations around it grows the cluster.
                    if (!near_by.ContainsKey(p) || near_by[p].Count < min_points) continue;
                    foreach (Guid q in near_by[p])
                    {
                        if (!cluster_of.ContainsKey(q)) queue.Enqueue(q);
                    }
                }
            }
            // Each member's cluster id is stored as the point weight "Cluster" and the name is
            // registered; points outside every cluster keep any earlier value.
            if (mark)
            {
                AddWeightName("Cluster");
                if (!WeightPointMembers.ContainsKey("Cluster")) WeightPointMembers["Cluster"] = new HashSet<Guid>();
                foreach (KeyValuePair<Guid, int> member in cluster_of)
                {
                    _AccessPoints[member.Key].SetWeight("Cluster", member.Value);
                    WeightPointMembers["Cluster"].Add(member.Key);
                }
            }
            return clusters;
        }

        /// <summary>
        /// The visits one origin sends to each destination: its weight (1 without
        /// apply_origin_weight) times the destination's share. With apply_impedance the share is the
        /// partial gravity probability; without, destinations share by their weight to the power
        /// alpha (weight_patronage) or equally. Destinations come from the partial gravity
        /// (use_partial_gravity) or from the neighbours. normalize divides the visits by their sum;
        /// save_results adds them to each destination's "Patronage" weight; verbose prints them.
        /// </summary>
        public Dictionary<Guid, double> SolvePatronageByOrigin(Guid origin_id, string origin_weight_name, string destination_weight_name, bool weight_patronage, double alpha,
            bool save_results, bool use_partial_gravity, bool normalize, bool apply_impedance, bool apply_origin_weight, bool verbose)
        {
            // origin_id must be a key of _AccessPoints, and candidates outside _Destinations are
            // dropped. Example with alpha 1, weight_patronage and destination weights 2 and 6:
            // attractions 2 and 6, total 8, shares 0.25 and 0.75; an origin weight of 4 gives
            // visits 1 and 3, and normalize turns them back into 0.25 and 0.75.
            AccessPoint origin = _AccessPoints[origin_id];
            IEnumerable<Guid> candidates = origin.Neighbors.Keys;
            if (use_partial_gravity) candidates = origin.PartialProbability.Keys;

            // The attraction of each destination among the candidates.
            Dictionary<Guid, double> attraction = new Dictionary<Guid, double>();
            double total_attraction = 0;
            foreach (Guid d in candidates)
            {
                if (!_Destinations.Contains(d)) continue;
                attraction[d] = 1;
                // With "Count" or weight_patronage off every attraction stays 1, so the shares are
                // equal, e.g. 1/3 each for three destinations.
                if (weight_patronage && destination_weight_name != "Count")
                    attraction[d] = Math.Pow(_AccessPoints[d].Weight(destination_weight_name, 0), alpha);
                total_attraction += attraction[d];
            }
            double origin_weight = 1;
            if (apply_origin_weight) origin_weight = origin.Weight(origin_weight_name, 0);

            Dictionary<Guid, double> visits = new Dictionary<Guid, double>();
            double sum = 0;
            foreach (KeyValuePair<Guid, double> destination in attraction)
            {
                double share = 0;
                // With apply_impedance the attraction is not used, and a destination missing from
                // PartialProbability gets share 0.
                if (apply_impedance)
                {
                    if (origin.PartialProbability.ContainsKey(destination.Key)) share = origin.PartialProbability[destination.Key];
                }
                else if (total_attraction > 0)
                {
                    // A zero total, e.g. when all weights are 0, leaves every share at 0 instead
                    // of dividing by zero.
                    share = destination.Value / total_attraction;
                }
                visits[destination.Key] = origin_weight * share;
                sum += visits[destination.Key];
            }
            // normalize makes the visits sum to 1, which removes the origin weight from the
            // result.
            if (normalize && sum > 0)
            {
                foreach (Guid d in attraction.Keys)
                {
                    visits[d] /= sum;
                }
            }
            if (save_results)
            {
                AddWeightName("Patronage");
                if (!WeightPointMembers.ContainsKey("Patronage")) WeightPointMembers["Patronage"] = new HashSet<Guid>();
            }
            foreach (KeyValuePair<Guid, double> visit in visits)
            {
                if (save_results)
                {
                    // Results go through AddWeight here, while SolvePatronage stores its totals
                    // with SetWeight.
                    _AccessPoints[visit.Key].AddWeight("Patronage", visit.Value);
                    WeightPointMembers["Patronage"].Add(visit.Key);
                }
                if (verbose) RhinoApp.WriteLine("{0}\t{1}\t{2}", origin_id, visit.Key, visit.Value);
            }
            return visits;
        }

        /// <summary>
        /// The patronage of each destination: the visits of all origins summed (see
        /// SolvePatronageByOrigin), divided by their sum with normalize. save_results keeps them as
        /// the weight "Patronage"; copy_to_memory puts a table of them on the clipboard; verbose
        /// prints it. Returns their statistics.
        /// </summary>
        public Statistics SolvePatronage(RhinoDoc doc, string origin_weight_name, string destination_weight_name, bool weight_patronage, double alpha,
            bool copy_to_memory, bool save_results, bool normalize, bool apply_impedance, bool apply_origin_weight, bool verbose)
        {
            // Every destination starts at 0, so one no origin reaches still appears in the table
            // and statistics. The += below never meets a missing key, since per-origin results
            // contain only ids from _Destinations.
            Dictionary<Guid, double> patronage = new Dictionary<Guid, double>();
            foreach (Guid d in _Destinations)
            {
                patronage[d] = 0;
            }
            foreach (Guid origin_id in _Origins)
            {
                // Each origin is solved over its partial-gravity candidates, without saving,
                // normalising or printing, so only the totals here are stored.
                foreach (KeyValuePair<Guid, double> visit in SolvePatronageByOrigin(origin_id, origin_weight_name, destination_weight_name, weight_patronage, alpha, false, true, false, apply_impedance, apply_origin_weight, false))
                {
                    patronage[visit.Key] += visit.Value;
                }
            }
            double sum = 0;
            foreach (double value in patronage.Values)
            {
                sum += value;
            }
            // Example: totals 3 and 1 become 0.75 and 0.25.
            if (normalize && sum > 0)
            {
                foreach (Guid d in _Destinations)
                {
                    patronage[d] /= sum;
                }
            }

            if (save_results)
            {
                AddWeightName("Patronage");
                if (!WeightPointMembers.ContainsKey("Patronage")) WeightPointMembers["Patronage"] = new HashSet<Guid>();
            }
            System.Text.StringBuilder table = new System.Text.StringBuilder("GUID\tPatronage\n");
            foreach (KeyValuePair<Guid, double> p in patronage)
            {
                table.AppendFormat("{0}\t{1}\n", p.Key, p.Value);
                if (!save_results) continue;
                _AccessPoints[p.Key].SetWeight("Patronage", p.Value);
                WeightPointMembers["Patronage"].Add(p.Key);
            }
            if (verbose) RhinoApp.Write(table.ToString());
            // The clipboard gets the same tab-separated table that verbose prints, header
            // included.
            if (copy_to_memory) new Eto.Forms.Clipboard().Text = table.ToString();

            Statistics statistics = new Statistics();
            // With no destinations the statistics come back marked empty, so Min and Max are never
            // taken of an empty sequence.
            if (patronage.Count == 0)
            {
                statistics.IsEmpty = true;
                return statistics;
            }
            statistics.Min = patronage.Values.Min();
            statistics.Max = patronage.Values.Max();
            statistics.Average = patronage.Values.Average();
            statistics.BuildSum(patronage.Values.ToArray());
            return statistics;
        }

        /// <summary>
        /// Every analysis result is stale once the access points or their adjacency change.
        /// </summary>
        public void SetCalculationsDirty()
        {
            IsCentralityDirty = true;
            IsRedundancyDirty = true;
            IsBetweennessDirty = true;
        }

        /// <summary>
        /// Makes weight_name the displayed weight: its statistics over the points (and/or edges)
        /// that carry it give the gradient range, and each of them gets its value and colour.
        /// </summary>
        public void BuildActiveWeightGradient(string weight_name, bool update_statistics, bool update_colors, bool points, bool edges)
        {
            // ActiveWeightStatistics must already exist when update_statistics is set, since it is
            // not created here, and every member id must be a key of _AccessPoints or _Edges. With
            // no values the call returns before touching statistics or colours. Example: values 2,
            // 5 and 11 give Min 2, Max 11, Average 6 and a gradient from 2 to 11.
            List<double> values = new List<double>();
            if (points && WeightPointMembers.ContainsKey(weight_name))
            {
                foreach (Guid id in WeightPointMembers[weight_name])
                {
                    values.Add(_AccessPoints[id].Weight(weight_name));
                }
            }
            if (edges && WeightEdgeMembers.ContainsKey(weight_name))
            {
                foreach (Guid id in WeightEdgeMembers[weight_name])
                {
                    values.Add(_Edges[id].Weight(weight_name));
                }
            }
            if (values.Count == 0) return;

            if (update_statistics)
            {
                ActiveWeightStatistics.Min = values.Min();
                ActiveWeightStatistics.Max = values.Max();
                ActiveWeightStatistics.Average = values.Average();
                ActiveWeightStatistics.BuildSum(values.ToArray());
                ActiveWeightStatistics.IsEmpty = false;
                ActiveGradient = new ColorGradient(VisualizationColorSchemeIndex, ActiveWeightStatistics.Min, ActiveWeightStatistics.Max);
            }
            // Without update_statistics the colours use the gradient from an earlier call; with no
            // gradient yet, nothing is coloured.
            if (!update_colors || ActiveGradient == null) return;
            if (points && WeightPointMembers.ContainsKey(weight_name))
            {
                foreach (Guid id in WeightPointMembers[weight_name])
                {
                    AccessPoint access = _AccessPoints[id];
                    access.ActiveWeightName = weight_name;
                    access.ActiveWeight = access.Weight(weight_name);
                    access.ActiveColor = ActiveGradient.Color(access.ActiveWeight);
                }
            }
            if (edges && WeightEdgeMembers.ContainsKey(weight_name))
            {
                foreach (Guid id in WeightEdgeMembers[weight_name])
                {
                    NetworkEdge edge = _Edges[id];
                    edge.ActiveWeightName = weight_name;
                    edge.ActiveWeight = edge.Weight(weight_name);
                    edge.ActiveColor = ActiveGradient.Color(edge.ActiveWeight);
                }
            }
        }


        // manages weights

        public void UpdateWeights(RhinoDoc doc, HashSet<Guid> selection)
        {
            // With an empty selection every point is reparsed and _WeightNames rebuilt from
            // "Count" plus the parsed names; WeightPointMembers is not cleared, so ids from
            // earlier parses stay in their sets. With a selection, only the listed ids that are
            // access points add names and memberships. doc is not read.
            AccessPoint access;
            var needs_centrality_recalc = false;


            // empty network, nothing to update
            if (_AccessPoints.Count == 0)
                return;

            // full refresh
            if (selection.Count == 0)
            {
                // The clear also takes out names that only edges carry; only names parsed from
                // points come back.
                _WeightNames.Clear();
                _WeightNames.Add("Count");
                Guid access_id;
                foreach (KeyValuePair<Guid, AccessPoint> ap in _AccessPoints)
                {
                    access = ap.Value;
                    access_id = ap.Key;
                    List<String> debug_names;
                    // scalar weight
                    if (access.ParseWeights(out debug_names))
                    {
                        foreach (var n in debug_names)
                        {
                            if (!WeightPointMembers.ContainsKey(n)) WeightPointMembers[n] = new HashSet<Guid>();
                            WeightPointMembers[n].Add(access_id);
                            _WeightNames.Add(n);
                            if (CentralityWeight == n) needs_centrality_recalc = true;
                        }

                    }
                }

            }
            else
            {
                // selective update, add weights
                // selection is only those acces point inside the network space

                foreach (var ac in selection)
                {
                    // Ids in the selection that are not access points are skipped.
                    if (_AccessPoints.ContainsKey(ac))
                    {
                        access = _AccessPoints[ac];
                        
                        // scalar weight
                        List<String> debug_names;
                        if (access.ParseWeights(out debug_names))
                        {
                            foreach (var n in debug_names)
                            {
                                if (!WeightPointMembers.ContainsKey(n)) WeightPointMembers[n] = new HashSet<Guid>();
                                WeightPointMembers[n].Add(ac);
                                _WeightNames.Add(n);
                                if (CentralityWeight == n) needs_centrality_recalc = true;
                            }
                                
                            
                        }
                    } 
                }
            }


            // Update Global Gravity Gradient if necessary
            if (!WeightNames.Contains(ActiveWeightName)) ActiveWeightName = "";
            // An active weight that no longer appears in WeightNames is cleared; otherwise its
            // gradient is rebuilt over the points.
            if (ActiveWeightName != "") BuildActiveWeightGradient(ActiveWeightName, true, true, true, false);

            // Update Centrality Measurements if necessary
            if(needs_centrality_recalc)
            {
                // Only a change to the weight named by CentralityWeight invalidates the analyses.
                IsBetweennessDirty = true;
                IsRedundancyDirty = true;
                IsCentralityDirty = true;
            }
        }


        /// <summary>
        /// Wraps a single id into a selection for the set-based UpdateWeight.
        /// </summary>
        public void UpdateWeight(RhinoDoc doc, Guid id, string weight_name, double? weight_value = null)
        {
            var selection = new HashSet<Guid>();
            selection.Add(id);
            UpdateWeight(doc, selection, weight_name, weight_value);
        }

        /// <summary>
        /// weight_value must be given, because .Value throws InvalidOperationException on null; ids
        /// that are not edges are ignored.
        /// </summary>
        public void UpdateEdgeWeight(HashSet<Guid> selection, string weight_name, double? weight_value = null)
        {
            bool live_update = false;
            foreach (var item in selection)
            {
                if(Edges.ContainsKey(item))
                {
                    Edges[item].SetWeight(weight_name, weight_value.Value);
                    if(!WeightEdgeMembers.ContainsKey(weight_name))
                    {
                        WeightEdgeMembers[weight_name] = new HashSet<Guid>();
                    }
                    if(!WeightEdgeMembers[weight_name].Contains(item))
                    {
                        WeightEdgeMembers[weight_name].Add(item);
                    }
                    
                    live_update = true;
                }
            }

            if(live_update)
            {
                // The check reads the active weight of NetworkAnalyst.net, not of this instance,
                // and recolours only in VizMode 1, the mode in which RemoveWeight also colours
                // edges.
                if(NetworkAnalyst.net.ActiveWeightName == weight_name)
                {
                    if (meldetraGraphicsSettings.VizMode == 1)
                    {
                        BuildActiveWeightGradient(weight_name, true, true,false,true);
                    }
                        
                }
            }
        }

        /// <summary>
        /// Updates the weight of an Access Point
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="selection"></param>
        /// <param name="weight_name"></param>
        /// <param name="weight_value"></param>
        public void UpdateWeight(RhinoDoc doc, HashSet<Guid> selection, string weight_name, double? weight_value = null)
        {
                           
            // weight_ids is the stored membership set when there is one, so additions land in
            // WeightPointMembers directly; a fresh set is stored only if it ends up non-empty.
            var changed_weights = false;
            // check if the weight points set exists 
            var weight_ids = new HashSet<Guid>();
            if (WeightPointMembers.ContainsKey(weight_name))
            {
                weight_ids = WeightPointMembers[weight_name];
            }

            // no Access Points are selected on the map => all points on the map are candidates
            if (selection.Count == 0)
            {
                // With no selection every point reparses the weight, and only successful parses
                // count as a change.
                Guid ac_id;
                AccessPoint ac;
                foreach (KeyValuePair<Guid, AccessPoint> a in _AccessPoints)
                {
                    ac_id = a.Key;
                    ac = a.Value;
                    
                    if(ac.ParseWeight(weight_name))
                    {
                        weight_ids.Add(ac_id);
                            changed_weights = true;
                    }
                }

                
            }
            else
            {
                foreach (var sc in selection)

                {
                    // A selected access point counts as changed even when ParseWeight fails, which
                    // still runs the gradient and centrality checks.
                    if(_AccessPoints.ContainsKey(sc))
                    {
                        
                            if (weight_value == null)
                            {
                                if (_AccessPoints[sc].ParseWeight(weight_name))
                                {
                                    weight_ids.Add(sc);
                                }
                            }
                            else
                            {
                                // set the value on the internal access point and geometry
                                // only apply the geometry update when the object is in selection
                                _AccessPoints[sc].SetWeight(weight_name, weight_value.Value, true);
                                weight_ids.Add(sc);
                            }


                        
                        


                        changed_weights = true;
                    }
                }
            }

            // update weight index
            if (changed_weights)
            {
                // The name joins _WeightNames as soon as any point holds it, even if it was
                // unknown before.
                if(weight_ids.Count > 0)
                {
                    WeightPointMembers[weight_name] = weight_ids;
                    _WeightNames.Add(weight_name);
                }
                

                if (ActiveWeightName == weight_name)
                {
                    BuildActiveWeightGradient(weight_name, true, true, true, false);
                }

                if(CentralityWeight == weight_name)
                {
                    IsBetweennessDirty = true;
                    IsRedundancyDirty = true;
                    IsCentralityDirty = true;
                }
            }
            
        }

        /// <summary>
        /// An empty selection removes the flag from every access point; otherwise only from
        /// selected ids that are access points. update_rhino_objects is passed on to each point.
        /// </summary>
        public void RemoveFlag(HashSet<Guid> selection, string flag_name, bool update_rhino_objects = false)
        {

            var changes = false;
            if (selection.Count == 0)
            {
                foreach (var a in _AccessPoints.Values)
                {
                    if (a.RemoveFlag(flag_name, update_rhino_objects))
                    {
                        changes = true;
                    }
                }
            }
            else
            {
                foreach (var item in selection)
                {
                    if (_AccessPoints.ContainsKey(item))
                    {
                        if (_AccessPoints[item].RemoveFlag(flag_name, update_rhino_objects))
                        {
                            changes = true;
                        }
                    }
                }
            }

            if (changes)
            {

            }
        }

        /// <summary>
        /// Returns at once for a name that is neither a registered weight nor an edge weight. With
        /// an empty selection the name and both membership entries are dropped and every point
        /// loses the weight; with a selection only the selected points and edges that carry it lose
        /// it, and the name goes once nothing carries it.
        /// </summary>
        public void RemoveWeight(RhinoDoc doc, HashSet<Guid> selection, string weight_name, bool update_rhino_objects = false)
        {
            var changed_weights = false;

            if (!_WeightNames.Contains(weight_name) && !WeightEdgeMembers.ContainsKey(weight_name)) return;

            // no Access Points are selected on the map => all points on the map are candidates
            if (selection.Count == 0)
            {
                _WeightNames.Remove(weight_name);
                if(WeightPointMembers.ContainsKey(weight_name)) WeightPointMembers.Remove(weight_name);
                if(WeightEdgeMembers.ContainsKey(weight_name)) WeightEdgeMembers.Remove(weight_name);
                foreach (var ap in _AccessPoints.Values)
                {
                    if (ap.RemoveWeight(weight_name, update_rhino_objects))
                    {
                        changed_weights = true;
                    }
                }
            }
            else
            {
                if (WeightPointMembers.ContainsKey(weight_name))
                {
                    // point_members is the stored set itself, so removing from it updates
                    // WeightPointMembers.
                    var point_members = WeightPointMembers[weight_name];
                    foreach (var sc in selection)

                    {
                        if (point_members.Contains(sc))
                        {
                            _AccessPoints[sc].RemoveWeight(weight_name, update_rhino_objects);
                            point_members.Remove(sc);
                            changed_weights = true;
                        }
                    }

                    // remove weight name and associativity, if keyword has indeed no more implementations
                    if (WeightPointMembers[weight_name].Count == 0)
                    {
                        // The name stays while edges still carry it, because _WeightNames is
                        // shared by point and edge weights.
                        if (!WeightEdgeMembers.ContainsKey(weight_name))
                        {
                            _WeightNames.Remove(weight_name);
                            WeightPointMembers.Remove(weight_name);
                        }
                            
                    }
                }

                if(WeightEdgeMembers.ContainsKey(weight_name))
                {
                    foreach (var sc in selection)

                    {
                        if (WeightEdgeMembers[weight_name].Contains(sc))
                        {
                            _Edges[sc].RemoveWeight(weight_name);
                            WeightEdgeMembers[weight_name].Remove(sc);
                            changed_weights = true;
                        }
                    }

                    if (WeightEdgeMembers[weight_name].Count == 0)
                    {
                        WeightEdgeMembers.Remove(weight_name);
                    }
                }
                

                
            }


            // VizMode decides which index keeps the active weight alive: in mode 0 the point
            // weight names, in mode 1 the edge memberships. If the weight is gone the active name
            // is cleared; otherwise the gradient is rebuilt over the matching elements.
            if (ActiveWeightName == weight_name)
            {

                if (meldetraGraphicsSettings.VizMode == 0)
                {
                    if (!WeightNames.Contains(weight_name))
                    {
                        ActiveWeightName = "";
                    }
                    else
                    {
                        BuildActiveWeightGradient(weight_name, true, true, true, false);
                    }
                }
                if(meldetraGraphicsSettings.VizMode == 1)
                {
                    if(!WeightEdgeMembers.ContainsKey(weight_name))
                    {
                        ActiveWeightName = "";
                    }
                    else
                    {
                        BuildActiveWeightGradient(weight_name, true, true,false,true);
                    }
                }




            }

            if (changed_weights)
            {
                if (weight_name == CentralityWeight)
                {
                    IsBetweennessDirty = true;
                    IsRedundancyDirty = true;
                    IsCentralityDirty = true;
                }
            }

        }

        /// <summary>
        /// This registers a new weight string in the active network
        /// </summary>
        /// <param name="weight_name"></param>
        public void AddWeightName(string weight_name)
        {
            // Registers only the name; the callers add memberships themselves, as BuildClusters
            // and the patronage methods do.
            _WeightNames.Add(weight_name);
        }

        /// <summary>
        /// Clears all network elements, weights and selections
        /// </summary>
        public void CleanNetwork()
        {
            // Besides the network elements this resets the active and centrality weight names,
            // raises every dirty flag and clears NetworkAnalyst.e's selection flags, so it changes
            // shared state outside this instance; _AllKeys and MELDETRAIndexStatistics are kept.
            Edges.Clear();
            _AccessPoints.Clear();
            NodesAroundAccessPoint.Clear();
            _SpatialIndexBoundary.Clear();
            Nodes.Clear();
            _NodesSpatialIndex.Clear();
            _NodeAddress.Clear();
            _EdgeLengths.Clear();

            _WeightNames.Clear();
            // "Count" is put back so WeightNames is never empty after a clear.
            _WeightNames.Add("Count");
            WeightPointMembers.Clear();
            WeightEdgeMembers.Clear();
            ActiveWeightName = "";

            IsNetworkDirty = true;
            IsConnectionDirty = true;
            IsCentralityDirty = true;
            IsRedundancyDirty = true;
            IsBetweennessDirty = true;
            IsAdjacencyDirty = true;

            _Origins.Clear();
            _Destinations.Clear();
            _Observers.Clear();
            CentralityWeight = "";

            NetworkAnalyst.e.InSelection = false;
            NetworkAnalyst.e.IgnoreResults = false;
            // A forced generation-2 garbage collection runs right after the clear.
            GC.Collect(2, GCCollectionMode.Forced);
        }

        /// <summary>
        /// Releases the network's elements.
        /// </summary>
        public void Dispose()
        {
            // Goes through CleanNetwork, so disposing also resets NetworkAnalyst.e's flags.
            CleanNetwork();
        }
    }
 

    #endregion
}
