/*
 * Supplies the data-entry tab of an inspection with the pick lists and input settings its fields
 * bind to. The year list is built once in the constructor. UpdateLists rebuilds the temperature,
 * pole length, circumference and impregnation lists, and the base class calls it on construction,
 * on customer change and on unit-system change. The lists are cleared and refilled in place, so
 * bound controls see every rebuild through their collection notifications. AddInspectorCommand
 * prompts for a name, stores a new inspector and assigns it to the edited inspection, while
 * TagTypeChanged messages refresh the tag input properties.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using WELRINEX.Polux.Calculation;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using BralaDex.Models;
using Xamarin.Forms;

namespace BralaDex.ViewModels
{
    internal class InspectionDataPageViewModel : InspectionPageViewModelBase
    {
        /// <summary>
        /// Filled once in the constructor. Unlike the other lists, it is not rebuilt by
        /// UpdateLists.
        /// </summary>
        List<int> m_arnYears = new List<int>();
        /// <summary>
        /// Field initializers run before the base constructor, so these collections already exist
        /// when the base constructor calls UpdateLists.
        /// </summary>
        ObservableCollection<int> m_arnTemperatures = new ObservableCollection<int>();
        ObservableCollection<double> m_ardPoleLengths = new ObservableCollection<double>();
        ObservableCollection<string> m_arstrCircumferences = new ObservableCollection<string>();
        ObservableCollection<Impregnation> m_ariImpregnations = new ObservableCollection<Impregnation>();
        bool m_bIsAddInspectorRunning = false;
        bool m_bIsScanPoleTagRunning = false;

        /// <summary>
        /// Alphanumeric tags use the default keyboard, and every other tag type uses the numeric
        /// keyboard.
        /// </summary>
        public Keyboard TagKeyboardType
        {
            get
            {
                if (Services.ApplicationSettings.TagType == TagTypes.Alphanumeric)
                    return Keyboard.Default;
                else
                    return Keyboard.Numeric;
            }
        }

        /// <summary>
        /// Returns null for alphanumeric tags and the ten digit characters for any other tag type.
        /// </summary>
        public string TagAllowedChars
        {
            get
            {
                if (Services.ApplicationSettings.TagType == TagTypes.Alphanumeric)
                    return null;
                else
                    return "0123456789";
            }
        }

        public ICommand AddInspectorCommand { get; private set; }
        public ICommand ScanPoleTagCommand { get; private set; }

        public bool IsAddInspectorRunning
        {
            get => m_bIsAddInspectorRunning;
            set
            {
                // CanExecuteChanged is raised only on a real change, so the add button disables
                // while the prompt is open and re-enables afterwards.
                if (Set(ref m_bIsAddInspectorRunning, value))
                    ((RelayCommand)AddInspectorCommand).RaiseCanExecuteChanged();
            }
        }

        public bool IsScanPoleTagRunning
        {
            get => m_bIsScanPoleTagRunning;
            set
            {
                // The ?. operator skips the refresh while ScanPoleTagCommand is null.
                if (Set(ref m_bIsScanPoleTagRunning, value))
                    ((RelayCommand)ScanPoleTagCommand)?.RaiseCanExecuteChanged();
            }
        }

        public List<Species> Species => WELRINEX.Polux.Calculation.Species.Items;
        public List<int> YearsList => m_arnYears;
        public ObservableCollection<int> TemperaturesList => m_arnTemperatures;
        public ObservableCollection<double> PoleLengthsList => m_ardPoleLengths;
        public ObservableCollection<string> CircumferencesList => m_arstrCircumferences;
        public ObservableCollection<Impregnation> Impregnations => m_ariImpregnations;
        /// <summary>
        /// The structural type field is shown only for customers whose calculation parameters are
        /// Weidmann. Customer_CustomerChanged re-raises this property.
        /// </summary>
        public bool ShowStructuralType => Models.Customer.Current.CalcParametersID == CalcParameterIDs.Weidmann;

        public InspectionDataPageViewModel()
        {
            Models.Customer.CustomerChanged += Customer_CustomerChanged;

            // UTE customers get years from 1980 and others from 1900, up to and including the
            // current year.
            int l_nStartYear = Models.Customer.Current.IsUTE ? 1980 : 1900;
            for (int l_nYear = l_nStartYear; l_nYear <= DateTime.Today.Year; l_nYear++)
                m_arnYears.Add(l_nYear);
            
            // Sets the running flag first, which disables the command for the whole
            // prompt-and-save sequence.
            AddInspectorCommand = new RelayCommand(async () =>
                                                   {
                                                       IsAddInspectorRunning = true;
                                                       Acr.UserDialogs.PromptResult l_prPromptResult = await App.Locator.PromptDialogService.PromptNameAsync(Properties.Resources.InspectionDataPagePromptInspectorNameTitle);
                                                       // A cancelled prompt, or a name that is empty after
                                                       // trimming, adds nothing. The trimmed name is what
                                                       // gets stored.
                                                       if (l_prPromptResult.Ok && !string.IsNullOrEmpty(l_prPromptResult.Text.Trim()))
                                                       {
                                                            Inspector l_iInspector = await Inspector.AddItemAsync(l_prPromptResult.Text.Trim());
                                                            // Links the newly created inspector to the
                                                            // inspection being edited.
                                                            Inspection.InspectorID = l_iInspector.ID;
                                                       }
                                                       IsAddInspectorRunning = false;
                                                    },
                                                   () => { return !IsAddInspectorRunning; });
            

            // TagKeyboardType and TagAllowedChars read the current setting on every get, so
            // raising PropertyChanged is enough to refresh them.
            MessengerInstance.Register<NotificationMessage>(this, delegate (NotificationMessage p_nmMessage)
                                                                  {
                                                                      if (p_nmMessage.Notification == NotificationMessages.TagTypeChanged)
                                                                      {
                                                                          RaisePropertyChanged(nameof(TagKeyboardType));
                                                                          RaisePropertyChanged(nameof(TagAllowedChars));
                                                                      }
                                                                  });
        }

        /// <summary>
        /// Rebuilds temperatures in descending order. The source range is -10 to 50, converted to
        /// display values by GetDisplayTemperature, with the start rounded down and the stop
        /// rounded up to the display step. For example, if the converter returned -10 and 50 with a
        /// step of 5, the list would run 50, 45, …, -10, which is 13 items.
        /// </summary>
        void UpdateTemperaturesList()
        {
            m_arnTemperatures.Clear();

            int l_nTemperatureStep = UnitsConverter.TemperatureDisplayStep;

            int l_nStart = GetStartListItem(UnitsConverter.Current.GetDisplayTemperature(-10, l_nTemperatureStep).Value, l_nTemperatureStep);
            int l_nStop = GetStopListItem(UnitsConverter.Current.GetDisplayTemperature(50, l_nTemperatureStep).Value, l_nTemperatureStep);

            for (int l_nTemperature = l_nStop; l_nTemperature >= l_nStart; l_nTemperature -= l_nTemperatureStep)
                m_arnTemperatures.Add(l_nTemperature);
        }

        void UpdatePoleLengthsList()
        {
            m_ardPoleLengths.Clear();

            // UTE customers get four fixed lengths. Other customers get the range 5 to 50
            // converted to display values and listed from longest to shortest.
            if (Models.Customer.Current.IsUTE)
            {
                m_ardPoleLengths.Add(7.5);
                m_ardPoleLengths.Add(7.8);
                m_ardPoleLengths.Add(10.5);
                m_ardPoleLengths.Add(12);
            }
            else
            {
                double l_dPoleLengthStep = UnitsConverter.PoleLengthDisplayStep;
            
                double l_dStart = GetStartListItem(UnitsConverter.Current.GetDisplayLengthMedium(5, l_dPoleLengthStep).Value, l_dPoleLengthStep);
                double l_dStop = GetStopListItem(UnitsConverter.Current.GetDisplayLengthMedium(50, l_dPoleLengthStep).Value, l_dPoleLengthStep);

                
                for (double l_dPoleLength = l_dStop; l_dPoleLength >= l_dStart; l_dPoleLength -= l_dPoleLengthStep)
                    m_ardPoleLengths.Add(l_dPoleLength);
            }
        }

        void UpdateCircumferencesList()
        {
            m_arstrCircumferences.Clear();

            int l_nCircumferenceStep = UnitsConverter.CircumferenceDisplayStep;

            // UTE customers use a fixed 55 to 100 range that is not converted. Other customers
            // convert 30 and 450 and round both ends to the step, as with temperatures.
            int l_nStart = Models.Customer.Current.IsUTE ? 55 : GetStartListItem(UnitsConverter.Current.GetDisplayLengthSmall(30, l_nCircumferenceStep).Value, l_nCircumferenceStep);
            int l_nStop = Models.Customer.Current.IsUTE ? 100 : GetStopListItem(UnitsConverter.Current.GetDisplayLengthSmall(450, l_nCircumferenceStep).Value, l_nCircumferenceStep);

            for (int l_nCircumference = l_nStop; l_nCircumference >= l_nStart; l_nCircumference -= l_nCircumferenceStep)
                m_arstrCircumferences.Add(UnitsConverter.GetIntToCircumferenceString(l_nCircumference));
        }

        void UpdateImpregnationsList()
        {
            m_ariImpregnations.Clear();

            // The list is already cleared at this point, so with no current customer it stays
            // empty.
            if (Models.Customer.Current == null)
                return;

            foreach (Impregnation l_iImpregnation in Models.Customer.Current.Impregnations)
                m_ariImpregnations.Add(l_iImpregnation);
        }

        /// <summary>
        /// Called by the base class. Each helper clears its own list before refilling it.
        /// </summary>
        protected override void UpdateLists()
        {
            UpdateTemperaturesList();
            UpdatePoleLengthsList();
            UpdateCircumferencesList();
            UpdateImpregnationsList();
        }

        /// <summary>
        /// Handled here in addition to the base class's own handler for the same event, which
        /// rebuilds the lists.
        /// </summary>
        void Customer_CustomerChanged(object sender, EventArgs e)
        {
            RaisePropertyChanged(() => ShowStructuralType);
        }
    }
}
