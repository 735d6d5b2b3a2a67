using BralaDex.CustomView;
using BralaDex.Helpers;
using BralaDex.Interfaces;
using BralaDex.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BralaDex.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class InspectionPoluxMeasurementPage : ContentPage
	{
	}
}
