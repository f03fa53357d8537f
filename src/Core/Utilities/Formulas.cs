using System;

namespace LANMEREN.Core.Utilities
{
    /// <summary>
    /// Distance decay for gravity: 1 up to the plateau, 0 beyond the search distance, and in
    /// between a curve that falls with the distance past the plateau.
    /// </summary>
    public static class Formulas
    {
        /// <summary>e^(-beta * (d - plateau)).</summary>
        public static double Gravity_byExponential(double distance, double plateau, double search_distance, double beta)
        {
            if (distance > search_distance) return 0;
            if (distance <= plateau) return 1;
            return Math.Exp(-beta * (distance - plateau));
        }

        /// <summary>1 / (1 + e^(growth_rate * (d - plateau - midpoint))): one half at midpoint past the plateau.</summary>
        public static double Gravity_byLogistic(double distance, double plateau, double search_distance, double midpoint, double growth_rate = 0.01)
        {
            if (distance > search_distance) return 0;
            if (distance <= plateau) return 1;
            return 1.0 / (1.0 + Math.Exp(growth_rate * (distance - plateau - midpoint)));
        }

        /// <summary>Falls in a straight line from 1 at the plateau to 0 at the intercept distance.</summary>
        public static double Gravity_byLinear(double distance, double plateau, double search_distance, double intercept_distance)
        {
            if (distance > search_distance) return 0;
            if (distance <= plateau) return 1;
            if (intercept_distance <= plateau) return 0;
            return Math.Max(0, 1 - (distance - plateau) / (intercept_distance - plateau));
        }
    }
}
