/*
 * Holds one stretch of a sampled curve as start and stop indices plus top and bottom values, and
 * derives depth, width, slope and a severity ratio from them; equality compares all four stored
 * numbers.
 */
using System;

// ReSharper disable LoopCanBeConvertedToQuery

namespace WELRINEX.CurveAnalysis
{
    public class CurveDefect : IEquatable<CurveDefect>
    {
        public int Start { get; private set; }
        public int Stop { get; private set; }
        public int Top { get; private set; }
        public int Bottom { get; private set; }

        /// <summary>
        /// Negative when Bottom lies below Top, e.g. Top 200 and Bottom 140 give -60.
        /// </summary>
        public int Depth
        {
            get { return Bottom - Top; }
        }

        public double DepthPercent
        {
            // Relative to Top, so that example gives -30; a zero Top yields infinity or NaN.
            get { return (double)this.Depth / this.Top * 100; }
        }

        public int Width
        {
            get { return Stop - Start; }
        }

        /// <remarks>
        /// Slope in N (Newtons) per dot width
        /// </remarks>
        public double Slope
        {
            get { return (double)this.Depth / this.Width; }
        }

        public CurveDefect(int p_nStart, int p_nStop, int p_nTop, int p_nBottom)
        {
            Start = p_nStart;
            Stop = p_nStop;
            Top = p_nTop;
            Bottom = p_nBottom;
        }

        public double GetSeverity(double p_dDepthFactor)
        {
            // Scaled depth is truncated to int before its sign is dropped.
            var value = Math.Abs((int)(p_dDepthFactor * Depth));
            // Larger over smaller of scaled depth and width: Depth -6, factor 2 and Width 5 give
            // 12/5 = 2.4.
            return (double)Math.Max(value, Width) / Math.Min(value, Width);
        }

        public bool Equals(CurveDefect p_cdOther)
        {
            if (p_cdOther == null)
            {
                return false;
            }

            if (Start != p_cdOther.Start)
            {
                return false;
            }

            if (Stop != p_cdOther.Stop)
            {
                return false;
            }

            if (Top != p_cdOther.Top)
            {
                return false;
            }

            if (Bottom != p_cdOther.Bottom)
            {
                return false;
            }

            return true;
        }
    }
}
