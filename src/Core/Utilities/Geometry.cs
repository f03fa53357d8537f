using System;
using System.Collections.Generic;
using System.Globalization;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace LANMEREN.Core.Utilities
{
    /// <summary>
    /// Geometry helpers of the network.
    /// </summary>
    public static class Geometry
    {
        /// <summary>
        /// A point's address: its coordinates rounded to the tolerance grid, so points within the
        /// same grid cell share one address.
        /// </summary>
        public static string pointAddress(Point3d point, double tolerance)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2}",
                System.Math.Round(point.X / tolerance), System.Math.Round(point.Y / tolerance), System.Math.Round(point.Z / tolerance));
        }

        /// <summary>
        /// Adds points along each curve, one every distance from its start, at most max_count in
        /// all, and returns their ids in order. include_ends adds each curve's end points too;
        /// unique places no second point where one already stands.
        /// </summary>
        public static bool PopulatePoints(ObjRef[] curves, double distance, RhinoDoc doc, out List<Guid> ids, int max_count, bool include_ends, bool unique)
        {
            ids = new List<Guid>();
            if (curves == null || distance <= 0) return false;
            var placed = new HashSet<string>();
            foreach (var curve_ref in curves)
            {
                Curve curve = curve_ref.Curve();
                if (curve == null) return false;
                double length = curve.GetLength();
                var points = new List<Point3d>();
                for (double s = include_ends ? 0 : distance; s < length; s += distance)
                    if (curve.LengthParameter(s, out double t)) points.Add(curve.PointAt(t));
                if (include_ends) points.Add(curve.PointAtEnd);
                foreach (var p in points)
                {
                    if (ids.Count >= max_count) return true;
                    if (unique && !placed.Add(pointAddress(p, doc.ModelAbsoluteTolerance))) continue;
                    ids.Add(doc.Objects.AddPoint(p));
                }
            }
            return true;
        }
    }
}
