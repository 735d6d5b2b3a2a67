using BralaDex.Helpers;
using BralaDex.Services;
using BralaDex.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.Xaml;
using WELRINEX.Polux.Communication;
using BralaDex.Models;

namespace BralaDex.Views
{
    public partial class InspectionPoluxMeasurementPage : ContentPage
    {
    }
}
