/*
 * Holds summary figures for a set of numbers and prints Min, Max, Average and Sum to the Rhino
 * command line. The deviation methods return a value from a given mean without setting
 * StandardDeviation, while BuildSum sets Sum.
 */
using System;
using Rhino;

namespace LANMEREN.Core
{
    public struct Statistics
    {
        public double Min;
        public double Max;
        public double Average;
        public double StandardDeviation;
        public bool IsEmpty;
        public double Sum;

        /// <summary>
        /// Divides by n: for [1, 3] with mean 2 it returns 1, and an empty array gives NaN.
        /// </summary>
        public double buildPopulationStandardDeviation(double[] L, double avg)
        {
            double ac = 0;
            foreach (var l in L)
            {
                ac += ((l - avg) * (l - avg));
            }
            return Math.Sqrt(ac/L.Length );
        }

        /// <summary>
        /// Divides by n - 1: the same [1, 3] gives about 1.414, and a single value gives NaN.
        /// </summary>
        public double buildSampleStandardDeviation(double[] L, double avg)
        {
            double ac = 0;
            foreach (var l in L)
            {
                ac += ((l - avg) * (l - avg));
            }
            return Math.Sqrt(ac / (L.Length - 1));
        }

        public void BuildSum(double[] L)
        {
            Sum = 0;
            foreach (var l in L)
            {
                Sum = Sum + l;
            }
        }

        public void Write()
        {
            RhinoApp.WriteLine("Min: {0}, Max: {1}, Average: {2}", Min, Max, Average);
            RhinoApp.WriteLine("Sum: {0}", Sum);
        }
    }
}
