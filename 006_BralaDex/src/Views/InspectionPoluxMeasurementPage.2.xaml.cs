using BralaDex.Helpers;
using BralaDex.Globals;
using BralaDex.Services;
using BralaDex.Services.DatabaseServices;
using BralaDex.Services.FileSystem;
using BralaDex.Services.Laser;
using BralaDex.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.Xaml;
using WELRINEX.Polux.Communication;
using BralaDex.Services.UploadServices;
using BralaDex.Models;

namespace BralaDex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class InspectionPoluxMeasurementPage : ContentPage
    {
    }
}
