// Stand-in for RhinoCommon's geometry: points, vectors, lines, polylines, line and polyline curves,
// text dots, planes, boxes, an R-tree and curve intersections, computed for real. Only the members
// the plug-in calls. Every curve here is piecewise linear, held as its vertices and their parameters.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public struct Point2d
    {
        public double X, Y;
        public Point2d(double x, double y) { X = x; Y = y; }
        public static Point2d operator +(Point2d p, Vector2d v) => new Point2d(p.X + v.X, p.Y + v.Y);
        public override string ToString() => $"{X},{Y}";
    }

    public struct Vector2d
    {
        public double X, Y;
        public Vector2d(double x, double y) { X = x; Y = y; }
    }

    public struct Point3d : IEquatable<Point3d>
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(Point3d p) { X = p.X; Y = p.Y; Z = p.Z; }
        /// <summary>
        /// Only X is tested against a lower bound here, and infinities pass. Rhino instead counts a
        /// point as invalid when any coordinate is NaN, infinite or RhinoMath.UnsetValue.
        /// </summary>
        public bool IsValid => !double.IsNaN(X) && !double.IsNaN(Y) && !double.IsNaN(Z) && X > -1e308;
        public double DistanceTo(Point3d other) => Math.Sqrt(DistanceToSquared(other));
        public double DistanceToSquared(Point3d o) => (X - o.X) * (X - o.X) + (Y - o.Y) * (Y - o.Y) + (Z - o.Z) * (Z - o.Z);
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d p, Point3d q) => new Vector3d(p.X - q.X, p.Y - q.Y, p.Z - q.Z);
        public static Point3d operator *(Point3d p, double t) => new Point3d(p.X * t, p.Y * t, p.Z * t);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public bool Equals(Point3d other) => this == other;
        public override bool Equals(object obj) => obj is Point3d p && this == p;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
    }

    public struct Vector3d
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public bool Unitize()
        {
            double l = Length;
            if (l == 0) return false;
            X /= l; Y /= l; Z /= l;
            return true;
        }
        public static Vector3d CrossProduct(Vector3d a, Vector3d b) => new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static double Multiply(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        /// <summary>The angle between two vectors, in radians from 0 to pi.</summary>
        public static double VectorAngle(Vector3d a, Vector3d b)
        {
            if (!a.Unitize() || !b.Unitize()) return double.NaN;
            double d = Math.Max(-1, Math.Min(1, a * b));
            return Math.Acos(d);
        }
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator *(Vector3d a, double t) => new Vector3d(a.X * t, a.Y * t, a.Z * t);
        public static Vector3d operator /(Vector3d a, double t) => new Vector3d(a.X / t, a.Y / t, a.Z / t);
        public static double operator *(Vector3d a, Vector3d b) => Multiply(a, b);
        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
    }

    public struct Interval
    {
        public double T0 { get; set; }
        public double T1 { get; set; }
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
        public double ParameterAt(double normalized) => T0 + normalized * (T1 - T0);
        public double NormalizedParameterAt(double t) => (T1 == T0) ? 0 : (t - T0) / (T1 - T0);
    }

    public struct Line
    {
        public Point3d From { get; set; }
        public Point3d To { get; set; }
        public Line(Point3d from, Point3d to) { From = from; To = to; }
        public double Length => From.DistanceTo(To);
        public Vector3d Direction => To - From;
        public Point3d PointAt(double t) => From + (To - From) * t;
        public double ClosestParameter(Point3d p)
        {
            var d = Direction;
            double l2 = d * d;
            return l2 == 0 ? 0 : ((p - From) * d) / l2;
        }
        public Point3d ClosestPoint(Point3d p, bool limitToFiniteSegment)
        {
            double t = ClosestParameter(p);
            if (limitToFiniteSegment) t = Math.Max(0, Math.Min(1, t));
            return PointAt(t);
        }
        public NurbsCurve ToNurbsCurve() => new NurbsCurve(new[] { From, To }, new[] { 0, Length });
    }

    public class Polyline : List<Point3d>
    {
        public Polyline() { }
        public Polyline(IEnumerable<Point3d> points) : base(points) { }
        public bool IsClosed => Count > 2 && this[0].DistanceTo(this[Count - 1]) <= 1e-12;
        public int SegmentCount => Math.Max(0, Count - 1);
        public double Length { get { double l = 0; for (int i = 1; i < Count; i++) l += this[i - 1].DistanceTo(this[i]); return l; } }
        public Line SegmentAt(int index) => new Line(this[index], this[index + 1]);
        /// <summary>Parameter i is vertex i; a fraction lies on the segment after it.</summary>
        public Point3d PointAt(double t)
        {
            if (t <= 0) return this[0];
            if (t >= Count - 1) return this[Count - 1];
            int i = (int)Math.Floor(t);
            return SegmentAt(i).PointAt(t - i);
        }
        public double ClosestParameter(Point3d p)
        {
            double best = double.MaxValue, bestT = 0;
            for (int i = 0; i < SegmentCount; i++)
            {
                var s = SegmentAt(i);
                double t = Math.Max(0, Math.Min(1, s.ClosestParameter(p)));
                double d = s.PointAt(t).DistanceTo(p);
                if (d < best) { best = d; bestT = i + t; }
            }
            return bestT;
        }
    }

    public struct Plane
    {
        public Point3d Origin { get; set; }
        /// <summary>
        /// The normal is ignored and only the origin is kept, so every plane here has no
        /// orientation. Rhino's Plane also builds X, Y and Z axes from the normal.
        /// </summary>
        public Plane(Point3d origin, Vector3d normal) { Origin = origin; }
    }

    public struct BoundingBox
    {
        public Point3d Min { get; set; }
        public Point3d Max { get; set; }
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
        public BoundingBox(IEnumerable<Point3d> points)
        {
            var list = points.ToList();
            Min = new Point3d(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z));
            Max = new Point3d(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z));
        }
        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 1, 1), new Point3d(-1, -1, -1));
        public bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public Point3d Corner(bool minX, bool minY, bool minZ) => new Point3d(minX ? Min.X : Max.X, minY ? Min.Y : Max.Y, minZ ? Min.Z : Max.Z);
        internal bool Overlaps(BoundingBox o) => Min.X <= o.Max.X && Max.X >= o.Min.X && Min.Y <= o.Max.Y && Max.Y >= o.Min.Y && Min.Z <= o.Max.Z && Max.Z >= o.Min.Z;
    }

    public struct Sphere
    {
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public Sphere(Point3d center, double radius) { Center = center; Radius = radius; }
    }

    /// <summary>An affine transformation, held as a 4 by 4 matrix.</summary>
    public struct Transform
    {
        double[,] _m;
        /// <summary>
        /// A default Transform reads as the identity here, while Rhino's default Transform struct
        /// is all zeros. Once this array exists, copies of the struct share it, so setting an entry
        /// through one copy changes the others. Rhino's Transform holds its sixteen values in the
        /// struct itself.
        /// </summary>
        double[,] M => _m ??= new double[4, 4] { { 1, 0, 0, 0 }, { 0, 1, 0, 0 }, { 0, 0, 1, 0 }, { 0, 0, 0, 1 } };
        public double this[int row, int column] { get => M[row, column]; set => M[row, column] = value; }
        public static Transform Translation(Vector3d motion) { var t = new Transform(); t[0, 3] = motion.X; t[1, 3] = motion.Y; t[2, 3] = motion.Z; return t; }
        /// <summary>
        /// The bottom row is never read, so no division by the homogeneous w takes place. Rhino's
        /// Transform divides by w when it applies a projective matrix to a point.
        /// </summary>
        public static Point3d operator *(Transform t, Point3d p) => new Point3d(
            t[0, 0] * p.X + t[0, 1] * p.Y + t[0, 2] * p.Z + t[0, 3],
            t[1, 0] * p.X + t[1, 1] * p.Y + t[1, 2] * p.Z + t[1, 3],
            t[2, 0] * p.X + t[2, 1] * p.Y + t[2, 2] * p.Z + t[2, 3]);
    }

    public abstract class GeometryBase
    {
        public virtual bool IsValid => true;
        public abstract GeometryBase Duplicate();
        public abstract bool Transform(Transform xform);
        public abstract BoundingBox GetBoundingBox(bool accurate);
    }

    public class Point : GeometryBase
    {
        public Point3d Location { get; set; }
        public Point(Point3d location) { Location = location; }
        public override GeometryBase Duplicate() => new Point(Location);
        public override bool Transform(Transform xform) { Location = xform * Location; return true; }
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Location, Location);
    }

    public class PointCloud : GeometryBase
    {
        readonly List<Point3d> _points;
        public PointCloud() { _points = new List<Point3d>(); }
        public PointCloud(IEnumerable<Point3d> points) { _points = points.ToList(); }
        public int Count => _points.Count;
        public PointCloudItem this[int index] => new PointCloudItem { Location = _points[index] };
        public Point3d[] GetPoints() => _points.ToArray();
        public override GeometryBase Duplicate() => new PointCloud(_points);
        public override bool Transform(Transform xform) { for (int i = 0; i < _points.Count; i++) _points[i] = xform * _points[i]; return true; }
        public override BoundingBox GetBoundingBox(bool accurate) => _points.Count == 0 ? BoundingBox.Empty : new BoundingBox(_points);
    }

    public class PointCloudItem
    {
        public Point3d Location { get; internal set; }
        public System.Drawing.Color Color { get; internal set; } = System.Drawing.Color.Black;
    }

    public class TextDot : GeometryBase
    {
        public Point3d Point { get; set; }
        public string Text { get; set; }
        public TextDot(string text, Point3d location) { Text = text; Point = location; }
        public override GeometryBase Duplicate() => new TextDot(Text, Point);
        public override bool Transform(Transform xform) { Point = xform * Point; return true; }
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Point, Point);
    }

    public class TextEntity : GeometryBase
    {
        public string PlainText { get; set; }
        public Plane Plane { get; set; }
        public override GeometryBase Duplicate() => (TextEntity)MemberwiseClone();
        public override bool Transform(Transform xform) { var p = Plane; p.Origin = xform * p.Origin; Plane = p; return true; }
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Plane.Origin, Plane.Origin);
    }

    /// <summary>A piecewise linear curve: vertices and, for each, its parameter.</summary>
    public abstract class Curve : GeometryBase
    {
        protected List<Point3d> _points;
        protected List<double> _t;

        protected Curve(IEnumerable<Point3d> points, IList<double> parameters)
        {
            _points = points.ToList();
            _t = parameters?.ToList() ?? Enumerable.Range(0, _points.Count).Select(i => (double)i).ToList();
        }

        /// <summary>The vertices, in order.</summary>
        public IReadOnlyList<Point3d> Vertices => _points;
        public override bool IsValid => _points.Count >= 2 && GetLength() > 0;
        public Interval Domain
        {
            get => new Interval(_t[0], _t[_t.Count - 1]);
            set
            {
                var old = Domain;
                _t = _t.Select(t => value.ParameterAt(old.NormalizedParameterAt(t))).ToList();
            }
        }
        public Point3d PointAtStart => _points[0];
        public Point3d PointAtEnd => _points[_points.Count - 1];
        public bool IsClosed => _points.Count > 2 && PointAtStart.DistanceTo(PointAtEnd) <= 1e-9;
        public double GetLength() { double l = 0; for (int i = 1; i < _points.Count; i++) l += _points[i - 1].DistanceTo(_points[i]); return l; }

        /// <summary>The length of the part of the curve between two parameters.</summary>
        public double GetLength(Interval subdomain) => Math.Abs(LengthTo(subdomain.T1) - LengthTo(subdomain.T0));
        double LengthTo(double t)
        {
            int i = Span(t);
            double l = 0;
            for (int k = 0; k < i; k++) l += _points[k].DistanceTo(_points[k + 1]);
            return l + _points[i].DistanceTo(PointAt(t));
        }

        int Span(double t)
        {
            for (int i = 0; i < _t.Count - 2; i++) if (t < _t[i + 1]) return i;
            return _t.Count - 2;
        }
        public Point3d PointAt(double t)
        {
            int i = Span(t);
            double f = (_t[i + 1] == _t[i]) ? 0 : (t - _t[i]) / (_t[i + 1] - _t[i]);
            return _points[i] + (_points[i + 1] - _points[i]) * Math.Max(0, Math.Min(1, f));
        }

        public bool ClosestPoint(Point3d testPoint, out double t)
        {
            double best = double.MaxValue; t = _t[0];
            for (int i = 0; i < _points.Count - 1; i++)
            {
                var s = new Line(_points[i], _points[i + 1]);
                double f = Math.Max(0, Math.Min(1, s.ClosestParameter(testPoint)));
                double d = s.PointAt(f).DistanceTo(testPoint);
                if (d < best) { best = d; t = _t[i] + f * (_t[i + 1] - _t[i]); }
            }
            return _points.Count > 1;
        }

        /// <summary>The parameter at a length from the start.</summary>
        public bool LengthParameter(double segmentLength, out double t)
        {
            double l = 0;
            for (int i = 0; i < _points.Count - 1; i++)
            {
                double s = _points[i].DistanceTo(_points[i + 1]);
                if (l + s >= segmentLength || i == _points.Count - 2)
                {
                    double f = s == 0 ? 0 : Math.Max(0, Math.Min(1, (segmentLength - l) / s));
                    t = _t[i] + f * (_t[i + 1] - _t[i]);
                    return segmentLength >= 0 && segmentLength <= GetLength() + 1e-9;
                }
                l += s;
            }
            t = _t[0];
            return false;
        }

        /// <summary>
        /// Every curve here answers true, arcs included, because all are held as vertices. In Rhino
        /// an ArcCurve is not a polyline and gives false.
        /// </summary>
        public bool IsPolyline() => true;
        public bool TryGetPolyline(out Polyline polyline) { polyline = new Polyline(_points); return true; }
        public NurbsCurve ToNurbsCurve() => new NurbsCurve(_points, _t);


        public override bool Transform(Transform xform) { for (int i = 0; i < _points.Count; i++) _points[i] = xform * _points[i]; return true; }
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(_points);
        protected T Copy<T>(T c) where T : Curve { c._points = new List<Point3d>(_points); c._t = new List<double>(_t); return c; }

    }

    public class LineCurve : Curve
    {
        public LineCurve(Line line) : base(new[] { line.From, line.To }, new[] { 0, line.Length }) { }
        public override GeometryBase Duplicate() => Copy(new LineCurve(new Line(PointAtStart, PointAtEnd)));
    }

    public class PolylineCurve : Curve
    {
        public PolylineCurve(IEnumerable<Point3d> points) : base(points, null) { }
        public PolylineCurve(IEnumerable<Point3d> points, IList<double> parameters) : base(points, parameters) { }
        public override GeometryBase Duplicate() => Copy(new PolylineCurve(_points));
    }

    /// <summary>Only degree-one (polyline) NURBS curves are held here.</summary>
    public class NurbsCurve : Curve
    {
        public NurbsCurve(IEnumerable<Point3d> points, IList<double> parameters) : base(points, parameters) { }
        public override GeometryBase Duplicate() => Copy(new NurbsCurve(_points, null));
    }

    public class RTreeEventArgs : EventArgs
    {
        public int Id { get; internal set; }
        public bool Cancel { get; set; }
    }

    /// <summary>A spatial index of boxes with ids; searches report every box that meets the query.</summary>
    public class RTree
    {
        readonly List<(BoundingBox box, int id)> _items = new List<(BoundingBox, int)>();
        public bool Insert(BoundingBox box, int elementId) { _items.Add((box, elementId)); return true; }
        public void Clear() => _items.Clear();

        public bool Search(BoundingBox box, EventHandler<RTreeEventArgs> callback)
            => Report(_items.Where(i => i.box.Overlaps(box)), callback);

        public bool Search(Sphere sphere, EventHandler<RTreeEventArgs> callback)
            => Report(_items.Where(i => Distance(i.box, sphere.Center) <= sphere.Radius), callback);

        static double Distance(BoundingBox b, Point3d p)
        {
            double dx = Math.Max(0, Math.Max(b.Min.X - p.X, p.X - b.Max.X));
            double dy = Math.Max(0, Math.Max(b.Min.Y - p.Y, p.Y - b.Max.Y));
            double dz = Math.Max(0, Math.Max(b.Min.Z - p.Z, p.Z - b.Max.Z));
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        bool Report(IEnumerable<(BoundingBox box, int id)> hits, EventHandler<RTreeEventArgs> callback)
        {
            var list = hits.ToList();
            foreach (var h in list)
            {
                var e = new RTreeEventArgs { Id = h.id };
                callback(this, e);
                if (e.Cancel) break;
            }
            return list.Count > 0;
        }
    }
}

namespace Rhino.Geometry
{
    public struct Rectangle3d
    {
        public Plane Plane { get; }
        public Point3d Corner0 { get; }
        public Point3d Corner2 { get; }
        public Rectangle3d(Plane plane, Point3d cornerA, Point3d cornerB) { Plane = plane; Corner0 = cornerA; Corner2 = cornerB; }
        /// <summary>The four corners and the first again, on the plane's height (a world XY plane here).</summary>
        public Polyline ToPolyline()
        {
            double z = Plane.Origin.Z;
            return new Polyline { new Point3d(Corner0.X, Corner0.Y, z), new Point3d(Corner2.X, Corner0.Y, z), new Point3d(Corner2.X, Corner2.Y, z), new Point3d(Corner0.X, Corner2.Y, z), new Point3d(Corner0.X, Corner0.Y, z) };
        }
    }
}

namespace Rhino.Geometry.Intersect
{
    public class IntersectionEvent
    {
        public Point3d PointA { get; internal set; }
        public Point3d PointB { get; internal set; }
    }

    public class CurveIntersections : List<IntersectionEvent> { }

    public static class Intersection
    {
        /// <summary>Where two piecewise linear curves meet: segment against segment, within the tolerance.</summary>
        public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance)
        {
            var result = new CurveIntersections();
            double tol = Math.Max(tolerance, 1e-9);
            var a = curveA.Vertices; var b = curveB.Vertices;
            for (int i = 0; i < a.Count - 1; i++)
                for (int j = 0; j < b.Count - 1; j++)
                {
                    // Parallel segments are skipped, so collinear overlapping curves give no
                    // event, and overlapTolerance is never read. Rhino's CurveCurve reports such
                    // stretches as overlap events.
                    if (!ClosestParameters(new Line(a[i], a[i + 1]), new Line(b[j], b[j + 1]), out double s, out double t)) continue;
                    var pa = a[i] + (a[i + 1] - a[i]) * s; var pb = b[j] + (b[j + 1] - b[j]) * t;
                    if (pa.DistanceTo(pb) > tol || result.Exists(e => e.PointA.DistanceTo(pa) <= tol)) continue;
                    result.Add(new IntersectionEvent { PointA = pa, PointB = pb });
                }
            return result;
        }

        /// <summary>The parameters (0 to 1) of the closest points of two segments; false for parallel ones.</summary>
        static bool ClosestParameters(Line p, Line q, out double s, out double t)
        {
            Vector3d d1 = p.Direction, d2 = q.Direction, r = p.From - q.From;
            double a = d1 * d1, e = d2 * d2, b = d1 * d2, c = d1 * r, f = d2 * r, denom = a * e - b * b;
            s = t = 0;
            if (Math.Abs(denom) < 1e-12 * a * e) return false;
            s = Math.Max(0, Math.Min(1, (b * f - c * e) / denom));
            t = Math.Max(0, Math.Min(1, (b * s + f) / e));
            s = Math.Max(0, Math.Min(1, (b * t - c) / a));
            return true;
        }
    }
}

namespace Rhino.Geometry
{
    /// <summary>A circular arc through three points.</summary>
    public struct Arc
    {
        public Point3d Center { get; }
        public double Radius { get; }
        public Point3d StartPoint { get; }
        public Point3d MidPoint { get; }
        public Point3d EndPoint { get; }
        public bool IsValid => Radius > 0 && !double.IsInfinity(Radius);

        public Arc(Point3d startPoint, Point3d pointOnInterior, Point3d endPoint)
        {
            StartPoint = startPoint; MidPoint = pointOnInterior; EndPoint = endPoint;
            // The centre is where the perpendicular bisectors of the two chords meet.
            Vector3d a = startPoint - pointOnInterior, b = endPoint - pointOnInterior, n = Vector3d.CrossProduct(a, b);
            double n2 = n * n;
            if (n2 == 0) { Center = pointOnInterior; Radius = double.PositiveInfinity; return; }
            Vector3d c = (Vector3d.CrossProduct(n, a) * (b * b) + Vector3d.CrossProduct(b, n) * (a * a)) / (2 * n2);
            Center = pointOnInterior + c;
            Radius = c.Length;
        }

        /// <summary>Points along the arc from start to end, through the interior point.</summary>
        public IEnumerable<Point3d> Points(int count)
        {
            var center = Center;
            Vector3d u = StartPoint - center, n = Vector3d.CrossProduct(u, MidPoint - center);
            n.Unitize();
            Vector3d v = Vector3d.CrossProduct(n, u);
            double end = Math.Atan2((EndPoint - center) * v, (EndPoint - center) * u);
            if (end <= 0) end += 2 * Math.PI;
            for (int i = 0; i <= count; i++)
            {
                double t = end * i / count;
                yield return center + u * Math.Cos(t) + v * Math.Sin(t);
            }
        }
    }

    /// <summary>An arc held, like every curve here, as a polyline through 32 points of it.</summary>
    public class ArcCurve : Curve
    {
        /// <summary>
        /// Rhino's ArcCurve is exact. Here the arc is stored as chords between sampled points, so
        /// lengths, closest points and intersections come from those chords, and the length falls a
        /// little short of the true arc's.
        /// </summary>
        public ArcCurve(Arc arc) : base(arc.IsValid ? arc.Points(32) : new[] { arc.StartPoint, arc.EndPoint }, null) { }
        ArcCurve(IEnumerable<Point3d> points) : base(points, null) { }
        public override GeometryBase Duplicate() => Copy(new ArcCurve(_points));
    }
}
