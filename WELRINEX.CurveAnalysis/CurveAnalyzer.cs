using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

// ReSharper disable LoopCanBePartlyConvertedToQuery

namespace WELRINEX.CurveAnalysis
{
    public class CurveAnalyzer
    {
        public enum DowngradeStrengths
        {
            None = 0,
            Weak = 1,
            Strong = 2,
        }

        // Industry standard definition of the acceptable thickness of the dot class groups. If sigma is below this value 
        // the defect DrillMarks in case of downgrade must be “Strong”, otherwise “Weak”
        public const double StrongDowngradeSigma = 20.0;

        public const string DefectDrill = "PXP";
        public const string DefectEnd = "PXF";
        public const string DefectRot = "PXO";
        public const string DefectCavity = "PXC";

        public struct Result
        {
            public string Defects;
            public DowngradeStrengths DowngradeStrength;
        }
        List<int> m_arnSmoothForceCurve;

        CurveDefect m_cdEndSlope;
        CurveDefect m_cdMaxToEndSlope;
        List<CurveDefect> m_arcdCavities;

        public CurveAnalyzer(IReadOnlyList<int> p_arnSmoothForceCurve)
        {
            m_arnSmoothForceCurve = new List<int>(p_arnSmoothForceCurve);

            /* END_SLOPE0 */
            int nPos = m_arnSmoothForceCurve.Count - 1;

            // A curve of one point or none has no end slope.
            if (nPos > 0 && GetDiff(nPos) <= 0)
            {
                // go down the slope if values are falling until start.
                for (;
                    nPos >= 0 &&
                    GetDiff(nPos) <= 0;
                    nPos--)
                {
                }
                // The loop stops at the top (or at -1 when the curve never rises), so this moves
                // to the first point after it.
                nPos++;

                // A flat part after the top is walked over, so the slope starts where the
                // plateau ends.
                if (GetDiff(nPos) == 0)
                {
                    // go up the slope if values are equal until end.
                    for (;
                        nPos < m_arnSmoothForceCurve.Count - 1 &&
                        GetDiff(nPos) == 0;
                        nPos++)
                    {
                    }
                }
                // One step back from the first falling point: the slope starts at the top.
                nPos--;

                m_cdEndSlope = new CurveDefect(
                    nPos, 
                    p_arnSmoothForceCurve.Count - 1, 
                    p_arnSmoothForceCurve[nPos], 
                    p_arnSmoothForceCurve.Last());
            }

            /* Normal */ {
                // find highest value
                Point pointHighest = Point.Empty;

                for (nPos = 0; nPos < p_arnSmoothForceCurve.Count; nPos++)
                {
                    // Using <= makes the last of several equal maxima win, so the peak-to-end span
                    // is the shortest one. A real point at (0,0) reads as empty and is replaced.
                    if (pointHighest.IsEmpty || 
                        pointHighest.Y <= p_arnSmoothForceCurve[nPos])
                    {
                        pointHighest.X = nPos;
                        pointHighest.Y = p_arnSmoothForceCurve[nPos];
                    }
                }


                // When the peak is the final point there is no falling section after it.
                if (pointHighest.X < p_arnSmoothForceCurve.Count - 1)
                {
                    m_cdMaxToEndSlope = new CurveDefect(
                        pointHighest.X, 
                        p_arnSmoothForceCurve.Count - 1, 
                        pointHighest.Y, 
                        p_arnSmoothForceCurve.Last());
                }
            }

            /* Cavities Normal */ {
                List<int> arnFirstDecreasingPoints = new List<int>();

                // GetDiff(0) is 0, so a fall right after index 0 counts as the start of a cavity
                // at index 0.
                for (nPos = 1; nPos < m_arnSmoothForceCurve.Count; nPos++)
                {
                    int nDiff = GetDiff(nPos);
                    int nDiffPred = GetDiff(nPos - 1);
                    if (nDiff < 0 &&
                        (nDiffPred >= 0))
                    {
                        arnFirstDecreasingPoints.Add(nPos - 1);
                    }
                }

                // find next equal or greater point to calculate width

                foreach (int nPosFirstDecreasing in arnFirstDecreasingPoints)
                {
                    int nValue = m_arnSmoothForceCurve[nPosFirstDecreasing];
                    int? nEqualOrGreater = null;
                    for (nPos = nPosFirstDecreasing + 1; nPos < m_arnSmoothForceCurve.Count; nPos++)
                    {
                        if (m_arnSmoothForceCurve[nPos] >= nValue)
                        {
                            nEqualOrGreater = nPos;
                            break;
                        }
                    }

                    // If the curve never climbs back to the start value, the cavity runs to the
                    // last point.
                    int nStop = nEqualOrGreater ?? m_arnSmoothForceCurve.Count - 1;

                    int nBottom = GetBottom(nPosFirstDecreasing, nStop);

                    // The list stays null when no cavity is found; the getters test for null
                    // rather than for an empty list.
                    if (m_arcdCavities == null)
                    {
                        m_arcdCavities = new List<CurveDefect>();
                    }

                    m_arcdCavities.Add(new CurveDefect(nPosFirstDecreasing, nStop, nValue, nBottom));
                }

            }

        }

        /// <summary>
        /// Combines several results: no downgrade in any of them gives None, otherwise Weak when
        /// sigma is above StrongDowngradeSigma, else Strong. nRequired, a majority count (3 values
        /// give 2), is not used in the decision.
        /// </summary>
        public static DowngradeStrengths GetFinalDowngrade(IEnumerable<Result?> p_arrResults, double? p_dSigma)
        {
            int nValues = p_arrResults.Count(X => X != null);
            int nRequired = nValues / 2;

            int nDowngradeCount = 0;

            if (nValues % 2 == 1)
            {
                nRequired++;
            }

            foreach (Result? result in p_arrResults)
            {
                if ((result != null) && result.Value.DowngradeStrength > DowngradeStrengths.None)
                {
                    nDowngradeCount++;
                }
            }

            if (nDowngradeCount == 0)
            {
                return DowngradeStrengths.None;
            }

            if (p_dSigma != null && 
                p_dSigma > StrongDowngradeSigma)
            {
                return DowngradeStrengths.Weak;
            }

            // No sigma known or sigma not above the limit, standard setting Strong.
            return DowngradeStrengths.Strong;
        }

        /// <summary>
        /// An end slope counts when it is wider than p_nMinWidth and is either at least p_nSetWidth
        /// wide or falls at p_dMinSlope or steeper (slopes are negative).
        /// </summary>
        public CurveDefect GetSignificantEndSlope(double p_dMinSlope, int p_nMinWidth, int p_nSetWidth)
        {
            if (m_cdEndSlope == null)
            {
                return null;
            }

            if (m_cdEndSlope.Width <= p_nMinWidth)
            {
                return null;
            }

            if (m_cdEndSlope.Width >= p_nSetWidth)
            {
                return m_cdEndSlope;
            }

            if (m_cdEndSlope.Slope <= p_dMinSlope)
            {
                return m_cdEndSlope;
            }

            return null;
        }

        /// <summary>
        /// A peak-to-end fall counts when it is wider than p_nMinWidth and falls more steeply than
        /// p_dMaxSlope; this is the drill-mark test.
        /// </summary>
        public CurveDefect GetSignificantMaxtoEndSlope(double p_dMaxSlope, int p_nMinWidth)
        {
            if (m_cdMaxToEndSlope == null)
            {
                return null;
            }

            if (m_cdMaxToEndSlope.Width <= p_nMinWidth)
            {
                return null;
            }

            if (m_cdMaxToEndSlope.Slope < p_dMaxSlope)
            {
                return m_cdMaxToEndSlope;
            }

            return null;
        }

        public List<CurveDefect> GetSignificantCavities(
            double p_dMinSeverity, 
            double p_dMinDepthPercent, 
            int p_nMinWidth, 
            double p_dDepthFactor, 
            CurveDefect p_cdRotten)
        {
            if (m_arcdCavities == null)
            {
                return null;
            }

            List<CurveDefect> arcdSignificantCavities = new List<CurveDefect>();
            foreach (CurveDefect curveDefect in m_arcdCavities)
            {
                // Keeps cavities whose shape ratio reaches p_dMinSeverity, whose depth is at least
                // the given percent below the top (e.g. -30 keeps -40%), that are wide enough and
                // that are not the rotten cavity already reported.
                if (!(curveDefect.GetSeverity(p_dDepthFactor) < p_dMinSeverity) &&
                    !(curveDefect.DepthPercent > p_dMinDepthPercent) && // Using the "depth to top" % here, thus value is e.g. -50 and not 50%
                    (curveDefect.Width >= p_nMinWidth) &&
                    !curveDefect.Equals(p_cdRotten))
                {
                    arcdSignificantCavities.Add(curveDefect);
                }
            }

            if (arcdSignificantCavities.Count == 0)
            {
                return null;
            }

            return arcdSignificantCavities;
        }

        /// <summary>
        /// Returns the first cavity, in curve order, that ends at or before p_nMaxPos (0 or less
        /// means any position) and is at least p_dMinDepthPercent deep.
        /// </summary>
        public CurveDefect GetRottenCavity(int p_nMaxPos, double p_dMinDepthPercent)
        {
            if (m_arcdCavities == null)
            {
                return null;
            }

            foreach (CurveDefect curveDefect in m_arcdCavities)
            {
                if (p_nMaxPos > 0 && curveDefect.Stop > p_nMaxPos)
                {
                    continue;
                }

                if (!(curveDefect.DepthPercent > p_dMinDepthPercent)) // Using the "depth to top" % here, thus value is e.g. -50 and not 50%
                {
                    return curveDefect;
                }
            }

            return null;
        }

        /// <summary>
        /// Average slope from point 0 to point p_nPos-1; a slope at or below p_dMaxSlope means the
        /// start rises too little. Example: curve[9]=5, curve[0]=0 gives 5/9≈0.56, which is below
        /// 1, so true.
        /// </summary>
        public bool GetRottenFromSlope(int p_nPos, double p_dMaxSlope)
        {
            if (p_nPos == 0)
            {
                return false;
            }

            if (p_nPos > m_arnSmoothForceCurve.Count - 1)
            {
                return false;
            }

            // An all-zero curve would otherwise report rot.
            if (m_arnSmoothForceCurve.All(X => X == 0))
            {
                return false;
            }

            int nPos = p_nPos - 1;
            int nInitial = m_arnSmoothForceCurve[0]; // Smooth curve at position 0

            if ((double) (m_arnSmoothForceCurve[nPos] - nInitial) / nPos <= p_dMaxSlope)
            {
                return true;
            }

            return false;

        }

        public Result? GetResult(double? p_dSigma)
        {

            if (m_arnSmoothForceCurve == null)
            {
                return null;
            }

            // worn-out drill-marks can appear in all forms which need to be filtered out.
            CurveDefect cdEndSlope = GetSignificantEndSlope(-0.35, 2, 6);

            CurveDefect cdEndSlopeMax = GetSignificantMaxtoEndSlope(-0.5, 6);

            // Rot is a cavity ending by dot 10 that falls at least 10% below its top.
            CurveDefect cdRotten = GetRottenCavity(10, -10);
            
            // if the start of the curve is lowered by rotten wood
            // this is not a drill-mark, so not counted into the results.
            bool bRottenFromSlope = GetRottenFromSlope(10, 1);

            // The rotten cavity is passed in so it is not counted again as a cavity defect.
            List<CurveDefect> arcdFlaws = GetSignificantCavities(0, -30, 5, 2, cdRotten);

            // Build string of defects.
            List<string> arstrDefects = new List<string>();

            if (cdEndSlopeMax != null)
            {
                arstrDefects.Add(DefectDrill);
            }

            if ((cdRotten != null) || bRottenFromSlope)
            {
                arstrDefects.Add(DefectRot);
            }

            if (cdEndSlope != null)
            {
                arstrDefects.Add(DefectEnd);
            }

            if (arcdFlaws != null)
            {
                arstrDefects.Add(DefectCavity);
            }

            bool bHasDrillMarks = arstrDefects.Contains(DefectDrill);

            DowngradeStrengths downgradeStrength = DowngradeStrengths.None;
            // Only drill marks set a downgrade; the other defect codes are reported without
            // changing the strength.
            if (bHasDrillMarks)
            {
                // Industry standard definition of the acceptable thickness of the dot class groups. If sigma is below
                // this value, the defect DrillMarks in case of downgrade must be “Strong”, otherwise “Weak”

                if (p_dSigma  != null && p_dSigma > StrongDowngradeSigma)
                {
                    downgradeStrength = DowngradeStrengths.Weak;
                }
                else
                {
                    downgradeStrength = DowngradeStrengths.Strong;
                }               
            }

            return new Result
            {
                Defects = string.Join(" ", arstrDefects),
                DowngradeStrength = downgradeStrength
            };
        }

        /// <summary>
        /// Step from the previous point; 0 at the first point, so the curve start never counts as
        /// rising or falling.
        /// </summary>
        int GetDiff(int p_nIndex)
        {
            if (p_nIndex == 0)
            {
                return 0;
            }
            
            return m_arnSmoothForceCurve[p_nIndex] - m_arnSmoothForceCurve[p_nIndex - 1];
        }

        int GetBottom(int p_nStartIndex, int p_nStopIndex)
        {
            int nBottom = Int32.MaxValue;

            // Both ends are included, so the stop point, which may already be back at the top, is
            // part of the minimum.
            for (int nIndex = p_nStartIndex; nIndex <= p_nStopIndex; nIndex++)
            {
                int nValue = m_arnSmoothForceCurve[nIndex];
                nBottom = nBottom > nValue ? nValue : nBottom;
            }

            return nBottom;
        }
    }
}
