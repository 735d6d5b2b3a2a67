/*
 * Launcher activity that starts the app by initialising Xamarin.Forms and then loading the shared
 * App.
 */
using Android.App;
using Android.OS;

namespace BralaDex.Droid
{
    [Activity(MainLauncher = true)]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            // Forms must be initialised before the App and its pages are created.
            global::Xamarin.Forms.Forms.Init(this, bundle);
            LoadApplication(new App());
        }
    }
}
