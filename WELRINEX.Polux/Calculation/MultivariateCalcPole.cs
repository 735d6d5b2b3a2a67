/*
 * Estimates a pole's strength from several force and moisture readings plus pole data, and
 * classifies it against fractions of the species' nominal strength. Callers add readings, set the
 * pole properties and call Compute. Compute resets results, stops early on any missing or invalid
 * input, converts centimetres to inches and derives one damage factor. It then drives each reading
 * through force correction, moisture correction, sigma and classification in that order, and sets
 * a weighted average sigma with its class. IsCalculationValid turns true only when Compute reaches
 * its end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WELRINEX.Polux.Measurement;
using Xamarin.Forms;

namespace WELRINEX.Polux.Calculation
{
    public class MultivariateCalcPole : BaseCalculator
    {
        /// <summary>
        /// Inches per centimetre (1 / 2.54), applied to circumference, damage, decay and knots.
        /// </summary>
        private const double CM_TO_IN_FACTOR = 0.39370078740157477;
        /// <summary>
        /// Floor returned by both damage-factor methods when the damage consumes the section, so
        /// the factor stays positive.
        /// </summary>
        private const double SMALL_DECAY_FACTOR = 0.001;
        /// <summary>
        /// Order follows the AddMeasurement calls, and the index getters use the same positions.
        /// Entries persist across Compute calls until ClearMeasurements.
        /// </summary>
        private List<MultivariateCalcOneMeasurement> m_armmMeasurements = new List<MultivariateCalcOneMeasurement>();

        #region Propriétaires

        public string SpeciesID
        {
            get;
            set;
        }

        public int? PoleAge
        {
            get;
            set;
        }

        public double? PoleLength
        {
            get;
            set;
        }

        public double? Circumference
        {
            get;
            set;
        }
        
        public double? Temperature
        {
            get;
            set;
        }

        public double? KnotsSumDiameter
        {
            get;
            set;
        }

        public double? MechanicalDamage
        {
            get;
            set;
        }

        public double? SurfaceDecay
        {
            get;
            set;
        }

        public double? SigmaAvg
        {
            get;
            private set;
        }

        public double? SigmaAvgWithoutDCalc
        {
            get;
            private set;
        }

        public double? Nominal
        {
            get;
            private set;
        }

        public PoluxResults MaintenanceAvg
        {
            get;
            private set;
        }

        public bool IsCalculationValid
        {
            get;
            private set;
        }

        public double? MaintSigmaFR
        {
            get;
            private set;
        }

        public double? MaintSigmaFG
        {
            get;
            private set;
        }

        public double? MaintSigmaG
        {
            get;
            private set;
        }
        #endregion Propriétaires

        #region Méthodes Publiques

        public void ClearMeasurements()
        {
            m_armmMeasurements.Clear();
        }
        public void AddMeasurement(PoluxMeasurement p_pmData)
        {
            m_armmMeasurements.Add(new MultivariateCalcOneMeasurement(p_pmData));
        }

        public int? GetCorrectedForce(int p_nIndex)
        {
            // Only an index past the end yields null. The value is what the last Compute left, or
            // the raw reading if no Compute has run.
            if (p_nIndex > m_armmMeasurements.Count - 1)
            {
                return null;
            }
            return m_armmMeasurements[p_nIndex].Force;
        }

        public int? GetCorrectedMoisture(int p_nIndex)
        {
            if (p_nIndex > m_armmMeasurements.Count - 1)
            {
                return null;
            }
            return m_armmMeasurements[p_nIndex].Moisture;
        }

        public double? GetSigma(int p_nIndex)
        {
            if (p_nIndex > m_armmMeasurements.Count - 1)
            {
                return null;
            }
            return m_armmMeasurements[p_nIndex].Sigma;
        }

        public PoluxResults? GetResult(int p_nIndex)
        {
            if (p_nIndex > m_armmMeasurements.Count - 1)
            {
                return null;
            }
            return m_armmMeasurements[p_nIndex].Result;
        }

        public void Compute()
        {
            // Reset first so every early return below leaves null results, Undefined and
            // IsCalculationValid false; per-reading values are not reset.
            ResetResults();
                       
            if (m_armmMeasurements.Count < 1)
            {
                return;
            }

            // Any null or invalid reading aborts the whole calculation rather than being skipped.
            foreach (MultivariateCalcOneMeasurement l_mmMeasurement in m_armmMeasurements)
            {
                if (l_mmMeasurement == null)
                {
                    return;
                }
                if (l_mmMeasurement.Measurement == null)
                {
                    return;
                }

                if (!l_mmMeasurement.Measurement.IsValid)
                {
                    return;
                }                
            }

           


            if (string.IsNullOrEmpty(SpeciesID))
            {
                return;
            }

            if (!PoleAge.HasValue)
            {
                return;
            }

            if (!PoleLength.HasValue)
            {
                return;
            }

            if (!Circumference.HasValue)
            {
                return;
            }

            if (Circumference <= 0)
            {
                return;
            }

            // An ID not found among the species loaded from the workbook aborts the calculation.
            Species l_sSpecies = Species.GetItem(SpeciesID);
            if (l_sSpecies == null)
            {
                return;
            }

            Nominal = l_sSpecies.GetNominal(PoleLength).Value;
            // Thresholds are fractions of nominal: a nominal of 60 gives FR 30 and FG 40, and G
            // takes the FG value.
            MaintSigmaFR = Nominal / 2.0;
            MaintSigmaFG = Nominal / 3.0 * 2.0;
            MaintSigmaG = MaintSigmaFG;

            double? dMechanicalDamage = null;
            double? dSurfaceDecay = null;
            double? dKnotsSumDiameter = null;
            double dDCalc = 1;
            double dCirc = (Circumference.Value) * CM_TO_IN_FACTOR;

            // Only positive damage and decay are converted; otherwise they stay null and their
            // factor methods return 1.
            if (MechanicalDamage.HasValue && MechanicalDamage > 0)
            {
                dMechanicalDamage = MechanicalDamage * CM_TO_IN_FACTOR;
            }

            if (SurfaceDecay.HasValue && SurfaceDecay > 0)
            {
                dSurfaceDecay = SurfaceDecay * CM_TO_IN_FACTOR;
            }
            
            // Force must be corrected before moisture, because CorrectMoisture compares the
            // corrected force with the species limit.
            m_armmMeasurements.ForEach(X => X.CorrectForce(Temperature));
            m_armmMeasurements.ForEach(X => X.CorrectMoisture(l_sSpecies, PoleAge));

            if (KnotsSumDiameter.HasValue)
            {
                dKnotsSumDiameter = KnotsSumDiameter * CM_TO_IN_FACTOR;
                dKnotsSumDiameter = System.Math.Min(8, dKnotsSumDiameter.Value);
            }
                       
            // Both factors use the unclamped circumference; the 30–50 inch clamp below applies
            // only to the strength formula.
            double dDCalcMechanicalDamage = GetDCalcMechanicalDamage(dCirc, dMechanicalDamage);
            double dDCalcSurfaceDecay = GetDCalcSurfaceDecay(dCirc, dSurfaceDecay);

            // The smaller factor is used and the result never exceeds 1, which matters because
            // decay under 0.25 inch gives a surface factor above 1.
            dDCalc = System.Math.Min(System.Math.Min(dDCalcMechanicalDamage, dDCalcSurfaceDecay), 1);

            dCirc = System.Math.Min(System.Math.Max(30, dCirc), 50);
            m_armmMeasurements.ForEach(x => x.ComputeSigma(dKnotsSumDiameter, dCirc, PoleAge.Value, dDCalc));
            SigmaAvg = GetSigmaAverage(Nominal.Value, m_armmMeasurements, false);
            SigmaAvgWithoutDCalc = GetSigmaAverage(Nominal.Value, m_armmMeasurements, true);
            
            m_armmMeasurements.ForEach(x => x.DefineResult(MaintSigmaFR, MaintSigmaFG, MaintSigmaG));

            PoluxResults? result = MultivariateCalcOneMeasurement.GetResult(SigmaAvg, MaintSigmaFR, MaintSigmaFG, MaintSigmaG);
            // A null class, from a null average or threshold, becomes Undefined.
            MaintenanceAvg = result != null ? result.GetValueOrDefault() : PoluxResults.Undefined;
            
            IsCalculationValid = true;
        }

        public void ResetResults() 
        {
            SigmaAvg = null;
            SigmaAvgWithoutDCalc = null;
            Nominal = null;
            MaintenanceAvg = PoluxResults.Undefined;
            MaintSigmaFR = null;
            MaintSigmaFG = null;
            MaintSigmaG = null;
            IsCalculationValid = false;
        }

        #endregion Méthodes Publiques

        #region Méthodes privées

        /// <summary>
        /// Models the damage as a circular segment of depth d cut from a circle of radius R =
        /// circumference / 2π. dY and dYbar are the segment's area and its centroid's distance from
        /// the centre. dInew is the remaining section's centroid, measured from the edge opposite
        /// the cut, and dIXXNew is its inertia, found with the parallel-axis theorem. The factor is
        /// the ratio of section moduli, (IXXNew / Inew) / (IXXCircle / R). A depth beyond R returns
        /// the floor.
        /// </summary>
        private double GetDCalcMechanicalDamage(double? p_dCircumference,double? p_dMechanicalDamage)
        {
            if (p_dMechanicalDamage == null || p_dMechanicalDamage <= 0)
            {
                return 1;
            }
            double dR;
            double dAr;
            double dTeta;
            double dY;
            double dInew;
            double dYbar;
            double dIXX;
            double dIXXCircle;
            double dIXXNew;
            double dDCalc;

            dR = p_dCircumference.Value / (System.Math.PI * 2);
            if (p_dMechanicalDamage > dR)
            {
                return SMALL_DECAY_FACTOR;
            }
                dAr = System.Math.PI * dR * dR;
            dTeta = System.Math.Acos(1 - (p_dMechanicalDamage.Value / dR));
            dY = (dR * dR) / 2 * (2 * dTeta - System.Math.Sin(2 * dTeta));
            dYbar = 4 * dR * System.Math.Pow(System.Math.Sin(dTeta), 3) / (3 * (2 * dTeta - System.Math.Sin(2 * dTeta)));
            dInew = (dAr*dR - dY * (dYbar + dR)) / (dAr - dY);
            // Segment's own inertia: the one about the circle's centre less the shift to its centroid.
            dIXX = (System.Math.Pow(dR, 4) / 8 * (2 * dTeta - System.Math.Sin(2 * dTeta) + 4 * System.Math.Cos(dTeta) * System.Math.Pow(System.Math.Sin(dTeta), 3))) - dY * dYbar * dYbar;
            dIXXCircle = System.Math.PI * System.Math.Pow(dR, 4) / 4;
            dIXXNew = dIXXCircle + dAr * System.Math.Pow(dR - dInew, 2) - (dIXX + dY * System.Math.Pow(dYbar + dR - dInew, 2));
            dDCalc = (dR * dIXXNew) / (dInew * dIXXCircle);            

            if (dDCalc < 0)
            {
                return SMALL_DECAY_FACTOR;
            }
            return dDCalc;
        }


        /// <summary>
        /// Treats decay as a uniform loss of (decay − 0.25) inches of radius and returns the cubed
        /// radius ratio, which is the ratio of section moduli. A 39.37-inch circumference gives R ≈
        /// 6.27, and 1.25 inches of decay then gives (1 − 1/6.27)³ ≈ 0.59.
        /// </summary>
        private double GetDCalcSurfaceDecay(double? p_dCircumference,double? p_dSurfaceDecay)
        {
            if (p_dSurfaceDecay == null || p_dSurfaceDecay <= 0)
            {
                return 1;
            }
            double dR;
            double dDa;
            double dDCalc;
            dR = p_dCircumference.Value / (System.Math.PI * 2);
            dDa = p_dSurfaceDecay.Value - 0.25;
            dDCalc = System.Math.Pow(1 - dDa/dR, 3);
            // A loss larger than the radius makes the cube negative, so the floor is returned
            // instead.
            if (dDCalc < 0)
            {
                return SMALL_DECAY_FACTOR;
            }
            return dDCalc;
        }

        /// <summary>
        /// Weighted mean in which any sigma at or below half the nominal counts twice, pulling the
        /// average toward weak readings. With nominal 60, sigmas 25 and 40 give (2×25 + 40) / 3 =
        /// 30. Readings without a sigma are skipped.
        /// </summary>
        private double GetSigmaAverage(double p_dNominal, IEnumerable<MultivariateCalcOneMeasurement> p_armmMeasurements, bool p_bExcludeDCalc)
        {
            double dSigmaTotal = 0;
            int nCount = 0;
            foreach (MultivariateCalcOneMeasurement l_oForceMoisture in p_armmMeasurements)
            {
                int nWeight = 1;
                double? dSigma = (p_bExcludeDCalc ? l_oForceMoisture.SigmaWithoutDCalc : l_oForceMoisture.Sigma);
                if (dSigma.HasValue)
                {
                    if (dSigma.Value / p_dNominal <= 0.5)
                    {
                        nWeight = 2;
                    }
                    dSigmaTotal += (dSigma.Value * nWeight);
                    nCount += nWeight;
                }
            }
            return dSigmaTotal / nCount;
        }

        #endregion Méthodes privées
    }
}
