/*
 * Shows a tabbed edit page for an inspection, bound to a view model from the app's shared locator,
 * which can be given an inspection through IParameter. A two-way bindable index follows the
 * selected tab: changing tabs writes the index, and writing the index selects the tab. Pressing
 * back goes to the view model's close command.
 */
using System;
using BralaDex.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BralaDex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditInspectionPage : TabbedPage
    {
        public static readonly BindableProperty CurrentPageIndexProperty =
            BindableProperty.Create(nameof(CurrentPageIndex), typeof(int), typeof(EditInspectionPage),
                0, defaultBindingMode: BindingMode.TwoWay, propertyChanged: OnCurrentPageIndexChanged);

        public int CurrentPageIndex
        {
            get { return (int)GetValue(CurrentPageIndexProperty); }
            set { SetValue(CurrentPageIndexProperty, value); }
        }
        
        public EditInspectionPage()
        {
            // Set before InitializeComponent so bindings created from the XAML resolve against
            // this view model.
            BindingContext = App.Locator.EditInspectionPageViewModel;
            InitializeComponent();
        }

        public EditInspectionPage(BralaDex.Models.Inspection p_iParameter)
            : this()
        {
            (BindingContext as IParameter)?.SetParameter(p_iParameter);
        }
        //-----------------------------------------------------------

        protected override bool OnBackButtonPressed()
        {
            EditInspectionPageViewModel viewModel = (EditInspectionPageViewModel)BindingContext;
            if (viewModel.ClosePage.CanExecute(null))
            {
                viewModel.ClosePage.Execute(null);
            }
            // Returning true always blocks default back navigation, so the page closes only
            // through the command.
            return true;
        }
        
        protected override void OnCurrentPageChanged()
        {
            base.OnCurrentPageChanged();
            CurrentPageIndex = Children.IndexOf(CurrentPage);
        }

        private static void OnCurrentPageIndexChanged(BindableObject bindable, object oldValue, object newValue)
        {
            TabbedPage page = (TabbedPage)bindable;
            // The new value indexes Children directly, so 2 selects the third tab.
            page.CurrentPage = page.Children[(int)newValue];
        }
    }
}
