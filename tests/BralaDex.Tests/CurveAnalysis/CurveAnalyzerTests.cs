using System.Linq;
using WELRINEX.CurveAnalysis;
using Xunit;
using static WELRINEX.CurveAnalysis.CurveAnalyzer;

namespace BralaDex.Tests.CurveAnalysis
{
    public class CurveAnalyzerTests
    {
        // Rises 20 a dot to 200 at dot 10, then falls 10 a dot for 8 dots: a drill mark.
        static readonly int[] DrillMarkCurve = Enumerable.Range(0, 11).Select(i => i * 20).Concat(Enumerable.Range(1, 8).Select(i => 200 - 10 * i)).ToArray();

        [Fact]
        public void GetResult_FindsTheDrillMarkAndDowngrades()
        {
            Result? l_result = new CurveAnalyzer(DrillMarkCurve).GetResult(10);

            Assert.Equal("PXP PXF PXC", l_result.Value.Defects);
            Assert.Equal(DowngradeStrengths.Strong, l_result.Value.DowngradeStrength);
        }

        [Theory]
        [InlineData(25.0, DowngradeStrengths.Weak)]
        [InlineData(StrongDowngradeSigma, DowngradeStrengths.Strong)]
        [InlineData(null, DowngradeStrengths.Strong)]
        public void DrillMarkDowngrade_IsWeakOnlyAboveStrongDowngradeSigma(double? p_dSigma, DowngradeStrengths p_expected)
        {
            Assert.Equal(p_expected, new CurveAnalyzer(DrillMarkCurve).GetResult(p_dSigma).Value.DowngradeStrength);
        }

        [Theory]
        // A dip from 100 to 60 that ends by dot 10 is rot; being the rotten cavity, it is not a cavity too.
        [InlineData(new[] { 0, 50, 100, 80, 60, 100, 120, 140, 160, 180, 200, 220 }, "PXO")]
        // A start rising less than 1 a dot over the first 10 dots is rot too.
        [InlineData(new[] { 0, 0, 1, 1, 2, 2, 3, 3, 4, 4, 40, 80 }, "PXO")]
        // A gentle fall over the last 6 dots is an end slope, too gentle and short for a drill mark.
        [InlineData(new[] { 0, 20, 40, 60, 80, 100, 120, 140, 160, 180, 200, 200, 199, 199, 198, 198, 197, 197 }, "PXF")]
        // A steep fall over the last 3 dots is an end slope measured from the top, too short for a drill mark.
        [InlineData(new[] { 0, 20, 40, 60, 80, 100, 120, 140, 160, 180, 200, 150, 100, 50 }, "PXF")]
        // A deep, wide dip after dot 10 is a cavity.
        [InlineData(new[] { 0, 20, 40, 60, 80, 100, 120, 140, 160, 180, 200, 180, 150, 120, 110, 130, 160, 210, 230 }, "PXC")]
        public void DefectsWithoutDrillMarks_AreReportedWithoutDowngrade(int[] p_arnCurve, string p_strDefects)
        {
            Result? l_result = new CurveAnalyzer(p_arnCurve).GetResult(10);

            Assert.Equal(p_strDefects, l_result.Value.Defects);
            Assert.Equal(DowngradeStrengths.None, l_result.Value.DowngradeStrength);
        }

        [Theory]
        [InlineData(DowngradeStrengths.None, 10.0, DowngradeStrengths.None)]
        [InlineData(DowngradeStrengths.Weak, 25.0, DowngradeStrengths.Weak)]
        [InlineData(DowngradeStrengths.Weak, null, DowngradeStrengths.Strong)]
        public void GetFinalDowngrade_DowngradesWhenAnyResultDoes(DowngradeStrengths p_oneResult, double? p_dSigma, DowngradeStrengths p_expected)
        {
            var l_arResults = new Result?[]
            {
                new Result { Defects = "", DowngradeStrength = DowngradeStrengths.None },
                null,
                new Result { Defects = "PXP", DowngradeStrength = p_oneResult },
            };

            Assert.Equal(p_expected, GetFinalDowngrade(l_arResults, p_dSigma));
        }
    }
}
