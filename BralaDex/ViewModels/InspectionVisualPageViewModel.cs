using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using BralaDex.Models;

namespace BralaDex.ViewModels
{
    /// <summary>
    /// Supplies picker lists for the visual grades, rebuilt whenever units or customer change.
    /// </summary>
    internal class InspectionVisualPageViewModel : InspectionPageViewModelBase
    {
        ObservableCollection<string> m_arstrMechanicalDamages = new ObservableCollection<string>();
        ObservableCollection<string> m_arstrSurfaceDecays = new ObservableCollection<string>();
        List<int> m_arnKnots = new List<int>();
        /// <summary>
        /// The grade is the index in this list: 0 No, 1 Light, 2 Yes.
        /// </summary>
        List<string> m_arstrDamageIntensities = new List<string>() { Properties.Resources.DamageIntensityNo, Properties.Resources.DamageIntensityLight, Properties.Resources.DamageIntensityYes };

        public ObservableCollection<string> MechanicalDamagesList => m_arstrMechanicalDamages;
        public ObservableCollection<string> SurfaceDecaysList => m_arstrSurfaceDecays;
        public List<int> KnotsList => m_arnKnots;
        public List<string> DamageIntensities => m_arstrDamageIntensities;

        /// <summary>
        /// The extended grades are shown only when the setting is on.
        /// </summary>
        public bool IsExtendedVisual => Services.ApplicationSettings.ExtendedVisual;

        public InspectionVisualPageViewModel()
        {
            // Knots are a sum of diameters in centimetres; the calculation caps them at 8 inches,
            // so the list stops at 20.
            for (int l_nKnots = 0; l_nKnots <= 20; l_nKnots++)
                m_arnKnots.Add(l_nKnots);

            Services.ApplicationSettings.ExtendedVisualChanged += ApplicationSettings_ExtendedVisualChanged;
        }

        /// <summary>
        /// Depths run from 0 to 30 cm in display units, rounded outward to the step.
        /// </summary>
        void UpdateDepthsList(ObservableCollection<string> p_arstrList, double p_dStep)
        {
            p_arstrList.Clear();

            double l_dStart = GetStartListItem(UnitsConverter.Current.GetDisplayLengthSmall(0, p_dStep).Value, p_dStep);
            double l_dStop = GetStopListItem(UnitsConverter.Current.GetDisplayLengthSmall(30, p_dStep).Value, p_dStep);

            for (double l_dDepth = l_dStart; l_dDepth <= l_dStop; l_dDepth += p_dStep)
                p_arstrList.Add(UnitsConverter.GetDoubleToString(l_dDepth));
        }

        protected override void UpdateLists()
        {
            UpdateDepthsList(m_arstrMechanicalDamages, UnitsConverter.MechanicalDamageDisplayStep);
            UpdateDepthsList(m_arstrSurfaceDecays, UnitsConverter.SurfaceDecayDisplayStep);
        }

        void ApplicationSettings_ExtendedVisualChanged(object sender, EventArgs e)
        {
            RaisePropertyChanged(() => IsExtendedVisual);
        }
    }
}
