using System.Globalization;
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
    }
}
