using System;
using System.Collections.Generic;

using WELRINEX.Polux.Measurement;

namespace WELRINEX.Polux.Calculation
{
    /// <summary>
    /// Calcul Standard sur le mesure moyenne la plus précise du poteau.
    /// </summary>
    public class StandardCalcPole : BaseCalculator
    {
        
        #region Inner Types

        struct PoluxMeasurementWithFactor
        {
            public PoluxMeasurement Measurement;
            public double Factor;
        }


        struct DoubleAverageParameter
        {
            public double Value;
            public PoluxResults Result;
            public double Factor;
        }


        #endregion

        #region Fields


        /// <summary>
        /// Measurements 
        /// </summary>
        List<PoluxMeasurementWithFactor> m_arpmwfMeasurements = new List<PoluxMeasurementWithFactor>();

        /// <summary>
        /// Résultats sous forme de liste.
        /// 
        /// 
        /// </summary>
        List<StandardCalcOneMeasurement> m_arscomResults = new List<StandardCalcOneMeasurement>();


        double? m_dMaintSigmaFR = null;

        double? m_dMaintSigmaFG = null;

        double? m_dMaintSigmaG = null;

        double? m_dMaintSigmaAvgFR = null;

        double? m_dMaintSigmaAvgFG = null;

        double? m_dMaintSigmaAvgG = null;


        double? m_dSecSigmaFR = null;

        double? m_dSecSigmaFG = null;

        double? m_dSecSigmaG = null;

        double? m_dSecSigmaAvgFR = null;

        double? m_dSecSigmaAvgFG = null;

        double? m_dSecSigmaAvgG = null;

        double m_dSigmaAvg = 0;

        PoluxResults m_prSecurity = PoluxResults.Undefined;

        PoluxResults m_prMaintenance = PoluxResults.Undefined;


        PoluxResults m_prFinalSecurity = PoluxResults.Undefined;


        PoluxResults m_prFinalMaintenance = PoluxResults.Undefined;
        #endregion


        #region Properties

        /// <summary>
        /// Id des paramètres à utiliser.
        /// </summary>
        public CalcParameterIDs CalcParametersID { get; set; }


        /// <summary>
        /// Age du poteau.
        /// </summary>
        public int? PoleAge { get; set; }


        /// <summary>
        /// Humidité au sol.
        /// </summary>
        public bool MoistureGround { get; set; }


        /// <summary>
        /// Forte pluie.
        /// </summary>
        public bool StrongRain { get; set; }


        /// <summary>
        /// Température.
        /// </summary>
        public double? Temperature { get; set; }


        /// <summary>
        /// Impregnation.
        /// </summary>
        public Impregnation Impregnation { get; set; }

        /// <summary>
        /// Présence d'insectes.
        /// </summary>
        public bool Insects { get; set; }

        /// <summary>
        /// Présence de fissures.
        /// </summary>
        public bool Cracks { get; set; }


        /// <summary>
        /// Présence d'altérations mécaniques anciennes.
        /// </summary>
        public bool MechDamage { get; set; }

        
        /// <summary>
        /// Présence de pics de pivert.
        /// </summary>
        public bool Woodpecker { get; set; }


        /// <summary>
        /// Sigma moyen.
        /// </summary>
        public double SigmaAvg
        {
            get { return m_dSigmaAvg; }
        }


        /// <summary>
        /// Sécurité.
        /// </summary>
        public PoluxResults Security
        {
            get { return m_prSecurity; }
        }


        /// <summary>
        /// Entretien.
        /// </summary>
        public PoluxResults Maintenance
        {
            get { return m_prMaintenance; }
        }


        /// <summary>
        /// Sécurité.
        /// </summary>
        public PoluxResults FinalSecurity
        {
            get { return m_prFinalSecurity; }
        }


        /// <summary>
        /// Entretien.
        /// </summary>
        public PoluxResults FinalMaintenance
        {
            get { return m_prFinalMaintenance; }
        }


        /// <summary>
        /// Calcul valide.
        /// </summary>
        public bool IsCalculationValid { get; private set; } = false;
        

        /// <summary>
        /// Seuil Sigma FR pour l'entretien.
        /// </summary>
        public double? MaintSigmaFR { get { return m_dMaintSigmaFR; } } 


        /// <summary>
        /// Seuil Sigma FG pour l'entretien.
        /// </summary>
        public double? MaintSigmaFG { get { return m_dMaintSigmaFG; } }


        /// <summary>
        /// Seuil Sigma G pour l'entretien.
        /// </summary>
        public double? MaintSigmaG { get { return m_dMaintSigmaG; } }


        /// <summary>
        /// Seuil Avg Sigma FR pour l'entretien.
        /// </summary>
        public double? MaintSigmaAvgFR { get { return m_dMaintSigmaAvgFR; } }


        /// <summary>
        /// Seuil Avg Sigma FG pour l'entretien.
        /// </summary>
        public double? MaintSigmaAvgFG { get { return m_dMaintSigmaAvgFG; } }


        /// <summary>
        /// Seuil Avg Sigma G pour l'entretien.
        /// </summary>
        public double? MaintSigmaAvgG { get { return m_dMaintSigmaAvgG; } }


        /// <summary>
        /// Seuil Sigma FR pour la sécurité.
        /// </summary>
        public double? SecSigmaFR { get { return m_dSecSigmaFR; } }


        /// <summary>
        /// Seuil Sigma FG pour la sécurité.
        /// </summary>
        public double? SecSigmaFG { get { return m_dSecSigmaFG; } }


        /// <summary>
        /// Seuil Sigma G pour la sécurité.
        /// </summary>
        public double? SecSigmaG { get { return m_dSecSigmaG; } }


        /// <summary>
        /// Seuil Avg Sigma FR pour la sécurité.
        /// </summary>
        public double? SecSigmaAvgFR { get { return m_dSecSigmaAvgFR; } }


        /// <summary>
        /// Seuil Avg Sigma FG pour la sécurité.
        /// </summary>
        public double? SecSigmaAvgFG { get { return m_dSecSigmaAvgFG; } }


        /// <summary>
        /// Seuil Avg Sigma G pour la sécurité.
        /// </summary>
        public double? SecSigmaAvgG { get { return m_dSecSigmaAvgG; } }


        /// <summary>
        /// Une seule courbe peut faire passer en rouge les résultats ?
        /// </summary>
        public bool OneCurveGivesRed { get { return StandardCalcParameters.OneCurveGivesRed; } }
        #endregion


        #region Methods


        /// <summary>
        /// Vide la liste des mesures.
        /// </summary>
        public void ClearMeasurements()
        {
            m_arpmwfMeasurements.Clear();
        }


        /// <summary>
        /// Ajoute une mesure à la liste.
        /// </summary>
        /// <param name="p_pmMeasurement"></param>
        public void AddMeasurement(PoluxMeasurement p_pmMeasurement, double p_dFactor = 1.0)
        {
            m_arpmwfMeasurements.Add(new PoluxMeasurementWithFactor()
            {
                Measurement = p_pmMeasurement,
                Factor = p_dFactor
            });
        }


        /// <summary>
        /// Met à jour les paramètres (le modèle).
        /// </summary>
        public void UpdateParameters()
        {
            // Recherche les paramètres en fonction des caractérïstiques.
            StandardCalcParameters.SelectParameters(CalcParametersID, Impregnation.ID, PoleAge.Value);

            // Sauve les limites.
            m_dMaintSigmaFR     = StandardCalcParameters.MaintFR;
            m_dMaintSigmaFG     = StandardCalcParameters.MaintFG;
            m_dMaintSigmaG      = StandardCalcParameters.MaintG;
            m_dMaintSigmaAvgFR  = StandardCalcParameters.MaintAvgFR;
            m_dMaintSigmaAvgFG  = StandardCalcParameters.MaintAvgFG;
            m_dMaintSigmaAvgG   = StandardCalcParameters.MaintAvgG;

            m_dSecSigmaFR       = StandardCalcParameters.SecFR;
            m_dSecSigmaFG       = StandardCalcParameters.SecFG;
            m_dSecSigmaG        = StandardCalcParameters.SecG;
            m_dSecSigmaAvgFR    = StandardCalcParameters.SecAvgFR;
            m_dSecSigmaAvgFG    = StandardCalcParameters.SecAvgFG;
            m_dSecSigmaAvgG     = StandardCalcParameters.SecAvgG;
        }


        /// <summary>
        /// Fait le calcul sur les données fournies.
        /// </summary>
        public void Compute()
        {
            // RAZ.
            ResetResults();
            // Cleared before any early return, so a rejected input leaves the pole flagged as not
            // computed rather than keeping the previous verdict.
            IsCalculationValid = false;


            // Rien à calculer.
            if (m_arpmwfMeasurements == null)
            {
                return;
            }

            // An empty list returns here with every result Undefined, which also keeps the
            // weighted average from running on nothing.
            if (m_arpmwfMeasurements.Count == 0)
            {
                return;
            }

            // On doit avoir toutes les informations.
            foreach (PoluxMeasurementWithFactor pmwf in m_arpmwfMeasurements)
            {
                // One missing or invalid reading cancels the whole pole; no partial average is
                // made from the remaining ones.
                if (pmwf.Measurement == null)
                {
                    return;
                }

                if (!pmwf.Measurement.IsValid)
                {
                    return;
                }
            }


            // Must be checked before UpdateParameters, which reads PoleAge.Value and would throw
            // on null.
            if (!PoleAge.HasValue)
            {
                return;
            }

            if (Impregnation == null)
            {
                return;
            }



            // Créée les sous-enregistrements.

            m_arscomResults.Clear();
            // Results are built in the same order as m_arpmwfMeasurements, so index ni in the
            // averaging loop pairs each result with the factor of its own reading.
            foreach (PoluxMeasurementWithFactor pmwf in m_arpmwfMeasurements)
            {
                // Each sub-calculation gets a copy of the pole conditions; changing them
                // afterwards does not affect results already built.
                StandardCalcOneMeasurement scom = new StandardCalcOneMeasurement(this);
                scom.PoleAge            = PoleAge;
                scom.MoistureGround     = MoistureGround;
                scom.StrongRain         = StrongRain;
                scom.Temperature        = Temperature;
                scom.Impregnation       = Impregnation;

                // Safe to read .Value here only because the validity loop above has already passed
                // for every reading.
                scom.Force  = pmwf.Measurement.FinalForce.Value;
                scom.Moisture = pmwf.Measurement.Moisture.Value;

                m_arscomResults.Add(scom);
            }



            // Met à jour les paramètres en fonction des conditions.
            UpdateParameters();


            // Calcule chaque sous-enregistrement.
            foreach (StandardCalcOneMeasurement scom in m_arscomResults)
            {
                // Runs after UpdateParameters so that each reading is scored against the
                // thresholds selected for this pole's settings, impregnation and age.
                scom.Compute();
            }


            // Fait la moyenne en fonction des facteurs.
            DoubleAverageParameter[] ardapSigma = new DoubleAverageParameter[m_arscomResults.Count];
            DoubleAverageParameter[] ardapForce = new DoubleAverageParameter[m_arscomResults.Count];
            DoubleAverageParameter[] ardapMoistureCorrected = new DoubleAverageParameter[m_arscomResults.Count];
            for (int ni = 0; ni < m_arscomResults.Count; ni++)
            {
                StandardCalcOneMeasurement scom = m_arscomResults[ni];
                // The factor is the one passed to AddMeasurement; the default of 1.0 gives every
                // reading equal weight.
                double dFactor = m_arpmwfMeasurements[ni].Factor;

                // Sigma.
                ardapSigma[ni] = new DoubleAverageParameter()
                {
                    Value = scom.Sigma.Value,
                    Result = scom.Maintenance,
                    Factor = dFactor
                };


                // Force
                ardapForce[ni] = new DoubleAverageParameter()
                {
                    Value = scom.ForceCorrected.Value,
                    Result = scom.Maintenance,
                    Factor = dFactor
                };

                // Humidité.
                ardapMoistureCorrected[ni] = new DoubleAverageParameter()
                {
                    Value = scom.MoistureCorrected.Value,
                    Result = scom.Maintenance,
                    Factor = dFactor
                };
            }


            // Applique la moyenne.
            m_dSigmaAvg = ComputeWeightedAverage(ardapSigma);
            // The cast truncates toward zero, e.g. an average force of 12.9 becomes 12 before it
            // is compared with the thresholds.
            int iForceAvg = (int)ComputeWeightedAverage(ardapForce);
            int iMoistureCorrectedAvg = (int)ComputeWeightedAverage(ardapMoistureCorrected);


            // Applique la formule au final.
            m_prSecurity = StandardCalcOneMeasurement.GetLight(
                StandardCalcParameters.SecAvgFR.Value,
                StandardCalcParameters.SecAvgFG.Value,
                StandardCalcParameters.SecAvgG.Value,
                StandardCalcParameters.SecAvgRForce,
                null,
                null,
                iForceAvg,
                m_dSigmaAvg,
                iMoistureCorrectedAvg);

            // Only maintenance receives the moisture thresholds; security passes null for them, so
            // moisture plays no part in the security light.
            m_prMaintenance = StandardCalcOneMeasurement.GetLight(
                StandardCalcParameters.MaintAvgFR.Value,
                StandardCalcParameters.MaintAvgFG.Value,
                StandardCalcParameters.MaintAvgG.Value,
                StandardCalcParameters.MaintAvgRForce,
                StandardCalcParameters.MaintMoistG,
                StandardCalcParameters.MaintMoistR,
                iForceAvg,
                m_dSigmaAvg,
                iMoistureCorrectedAvg);


            // Détection d'une erreur.
            if (StandardCalcParameters.RedTrigger)
            {
                // With RedTrigger set, one Red reading forces the pole to Red whatever its average
                // gave; security and maintenance are checked separately.
                foreach (StandardCalcOneMeasurement scom in m_arscomResults)
                {
                    if (scom.Security == PoluxResults.Red)
                    {
                        m_prSecurity = PoluxResults.Red;
                    }

                    if (scom.Maintenance == PoluxResults.Red)
                    {
                        m_prMaintenance = PoluxResults.Red;
                    }
                }
            }


            // Calcul est valide.
            IsCalculationValid = true;
        }


        /// <summary>
        /// Calcul de l'annotation complémentaire en fonction de la sécurité et de l'entretien.
        /// </summary>
        public void ComputeFinalDiag()
        {
            // Works from the Compute output, so Compute must run first; calling this twice gives
            // the same result because it always starts again from those values.
            m_prFinalSecurity       = m_prSecurity;
            m_prFinalMaintenance    = m_prMaintenance;

            // When nothing was computed, both verdicts stay Undefined and no condition is applied.
            if ( m_prFinalMaintenance == PoluxResults.Undefined &&
                 m_prFinalSecurity == PoluxResults.Undefined)
            {
                return;
            }

            if (Insects)
            {
                // The enum rises from Black (0) to Green (4), so "greater than" means a better
                // light, and each rule below can only lower a verdict, never raise it.
                if (m_prFinalSecurity > PoluxResults.Red)
                {
                    m_prFinalSecurity = PoluxResults.Red;
                }

                if (m_prFinalMaintenance > PoluxResults.Red)
                {
                    m_prFinalMaintenance = PoluxResults.Red;
                }
            }


            if (MechDamage)
            {
                if (m_prFinalSecurity > PoluxResults.Red)
                {
                    m_prFinalSecurity = PoluxResults.Red;
                }

                if (m_prFinalMaintenance > PoluxResults.Red)
                {
                    m_prFinalMaintenance = PoluxResults.Red;
                }
            }


            if (Cracks)
            {
                // Cracks lower the light by at most one step: Green or LightGreen becomes Orange,
                // Orange becomes Red, and Red or Black stays as it is.
                if (m_prFinalSecurity > PoluxResults.Orange)
                {
                    m_prFinalSecurity = PoluxResults.Orange;
                }
                else if (m_prFinalSecurity > PoluxResults.Red)
                {
                    m_prFinalSecurity = PoluxResults.Red;
                }


                if (m_prFinalMaintenance > PoluxResults.Orange)
                {
                    m_prFinalMaintenance = PoluxResults.Orange;
                }
                else if (m_prFinalMaintenance > PoluxResults.Red)
                {
                    m_prFinalMaintenance = PoluxResults.Red;
                }
            }


            if (Insects && MechDamage)
            {
                if (m_prFinalSecurity > PoluxResults.Red)
                {
                    m_prFinalSecurity = PoluxResults.Red;
                }

                if (m_prFinalMaintenance > PoluxResults.Red)
                {
                    m_prFinalMaintenance = PoluxResults.Red;
                }
            }


            // Woodpecker damage caps the light at Orange, and because it runs after the other
            // rules it never raises a Red set by them.
            if (Woodpecker)
            {
                if (m_prFinalSecurity > PoluxResults.Orange)
                {
                    m_prFinalSecurity = PoluxResults.Orange;
                }

                if (m_prFinalMaintenance > PoluxResults.Orange)
                {
                    m_prFinalMaintenance = PoluxResults.Orange;
                }
            }



            // Test de l'année dangereuse.
            if (PoleAge.HasValue)
            {
                // The production year is today's year minus the age, e.g. an age of 30 points to
                // the year 30 years back from the current one.
                if (StandardCalcParameters.IsDangerousYear(DateTime.Today.Year - PoleAge.Value))
                {
                    if (m_prFinalSecurity > PoluxResults.Orange)
                    {
                        m_prFinalSecurity = PoluxResults.Orange;
                    }


                    if (m_prFinalMaintenance > PoluxResults.Orange)
                    {
                        m_prFinalMaintenance = PoluxResults.Orange;
                    }
                }
            }
        }


        /// <summary>
        /// Remet les résultats à zéro.
        /// </summary>
        public void ResetResults()
        {
            m_arscomResults.Clear();

            m_dMaintSigmaFR = null;

            m_dMaintSigmaFG = null;

            m_dMaintSigmaG = null;

            m_dMaintSigmaAvgFR = null;

            m_dMaintSigmaAvgFG = null;

            m_dMaintSigmaAvgG = null;

            m_dSecSigmaFR = null;
            m_dSecSigmaFG = null;
            m_dSecSigmaG = null;
            m_dSecSigmaAvgFR = null;
            m_dSecSigmaAvgFG = null;
            m_dSecSigmaAvgG = null;


            m_dSigmaAvg = 0;

            m_prSecurity = PoluxResults.Undefined;

            m_prMaintenance = PoluxResults.Undefined;


            m_prFinalSecurity = PoluxResults.Undefined;


            m_prFinalMaintenance = PoluxResults.Undefined;

        }


        /// <summary>
        /// Retourne la force associée à l'indice demandé ou null.
        /// </summary>
        /// <param name="p_nIndex"></param>
        public int? GetForce( int p_nIndex)
        {
            // After a successful Compute this returns the corrected value; before Compute, or
            // after one that stopped early, it falls back to the raw device reading at the same
            // index.
            if (m_arscomResults.Count > p_nIndex)
            {
                return m_arscomResults[p_nIndex].ForceCorrected;
            }
            else if( m_arpmwfMeasurements.Count > p_nIndex)
            {
                return m_arpmwfMeasurements[p_nIndex].Measurement?.FinalForce;
            }

            return null;
        }


        /// <summary>
        /// Retourne l' humidité associée à l'indice demandé ou null.
        /// </summary>
        /// <param name="p_nIndex"></param>
        public int? GetMoisture(int p_nIndex)
        {
            if (m_arscomResults.Count > p_nIndex)
            {
                return m_arscomResults[p_nIndex].MoistureCorrected;
            }
            else if(m_arpmwfMeasurements.Count > p_nIndex)
            {
                return m_arpmwfMeasurements[p_nIndex].Measurement?.Moisture;
            }

            return null;
        }

        /// <summary>
        /// Retourne le sigma associé à l'indice demandé ou null.
        /// </summary>
        /// <param name="p_nIndex"></param>
        public double? GetSigma(int p_nIndex)
        {
            // A sigma exists only after a successful Compute, so there is no fallback to the raw
            // reading here.
            if( m_arscomResults.Count > p_nIndex)
            {
                return m_arscomResults[p_nIndex].Sigma;
            }

            return null;
        }



        /// <summary>
        /// Retourne le résultat sur la sécurité de l'indice demandé ou Undefined.
        /// </summary>
        /// <param name="p_nIndex"></param>
        public PoluxResults GetSecurity(int p_nIndex)
        {
            if (m_arscomResults.Count > p_nIndex)
            {
                return m_arscomResults[p_nIndex].Security;
            }

            return PoluxResults.Undefined;
        }


        /// <summary>
        /// Retourne le résultat sur l'entretien de l'indice demandé ou Undefined.
        /// </summary>
        /// <param name="p_nIndex"></param>
        public PoluxResults GetMaintenance(int p_nIndex)
        {
            if (m_arscomResults.Count > p_nIndex)
            {
                return m_arscomResults[p_nIndex].Maintenance;
            }

            return PoluxResults.Undefined;
        }



        /// <summary>
        /// Fait une moyenne pondérée avec les facteurs et la criticité.
        /// </summary>
        /// <param name="p_ardapValues"></param>
        private double ComputeWeightedAverage(DoubleAverageParameter[] p_ardapValues)
        {
            double dSumWeigth = 0;
            double dSum = 0;


            // Calcul global.
            foreach (DoubleAverageParameter dap in p_ardapValues)
            {
                double dWeight = 1;
                // A Red reading counts twice. Example: sigma 10 (Red, factor 1) and sigma 20
                // (Green, factor 1) give (10*2 + 20*1) / 3 = 13.33 instead of 15.
                if (dap.Result == PoluxResults.Red)
                {
                    dWeight = 2;
                }


                // The factor multiplies the Red doubling, so a Red reading with factor 0.5 weighs
                // the same as a non-Red reading with factor 1.
                double dFinalWeight = dWeight * dap.Factor;

                dSum += dap.Value * dFinalWeight;
                dSumWeigth += dFinalWeight;

            }



            return dSum / dSumWeigth;
        }


      

        /// <summary>
        /// Modifie le résultat à la valeur maximale si nécessaire.
        /// 
        /// Ne change pas la valeur si aucun calcul n'a été fait.
        /// 
        /// </summary>
        /// <param name="p_liToChange"></param>
        /// <param name="p_liMaximum"></param>
        void SetMax(ref PoluxResults p_liToChange, PoluxResults p_liMaximum)
        {
            // The limit is applied only when the current light is better than the maximum; a worse
            // light stays as it is.
            if (p_liToChange > p_liMaximum)
            {
                p_liToChange = p_liMaximum;
            }
        }
        #endregion
    }
}
