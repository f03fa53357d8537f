/*
 * Wraps one point object in a Rhino document as a network access node. It holds the node's link to
 * a network edge, its shortest distances to neighboring nodes, and numeric weights, boolean flags
 * and text keys that mirror the object's user strings. It also stores centrality, betweenness and
 * redundancy results. The Parse methods read user strings into in-memory dictionaries, and the
 * Set, Save and Remove methods write them back through the document and object reference captured
 * at construction. Each Has flag records whether its group holds data, and the Clean methods reset
 * a group before it is filled again.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

using Newtonsoft.Json;

namespace LANMEREN
{
    public class AccessPoint : LANMEREN.Interfaces.IWeight
    {
        /// <summary>
        /// The document object id taken from the reference; ParseWeight uses it to look the object
        /// up again with doc.Objects.Find.
        /// </summary>
        Guid _ID;

        RhinoDoc doc;

        /// <summary>
        /// Every user-string read and write except ParseWeight goes through this reference, so it
        /// must stay valid for the node's lifetime.
        /// </summary>
        ObjRef point_ref;
        /// <summary>
        /// Copied from the object's location when the node is created; assigning Point later
        /// changes only this field, not the document object.
        /// </summary>
        Point3d _Point;
        
        /// <summary>
        /// The connection to the network is described by this point on the edge, a value along the
        /// edge and the offset distance, all filled in from outside through the matching
        /// properties.
        /// </summary>
        Point3d _EdgePoint;
        double _EdgeParameter;
        double _DistanceToEdge;

        Guid _Edge;
        Line _EdgeConnectionLine;

        /// <summary>
        /// Starts as the empty Guid; _HasSavedEdge, not the Guid value, tells whether an edge was
        /// saved.
        /// </summary>
        Guid _SavedEdge = new Guid();
        /// <summary>
        /// Role markers for the analysis; the constructor sets all three to false.
        /// </summary>
        bool _Origin;
        bool _Destination;
        bool _Observer;

        public double ActiveWeight { get; set; }
        public string ActiveWeightName { get; set; }
        public System.Drawing.Color ActiveColor { get; set; }

        //A dictonary of neighboring access points and the distances of the shortest path to those nodes
        Dictionary<Guid, double> _Neighbors = new Dictionary<Guid, double>();

        //Some algorithms, like and betweenness centrality, require that intermediate paths are saved, so that they can be reconstructed
        //In the dictionary, the key is represents another node, and the value is a tuple with this node and the distance between them
        Dictionary<int, Tuple<int, double>> _NodeGradient = new Dictionary<int, Tuple<int, double>>();

        /// <summary>
        /// The constructor overrides this initial true with false, so a new node always starts
        /// unconnected.
        /// </summary>
        bool _IsConnected = true;
        bool _HasSavedEdge = false;

        //some access points have weights. Most commonly these will be attractors that have attraction weights.
        bool _HasWeights = false;
        /// <summary>
        /// Weight values keyed by weight name, mirrored in the point's user strings under the same
        /// names.
        /// </summary>
        Dictionary<string, double> _Weights = new Dictionary<string, double>();
        
        bool _HasFlags = false;
        Dictionary<string, bool> _Flags = new Dictionary<string, bool>();

        bool _HasKey = false;
        Dictionary<string, string> _Keys = new Dictionary<string, string>();

        bool _HasCentrality = false;
        //Reach centrality measures the total number of other nodes that can reach this node
        double _Reach = 0;
        /// <summary>
        /// Set of node ids counted toward this node's reach; CleanCentrality empties it, keeping
        /// the same set instance.
        /// </summary>
        public HashSet<Guid> ReachedAccessNodes = new HashSet<Guid>();

        //Gravity measure used as the same as network reach measured if the weight of path is the cost of the portion within the network radius
        double _Gravity = 0;
        double _Closeness = 0;        
        //closeness centrality is a measure of how fast any given node can reach all other nodes, and straightness is inverse
        double _Straightness = 0;

        //Separate mappings of weights to centrality

        //Reach of nodes within an axial map by weight
        public Dictionary<string, double> WeightReach = new Dictionary<string, double>();
        /// <summary>
        /// These weight-keyed centrality maps are not touched by CleanCentrality and keep their
        /// entries across runs unless cleared elsewhere.
        /// </summary>
        public Dictionary<string, double> WeightGravity = new Dictionary<string, double>();
        public Dictionary<string, double> WeightCloseness = new Dictionary<string, double>();
        public Dictionary<string, double> WeightStraightness = new Dictionary<string, double>();

        //Partial gravity is used by the Huff model to weight observers in gravitiy
        public Dictionary<Guid, double> PartialGravity = new Dictionary<Guid, double>();
        //Probability is for the index for a given destination of an access node of being captured by this access node
        public Dictionary<Guid, double> PartialProbability = new Dictionary<Guid, double>();

        /// <summary>
        /// Tracked apart from _HasCentrality, so clearing centrality leaves betweenness and its
        /// flag as they are.
        /// </summary>
        bool _HasBetweenness;
        double _Betweenness = 0;

        //Redundancy measures the amount of other paths that exist between two nodes that are sub-optimal with respect to network distance
        //we can track the average, but we need to track each shortest path and its length to other nodes        
        bool _HasRedundancy
        ;
        /// <summary>
        /// Public field behind RedundancyIndex; writing the field directly does not set
        /// _HasRedundancy, while the property setter does.
        /// </summary>
        public double _RedundancyIndex = 0;
        public double RedundancyCoefficent = 0;
        double _RedundandPathCount = 0;
        /// <summary>
        /// These three maps are keyed by the id of the other node and are emptied together by
        /// CleanRedundancy.
        /// </summary>
        public Dictionary<Guid, double> DistanceMap = new Dictionary<Guid, double>();
        public Dictionary<Guid, Path> ShortestPaths = new Dictionary<Guid, Path>();
        public Dictionary<Guid, HashSet<Guid>> EdgesOnPath = new Dictionary<Guid, HashSet<Guid>>();

        //used by the networkanalyst class to decide if a point has been connected or if it already exists at the right distance/direction
        int _SnapType = -1;
        /// <summary>
        /// Exposed through MinDistance, with no range check on the stored value.
        /// </summary>
        double _MinDistance = 0;


        /// <summary>
        /// creates an access node from a given point
        /// </summary>
        /// <param name="point"></param>
        public AccessPoint(RhinoDoc doc, ObjRef point_object)
        {
            // The reference must resolve to a point object, because the location is read from its
            // Point geometry.
            _ID = point_object.ObjectId;
            point_ref = point_object;
            this.doc = doc;
            _Point = point_ref.Point().Location;
            // Connection state always starts false here; a caller marks the node connected after
            // attaching it to an edge.
            _IsConnected = false;

            _Origin = false;
            _Destination = false;
            _Observer = false;
        }

        /// <summary>
        /// Returns the same reference held internally, not a copy.
        /// </summary>
        public ObjRef objRef {
            get { return point_ref; }
        }

        public double MinDistance {
            get { return _MinDistance; }
            set { _MinDistance = value; }
        }

        public Guid Edge
        {
            get { return _Edge; }
            set { _Edge = value; }
        }

        public Guid SavedEdge
        {
            get { return _SavedEdge; }
            // Any assignment, including the empty Guid, marks the node as having a saved edge.
            set {
                _SavedEdge = value;
                _HasSavedEdge = true;
            }
        }
        public bool HasSavedEdge { get { return _HasSavedEdge; } }
        /// <summary>
        /// Clears both the flag and the value, so HasSavedEdge is false until SavedEdge is assigned
        /// again.
        /// </summary>
        public void CleanSavedEdge ()
        {
            _HasSavedEdge = false;
            _SavedEdge = new Guid();
        }

        public Point3d Point
        {
            get { return _Point; }
            set { _Point = value; }
        }

        public Point3d PointOnEdge
        {
            get { return _EdgePoint; }
            set
            {
                _EdgePoint = value;
            }
        }
        /// <summary>
        /// Stored as is in _EdgeParameter, with no conversion between a curve parameter and a
        /// length.
        /// </summary>
        public double NetworkDistanceAlongEdge
        {
            get { return _EdgeParameter; }
            set { _EdgeParameter = value; }
        }
        public Line Connection
        {
            get { return _EdgeConnectionLine; }
            set { _EdgeConnectionLine = value; }
        }
        public double DistanceFromEdge
        {
            get { return _DistanceToEdge; }
            set { _DistanceToEdge = value; }
        }


        /// <summary>
        /// Records only the edge id and marks the node unconnected; the point on the edge, distance
        /// and connection line must be set separately before IsConnected is set to true.
        /// </summary>
        public void AddEdge(Guid guid, Curve curve)
        {            
            _Edge = guid;
            _IsConnected = false;
        }

        public bool IsConnected { 
            get { 
                return _IsConnected;
            } 
            set { _IsConnected = value;  }
        }

        /// <summary>
        /// True only for snap type 1; the initial value -1, and the value restored by
        /// CleanConnection, both read as false.
        /// </summary>
        public bool AtNode
        {
            get
            {
                if (_SnapType == 1)
                    return true;
                return false;
            }
        }


        /// <summary>
        /// Write-only; the value can be observed only through AtNode.
        /// </summary>
        public int SnapType
        {
            set { _SnapType = value; }            
        }

        /// <summary>
        /// DistanceFromEdge is reset to -1 rather than 0, so an unconnected node can be told apart
        /// from one lying exactly on its edge. The connection line and the saved edge are left
        /// unchanged.
        /// </summary>
        public void CleanConnection() {
            _Edge = new Guid();
            _IsConnected = false;            
            _EdgePoint = new Point3d();
            _EdgeParameter = 0;
            _DistanceToEdge = -1;
            _SnapType = -1;           
        }

        /// <summary>
        /// Replaces both dictionaries with new instances, so a dictionary obtained earlier from
        /// Neighbors or Gradient keeps its old contents.
        /// </summary>
        public void CleanNeighbors()
        {
            _Neighbors = new Dictionary<Guid, double>();
            _NodeGradient = new Dictionary<int, Tuple<int, double>>();            
        }

        public void CleanGradient()
        {
            _NodeGradient = new Dictionary<int, Tuple<int, double>>();
        }
        /// <summary>
        /// Keeps the shortest distance seen per neighbor: if 12.5 is stored, adding 10 stores 10,
        /// and adding 15 afterwards leaves 10.
        /// </summary>
        public void AddNeighbor(Guid accessNodeKey, double distance)
        {            
            if (_Neighbors.ContainsKey(accessNodeKey))
            {
                if (_Neighbors[accessNodeKey] > distance)
                    _Neighbors[accessNodeKey] = distance;
            } else
            {
                _Neighbors[accessNodeKey] = distance;              
            }

        }

        public Dictionary<Guid, double> Neighbors { get { return _Neighbors; } }
        public Dictionary<int, Tuple<int, double>> Gradient { get {  return _NodeGradient; } }

        public bool IsOrigin {  get  { return _Origin; } set { _Origin = value; } }
        public bool IsDestination { get { return _Destination; } set { _Destination = value; } }
        public bool IsObserver { get { return _Observer; } set { _Observer = value; } }

        /// <summary>
        /// Parses the weight from its base layer, sets 
        /// </summary>
        /// <returns></returns>
        public bool ParseWeight(string weight_name)
        {
            // The names "Count" and "None" are rejected, as is a missing user string. A value that
            // exists but is not a number returns true without storing a weight.
            try
            {
                var point = doc.Objects.Find(_ID);                
                if (weight_name == "Count") return false;
                if (weight_name == "None") return false;
                if (point.Attributes.GetUserString(weight_name) == null) return false;
                var val = point.Attributes.GetUserString(weight_name);
                double result;
                if (Double.TryParse(val, out result))
                {
                    // SetWeight runs with its default save, so the parsed value is written back to
                    // the user string as text.
                    SetWeight(weight_name, result);
                    _HasWeights = true;
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Rebuilds the weight dictionary from all user strings. It returns the accepted names, or
        /// false with an empty list if anything throws.
        /// </summary>
        public bool ParseWeights(out List<string> weight_names)
        {
            try
            {
                // Works on a duplicate of the attributes so that renamed keys can be gathered and
                // committed in one ModifyAttributes call at the end.
                var att = point_ref.Object().Attributes.Duplicate();
                HashSet<string> temp_names = new HashSet<string>();
                _Weights.Clear();
                _HasWeights = false;

                var userstrings = att.GetUserStrings();
                foreach (string key in userstrings.Keys)
                {//iterate through each of the userstrings attatched to this edge looking for parsable explode values
                    string spec_key = "";
                  // Keys rejected by TryWeightName are skipped. When it returns a different name,
                  // the user string is moved to that name on the copy.
                  if (!Core.Utilities.IO.TryWeightName(key, out spec_key)) { /*key can't be parsed and so it is unuseable and we should test the next*/ }
                    else
                    {
                        string qval = userstrings[key];
                        if (spec_key != key)
                        {
                            att.DeleteUserString(key);
                            att.SetUserString(spec_key, qval);
                        }
                        double temp;
                        // Values are tried first as double and then as int; a value that fails
                        // both is ignored and its key stays out of weight_names.
                        if (Double.TryParse(qval, out temp))
                        {//the key can be parsed and the userstring can be parsed. Save the result.
                            temp_names.Add(spec_key);
                            SetWeight(spec_key, temp);
                            _HasWeights = true;
                        }
                        else
                        {
                            int temp_i;
                            if (Int32.TryParse(qval, out temp_i))
                            {
                                temp_names.Add(spec_key);
                                SetWeight(spec_key, temp_i);
                                _HasWeights = true;
                            }
                            else
                            {//the key can be used, but the userstring cannot and so it is unuseable and we should test the next
                            }
                        }
                    }
                }
                // Names come from a set, so two raw keys that map to the same weight name are
                // reported once.
                weight_names = temp_names.ToList();
                bool result = doc.Objects.ModifyAttributes(point_ref, att, true);
                return true;
            }
            catch {
                // The weight dictionary was already cleared before the failure, so it may be empty
                // or only partly refilled.
                weight_names = new List<string>();
                return false; }
        }

        /// <summary>
        /// Returns the fallback for an unknown name; for example, Weight("Area", 1) on a node with
        /// no "Area" weight yields 1.
        /// </summary>
        public double Weight (string weight_name,double default_weight = 0) {
            if (_Weights.ContainsKey(weight_name))
                return _Weights[weight_name];
            return default_weight;
        }

        public bool HasWeight (string name) {
            // Checks the group flag first, so a dictionary emptied without updating _HasWeights
            // reads as having no weights.
            if (!_HasWeights) return false;
            if (_Weights.ContainsKey(name)) return true;
            return false;
        }

        public Dictionary<string, double> Weights { get { return _Weights; } }

        /// <summary>
        /// Overwrites any earlier value. With save, the value is written as text to the attributes
        /// returned by the object reference, without a ModifyAttributes call.
        /// </summary>
        public void SetWeight (string weight_name, double weight, bool save = true) {
            //weight has changed so this could effect the networkanalyst results
            _Weights[weight_name] = weight;
            _HasWeights = true;
            if (save)
            {
                ObjectAttributes attrs = point_ref.Object().Attributes;
                attrs.SetUserString(weight_name, weight.ToString());
            }
        }

        /// <summary>
        /// if the key does not exist, then set the weight, otherwise add the weight to the existing value
        /// </summary>
        /// <param name="weight_name"></param>
        /// <param name="weight"></param>
        /// <param name="save"></param>
        public void AddWeight(string weight_name, double weight, bool save = true)
        {
            // Accumulates values: a stored 3 plus an added 2 gives 5, and with save the user
            // string becomes "5".
            if (!_Weights.ContainsKey(weight_name))
            {
                _Weights[weight_name] = weight;
            } else
            {
                _Weights[weight_name] += weight;
            }
            _HasWeights = true;

            if (save)
            {
                ObjectAttributes atts = point_ref.Object().Attributes;
                atts.SetUserString(weight_name, _Weights[weight_name].ToString());
            }
        }

        /// <summary>
        /// Returns false without writing anything when the name has no weight in memory.
        /// </summary>
        public bool SaveWeight(string weight_name) {
            if (_Weights.ContainsKey(weight_name))
            {
                ObjectAttributes atts = point_ref.Object().Attributes;
                atts.SetUserString(weight_name, _Weights[weight_name].ToString());
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes every in-memory weight onto one duplicated attribute set and commits it with a
        /// single ModifyAttributes. User strings with no matching weight are left as they are.
        /// </summary>
        public bool SaveWeights ()
        {
            try
            {
                ObjectAttributes attrs = point_ref.Object().Attributes.Duplicate();
                foreach (string key in _Weights.Keys)
                {
                    attrs.SetUserString(key, _Weights[key].ToString());
                }
                doc.Objects.ModifyAttributes(point_ref, attrs, true);
                return true;
            }
            catch { 
                return false;
            }
        }

        /// <summary>
        /// By default it removes the weight only in memory. With save, the user string is deleted
        /// and the attributes are committed.
        /// </summary>
        public bool RemoveWeight (string key, bool save = false)
        {
            bool r = false;

            if (_Weights.ContainsKey(key))
            {
                _Weights.Remove(key);
                if (save)
                {
                    ObjectAttributes attr = point_ref.Object().Attributes;
                    attr.DeleteUserString(key);

                    doc.Objects.ModifyAttributes(point_ref, attr, true);
                }
                r = true;
            }
            // _HasWeights is recomputed from the count even when the key was absent, so removing
            // an unknown name from an empty dictionary still clears the flag.
            if (_Weights.Count == 0)
                _HasWeights = false;

            return r;
        }

        public void CleanWeights()
        {
            _Weights.Clear();
            _HasWeights = false;
        }        

        /// <summary>
        /// flags of a flag are any attribute that is not a double
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, bool> Flags { get { return _Flags; } } 

        /// <summary>
        /// Reads a single flag. "Count" is rejected, and a user string that exists but is not
        /// "true" or "false" in any casing still returns true without storing a flag.
        /// </summary>
        public bool ParseFlag(string flag_name)
        {
            try
            {
                var point = point_ref.Object();
                
                if (flag_name == "Count") return false;
                if (point_ref.Object().Attributes.GetUserString(flag_name) == null)
                {
                    return false;
                }
                var val = point_ref.Object().Attributes.GetUserString(flag_name);
                var sval = val.ToString();
                bool result;
                if (Boolean.TryParse(sval, out result))
                {
                    SetFlag(flag_name, result);
                    _HasFlags = true;
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Rebuilds the flag dictionary from every user string not starting with an underscore. It
        /// strips control characters from key names and keeps only values that parse as booleans.
        /// </summary>
        public bool ParseFlags (out List<string> flag_names) {
            try
            {
                HashSet<string> names = new HashSet<string>();
                
                var userobject = point_ref.Object();

                _Flags.Clear();
                foreach (string key in userobject.Attributes.GetUserStrings().Keys) {
                    if (key.Substring(0, 1) == "_") continue;
                    var spec_key = new string(key.Where(c => !char.IsControl(c)).ToArray());
                    if (spec_key == "Count") {  continue;  }
                    var val = userobject.Attributes.GetUserString(key);
                    // Each cleaned key is written back with its own ModifyAttributes call during
                    // the loop, unlike ParseWeights, which commits once at the end.
                    if (spec_key != key) {
                        var atts = userobject.Attributes.Duplicate();
                        atts.DeleteUserString(key);
                        atts.SetUserString(spec_key, val);
                        doc.Objects.ModifyAttributes(point_ref.ObjectId, atts, true);
                    }
                    var temp = val.ToString();
                    bool result;
                    if (Boolean.TryParse(temp, out result)) {
                        names.Add(spec_key);
                        // SetFlag saves by default, so each parsed flag is written back to the
                        // document as well.
                        SetFlag(spec_key, result);
                        _HasFlags = true;
                    }
                }
                flag_names = names.ToList();
                return true;
            }
            catch (Exception) { flag_names = new List<string>(); return false; }
        }

        /// <summary>
        /// With save, every call duplicates the attributes and commits them, so setting many flags
        /// one by one costs a document modification each time.
        /// </summary>
        public void SetFlag(string flag_name, bool flag, bool save = true) {
            _Flags[flag_name] = flag;
            _HasFlags = true;
            if (save) {
                var atts = point_ref.Object().Attributes.Duplicate();
                atts.SetUserString(flag_name, flag.ToString());
                doc.Objects.ModifyAttributes(point_ref.ObjectId, atts, true);
            }
        }

        public bool HasFlag(string flag_name) {
            if (!_HasFlags) return false;
            if (_Flags.ContainsKey(flag_name)) return true;
            return false;
        }

        /// <summary>
        /// Returns the fallback when the flag is unknown; a stored false is returned as false, not
        /// replaced by the fallback.
        /// </summary>
        public bool Flag(string flag_name, bool default_flag = false) {
            if (_Flags.ContainsKey(flag_name)) return _Flags[flag_name];
            return default_flag;
        }

        public bool SaveFlag(string flag_name) {
            if (_Flags.ContainsKey(flag_name)) {
                var atts = point_ref.Object().Attributes.Duplicate();
                atts.SetUserString(flag_name, _Flags[flag_name].ToString());
                doc.Objects.ModifyAttributes(point_ref.ObjectId, atts, true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Commits all in-memory flags at once; user strings with no matching flag are left
        /// untouched.
        /// </summary>
        public bool SaveFlags () {
            try
            {
                var atts = point_ref.Object().Attributes.Duplicate();
                foreach (string key in _Flags.Keys)
                {
                    atts.SetUserString(key, _Flags[key].ToString());
                }
                doc.Objects.ModifyAttributes(point_ref.ObjectId, atts, true);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Removes the flag in memory and, with save, deletes its user string. _HasFlags is
        /// recomputed from the remaining count either way.
        /// </summary>
        public bool RemoveFlag(string flag_name, bool save = false) {
            bool r = false;
            if (_Flags.ContainsKey(flag_name))
            {
                _Flags.Remove(flag_name);
                if (save)
                {
                    var atts = point_ref.Object().Attributes.Duplicate();
                    atts.DeleteUserString(flag_name);
                    doc.Objects.ModifyAttributes(point_ref.ObjectId, atts, true);
                }
                r = true;
            }
            if (_Flags.Count == 0)
                _HasFlags = false;
            return r;
        }
        public void CleanFlgas()
        {
            _Flags.Clear();
            _HasFlags = false;
        }

        /// <summary>
        /// Looks in text keys first, then falls back to weights converted to text. A weight of 2.5
        /// yields "2.5", a weight of 0 yields an empty string, and the fallback is used only when
        /// neither holds the name.
        /// </summary>
        public string Key (string key_name, string default_key = "") {
            if (_Keys.ContainsKey(key_name)) return _Keys[key_name];

            if (Weights.ContainsKey(key_name))
            {
                double val = Weight(key_name, 0);
                if (val == 0) { return ""; }
                else return val.ToString();
            }

            return default_key;
        }

        /// <summary>
        /// Stores whatever text the user string holds, with no type check; "Count" and missing
        /// strings return false.
        /// </summary>
        public bool ParseKey (string name) {
            try
            {
                var point = point_ref.Object();
                if (name == "Count") return false;
                if (point.Attributes.GetUserString(name) == null) return false;
                var key_value = point.Attributes.GetUserString(name);
                _Keys[name] = key_value;
                _HasKey = true;
                return true;
            }
            catch { return false; }
        }
       
        public void SetKey (string key_name, string value, bool save = true) {
            _Keys[key_name] = value;
            _HasKey = true;

            if (save) {
                var atts = point_ref.Object().Attributes.Duplicate();
                atts.SetUserString(key_name, value);
                doc.Objects.ModifyAttributes(point_ref.ObjectId, atts, true);
            }
        }

        /// <summary>
        /// Every user string not starting with an underscore and not named "Count" becomes a key,
        /// so numeric weights and boolean flags also appear here as text.
        /// </summary>
        public bool ParseKeys(out List<string> key_names)
        {
            try
            {
                HashSet<string> names = new HashSet<string>();
                var userobject = point_ref.Object();

                _Keys.Clear();

                var att = userobject.Attributes.Duplicate();
                foreach (string key in att.GetUserStrings().Keys)
                {
                    if (key.Substring(0, 1) == "_") continue;
                    var spec_key = new string(key.Where(c => !char.IsControl(c)).ToArray());
                    if (spec_key == "Count") { continue; }
                    var val = att.GetUserString(key);

                    if (spec_key != key)
                    {
                        att.DeleteUserString(key);
                        att.SetUserString(spec_key, val.ToString());
                    }
                    names.Add(key);
                    _HasKey = true;
                    // SetKey saves by default, so each key value is written back under its cleaned
                    // name in a separate ModifyAttributes call.
                    SetKey(spec_key, val);
                }
                key_names = names.ToList();
                return true;
            }
            catch (Exception) { key_names = new List<string>(); return false; }
        }

        public void CleanKeys()
        {
           _Keys.Clear();
            _HasKey = false;
        }

        /// <summary>
        /// Resets the scalar measures, the reached set and the Huff-model maps. The weight-keyed
        /// centrality maps, betweenness and redundancy data keep their values.
        /// </summary>
        public void CleanCentrality()
        {
            _Reach = 0;
            _Gravity = 0;
            _Closeness = 0;
            _Straightness = 0;
            _HasCentrality = false;
            ReachedAccessNodes.Clear();
            
            PartialGravity.Clear();
            PartialProbability.Clear();
        }        
        public bool HasCentrality { get { return _HasCentrality; } }
        public double Reach {
            get { return _Reach; }
            // Any assignment, including 0, marks the node as having centrality results; the other
            // centrality setters behave the same way.
            set {
                _Reach = value;
                _HasCentrality = true;
            }
        }

        public double Straightness { get { return _Straightness; } set { _Straightness = value; _HasCentrality = true; } }
        public double Closeness { get { return _Closeness; } set { _Closeness = value; _HasCentrality = true; } }
        public double Gravity { get { return _Gravity; } set { _Gravity = value; _HasCentrality = true; } }
        
        public bool HasBetweenness { get { return _HasBetweenness; } }
        public double Betweenness { get { return _Betweenness; } set { _Betweenness = value; _HasBetweenness = true; } }
        /// <summary>
        /// Clears the value and its flag together, so HasBetweenness reads false until Betweenness
        /// is assigned again.
        /// </summary>
        public void CleanBetweenness() {
            _HasBetweenness = false;
            _Betweenness = 0;
        }
        public bool HasRedundacy { get { return _HasRedundancy; }  }
        /// <summary>
        /// Empties the path maps and zeroes all redundancy values, leaving the node without
        /// redundancy results until a setter marks it again.
        /// </summary>
        public void CleanRedundancy ()
        {
            DistanceMap.Clear();
            ShortestPaths.Clear();
            EdgesOnPath.Clear();
            RedundancyCoefficent = 0;
            _RedundancyIndex = 0;
            _RedundandPathCount = 0;
            _HasRedundancy = false;
        }
        public double RedundandPathCount
        {
            // Setting the count marks the node as having redundancy results, the same as setting
            // RedundancyIndex.
            set
            {
                _RedundandPathCount = value;
                _HasRedundancy = true;
            }
            get { return _RedundandPathCount; }
        }
        public double RedundancyIndex
        {
            get { return _RedundancyIndex; }
            set { _RedundancyIndex = value; _HasRedundancy = true; }
        }
    }  

}
