/*
 * Holds one device reading and turns it into a strength estimate and a colour class. The
 * constructor copies the reading's force and moisture. CorrectForce and CorrectMoisture then
 * recompute both from the reading; the second uses the corrected force, so they must run in that
 * order. ComputeSigma feeds both values into a linear formula twice, once with the damage factor
 * and once with a factor of 1. DefineResult classifies Sigma through the static GetResult, which
 * can also classify any other value.
 */
using WELRINEX.Polux.Measurement;


namespace WELRINEX.Polux.Calculation
{
    internal class MultivariateCalcOneMeasurement
    {
        #region Constantes
        /// <summary>
        /// Standard psi-to-MPa factor; GetSigma applies it last, so the formula's coefficients
        /// yield psi.
        /// </summary>
        private const float PSI_TO_MPA_FACTOR = 0.006894745f;
        #endregion Constantes

        #region Propriétaires

        public PoluxMeasurement Measurement
        {
            get;
            private set;
        }

        public int? Force
        {
            get;
            private set;
        }

        public int? Moisture
        {
            get;
            private set;
        }

        public double? Sigma
        {
            get;
            private set;
        }

        public double? SigmaWithoutDCalc
        {
            get;
            private set;
        }

        public PoluxResults? Result
        {
            get;
            private set;
        }

        #endregion Propriétaires

        #region Constructeurs

        public MultivariateCalcOneMeasurement(PoluxMeasurement p_pmMeasurement)
        {
            Measurement = p_pmMeasurement;

            // The null-conditional reads leave both values null when the measurement is null
            // instead of throwing here.
            Force = p_pmMeasurement?.FinalForce;
            Moisture = p_pmMeasurement?.Moisture;
        }

        #endregion Constructeurs

        #region Méthodes publiques
        /// <summary>
        /// Checks thresholds from highest down, so they are expected to rise from FR to G. With FR
        /// 30, FG 40 and G 40, a sigma of 45 is Green, 35 is Orange and 25 is Red. Any null input
        /// gives null.
        /// </summary>
        static public PoluxResults? GetResult(double? p_dSigma, double? p_dSigmaFR, double? p_dSigmaFG, double? p_dSigmaG)
        {
            if (!p_dSigma.HasValue)
            {
                return null;
            }

            if (!p_dSigmaFR.HasValue || !p_dSigmaFG.HasValue || !p_dSigmaG.HasValue)
            {
                return null;
            }

            PoluxResults? result = null;
            if (p_dSigma.Value >= p_dSigmaG.Value)
            {
                result = PoluxResults.Green;
            }
            else if (p_dSigma.Value >= p_dSigmaFG.Value)
            {
                result = PoluxResults.LightGreen;
            }
            else if (p_dSigma.Value >= p_dSigmaFR.Value)
            {
                result = PoluxResults.Orange;
            }
            else
            {
                result = PoluxResults.Red;
            }
            return result;
        }
        #endregion Méthodes publiques

        #region Méthodes privées
        /// <summary>
        /// Temperature is clamped to [-20, 10] before scaling, so the factor ranges 0.7 to 1.0; for
        /// example 0 degrees gives 0.9, and a force of 100 becomes 90. The cast truncates. It starts
        /// again from the device reading, so a second Compute does not correct twice.
        /// </summary>
        public void CorrectForce(double? p_dTemperature)
        {
            Force = Measurement.FinalForce;
            if (!p_dTemperature.HasValue)
            {
                return;
            }

            if (!Force.HasValue)
            {
                return;
            }
            double dTemperature = p_dTemperature.Value;
            if (dTemperature > 10)
            {
                dTemperature = 10;
            }
            if (dTemperature < -20)
            {
                dTemperature = -20;
            }
            double dCorrection = 0.01 * dTemperature + 0.9;
            Force = (int)(dCorrection * Force.Value);
        }

        /// <summary>
        /// Reads Force, so it must run after CorrectForce; like it, it starts again from the raw
        /// reading on each call.
        /// </summary>
        public void CorrectMoisture(Species p_sSpecies, int? p_nPoleAge)
        {
            Moisture = Measurement.Moisture;
            if (!Force.HasValue)
            {
                return;
            }

            if (!Moisture.HasValue)
            {
                return;
            }

            // Moisture is cut only when all three hold: the corrected force exceeds the species
            // limit, the age is below 15 and moisture is above 100. For example, 120 becomes 40. A
            // null age makes the comparison false and leaves moisture unchanged.
            if (Force.Value > p_sSpecies.YoungForceLimit.Value
                && p_nPoleAge < 15
                && Moisture.Value > 100)
            {
                Moisture = (int)System.Math.Round(0.33 * Moisture.Value, 0);
            }
        }

        public void ComputeSigma(double? p_dKnotsSumDiameter, double p_dCircumference, int p_nPoleAge, double p_dDCalc)
        {
            // Cleared first so that, if GetSigma throws because Force or Moisture has no value,
            // neither property keeps a value from an earlier run.
            Sigma = null;
            SigmaWithoutDCalc = null;
            Sigma = GetSigma(p_dKnotsSumDiameter, p_dCircumference, p_nPoleAge, p_dDCalc);
            // With the factor fixed at 1, the damage reduction is left out; the pole averages this
            // as SigmaAvgWithoutDCalc.
            SigmaWithoutDCalc = GetSigma(p_dKnotsSumDiameter, p_dCircumference, p_nPoleAge, 1);
        }

        public void DefineResult(double? p_dSigmaFR, double? p_dSigmaFG, double? p_dSigmaG)
        {
            Result = GetResult(Sigma, p_dSigmaFR, p_dSigmaFG, p_dSigmaG);
        }

        private double GetSigma(double? p_dKnotsSumDiameter, double p_dCircumference, int p_nPoleAge, double p_dDCalc)
        {
            double dVolYoung = 0.95;
            // Force enters the formula at no less than 40; lower forces are scaled afterwards
            // instead.
            int nForce = System.Math.Max(40, Force.Value);
            double dKnotsSumDiameter = (p_dKnotsSumDiameter.HasValue ? p_dKnotsSumDiameter.Value : 0);



            // Worked case: force 50, moisture 30, no knots, circumference 40, age 20 and factor 1
            // give about 4691 here, then 4691 × 0.95 × 0.006894745 ≈ 30.7 MPa.
            double dSigma = 2633.31
                     + 18.61 * nForce
                     - 7.32 * Moisture.Value
                     - 209.53 * dKnotsSumDiameter
                     - 56.55 * p_dCircumference
                     - 19.57 * p_nPoleAge

                     + 4000.46 * p_dDCalc;


            if (Force.Value < 40)
            {
                // Below 40 the result scales linearly; for example, a force of 20 halves the value
                // computed at 40.
                dSigma = dSigma * Force.Value / 40;
            }
            dSigma = dVolYoung * dSigma * PSI_TO_MPA_FACTOR;
            // Negative results are floored to 0.
            return System.Math.Max(0, dSigma);
        }

        #endregion Méthodes privées
    }
}
