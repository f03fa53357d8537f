// Stand-in for RhinoCommon's document: objects with ids and attributes, layers, groups, strings and
// the document events, raised as Rhino raises them. Only what the plug-in calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
    public class DocumentEventArgs : EventArgs
    {
    }

    public class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; private set; }

        public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
        public static event EventHandler<RhinoReplaceObjectEventArgs> ReplaceRhinoObject;
        public static event EventHandler<DocumentEventArgs> CloseDocument;

        public ObjectTable Objects { get; }
        public LayerTable Layers { get; } = new LayerTable();
        public GroupTable Groups { get; } = new GroupTable();
        public StringTable Strings { get; } = new StringTable();
        public ViewTable Views { get; }
        public double ModelAbsoluteTolerance { get; set; } = 0.001;

        public RhinoDoc()
        {
            Objects = new ObjectTable(this);
            Views = new ViewTable(this);
            ActiveDoc = this;
        }

        public ObjectAttributes CreateDefaultAttributes() => new ObjectAttributes { LayerIndex = Layers.CurrentLayerIndex };

        internal void OnAdd(RhinoObject o) => AddRhinoObject?.Invoke(this, new RhinoObjectEventArgs(o));
        internal void OnDelete(RhinoObject o) => DeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(o));
        internal void OnReplace(RhinoObject oldObject) => ReplaceRhinoObject?.Invoke(this, new RhinoReplaceObjectEventArgs(oldObject));

        /// <summary>Closes the document, as Rhino does when a file is closed.</summary>
        public void Close() => CloseDocument?.Invoke(this, new DocumentEventArgs());
    }
}

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint
    {
        None = 0, Point = 1, PointSet = 2, Curve = 4, Surface = 8, Brep = 0x10, Mesh = 0x20,
        Annotation = 0x200, TextDot = 0x2000, PointCloud = PointSet, AnyObject = 0xFFFFFFFF
    }

    [Flags]
    public enum ObjectDecoration { None = 0, StartArrowhead = 8, EndArrowhead = 16, BothArrowhead = 24 }

    public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1, ColorFromMaterial = 2, ColorFromParent = 3 }

    public class RhinoObjectEventArgs : EventArgs
    {
        public RhinoObject TheObject { get; }
        public Guid ObjectId => TheObject.Id;
        public RhinoObjectEventArgs(RhinoObject o) { TheObject = o; }
    }

    public class RhinoReplaceObjectEventArgs : EventArgs
    {
        public RhinoObject OldRhinoObject { get; }
        public Guid ObjectId => OldRhinoObject.Id;
        public RhinoReplaceObjectEventArgs(RhinoObject oldObject) { OldRhinoObject = oldObject; }
    }

    public class ObjectAttributes
    {
        NameValueCollection _strings = new NameValueCollection();
        List<int> _groups = new List<int>();
        public int LayerIndex { get; set; }
        public string Name { get; set; } = "";
        public System.Drawing.Color ObjectColor { get; set; } = System.Drawing.Color.Black;
        public ObjectColorSource ColorSource { get; set; }
        public ObjectDecoration ObjectDecoration { get; set; }
        public Rhino.Collections.ArchivableDictionary UserDictionary { get; private set; } = new Rhino.Collections.ArchivableDictionary();
        public int UserStringCount => _strings.Count;

        public bool SetUserString(string key, string value)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (value == null) _strings.Remove(key); else _strings[key] = value;
            return true;
        }
        public string GetUserString(string key) => _strings[key];
        public NameValueCollection GetUserStrings() => new NameValueCollection(_strings);
        public void DeleteAllUserStrings() => _strings.Clear();
        public bool DeleteUserString(string key) { bool had = _strings[key] != null; _strings.Remove(key); return had; }
        public void AddToGroup(int groupIndex) { if (!_groups.Contains(groupIndex)) _groups.Add(groupIndex); }
        public int[] GetGroupList() => _groups.Count == 0 ? null : _groups.ToArray();

        public ObjectAttributes Duplicate()
        {
            var a = (ObjectAttributes)MemberwiseClone();
            a._groups = new List<int>(_groups);
            a.UserDictionary = UserDictionary.Clone();
            a._strings = new NameValueCollection(_strings);
            return a;
        }
    }

    public class RhinoObject
    {
        internal RhinoDoc Doc;
        internal bool Selected;
        public Guid Id { get; internal set; }
        public GeometryBase Geometry { get; internal set; }
        public ObjectAttributes Attributes { get; set; }

        public ObjectType ObjectType => Geometry switch
        {
            Point => ObjectType.Point,
            PointCloud => ObjectType.PointSet,
            Curve => ObjectType.Curve,
            TextDot => ObjectType.TextDot,
            TextEntity => ObjectType.Annotation,
            _ => ObjectType.None
        };

        public int IsSelected(bool checkSubObjects) => Selected ? 2 : 0;
    }

    public class ObjRef
    {
        readonly RhinoObject _object;
        public Guid ObjectId { get; }
        public ObjRef(RhinoObject o) { _object = o; ObjectId = o.Id; }
        public ObjRef(Guid id) { ObjectId = id; _object = RhinoDoc.ActiveDoc?.Objects.Find(id); }

        /// <summary>The object with this id now in the document (a replaced object has a new one), else the one referred to.</summary>
        public RhinoObject Object() => _object?.Doc?.Objects.Find(ObjectId) ?? _object;
        public Curve Curve() => Object()?.Geometry as Curve;
        public Point Point() => Object()?.Geometry as Point;
        public PointCloud PointCloud() => Object()?.Geometry as PointCloud;
    }

    public class Layer
    {
        public string Name { get; set; }
        public int Index { get; internal set; }
        public int LayerIndex => Index;
        public Guid Id { get; } = Guid.NewGuid();
        public Guid ParentLayerId { get; set; }
        public System.Drawing.Color Color { get; set; } = System.Drawing.Color.Black;
        public override string ToString() => Name;
    }
}

namespace Rhino.DocObjects.Tables
{
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly RhinoDoc _doc;
        readonly List<RhinoObject> _objects = new List<RhinoObject>();
        internal ObjectTable(RhinoDoc doc) { _doc = doc; }

        public int Count => _objects.Count;
        public IEnumerator<RhinoObject> GetEnumerator() => _objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public RhinoObject Find(Guid id) => _objects.FirstOrDefault(o => o.Id == id);

        public Guid Add(GeometryBase geometry, ObjectAttributes attributes = null)
        {
            if (geometry == null || !geometry.IsValid) return Guid.Empty;
            var o = new RhinoObject
            {
                Doc = _doc,
                Id = Guid.NewGuid(),
                Geometry = geometry.Duplicate(),
                Attributes = attributes?.Duplicate() ?? _doc.CreateDefaultAttributes()
            };
            _objects.Add(o);
            _doc.OnAdd(o);
            return o.Id;
        }
        public Guid AddPoint(Point3d point, ObjectAttributes attributes = null) => Add(new Point(point), attributes);
        public Guid AddCurve(Curve curve, ObjectAttributes attributes = null) => Add(curve, attributes);
        public Guid AddLine(Line line, ObjectAttributes attributes = null) => Add(new LineCurve(line), attributes);
        public Guid AddArc(Arc arc, ObjectAttributes attributes = null) => Add(new ArcCurve(arc), attributes);
        public Guid AddPolyline(IEnumerable<Point3d> points, ObjectAttributes attributes = null) => Add(new PolylineCurve(points), attributes);
        public Guid AddTextDot(string text, Point3d location, ObjectAttributes attributes = null) => Add(new TextDot(text, location), attributes);
        /// <summary>
        /// Height, font name, bold and italic are dropped, so only the text and plane are kept.
        /// Rhino builds the text entity with them.
        /// </summary>
        public Guid AddText(string text, Plane plane, double height, string fontName, bool bold, bool italic, ObjectAttributes attributes = null)
            => Add(new TextEntity { PlainText = text, Plane = plane }, attributes);

        public bool Delete(Guid id, bool quiet)
        {
            var o = Find(id);
            if (o == null) return false;
            _objects.Remove(o);
            _doc.OnDelete(o);
            return true;
        }
        public bool Delete(ObjRef objref, bool quiet) => Delete(objref.ObjectId, quiet);
        public int Delete(IEnumerable<Guid> objectIds, bool quiet) => objectIds.ToList().Count(id => Delete(id, quiet));

        /// <summary>Replaces an object's geometry, keeping its id: raises replace, delete and add, as Rhino does.</summary>
        public bool Replace(Guid id, GeometryBase geometry)
        {
            var old = Find(id);
            if (old == null || geometry == null) return false;
            var o = new RhinoObject { Doc = _doc, Id = id, Geometry = geometry.Duplicate(), Attributes = old.Attributes, Selected = old.Selected };
            _doc.OnReplace(old);
            _objects[_objects.IndexOf(old)] = o;
            _doc.OnDelete(old);
            _doc.OnAdd(o);
            return true;
        }

        /// <summary>
        /// deleteOriginal is ignored here, and the object is always replaced under its own id.
        /// Rhino, when given false, keeps the original and adds a transformed copy under a new id.
        /// </summary>
        public bool Transform(Guid id, Transform xform, bool deleteOriginal)
        {
            var o = Find(id);
            if (o == null) return false;
            var g = o.Geometry.Duplicate();
            g.Transform(xform);
            return Replace(id, g);
        }

        /// <summary>
        /// This stub stores a copy of the attributes and raises no event. Rhino also raises
        /// RhinoDoc.ModifyObjectAttributes for the change.
        /// </summary>
        public bool ModifyAttributes(Guid id, ObjectAttributes attributes, bool quiet)
        {
            var o = Find(id);
            if (o == null || attributes == null) return false;
            o.Attributes = attributes.Duplicate();
            return true;
        }
        public bool ModifyAttributes(ObjRef objref, ObjectAttributes attributes, bool quiet) => ModifyAttributes(objref.ObjectId, attributes, quiet);

        public bool Select(Guid id) { var o = Find(id); if (o == null) return false; o.Selected = true; return true; }
        public int Select(IEnumerable<Guid> ids) => ids.Count(Select);
        public int UnselectAll() { int n = _objects.Count(o => o.Selected); _objects.ForEach(o => o.Selected = false); return n; }
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) => _objects.Where(o => o.Selected).ToList();
    }

    public class LayerTable : IEnumerable<Layer>
    {
        readonly List<Layer> _layers = new List<Layer> { new Layer { Name = "Default", Index = 0 } };
        public int CurrentLayerIndex { get; set; }
        public Layer CurrentLayer => _layers[CurrentLayerIndex];
        public Layer this[int index] => _layers[index];
        public IEnumerator<Layer> GetEnumerator() => _layers.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public int Add(Layer layer) { if (_layers.Any(l => l.Name == layer.Name && l.ParentLayerId == layer.ParentLayerId)) return -1; layer.Index = _layers.Count; _layers.Add(layer); return layer.Index; }
        public Layer FindName(string name) => _layers.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public class GroupTable
    {
        readonly List<string> _names = new List<string>();
        /// <summary>The new group's index, or -1 when a group of this name is already there.</summary>
        public int Add(string name)
        {
            if (_names.Contains(name)) return -1;
            _names.Add(name);
            return _names.Count - 1;
        }
        /// <summary>The index of the group with this name, or -1.</summary>
        public int Find(string name, bool ignoreDeletedGroups) => _names.IndexOf(name);
    }

    public class StringTable
    {
        readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        public string GetValue(string key) => _values.TryGetValue(key, out var v) ? v : null;
        public string SetString(string key, string value)
        {
            _values.TryGetValue(key, out var old);
            if (value == null) _values.Remove(key); else _values[key] = value;
            return old;
        }
    }

    public class ViewTable
    {
        readonly RhinoDoc _doc;
        internal ViewTable(RhinoDoc doc) { _doc = doc; }
        /// <summary>Redraws the views: raises the display pipeline's draw events.</summary>
        public void Redraw() => Rhino.Display.DisplayPipeline.Draw(_doc);
    }
}
