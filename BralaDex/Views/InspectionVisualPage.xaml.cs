/*
 * Compiled-XAML page whose bindings use a view model from the app locator.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BralaDex.Views
{
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class InspectionVisualPage : ContentPage
  {
    public InspectionVisualPage()
    {
      // Set before InitializeComponent so XAML bindings resolve against this view model once
      // built.
      BindingContext = App.Locator.InspectionVisualPageViewModel;
      InitializeComponent();
    }
  }
}
