using System;
using System.Drawing;

namespace LANMEREN.Core.Utilities.Visualization
{
    /// <summary>
    /// The colour schemes, in the order of the Color option of meldetraGraphics.
    /// </summary>
    public static class DefaultColorSchemes
    {
        internal static readonly Color[][] All =
        {
            new[] { Color.Blue, Color.Cyan, Color.Lime, Color.Yellow, Color.Red },   // Rainbow
            new[] { Color.Red, Color.Blue },                                          // RedToBlue
            new[] { Color.Blue, Color.Red },                                          // BlueToRed
            new[] { Color.Orange, Color.Purple },                                     // OrangeToPurple
            new[] { Color.Green, Color.Red },                                         // GreenToRed
            new[] { Color.Red, Color.White, Color.Blue },                             // RedWhiteBlue
            new[] { Color.White, Color.Red },                                         // WhiteToRed
            new[] { Color.Blue, Color.White, Color.Red },                             // BlueWhiteRed
            new[] { Color.White, Color.Red },                                         // WhiteRed
        };

        public static Color[] RedWhiteBlue() => All[5];
    }

    /// <summary>
    /// Maps a value between Min and Max to a colour, blending the scheme's colours evenly over that
    /// range. Values outside are clamped to the first or last colour.
    /// </summary>
    public class ColorGradient
    {
        Color[] _scheme;
        int _schemeIndex;
        public double Min { get; private set; }
        public double Max { get; private set; }

        public ColorGradient(Color[] scheme, double min, double max)
        {
            _scheme = scheme;
            SetMinMax(min, max);
        }

        public ColorGradient(int schemeIndex, double min, double max) : this(DefaultColorSchemes.All[schemeIndex], min, max)
        {
            _schemeIndex = schemeIndex;
        }

        public int SchemeIndex
        {
            get => _schemeIndex;
            set { _schemeIndex = value; _scheme = DefaultColorSchemes.All[value]; }
        }

        public void SetMinMax(double min, double max)
        {
            Min = min;
            Max = max;
        }

        public Color Color(double value)
        {
            double t = Max > Min ? Math.Max(0, Math.Min(1, (value - Min) / (Max - Min))) : 0;
            double position = t * (_scheme.Length - 1);
            int i = Math.Min((int)Math.Floor(position), _scheme.Length - 2);
            double f = position - i;
            Color a = _scheme[i], b = _scheme[i + 1];
            return System.Drawing.Color.FromArgb(
                (int)Math.Round(a.R + (b.R - a.R) * f),
                (int)Math.Round(a.G + (b.G - a.G) * f),
                (int)Math.Round(a.B + (b.B - a.B) * f));
        }
    }
}
