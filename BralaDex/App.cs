/*
 * Bootstraps the Xamarin.Forms app: the constructor creates the shared GlobalLocator, loads XAML
 * and sets MainPage. Whenever MainPage is replaced, the override hands the new page to the
 * registered navigation service. OnStart starts App Center analytics and crash reporting, and
 * OnResume broadcasts AppResumed through MessagingCenter.
 */
using GalaSoft.MvvmLight.Ioc;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using BralaDex.Services;
using BralaDex.ViewModels;
using BralaDex.Views;
using System;
using System.Reflection;
using Xamarin.Forms;

namespace BralaDex
{
	public partial class App : Application
	{
        public static string SoftwareDescription
        {
            get
            {
                var version = typeof(MainPageViewModel).GetTypeInfo().Assembly.GetName().Version;
                return $"BralaDex {version}";
            }
        }

		public App () 
		{
			Locator = new GlobalLocator();
			InitializeComponent ();            
			MainPage = new MainPage();
		}
        public static GlobalLocator Locator { get; private set; }
		protected override void OnPropertyChanged(string propertyName = null)
		{
			base.OnPropertyChanged(propertyName);
			if(propertyName == nameof(MainPage))
			{
				// The null-conditional call skips initialization when the container yields no
				// service.
				SimpleIoc.Default.GetInstance<INavigationServiceWithModal>()?.Initialize(MainPage);
			}
		}
		protected override void OnStart ()
		{
			// Handle when your app starts
			AppCenter.Start("android=<android-app-secret>;uwp=<uwp-app-secret>;ios=<ios-app-secret>", typeof(Analytics), typeof(Crashes));
		}

		protected override void OnSleep ()
		{
			// Handle when your app sleeps
		}

		protected override void OnResume ()
		{
			MessagingCenter.Send(this, NotificationMessages.AppResumed);// Handle when your app resumes
		}
	}
}
