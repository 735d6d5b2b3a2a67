using BralaDex.Helpers;
using BralaDex.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BralaDex.Views
{
	public partial class InspectionPoluxMeasurementPage : ContentPage
	{
	}
}
