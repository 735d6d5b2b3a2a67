using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using BralaDex.Tests.MainPage;
using BralaDex.ViewModels;
using BralaDex.Views;
using Xamarin.Forms;

namespace BralaDex.Tests.InspectionTabs
{
    /// <summary>
    /// A start of the app with a zone and a line, and the edit page of an inspection open as the main page opens it;
    /// the tabs are touched as a user does.
    /// </summary>
    internal sealed class EditRun
    {
        public AppRun App { get; }

        private EditRun(AppRun p_arRun)
        {
            App = p_arRun;
        }

        public static EditRun Start(string p_strCustomerCode)
        {
            var l_erRun = new EditRun(AppRun.FirstStart(p_strCustomerCode));
            l_erRun.App.Answer("Z");
            l_erRun.App.Do(m => m.AddZoneCommand.Execute(null), m => m.SelectedZone != null);
            l_erRun.App.Answer("L");
            l_erRun.App.Do(m => m.AddLineCommand.Execute(null), m => m.SelectedLine?.Inspections != null);
            l_erRun.AddInspection();
            return l_erRun;
        }

        /// <summary>
        /// After each test: the app keeps its pages from one start to the next, so what a failed test left open is
        /// closed (a device session with its Cancel button, which ends it); the stand-ins' settings go back to their
        /// defaults.
        /// </summary>
        public static void End()
        {
            Ui.Run(async () =>
            {
                while (Application.Current?.MainPage?.Navigation.ModalStack.LastOrDefault() is Page l_pgeTop)
                {
                    if (l_pgeTop is WELRINEX.Polux.Forms.pgePoluxCommunication)
                    {
                        Views<Button>(l_pgeTop).Single(X => X.Text == "Cancel").SendClicked();
                        await Ui.Until(() => Application.Current.MainPage.Navigation.ModalStack.LastOrDefault() != l_pgeTop);
                        continue;
                    }
                    await Application.Current.MainPage.Navigation.PopModalAsync();
                }
            });
            foreach (string l_strSetting in new[] { "BLUETOOTH", "POLUX_ADDRESS", "POLUX_CLOCK", "POLUX_CODE", "POLUX_MEASUREMENTS", "GPS_POSITION", "CAMERA_PICTURE" })
            {
                Environment.SetEnvironmentVariable("BRALADEX_" + l_strSetting, null);
            }
        }

        public EditInspectionPageViewModel Edit => (EditInspectionPageViewModel)BralaDex.App.Locator.EditInspectionPageViewModel;
        public Models.Inspection Inspection => Edit.Inspection;
        public EditInspectionPage Page => (EditInspectionPage)App.Modals.First(X => X is EditInspectionPage);

        /// <summary>Adds an inspection on the main page, which opens its edit page.</summary>
        public void AddInspection()
        {
            App.Do(m => m.AddInspectionCommand.Execute(null), m => App.Modals.LastOrDefault() is EditInspectionPage && Edit.Inspection == m.SelectedInspection);
        }

        /// <summary>Closes the edit page with the tab's close button.</summary>
        public void Close()
        {
            App.Do(m => Command(Page.CurrentPage, "ClosePage").Execute(null), m => App.Modals.Count == 0);
        }

        /// <summary>Shows the tab as a tap on it does, and gives its page.</summary>
        public T Tab<T>() where T : Page
        {
            return Ui.Run(() =>
            {
                T l_pgeTab = Page.Children.OfType<T>().Single();
                Page.CurrentPage = l_pgeTab;
                return Task.FromResult(l_pgeTab);
            });
        }

        /// <summary>The views of a page of the kind asked.</summary>
        public static List<T> Views<T>(Page p_pgePage) where T : Element => ((ContentPage)p_pgePage).Content.Descendants().OfType<T>().ToList();

        /// <summary>The form's field of that caption: the view of the kind asked in the caption's grid row.</summary>
        public static T Field<T>(Page p_pgePage, string p_strCaption) where T : View
        {
            Label l_lblCaption = Views<Label>(p_pgePage).First(X => X.Text == p_strCaption && X.IsVisible && ((View)X.Parent).IsVisible);
            return ((Grid)l_lblCaption.Parent).Children.OfType<T>().First(X => Grid.GetRow(X) == Grid.GetRow(l_lblCaption));
        }

        /// <summary>A property of a page's view model (they are the app's own, not public).</summary>
        public static T Bound<T>(Page p_pgePage, string p_strName) => (T)p_pgePage.BindingContext.GetType().GetProperty(p_strName).GetValue(p_pgePage.BindingContext);

        /// <summary>The command of the image button or button bound to that command of the page's view model.</summary>
        public static ICommand Command(Page p_pgePage, string p_strName)
        {
            ICommand l_cmdBound = Bound<ICommand>(p_pgePage, p_strName);
            return Views<ImageButton>(p_pgePage).Select(X => X.Command).Concat(Views<Button>(p_pgePage).Select(X => X.Command)).Single(X => X == l_cmdBound);
        }

        /// <summary>Runs a touch on the main thread and waits there until the app has done it.</summary>
        public void Do(Action p_aTouch, Func<bool> p_fDone)
        {
            App.Do(m => p_aTouch(), m => p_fDone());
        }

        public T Get<T>(Func<T> p_fRead) => Ui.Run(() => Task.FromResult(p_fRead()));
    }
}
