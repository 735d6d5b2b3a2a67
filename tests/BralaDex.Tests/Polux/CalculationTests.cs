/*
 * Checks the pole calculators against the parameter rows and species data they read. Each test
 * builds a StandardCalcPole or MultivariateCalcPole, adds force and moisture readings and calls
 * Compute, and the damage and dangerous-year checks call ComputeFinalDiag after it. The tests then
 * compare sigma values, thresholds and colour results. StandardPole is the shared builder for
 * standard poles, and it adds readings in argument order, so measurement index 0 is the first
 * tuple given. Most expected colours for Generic CCA poles can be traced through the formula and
 * thresholds asserted in the first test.
 */
using System;
using System.Linq;
using WELRINEX.Polux;
using WELRINEX.Polux.Calculation;
using WELRINEX.Polux.Measurement;
using Xunit;

namespace BralaDex.Tests.Polux
{
    /// <summary>Pole calculators of WELRINEX.Polux with the parameter workbooks it ships.</summary>
    public class CalculationTests
    {
        /// <summary>
        /// Sets ID, impregnation and age before any reading is added, then adds one
        /// PoluxMeasurement for each (force, moisture) tuple in argument order;
        /// Impregnation.GetItem resolves the given name, such as "CCA" or "Creosote".
        /// </summary>
        static StandardCalcPole StandardPole(CalcParameterIDs p_cpID, string p_strImpregnation, int p_nAge, params (int nForce, int nMoisture)[] p_arMeasurements)
        {
            var l_scpPole = new StandardCalcPole { CalcParametersID = p_cpID, Impregnation = Impregnation.GetItem(p_strImpregnation), PoleAge = p_nAge };
            foreach (var l_m in p_arMeasurements)
            {
                l_scpPole.AddMeasurement(new PoluxMeasurement(l_m.nForce, l_m.nMoisture));
            }
            return l_scpPole;
        }

        [Fact]
        public void StandardCalculationGivesResultsAndThresholdsFromTheWorkbook()
        {
            StandardCalcPole l_scpPole = StandardPole(CalcParameterIDs.Generic, "CCA", 30, (200, 20), (120, 30));

            // Compute fills the per-measurement and average results. Cracks is set only afterwards
            // and still changes the final results, while Security from Compute stays Green.
            l_scpPole.Compute();
            l_scpPole.Cracks = true;
            l_scpPole.ComputeFinalDiag();

            Assert.True(l_scpPole.IsCalculationValid);
            // For Generic CCA at 30 years the security thresholds rise 20, 26, 32 and the
            // maintenance ones 24, 30, 36; the average thresholds sit one above the maintenance
            // ones.
            Assert.Equal(new double?[] { 20, 26, 32 }, new[] { l_scpPole.SecSigmaFR, l_scpPole.SecSigmaFG, l_scpPole.SecSigmaG });
            Assert.Equal(new double?[] { 24, 30, 36 }, new[] { l_scpPole.MaintSigmaFR, l_scpPole.MaintSigmaFG, l_scpPole.MaintSigmaG });
            Assert.Equal(new double?[] { 25, 31, 37 }, new[] { l_scpPole.MaintSigmaAvgFR, l_scpPole.MaintSigmaAvgFG, l_scpPole.MaintSigmaAvgG });
            // Sigma = 0.2 MPa/daN * force - 0.1 MPa/% * moisture + 15 MPa for Generic CCA poles.
            Assert.Equal(53, l_scpPole.GetSigma(0).Value, 6);
            // Trace for (120, 30): 0.2 × 120 − 0.1 × 30 + 15 = 24 − 3 + 15 = 36; the first reading
            // gives 40 − 2 + 15 = 53.
            Assert.Equal(36, l_scpPole.GetSigma(1).Value, 6);
            // Both readings weigh the same here: (53 + 36) / 2 = 44.5, above the green security
            // threshold 32, so Security is Green.
            Assert.Equal(44.5, l_scpPole.SigmaAvg, 6);
            Assert.Equal(PoluxResults.Green, l_scpPole.Security);
            Assert.Equal(PoluxResults.Green, l_scpPole.Maintenance);
            // Cracks alone takes both final results one step down, from Green to Orange.
            Assert.Equal(PoluxResults.Orange, l_scpPole.FinalSecurity);
            Assert.Equal(PoluxResults.Orange, l_scpPole.FinalMaintenance);
        }

        /// <summary>
        /// The second Compute, run after MechanicalDamage is set, recomputes in place, while
        /// SigmaAvgWithoutDCalc keeps the undamaged average from before.
        /// </summary>
        [Fact]
        public void MultivariateCalculationUsesTheSpeciesWorkbook()
        {
            var l_mcpPole = new MultivariateCalcPole { SpeciesID = "SouthernPine", PoleAge = 20, PoleLength = 12, Circumference = 110, Temperature = 0 };
            l_mcpPole.AddMeasurement(new PoluxMeasurement(150, 30));
            l_mcpPole.AddMeasurement(new PoluxMeasurement(150, 30));

            l_mcpPole.Compute();
            // Read before MechanicalDamage is set so the damaged and sound averages can be
            // compared.
            double l_dSound = l_mcpPole.SigmaAvg.Value;
            l_mcpPole.MechanicalDamage = 5;
            l_mcpPole.Compute();

            Assert.True(l_mcpPole.IsCalculationValid);
            Assert.Equal(55.2, l_mcpPole.Nominal);
            // 27.6 and 36.8 are one half and two thirds of the 55.2 nominal that the species gives
            // for length 12.
            Assert.Equal(27.6, l_mcpPole.MaintSigmaFR.Value, 6);
            Assert.Equal(36.8, l_mcpPole.MaintSigmaFG.Value, 6);
            Assert.InRange(l_dSound, 36.8, 55.2);
            Assert.Equal(l_dSound, l_mcpPole.SigmaAvgWithoutDCalc.Value, 6);
            Assert.True(l_mcpPole.SigmaAvg < l_dSound);
            // A 5 cm notch on 110 cm leaves 79.7 % of the section modulus: 4000.46 psi (26.2 MPa) times 0.203 is lost.
            Assert.Equal(5.32, l_dSound - l_mcpPole.SigmaAvg.Value, 2);
            Assert.Equal(135, l_mcpPole.GetCorrectedForce(0));
            // The expected MaintenanceAvg is Green at or above 36.8 and Orange below it, so it
            // follows the damaged average.
            Assert.Equal(l_mcpPole.SigmaAvg >= 36.8 ? PoluxResults.Green : PoluxResults.Orange, l_mcpPole.MaintenanceAvg);
            Assert.Equal(l_mcpPole.MaintenanceAvg, l_mcpPole.GetResult(0));
        }

        /// <summary>
        /// The same reading (100, 20) gets a corrected force that depends on the row found: Generic
        /// CCA at 3 years gives 106, FranceMaintenance CCA gives 104 at 6 years but leaves 100 at
        /// 12, and FranceMaintenance Creosote at 6 years takes 50 to 65.
        /// </summary>
        [Theory]
        [InlineData(CalcParameterIDs.Generic, "CCA", 3, 100, 106)]
        [InlineData(CalcParameterIDs.FranceMaintenance, "CCA", 6, 100, 104)]
        [InlineData(CalcParameterIDs.FranceMaintenance, "CCA", 12, 100, 100)]
        [InlineData(CalcParameterIDs.FranceMaintenance, "Creosote", 6, 50, 65)]
        public void ParametersAreLookedUpByIDImpregnationAndAge(CalcParameterIDs p_cpID, string p_strImpregnation, int p_nAge, int p_nForce, int p_nCorrectedForce)
        {
            StandardCalcPole l_scpPole = StandardPole(p_cpID, p_strImpregnation, p_nAge, (p_nForce, 20));

            l_scpPole.Compute();

            Assert.Equal(p_nCorrectedForce, l_scpPole.GetForce(0));
        }

        /// <summary>
        /// Compute throws InvalidOperationException when no row matches the ID and impregnation, as
        /// for Multivariate or Germany with CCA; Germany lists only Salt and Creosote.
        /// </summary>
        [Theory]
        [InlineData(CalcParameterIDs.Multivariate, "CCA")]
        [InlineData(CalcParameterIDs.Germany, "CCA")]
        public void MissingParametersRowIsRefused(CalcParameterIDs p_cpID, string p_strImpregnation)
        {
            StandardCalcPole l_scpPole = StandardPole(p_cpID, p_strImpregnation, 30, (100, 20));

            Assert.Throws<InvalidOperationException>(() => l_scpPole.Compute());
        }

        [Theory]
        [InlineData(CalcParameterIDs.Germany, "Salt,Creosote")]
        [InlineData(CalcParameterIDs.Orange, "CCA")]
        [InlineData(CalcParameterIDs.UTE, "CCA")]
        [InlineData(CalcParameterIDs.Weidmann, "Salt,Creosote")]
        [InlineData(CalcParameterIDs.Multivariate, "")]
        public void ImpregnationsOfACustomerComeFromItsRows(CalcParameterIDs p_cpID, string p_strExpected)
        {
            // The IDs are joined in the order GetImpregnations returns them, so the expected
            // strings also fix that order; an ID with no rows, such as Multivariate, gives an
            // empty string.
            Assert.Equal(p_strExpected, string.Join(",", Impregnation.GetImpregnations(p_cpID).Select(X => X.ID)));
        }

        [Theory]
        [InlineData(12.0, 55.2)]
        [InlineData(15.24, 51.0)]
        [InlineData(null, null)]
        public void SpeciesNominalDependsOnPoleLength(double? p_dLength, double? p_dNominal)
        {
            Species l_sSpecies = Species.GetItem("SouthernPine");

            // A null length gives a null nominal rather than an exception, and the longer pole
            // gets the lower nominal: 51.0 at 15.24 against 55.2 at 12.
            Assert.Equal(p_dNominal, l_sSpecies.GetNominal(p_dLength));
            Assert.Equal("Southern pine", l_sSpecies.Name);
        }

        /// <summary>
        /// Traces with the first test's formula: (90, 20) gives 31, between 26 and 32 and between
        /// 30 and 36, so LightGreen twice. (45, 20) gives 22, Orange for security but under the
        /// maintenance 24, so Red. (35, 20) gives 20, Red for both. At force 200, moisture 50 and
        /// 80 still give sigma 50 and 47, so Security stays Green while Maintenance drops to
        /// LightGreen and Orange.
        /// </summary>
        [Theory]
        [InlineData(200, 20, PoluxResults.Green, PoluxResults.Green)]
        [InlineData(90, 20, PoluxResults.LightGreen, PoluxResults.LightGreen)]
        [InlineData(60, 20, PoluxResults.Orange, PoluxResults.Orange)]
        [InlineData(45, 20, PoluxResults.Orange, PoluxResults.Red)]
        [InlineData(35, 20, PoluxResults.Red, PoluxResults.Red)]
        [InlineData(200, 50, PoluxResults.Green, PoluxResults.LightGreen)]
        [InlineData(200, 80, PoluxResults.Green, PoluxResults.Orange)]
        public void MeasurementResultFollowsSigmaForceAndMoistureThresholds(int p_nForce, int p_nMoisture, PoluxResults p_prSecurity, PoluxResults p_prMaintenance)
        {
            StandardCalcPole l_scpPole = StandardPole(CalcParameterIDs.Generic, "CCA", 30, (p_nForce, p_nMoisture));

            l_scpPole.Compute();

            Assert.Equal(p_prSecurity, l_scpPole.GetSecurity(0));
            Assert.Equal(p_prMaintenance, l_scpPole.GetMaintenance(0));
        }

        /// <summary>
        /// The (35, 20) reading gives sigma 20 and counts twice, so the average is (53 + 40) / 3 =
        /// 31. By thresholds alone 31 would be LightGreen, so Generic's Red comes from its row's
        /// rule on red readings, which FranceMaintenance does not apply.
        /// </summary>
        [Theory]
        [InlineData(CalcParameterIDs.Generic, PoluxResults.Red)]
        [InlineData(CalcParameterIDs.FranceMaintenance, PoluxResults.LightGreen)]
        public void OneRedMeasurementCountsTwiceAndTriggersRedWhereTheRowSaysSo(CalcParameterIDs p_cpID, PoluxResults p_prSecurity)
        {
            StandardCalcPole l_scpPole = StandardPole(p_cpID, "CCA", 30, (200, 20), (35, 20));

            l_scpPole.Compute();

            Assert.Equal((53 + 2 * 20) / 3.0, l_scpPole.SigmaAvg, 6);
            Assert.Equal(p_prSecurity, l_scpPole.Security);
        }

        /// <summary>
        /// Each flag alone lowers both final results from a Green computed Security: insects and
        /// mechanical damage to Red, and cracks, woodpecker and a dangerous year to Orange.
        /// </summary>
        [Theory]
        [InlineData(false, false, false, false, false, PoluxResults.Green)]
        [InlineData(true, false, false, false, false, PoluxResults.Red)]
        [InlineData(false, true, false, false, false, PoluxResults.Red)]
        [InlineData(false, false, true, false, false, PoluxResults.Orange)]
        [InlineData(false, false, false, true, false, PoluxResults.Orange)]
        [InlineData(false, false, false, false, true, PoluxResults.Orange)]
        public void FinalDiagnosisLowersTheResultForDamageAndDangerousYears(bool p_bInsects, bool p_bMechDamage, bool p_bCracks, bool p_bWoodpecker, bool p_bDangerousYear, PoluxResults p_prFinal)
        {
            // FranceMaintenance CCA poles made from 1978 to 1983 are in the dangerous years.
            int l_nAge = p_bDangerousYear ? DateTime.Today.Year - 1980 : 30;
            // The age from the line above keeps the production year at 1980, whatever year the
            // test runs, while age 30 stays outside the dangerous range.
            StandardCalcPole l_scpPole = StandardPole(CalcParameterIDs.FranceMaintenance, "CCA", l_nAge, (200, 20), (200, 20));
            l_scpPole.Insects = p_bInsects;
            l_scpPole.MechDamage = p_bMechDamage;
            l_scpPole.Cracks = p_bCracks;
            l_scpPole.Woodpecker = p_bWoodpecker;

            l_scpPole.Compute();
            l_scpPole.ComputeFinalDiag();

            // Two (200, 20) readings give sigma 53 each, so Security from Compute stays Green and
            // only the final results show the flags.
            Assert.Equal(PoluxResults.Green, l_scpPole.Security);
            Assert.Equal(p_prFinal, l_scpPole.FinalSecurity);
            Assert.Equal(p_prFinal, l_scpPole.FinalMaintenance);
        }

        /// <summary>
        /// Any one missing input leaves the calculation invalid and MaintenanceAvg Undefined,
        /// without Compute throwing: a null or unknown species, a null age or a zero circumference.
        /// </summary>
        [Theory]
        [InlineData(null, 20, 12.0, 110.0)]
        [InlineData("Oak", 20, 12.0, 110.0)]
        [InlineData("SouthernPine", null, 12.0, 110.0)]
        [InlineData("SouthernPine", 20, 12.0, 0.0)]
        public void MultivariateCalculationNeedsSpeciesAgeAndCircumference(string p_strSpecies, int? p_nAge, double p_dLength, double p_dCircumference)
        {
            var l_mcpPole = new MultivariateCalcPole { SpeciesID = p_strSpecies, PoleAge = p_nAge, PoleLength = p_dLength, Circumference = p_dCircumference };
            l_mcpPole.AddMeasurement(new PoluxMeasurement(150, 30));

            l_mcpPole.Compute();

            Assert.False(l_mcpPole.IsCalculationValid);
            Assert.Equal(PoluxResults.Undefined, l_mcpPole.MaintenanceAvg);
        }

        /// <summary>
        /// Every reading has moisture 105. Only the pole aged 10 with force 160 gets it corrected
        /// to 35, while the older pole and the weaker reading keep 105.
        /// </summary>
        [Theory]
        [InlineData(10, 160, 35)]
        [InlineData(20, 160, 105)]
        [InlineData(10, 120, 105)]
        public void WetReadingOfAYoungStrongPoleIsReducedAboveTheSpeciesForceLimit(int p_nAge, int p_nForce, int p_nMoisture)
        {
            var l_mcpPole = new MultivariateCalcPole { SpeciesID = "SouthernPine", PoleAge = p_nAge, PoleLength = 12, Circumference = 110 };
            l_mcpPole.AddMeasurement(new PoluxMeasurement(p_nForce, 105));

            l_mcpPole.Compute();

            Assert.Equal(p_nMoisture, l_mcpPole.GetCorrectedMoisture(0));
        }
    }
}
