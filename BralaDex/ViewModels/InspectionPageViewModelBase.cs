/*
 * Base for the inspection tab view models. It reads the edited inspection and the close command
 * from the shared EditInspectionPageViewModel and re-raises its Inspection changes. The virtual
 * UpdateLists hook is called on construction, on customer change and when the dimension or
 * strength unit system changes, so subclasses can rebuild their pick lists. The rounding helpers
 * snap converted range ends to a display step.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using BralaDex.Models;

namespace BralaDex.ViewModels
{
    public class InspectionPageViewModelBase : ViewModelBase
    {
        /// <summary>
        /// Each read goes to the shared instance, so every tab always sees the inspection currently
        /// being edited.
        /// </summary>
        public Inspection Inspection => ((EditInspectionPageViewModel)App.Locator.EditInspectionPageViewModel).Inspection;
        public ICommand ClosePage => ((EditInspectionPageViewModel)App.Locator.EditInspectionPageViewModel).ClosePage;

        public bool IsStandardCalculation => Customer.Current.IsStandardCalculation;
        public bool IsMultivariateCalculation => Customer.Current.IsMultivariateCalculation;

        /// <summary>
        /// True only while OnEditedInspectionChanged runs for a newly assigned inspection.
        /// </summary>
        protected bool AvoidSaveData { get; set; }

        public InspectionPageViewModelBase()
        {
            ((EditInspectionPageViewModel)App.Locator.EditInspectionPageViewModel).PropertyChanged += delegate (object p_eipvmSender, PropertyChangedEventArgs p_pceaArgs)
            {
                // Only changes to Inspection are relayed. Changes to TabPageIndex and other
                // properties are ignored.
                if (p_pceaArgs.PropertyName.Equals(nameof(EditInspectionPageViewModel.Inspection)))
                {
                    RaisePropertyChanged(() => Inspection);

                    // The flag is raised around the override so that values loaded from the new
                    // inspection can be told apart from user edits.
                    AvoidSaveData = true;
                    OnEditedInspectionChanged();
                    AvoidSaveData = false;
                }
            };

            Customer.CustomerChanged += Customer_CustomerChanged;
            UnitsConverter.Current.PropertyChanged += CurrentUnitsConverter_PropertyChanged;

            // This is a virtual call from the constructor, so a subclass override runs before the
            // subclass constructor body.
            UpdateLists();
        }

        protected virtual void OnEditedInspectionChanged() { }

        /// <summary>
        /// Rounds a positive value down to a multiple of the step: 23 with step 5 has remainder 3
        /// and gives 20. Exact multiples are unchanged. Negative values are also returned
        /// unchanged, because C# % gives a negative remainder (-12 % 5 is -2). A step of 0 throws
        /// DivideByZeroException.
        /// </summary>
        protected int GetStartListItem(int p_nValue, int p_nStep)
        {
            int l_nResult = p_nValue;
            int l_nRemainder = p_nValue % p_nStep;

            if (l_nRemainder > 0)
                l_nResult -= l_nRemainder;

            return l_nResult;
        }

        /// <summary>
        /// Rounds a positive value up to the next multiple of the step: 23 with step 5 gives 23 - 3
        /// + 5 = 28 - 3 = 25. Exact multiples and negative values are unchanged.
        /// </summary>
        protected int GetStopListItem(int p_nValue, int p_nStep)
        {
            int l_nResult = p_nValue;
            int l_nRemainder = p_nValue % p_nStep;

            if (l_nRemainder > 0)
                l_nResult = l_nResult - l_nRemainder + p_nStep;

            return l_nResult;
        }

        /// <summary>
        /// Double version of the same rounding. A step of 0 gives a NaN remainder, the comparison
        /// fails, and the value is returned unchanged.
        /// </summary>
        protected double GetStartListItem(double p_dValue, double p_dStep)
        {
            double l_dResult = p_dValue;
            double l_dRemainder = p_dValue % p_dStep;

            if (l_dRemainder > 0d)
                l_dResult -= l_dRemainder;

            return l_dResult;
        }

        protected double GetStopListItem(double p_dValue, double p_dStep)
        {
            double l_dResult = p_dValue;
            double l_dRemainder = p_dValue % p_dStep;

            if (l_dRemainder > 0d)
                l_dResult = l_dResult - l_dRemainder + p_dStep;

            return l_dResult;
        }

        protected virtual void UpdateLists() { }

        void CurrentUnitsConverter_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only changes to DimensionsSystem or StrengthSystem trigger a rebuild. Notifications
            // for any other property are ignored.
            if (!e.PropertyName.Equals(nameof(UnitsConverter.DimensionsSystem)) && !e.PropertyName.Equals(nameof(UnitsConverter.StrengthSystem)))
                return;

            UpdateLists();
        }

        /// <summary>
        /// Rebuilds the lists first, then refreshes the two calculation-mode flags, which are read
        /// from the new current customer.
        /// </summary>
        void Customer_CustomerChanged(object sender, EventArgs e)
        {
            UpdateLists();

            RaisePropertyChanged(() => IsStandardCalculation);
            RaisePropertyChanged(() => IsMultivariateCalculation);
        }
    }
}
