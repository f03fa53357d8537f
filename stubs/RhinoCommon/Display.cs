// Stand-in for Rhino's display pipeline (a renderer, not rebuilt): a redraw raises the draw events,
// and each thing drawn is written as one line of text.
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.Display
{
    public enum PointStyle { Simple = 1, ActivePoint = 3 }

    public class DrawEventArgs : EventArgs
    {
        public RhinoDoc RhinoDoc { get; }
        public DisplayPipeline Display { get; }
        internal DrawEventArgs(RhinoDoc doc, DisplayPipeline display) { RhinoDoc = doc; Display = display; }
    }

    public class RhinoViewport
    {
        /// <summary>A top view at scale one: screen x is world x, screen y is minus world y.</summary>
        public Point2d WorldToClient(Point3d p) => new Point2d(p.X, -p.Y);
    }

    public class DisplayPipeline
    {
        public static event EventHandler<DrawEventArgs> DrawForeground;

        public RhinoViewport Viewport { get; } = new RhinoViewport();

        /// <summary>
        /// DrawForeground is raised once per redraw, with one fresh pipeline and a null sender.
        /// Rhino raises it for each viewport as that view is drawn.
        /// </summary>
        internal static void Draw(RhinoDoc doc)
        {
            var display = new DisplayPipeline();
            DrawForeground?.Invoke(null, new DrawEventArgs(doc, display));
        }

        static string P(Point3d p) => string.Format(CultureInfo.InvariantCulture, "{0:0.###},{1:0.###},{2:0.###}", p.X, p.Y, p.Z);
        static string C(Color c) => c.IsNamedColor ? c.Name : $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        static void Out(string line) => RhinoApp.WriteLine("draw " + line);

        /// <summary>
        /// Style and radius are ignored, and the point is only written as a line of text. Rhino
        /// draws it in the viewport with that style and size.
        /// </summary>
        public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) => Out($"point {P(point)} {C(color)}");
        public void DrawLine(Line line, Color color) => Out($"line {P(line.From)} {P(line.To)} {C(color)}");
        public void DrawCurve(Curve curve, Color color, int thickness) => Out($"curve {string.Join(" ", curve.Vertices.Select(P))} {C(color)}");
        public void DrawArrowHead(Point3d tip, Vector3d direction, Color color, double screenSize, double worldSize)
            => Out($"arrow {P(tip)} {P(new Point3d(direction.X, direction.Y, direction.Z))} {C(color)}");
        public void Draw2dText(string text, Color color, Point2d screenCoordinate, bool middleJustified, int height)
            => Out(string.Format(CultureInfo.InvariantCulture, "text \"{0}\" {1:0.###},{2:0.###} {3}", text, screenCoordinate.X, screenCoordinate.Y, C(color)));
    }
}

namespace Rhino.Collections
{
    /// <summary>Keyed values kept on an object's attributes.</summary>
    public class ArchivableDictionary
    {
        readonly System.Collections.Generic.Dictionary<string, object> _items = new System.Collections.Generic.Dictionary<string, object>();
        public System.Collections.Generic.IEnumerable<string> Keys => _items.Keys.ToList();
        public object this[string key] => _items[key];
        public bool ContainsKey(string key) => _items.ContainsKey(key);
        public bool Remove(string key) => _items.Remove(key);
        public void Clear() => _items.Clear();
        public bool Set(string key, double val) { _items[key] = val; return true; }
        public bool Set(string key, int val) { _items[key] = val; return true; }
        public bool Set(string key, string val) { _items[key] = val; return true; }
        public bool Set(string key, Guid val) { _items[key] = val; return true; }
        public ArchivableDictionary Clone()
        {
            var d = new ArchivableDictionary();
            foreach (var kv in _items) d._items[kv.Key] = kv.Value;
            return d;
        }
    }
}
