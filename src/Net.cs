/*
 * Holds the node and edge records of a network of Rhino curves, plus the enums that name network
 * measures and gravity decay modes. Each NetworkEdge reparameterizes its curve to the domain 0 to
 * 1, so every access point on it (origin, destination or observer) is stored by a normalized curve
 * parameter. Each access point is kept twice: in dictionaries keyed by point id for lookup, and in
 * lists sorted by parameter for ordered walks. AddAccess, ModifyAccess and the Remove methods
 * update both views together. An edge's Cost is either a named weight chosen in the constructor or
 * its curve length, measured once and cached. NetworkNode keeps the ids of its incident edges and
 * per-point distance maps, which CleanMap empties.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Win32;
using Newtonsoft.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Color=System.Drawing.Color;

namespace LANMEREN {
    public partial class Network: IDisposable
    {
        /// <summary>
        /// Members take the default integer values 0 through 6 in declaration order, so reordering
        /// them changes the meaning of any value stored or compared as an integer.
        /// </summary>
        public enum MELDETRAIndices
        {
            Reach, //number of reachable nodes from a given source node
            Gravity,
            Straightness,
            Betweenness,
            RedundancyIndex,
            RedundancyCount,
            Paths
        }

        /// <summary>
        /// Distance decay of gravity, in the order of the Mode option lists.
        /// </summary>
        public enum _betweeness_decay_mode
        {
            /// <summary>
            /// Exponential is 0, Logistic 1 and Linear 2, so these positions must stay aligned with
            /// the Mode option lists named in the summary.
            /// </summary>
            Exponential,
            Logistic,
            Linear
        }
    }

    /// <summary>
    /// A graph vertex at a fixed point that collects the Guid keys of the edges meeting there, plus
    /// per-point distance and predecessor maps filled by other code.
    /// </summary>
    public class NetworkNode
    {
        /// <summary>
        /// Returns the stored copy, so the node's position never changes after construction.
        /// </summary>
        public Rhino.Geometry.Point3d Point
        {
            get
            {
                return m_point;
            }
        }

        /// <summary>
        /// Returns the live list, so edges added through it bypass the duplicate check and the
        /// Naked update done by AddEdge.
        /// </summary>
        public List<Guid> Edges
        {
            get
            {
                return m_edges;
            }
        }
        public Dictionary<Guid, double> LocalDistanceMap = new Dictionary<Guid, double>();
        public Dictionary<Guid, double> NetworkDistanceMap = new Dictionary<Guid, double>();
        public Dictionary<Guid, int> FromMap = new Dictionary<Guid, int>();
        private Point3d m_point;
        private Guid m_guid;
        private List<Guid> m_edges = new List<Guid>();
        /// <summary>
        /// Starts true and AddEdge sets it false once a second distinct edge is attached; nothing
        /// here sets it back to true.
        /// </summary>
        public bool Naked = true;

        public NetworkNode(Point3d p)
        {
            this.m_point = new Point3d(p);
        }

        /// <summary>
        /// Returns -1 as a sentinel when no distance was recorded for the point, so callers must
        /// treat negative values as unreachable rather than as a distance.
        /// </summary>
        public double GetNetworkDistance(Guid access_point_id)
        {
            if (NetworkDistanceMap.ContainsKey(access_point_id))
            {
                return NetworkDistanceMap[access_point_id];
            }
            return -1;
        }


        /// <summary>
        /// Adding the same key twice is ignored, so a node with one edge added twice stays Naked,
        /// while two different edges make it not Naked.
        /// </summary>
        public void AddEdge(Guid edgeKey)
        {
            if (!m_edges.Contains(edgeKey))
            {
                m_edges.Add(edgeKey);
            }

            if (m_edges.Count > 1)
            {
                Naked = false;
            }
        }
        /// <summary>
        /// Only the three maps are emptied; the edge list and the Naked flag are kept.
        /// </summary>
        public void CleanMap()
        {
            LocalDistanceMap.Clear();
            NetworkDistanceMap.Clear();
            FromMap.Clear();
        }
    }


    /// <summary>
    /// A curve of the network with its cost, named weights, betweenness value and the access points
    /// placed along it by normalized parameter.
    /// </summary>
    public class NetworkEdge
    {

        public Curve Curve
        {
            get { return m_Curve; }
            // Forcing the domain to 0 to 1 keeps access point parameters comparable across curves,
            // and resetting the cached length to -1 makes CurveLength and Cost measure the new
            // curve. The curve passed in is reparameterized in place, since Curve is a reference
            // type.
            set
            {
                var cv = value;
                cv.Domain = new Interval(0, 1);
                m_Curve = cv;
                m_CurveLength = -1;
            }
        }
        /// <summary>
        /// A missing key yields default_val rather than throwing. For example, Weight("Slope") on
        /// an edge without that key returns 0.
        /// </summary>
        public double Weight(string key, double default_val = 0)
        {
            if (!m_Weights.ContainsKey(key))
            {
                return default_val;
            }
            return m_Weights[key];
        }
        public void SetWeight(string key, double val)
        {
            m_Weights[key] = val;
        }
        public void RemoveWeight(string key)
        {
            if(m_Weights.ContainsKey(key))
            {
                m_Weights.Remove(key);
            }
        }
        /// <summary>
        /// With no role flag set, only a warning is printed; the point is still recorded in the
        /// all-points view without any role. A new point goes into m_AccessPointIds and every role
        /// list it is flagged for, and each list is re-sorted by parameter. OrderBy is stable, so
        /// points sharing a parameter keep their insertion order. Clearing m_SortedDestinationKeys
        /// makes the SortedDestinationKeys getter rebuild it from the re-sorted destinations.
        /// </summary>
        public void AddAccess(double edge_parameter, Guid point_id, bool is_destination = false, bool is_origin = false, bool is_observer = false)
        {
            if (!is_destination && !is_origin && !is_observer)
            {
                RhinoApp.WriteLine("Warning @NetworkEdge.AddAccess(): Access point has to belong to Destinations, Origins or Observers ");
                RhinoApp.WriteLine(point_id.ToString());
            }
            if (!m_AccessPointIds.ContainsKey(point_id))
            {
                m_AccessPointIds[point_id] = edge_parameter;
                m_SortedAccessPointIds.Add(new Tuple<double, Guid>(edge_parameter, point_id));
                m_SortedAccessPointIds = m_SortedAccessPointIds.OrderBy(x => x.Item1).ToList();

                if (is_destination)
                {
                    m_Destinations[point_id] = edge_parameter;
                    m_SortedDestinations.Add(new Tuple<double, Guid>(edge_parameter, point_id));
                    m_SortedDestinations = m_SortedDestinations.OrderBy(x => x.Item1).ToList();
                    m_SortedDestinationKeys.Clear();
                }

                if (is_origin)
                {
                    m_Origins[point_id] = edge_parameter;
                    m_SortedOrigins.Add(new Tuple<double, Guid>(edge_parameter, point_id));
                    m_SortedOrigins = m_SortedOrigins.OrderBy(x => x.Item1).ToList();
                }

                if (is_observer)
                {
                    m_Observers[point_id] = edge_parameter;
                    m_SortedObservers.Add(new Tuple<double, Guid>(edge_parameter, point_id));
                    m_SortedObservers = m_SortedObservers.OrderBy(x => x.Item1).ToList();
                }
            }
            else
            {
                // For a known point, only the roles it lacks are added. Those role entries take
                // the edge_parameter passed now, while m_AccessPointIds keeps the parameter from
                // the first call.
                if (is_destination)
                {
                    if (!m_Destinations.ContainsKey(point_id))
                    {
                        m_Destinations[point_id] = edge_parameter;
                        m_SortedDestinations.Add(new Tuple<double, Guid>(edge_parameter, point_id));
                        m_SortedDestinations = m_SortedDestinations.OrderBy(x => x.Item1).ToList();
                        m_SortedDestinationKeys.Clear();
                    }
                }

                if (is_origin)
                {
                    if (!m_Origins.ContainsKey(point_id))
                    {
                        m_Origins[point_id] = edge_parameter;
                        m_SortedOrigins.Add(new Tuple<double, Guid>(edge_parameter, point_id));
                        m_SortedOrigins = m_SortedOrigins.OrderBy(x => x.Item1).ToList();
                    }
                }

                if (is_observer)
                {
                    if (!m_Observers.ContainsKey(point_id))
                    {
                        m_Observers[point_id] = edge_parameter;
                        m_SortedObservers.Add(new Tuple<double, Guid>(edge_parameter, point_id));
                        m_SortedObservers = m_SortedObservers.OrderBy(x => x.Item1).ToList();
                    }
                }
            }
        }
        /// <summary>
        /// Switches the point's roles to match the three flags, using the parameter in
        /// m_AccessPointIds. The point must already be on the edge, or the dictionary indexer
        /// throws KeyNotFoundException. Calls with all flags false are refused with a message,
        /// because removing a point entirely is RemoveAccess's job.
        /// </summary>
        public void ModifyAccess(Guid point_id, bool is_origin, bool is_destination, bool is_observer)
        {

            if (!is_origin && !is_destination && !is_observer) RhinoApp.WriteLine("Skipped. Do not remove access points from edge with ModifyAccess");
            else
            {
                double d = m_AccessPointIds[point_id];
                if (m_Origins.ContainsKey(point_id))
                {
                    if (!is_origin)
                    {
                        m_Origins.Remove(point_id);
                        // Tuple uses value equality, so List.Remove finds the entry whose
                        // parameter and id both equal (d, point_id).
                        m_SortedOrigins.Remove(new Tuple<double, Guid>(d, point_id));
                        m_SortedOrigins = m_SortedOrigins.OrderBy(x => x.Item1).ToList();
                    }
                }
                else
                {
                    if (is_origin)
                    {
                        m_Origins.Add(point_id, d);
                        m_SortedOrigins.Add(new Tuple<double, Guid>(d, point_id));
                        m_SortedOrigins = m_SortedOrigins.OrderBy(x => x.Item1).ToList();
                    }
                }
                if (m_Destinations.ContainsKey(point_id))
                {
                    if (!is_destination)
                    {
                        m_Destinations.Remove(point_id);
                        m_SortedDestinations.Remove(new Tuple<double, Guid>(d, point_id));
                        m_SortedDestinations = m_SortedDestinations.OrderBy(x => x.Item1).ToList();
                        m_SortedDestinationKeys.Clear();
                    }
                }
                else
                {
                    if (is_destination)
                    {
                        m_Destinations.Add(point_id, d);
                        m_SortedDestinations.Add(new Tuple<double, Guid>(d, point_id));
                        m_SortedDestinations = m_SortedDestinations.OrderBy(x => x.Item1).ToList();
                        m_SortedDestinationKeys.Clear();
                    }
                }
                if (m_Observers.ContainsKey(point_id))
                {
                    if (!is_observer)
                    {
                        m_Observers.Remove(point_id);
                        m_SortedObservers.Remove(new Tuple<double, Guid>(d, point_id));
                        m_SortedObservers = m_SortedObservers.OrderBy(x => x.Item1).ToList();
                    }
                }
                else
                {
                    if (is_observer)
                    {
                        m_Observers.Add(point_id, d);
                        m_SortedObservers.Add(new Tuple<double, Guid>(d, point_id));
                        m_SortedObservers = m_SortedObservers.OrderBy(x => x.Item1).ToList();
                    }
                }
            }
        }
        
        /// <summary>
        /// Removes the point from every view it appears in; an id not on this edge is ignored. Each
        /// sorted entry is matched by value using the parameter stored in the dictionary for that
        /// view.
        /// </summary>
        public void RemoveAccess(Guid point_id)
        {
            if (m_AccessPointIds.ContainsKey(point_id))
            {

                m_SortedAccessPointIds.Remove(new Tuple<double, Guid>(m_AccessPointIds[point_id], point_id));
                m_AccessPointIds.Remove(point_id);
                if (m_Destinations.ContainsKey(point_id))
                {
                    m_SortedDestinationKeys.Remove(point_id);
                    m_SortedDestinations.Remove(new Tuple<double, Guid>(m_Destinations[point_id], point_id));
                    m_Destinations.Remove(point_id);
                }
                if (m_Origins.ContainsKey(point_id))
                {
                    m_SortedOrigins.Remove(new Tuple<double, Guid>(m_Origins[point_id], point_id));
                    m_Origins.Remove(point_id);
                }
                if (m_Observers.ContainsKey(point_id))
                {
                    m_SortedObservers.Remove(new Tuple<double, Guid>(m_Observers[point_id], point_id));
                    m_Observers.Remove(point_id);
                }
            }

        }
        
        /// <summary>
        /// Returns true only when dropping the origin role left the point with no other role, so it
        /// was removed from the edge completely. It returns false when the point still has other
        /// roles (even though the origin role was dropped), when it was not an origin, or when it
        /// is not on this edge.
        /// </summary>
        public bool RemoveOrigin(Guid guid)
        {
            if (m_AccessPointIds.ContainsKey(guid))
            {
                if (m_Origins.ContainsKey(guid))
                {
                    m_SortedOrigins.Remove(new Tuple<double, Guid>(m_Origins[guid], guid));
                    m_Origins.Remove(guid);
                    if (!m_Destinations.ContainsKey(guid) && !m_Observers.ContainsKey(guid))
                    {

                        m_SortedAccessPointIds.Remove(new Tuple<double, Guid>(m_AccessPointIds[guid], guid));
                        m_AccessPointIds.Remove(guid);
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Same rule as RemoveOrigin: true only when the point no longer has any role. The key
        /// cache entry is removed along with the sorted entry, so both lists keep equal counts and
        /// no rebuild is triggered.
        /// </summary>
        public bool RemoveDestination(Guid guid)
        {
            if (m_AccessPointIds.ContainsKey(guid))
            {
                if (m_Destinations.ContainsKey(guid))
                {
                    m_SortedDestinations.Remove(new Tuple<double, Guid>(m_Destinations[guid], guid));
                    m_SortedDestinationKeys.Remove(guid);
                    m_Destinations.Remove(guid);
                    if (!m_Origins.ContainsKey(guid) && !m_Observers.ContainsKey(guid))
                    {
                        m_SortedAccessPointIds.Remove(new Tuple<double, Guid>(m_AccessPointIds[guid], guid));
                        m_AccessPointIds.Remove(guid);
                        return true;
                    }
                }
            }
            return false;
        }
        public bool RemoveObserver(Guid guid)
        {
            if (m_AccessPointIds.ContainsKey(guid))
            {
                if (m_Observers.ContainsKey(guid))
                {

                    m_SortedObservers.Remove(new Tuple<double, Guid>(m_Observers[guid], guid));
                    m_Observers.Remove(guid);
                    if (!m_Destinations.ContainsKey(guid) && !m_Origins.ContainsKey(guid))
                    {
                        m_SortedAccessPointIds.Remove(new Tuple<double, Guid>(m_AccessPointIds[guid], guid));
                        m_AccessPointIds.Remove(guid);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Empties every access point view, including the destination key cache, leaving curve,
        /// weights and betweenness untouched.
        /// </summary>
        public void CleanAccess()
        {
            m_SortedAccessPointIds.Clear();
            m_AccessPointIds.Clear();

            m_Destinations.Clear();
            m_SortedDestinations.Clear();
            m_SortedDestinationKeys.Clear();

            m_Origins.Clear();
            m_SortedOrigins.Clear();

            m_Observers.Clear();
            m_SortedObservers.Clear();
        }
        public Guid[] AccessKeys
        {
            get
            {
                // Returns a new array, so the caller can change the edge's access points while
                // looping over it.
                return m_AccessPointIds.Keys.ToArray();
            }
        }

        public Tuple<double, Guid>[] SortedAccessNodes
        {
            get
            {
                return m_SortedAccessPointIds.ToArray();
            }
        }
        /// <summary>
        /// Returns the live dictionary; changes made through it are not reflected in the sorted
        /// lists or m_AccessPointIds.
        /// </summary>
        public Dictionary<Guid, double> Origins
        {
            get
            {
                return m_Origins;
            }
        }
        public Dictionary<Guid, double> Destinations
        {
            get
            {
                return m_Destinations;
            }
        }
        /// <summary>
        /// Rebuilt lazily: when the cached key count differs from the destination count, the
        /// missing keys are appended from the sorted destinations. The cache is cleared on every
        /// destination insert, so a rebuild starts from empty. For example, after adding 3
        /// destinations, the cache holds 0 keys against 3, and the getter appends all 3 in
        /// parameter order.
        /// </summary>
        public List<Guid> SortedDestinationKeys
        {
            get
            {
                if (m_SortedDestinationKeys.Count == m_SortedDestinations.Count) return m_SortedDestinationKeys;
                else
                {
                    foreach (var p in m_SortedDestinations)
                    {
                        m_SortedDestinationKeys.Add(p.Item2);
                    }
                    return m_SortedDestinationKeys;
                }
            }
        }
        public List<Tuple<double, Guid>> SortedDestinations
        {
            get
            {
                return m_SortedDestinations;
            }
        }
        public List<Tuple<double, Guid>> SortedObservers
        {
            get
            {
                return m_SortedObservers;
            }
        }

        public int AccessNodeCount
        {
            get
            {
                return m_AccessPointIds.Count;
            }
        }



        /// <summary>
        /// Uses the impedance weight chosen in the constructor when HasImpedanceCost is set;
        /// otherwise it uses the curve length, measured on first use and cached.
        /// </summary>
        public double Cost
        {
            get
            {
                if (HasImpedanceCost) return m_impedance_cost;
                else
                {
                    if (m_CurveLength < 0) m_CurveLength = m_Curve.GetLength();
                    return m_CurveLength;
                }
            }
        }

        /// <summary>
        /// A negative cached value means the length is not measured yet, so each curve is measured
        /// at most once until the Curve setter resets the cache.
        /// </summary>
        public double CurveLength
        {
            get
            {
                if (m_CurveLength < 0)
                    m_CurveLength = m_Curve.GetLength();
                return m_CurveLength;
            }
        }

        public bool HasBetweenness
        {
            get
            {
                return m_HasBetweenness;
            }
        }

        /// <summary>
        /// Setting a value, even 0, marks the edge as having betweenness; only CleanBetweenness
        /// clears that mark.
        /// </summary>
        public double Betweenness
        {
            get
            {
                return m_Betweenness;
            }

            set
            {
                m_Betweenness = value;
                m_HasBetweenness = true;
            }
        }

        public void CleanBetweenness()
        {
            m_Betweenness = 0;
            m_HasBetweenness = false;
        }
        /// <summary>
        /// The weights dictionary is stored as given, not copied, so SetWeight and the Length entry
        /// written below also change the caller's dictionary. The impedance starts as the curve
        /// length and is replaced only when a named weight is requested.
        /// </summary>
        public NetworkEdge(ObjRef objectReference, Dictionary<string, double> weights, string impedance_name = "Length", double default_value = 1, bool fallback_toLength = true)
        {
            edge_ref = objectReference;
            Curve cv = objectReference.Curve();
            cv.Domain = new Interval(0, 1);
            m_Curve = cv;
            m_CurveLength = -1;
            m_impedance_cost = cv.GetLength();
            m_Weights = weights;

            // With impedance_name "Length", HasImpedanceCost stays false and Cost falls back to
            // the curve length.
            if (impedance_name != "Length")
            {
                if (weights.ContainsKey(impedance_name))
                {
                    HasImpedanceCost = true;
                    m_impedance_cost = weights[impedance_name];
                    // Non-positive weights are replaced. For example, a weight of 0 on a curve
                    // 12.5 long gives 12.5 with fallback_toLength, or 1 without it.
                    if (m_impedance_cost <= 0)
                    {
                        m_impedance_cost = 1;
                        if (fallback_toLength)
                        {
                            m_impedance_cost = cv.GetLength();
                        }
                    }

                }
                else
                {
                    m_impedance_cost = 1; // don't assume an impedance sign by default
                    if (fallback_toLength)
                    {
                        m_impedance_cost = cv.GetLength();
                    }
                }
            }
            // This entry holds the chosen impedance, so when a named weight was used,
            // Weight("Length") returns that weight rather than the curve length.
            m_Weights["Length"] = m_impedance_cost;

            
        }

        private Curve m_Curve;
        /// <summary>
        /// -1 marks the length as not yet measured.
        /// </summary>
        private double m_CurveLength = -1;
        public int StartNode;
        public int EndNode;
        private int m_ID;

        #region graphing
        public double ActiveWeight;
        public string ActiveWeightName;
        public Color ActiveColor;

        #endregion

        #region access points
        // m_SortedAccessPointIds contains all access points along this edge (origins, destinations, observers)
        private List<Tuple<double, Guid>> m_SortedAccessPointIds = new List<Tuple<double, Guid>>();
        /// <summary>
        /// Maps each access point id to its normalized parameter. It has exactly the entries of
        /// m_SortedAccessPointIds, and the removal code finds list entries through these values.
        /// </summary>
        private Dictionary<Guid, double> m_AccessPointIds = new Dictionary<Guid, double>();

        private List<Tuple<double, Guid>> m_SortedDestinations = new List<Tuple<double, Guid>>();
        /// <summary>
        /// Cache of destination ids in parameter order. It is valid only while its count equals
        /// m_SortedDestinations.Count.
        /// </summary>
        private List<Guid> m_SortedDestinationKeys = new List<Guid>();
        private List<Tuple<double, Guid>> m_SortedOrigins = new List<Tuple<double, Guid>>();
        private List<Tuple<double, Guid>> m_SortedObservers = new List<Tuple<double, Guid>>();
        /// <summary>
        /// Each role dictionary maps a point id to the parameter stored with that role, and its ids
        /// are a subset of m_AccessPointIds.
        /// </summary>
        private Dictionary<Guid, double> m_Destinations = new Dictionary<Guid, double>();
        private Dictionary<Guid, double> m_Origins = new Dictionary<Guid, double>();
        private Dictionary<Guid, double> m_Observers = new Dictionary<Guid, double>();

        #endregion

        #region haxacaris specific
        private bool m_HasBetweenness = false;
        private double m_Betweenness = 0;
        public ObjRef edge_ref;
        #endregion
        #region network weights
        private bool m_HasWeight = false;
        private Dictionary<string, double> m_Weights = new Dictionary<string, double>();
        #endregion

        #region impedance cost
        private double m_impedance_cost = 0;
        /// <summary>
        /// Public and writable, so setting it after construction switches Cost between
        /// m_impedance_cost and the curve length.
        /// </summary>
        public bool HasImpedanceCost = false;
        #endregion
    }
    
}
