/*
 * Drives the main page from real app starts through AppRun. The tests cover choosing the customer
 * at first start, managing zones, lines and inspections, opening each main-menu page, keeping
 * settings and selections across a restart, and the clean and reload messages. Each test starts
 * with AppRun.FirstStart in a new data folder. It queues dialog answers with Answer before the
 * touch that shows the dialog, and runs bound commands with Do, which touches on the main thread
 * and waits there until its condition holds. Reads of page or view-model state go through Get or
 * Ui.Run. Database checks after background saves poll with AppRun.Eventually.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using BralaDex.Models;
using BralaDex.Services;
using BralaDex.ViewModels;
using BralaDex.Views;
using BralaDex.Views.Controls;
using GalaSoft.MvvmLight.Messaging;
using WELRINEX.SoftwareLock;
using Xamarin.Forms;
using Xunit;

namespace BralaDex.Tests.MainPage
{
    /// <summary>The main page's jobs, each from a start of the app, through the page's bound commands and dialogs.</summary>
    public class MainPageTests
    {
        /// <summary>
        /// Wraps a synchronous read as a finished task, so Ui.Run can run it on the main thread and
        /// hand back its value.
        /// </summary>
        private static Task<T> OnMain<T>(Func<T> p_fRead) => Task.FromResult(p_fRead());

        /// <summary>Adds a zone and a line in it through the picker buttons' prompts.</summary>
        private static void AddZoneAndLine(AppRun p_arRun, string p_strZone, string p_strLine)
        {
            // Each answer is queued just before the command whose prompt takes it. The wait checks
            // that the new zone is selected, and for the line also that its inspections list has
            // been filled.
            p_arRun.Answer(p_strZone);
            p_arRun.Do(m => m.AddZoneCommand.Execute(null), m => m.SelectedZone?.Name == p_strZone);
            p_arRun.Answer(p_strLine);
            p_arRun.Do(m => m.AddLineCommand.Execute(null), m => m.SelectedLine?.Name == p_strLine && m.Inspections != null);
        }

        /// <summary>Opens the settings page from the main menu.</summary>
        private static SettingsPageViewModel OpenSettings(AppRun p_arRun)
        {
            // Shows the menu first, then taps the item at index 0 and waits until the settings
            // page is on top. The view model is that page's binding context.
            p_arRun.Do(m => m.DisplayMainMenuCommand.Execute(null), m => m.IsMainMenuVisible);
            p_arRun.Do(m => m.MainMenuItems[0].Command.Execute(null), m => p_arRun.Modals.LastOrDefault() is SettingsPage);
            return (SettingsPageViewModel)p_arRun.Top.BindingContext;
        }

        /// <summary>
        /// The first BindablePicker in the main page's content is taken as the zone picker.
        /// </summary>
        private static BindablePicker ZonePicker() => ((ContentPage)Application.Current.MainPage).Content.Descendants().OfType<BindablePicker>().First();

        /// <summary>
        /// Reads zone names from the database rather than Zone.Items, so background saves can be
        /// checked.
        /// </summary>
        private static List<string> ZoneNamesInDatabase() => Ui.Run(async () => (await App.Locator.DataProvider.GetZonesAsync()).Select(X => X.Name).ToList());

        [Fact]
        public void ChoosingTheCustomerByItsCodeAtFirstStart()
        {
            // The first answer is an unknown code, which brings a second prompt. The second answer
            // picks the customer, as the order of the dialog titles shows.
            AppRun l_arRun = AppRun.FirstStart("nobody", "northgrid");

            Assert.Equal(new[] { "Customer code", "Unknown customer code." }, l_arRun.Asked.Select(X => X.Title));
            Assert.Equal("North Grid Maintenance", l_arRun.Get(m => m.CustomerName));
            Assert.Equal("Maintenance", l_arRun.Get(m => m.ParameterDesignation));
            Assert.Equal("NorthGrid", ApplicationSettings.SelectedCustomerID);
            // No key here: the licence check fails and opens the activation page.
            Assert.True(l_arRun.ActivationPageShown);
            Assert.False(CopyProtection.Current.IsActivationSucceed);
        }

        [Fact]
        public void AddingRenamingAndDeletingAZoneAndALine()
        {
            AppRun l_arRun = AppRun.FirstStart("GENERIC");
            BindablePicker l_bpZones = Ui.Run(() => OnMain(ZonePicker));

            // A blank name adds no zone: the prompt is shown, but Zone.Items stays empty. The
            // done-check is true because nothing changes.
            l_arRun.Answer("   ");
            l_arRun.Do(m => m.AddZoneCommand.Execute(null), m => true);
            Assert.Equal("Zone name", l_arRun.Asked.Last().Title);
            Assert.Empty(Zone.Items);

            AddZoneAndLine(l_arRun, "North", "L1");
            l_arRun.Answer("North 2");
            l_arRun.Do(m => m.EditZoneCommand.Execute(null), m => m.SelectedZone.Name == "North 2");
            l_arRun.Answer("L2");
            l_arRun.Do(m => m.EditLineCommand.Execute(null), m => m.SelectedLine.Name == "L2");
            // The picker itself shows the renamed zone at its selected index, not only the view
            // model.
            Assert.Equal("North 2", Ui.Run(() => OnMain(() => l_bpZones.Items[l_bpZones.SelectedIndex])));
            // The rename is saved in the background, so the database is polled until it holds only
            // the new name.
            AppRun.Eventually(() => ZoneNamesInDatabase().SequenceEqual(new[] { "North 2" }));

            // Cancel on the delete prompt keeps L2 selected. OK then deletes it and empties the
            // line list, and the prompt's message is checked.
            l_arRun.Answer("Cancel");
            l_arRun.Do(m => m.DeleteLineCommand.Execute(null), m => true);
            Assert.Equal("L2", l_arRun.Get(m => m.SelectedLine?.Name));
            l_arRun.Answer("OK");
            l_arRun.Do(m => m.DeleteLineCommand.Execute(null), m => m.SelectedLine == null && m.Lines.Count == 0);
            Assert.Equal("Delete this line and all its inspections?", l_arRun.Asked.Last().Message);

            l_arRun.Answer("OK");
            // Deleting the zone empties Zone.Items and the database, and leaves the picker with no
            // selection (-1).
            l_arRun.Do(m => m.DeleteZoneCommand.Execute(null), m => m.SelectedZone == null && Zone.Items.Count == 0);
            Assert.Empty(ZoneNamesInDatabase());
            Assert.Equal(-1, Ui.Run(() => OnMain(() => l_bpZones.SelectedIndex)));
        }

        [Fact]
        public void AddingEditingAndDeletingAnInspection()
        {
            AppRun l_arRun = AppRun.FirstStart("GENERIC");
            AddZoneAndLine(l_arRun, "Z", "L");
            // The edit page's view model comes from the locator. The inspection it edits must be
            // the very instance the main page selected and listed.
            var l_eipvmEdit = (EditInspectionPageViewModel)App.Locator.EditInspectionPageViewModel;

            l_arRun.Do(m => m.AddInspectionCommand.Execute(null), m => l_arRun.Modals.LastOrDefault() is EditInspectionPage);
            Inspection l_iAdded = l_arRun.Get(m => m.SelectedInspection);
            Assert.Same(l_iAdded, l_eipvmEdit.Inspection);
            Assert.Equal(new[] { l_iAdded }, l_arRun.Get(m => m.Inspections.ToList()));
            l_arRun.Do(m => l_eipvmEdit.ClosePage.Execute(null), m => !(l_arRun.Modals.LastOrDefault() is EditInspectionPage));

            // Editing opens the same inspection again, and closing keeps it selected.
            l_arRun.Do(m => m.EditInspectionCommand.Execute(null), m => l_arRun.Modals.LastOrDefault() is EditInspectionPage);
            Assert.Same(l_iAdded, l_eipvmEdit.Inspection);
            l_arRun.Do(m => l_eipvmEdit.ClosePage.Execute(null), m => !(l_arRun.Modals.LastOrDefault() is EditInspectionPage));
            Assert.Same(l_iAdded, l_arRun.Get(m => m.SelectedInspection));

            // Cancel keeps the single inspection. OK removes it from the list, from the selection
            // and from the database for the line.
            l_arRun.Answer("Cancel");
            l_arRun.Do(m => m.DeleteInspectionCommand.Execute(null), m => true);
            Assert.Single(l_arRun.Get(m => m.Inspections));
            l_arRun.Answer("OK");
            l_arRun.Do(m => m.DeleteInspectionCommand.Execute(null), m => m.Inspections.Count == 0 && m.SelectedInspection == null);
            int l_nLineID = l_arRun.Get(m => m.SelectedLine.ID);
            Assert.Empty(Ui.Run(() => App.Locator.DataProvider.GetInspectionsAsync(l_nLineID)));
        }

        [Fact]
        public void EachMainMenuItemOpensItsPageModallyAndItCloses()
        {
            AppRun l_arRun = AppRun.FirstStart("GENERIC");
            // Expected page types in main-menu order: entry i belongs to menu item i.
            var l_artPages = new[] { typeof(SettingsPage), typeof(SendDataPage), typeof(BackupRestorePage), typeof(CustomerSettingsDownloadPage), typeof(EditActivationCodePage), typeof(PoluxSettingsPage) };

            for (int i = 0; i < l_artPages.Length; i++)
            {
                l_arRun.Do(m => m.DisplayMainMenuCommand.Execute(null), m => m.IsMainMenuVisible);
                // The row's tap, then a second one on the way: the menu is gone, the page opens once.
                l_arRun.Do(m => { m.MainMenuItems[i].Command.Execute(null); m.MainMenuItems[i].Command.Execute(null); }, m => l_arRun.Modals.Count == 1);
                // Exactly one modal page is open, and its type must match this menu item.
                Page l_pgeOpened = l_arRun.Top;
                Assert.IsType(l_artPages[i], l_pgeOpened);
                // The menu is hidden once the page has opened.
                Assert.False(l_arRun.Get(m => m.IsMainMenuVisible));

                // Closes the page on the main thread. The loop then waits for an empty modal stack
                // before opening the next item.
                Ui.Run(() => Close(l_pgeOpened));
                l_arRun.Do(m => { }, m => l_arRun.Modals.Count == 0);
            }
        }

        /// <summary>Closes a page as its user does: its close command, the activation page's Cancel button, or (customer
        /// settings, which close themselves once loaded) loading from the application when the download failed.</summary>
        private static async Task Close(Page p_pgePage)
        {
            object l_objContext = p_pgePage.BindingContext;
            // The customers download fails at the address set at start, so this waits for the
            // failure. It then loads the customers from the app's resources, after which the page
            // closes itself.
            if (l_objContext is CustomerSettingsDownloadPageViewModel l_csdvmDownload)
            {
                await Ui.Until(() => l_csdvmDownload.IsDownloadFailed);
                l_csdvmDownload.GetCustomersFromResourcesCommand.Execute(null);
                return;
            }
            // Looks up ClosePage first, then ClosePageCommand, by reflection. If the context has
            // neither, or the value is not an ICommand, the page is closed with its Cancel button.
            var l_cmdClose = (l_objContext.GetType().GetProperty("ClosePage") ?? l_objContext.GetType().GetProperty("ClosePageCommand"))?.GetValue(l_objContext) as ICommand;
            if (l_cmdClose != null)
            {
                l_cmdClose.Execute(null);
                return;
            }
            ((ContentPage)p_pgePage).Content.Descendants().OfType<Button>().Single(X => X.Text == "Cancel").SendClicked();
        }

        [Fact]
        public void SettingsChangedOnTheSettingsPageAreStoredAndTakeEffect()
        {
            AppRun l_arRun = AppRun.FirstStart("GENERIC");
            SettingsPageViewModel l_spvmSettings = OpenSettings(l_arRun);

            // All changes and the close run in one main-thread step. Closing the page stores the
            // changes and switches the units.
            Ui.Run(() =>
            {
                l_spvmSettings.SelectedDimensionsSystemOfUnits = IDName.SystemsOfUnits.Single(X => X.Abbreviation == "SystemsOfUnits_Imperial");
                l_spvmSettings.SelectedStrengthSystemOfUnits = IDName.SystemsOfUnits.Single(X => X.Abbreviation == "SystemsOfUnits_Imperial");
                l_spvmSettings.SelectedTagType = IDName.TagTypes.Single(X => X.Abbreviation == "TagTypes_Alphanumeric");
                // Typed in lower case, the code reads back as ABC123 after the restart.
                l_spvmSettings.PoluxCode = "abc123";
                l_spvmSettings.SFTPServerAddress = "127.0.0.1";
                l_spvmSettings.SFTPServerPort = "2222";
                l_spvmSettings.SMBServerAddress = "127.0.0.1";
                l_spvmSettings.SMBUserName = "inspector";
                l_spvmSettings.ClosePage.Execute(null);
            });
            // Imperial dimensions and strength give inch and PSI unit labels.
            Assert.Equal("[in]", UnitsConverter.Current.LengthSmallUnits);
            Assert.Equal("[PSI]", UnitsConverter.Current.StrengthUnits);
            Assert.False(l_arRun.Top is SettingsPage);

            // The next start reads them back: the units come from the settings again.
            Ui.Run(() => UnitsConverter.CurrentDimensionsSystem = UnitsConverter.CurrentStrengthSystem = SystemsOfUnits.Metric);
            // The restart reuses the same data folder, so the stored settings are read again.
            l_arRun.Restart();
            Assert.Equal(SystemsOfUnits.Imperial, UnitsConverter.CurrentDimensionsSystem);
            Assert.Equal(SystemsOfUnits.Imperial, UnitsConverter.CurrentStrengthSystem);
            Assert.Equal(new[] { "TagTypes_Alphanumeric", "ABC123", "127.0.0.1", "2222", "127.0.0.1", "inspector" },
                         new[] { ApplicationSettings.TagTypeID, ApplicationSettings.PoluxCode, ApplicationSettings.SFTPServerAddress, ApplicationSettings.SFTPServerPort, ApplicationSettings.SMBServerAddress, ApplicationSettings.SMBUserName });
        }

        [Fact]
        public void ANewStartShowsTheStoredExtendedVisualAndPictureHeightOnTheSettingsPage()
        {
            AppRun l_arRun = AppRun.FirstStart("GENERIC");
            SettingsPageViewModel l_spvmSettings = OpenSettings(l_arRun);
            Ui.Run(() =>
            {
                l_spvmSettings.ExtendedVisual = true;
                l_spvmSettings.SelectedExcelCommentPictureHeight = 350;
                l_spvmSettings.ClosePage.Execute(null);
            });

            // A new start is a new process, whose settings page and view model are made afresh.
            GalaSoft.MvvmLight.Ioc.SimpleIoc.Default.Unregister<SettingsPageViewModel>();
            GalaSoft.MvvmLight.Ioc.SimpleIoc.Default.Register<SettingsPageViewModel>();
            ((NavigationService)App.Locator.NavigationService).Configure("Settings", typeof(SettingsPage));
            // Opening settings from the new start builds a new view model, so its values can only
            // come from storage.
            l_spvmSettings = OpenSettings(l_arRun.Restart());

            Assert.Equal((true, 350), (l_spvmSettings.ExtendedVisual, l_spvmSettings.SelectedExcelCommentPictureHeight));
            Ui.Run(() => l_spvmSettings.ClosePage.Execute(null));
        }

        [Fact]
        public void ANewStartShowsTheSameZoneLineAndInspectionAgain()
        {
            AppRun l_arRun = AppRun.FirstStart("GENERIC");
            AddZoneAndLine(l_arRun, "A", "A1");
            // Adding B after A leaves B and B1 selected when the inspection is added, so the
            // restart must restore B, B1 and this inspection.
            AddZoneAndLine(l_arRun, "B", "B1");
            l_arRun.Do(m => m.AddInspectionCommand.Execute(null), m => l_arRun.Modals.LastOrDefault() is EditInspectionPage);
            int l_nInspectionID = l_arRun.Get(m => m.SelectedInspection.ID);
            var l_eipvmEdit = (EditInspectionPageViewModel)App.Locator.EditInspectionPageViewModel;
            l_arRun.Do(m => l_eipvmEdit.ClosePage.Execute(null), m => l_arRun.Modals.Count == 0);

            AppRun l_arNext = l_arRun.Restart();

            // With the customer already stored, the new start shows no dialog.
            Assert.Empty(l_arNext.Asked);
            Assert.Equal(new[] { "A", "B" }, Zone.Items.Select(X => X.Name));
            Assert.Equal(new object[] { "B", "B1", l_nInspectionID }, l_arNext.Get(m => new object[] { m.SelectedZone.Name, m.SelectedLine.Name, m.SelectedInspection.ID }));

            // Picking the other zone in the page's zone picker shows its lines, none chosen yet.
            l_arNext.Do(m => ZonePicker().SelectedIndex = 0, m => m.SelectedZone?.Name == "A");
            // Zone A lists its single line A1 with no line selected, and the stored selected line
            // is cleared.
            Assert.Equal(new object[] { "A1", null }, l_arNext.Get(m => new object[] { m.Lines.Single().Name, m.SelectedLine }));
            Assert.Null(ApplicationSettings.SelectedLineID);
        }

        [Fact]
        public void CancellingTheCustomerCodeLoadsNothing()
        {
            // A single null answer cancels the customer-code prompt. With loading off, the start
            // waits only until that answer is taken.
            AppRun l_arRun = AppRun.FirstStart(false, new string[] { null });

            Assert.Single(l_arRun.Asked);
            Assert.False(l_arRun.Get(m => m.IsLoaded));
            Assert.Null(ApplicationSettings.SelectedCustomerID);
            Assert.Equal(0, l_arRun.Get(m => l_arRun.Modals.Count));
        }

        [Fact]
        public void CleanedDataEmptyTheListsAndReloadedDataFillThemAgain()
        {
            AppRun l_arRun = AppRun.FirstStart("GENERIC");
            AddZoneAndLine(l_arRun, "Z", "L");

            // CleanDataTerminated clears the zones and the stored selected zone.
            // ReloadDataRequired reads them back with their lines, including line L.
            l_arRun.Do(m => Messenger.Default.Send(new NotificationMessage("CleanDataTerminated")), m => m.SelectedZone == null && Zone.Items.Count == 0);
            Assert.Null(ApplicationSettings.SelectedZoneID);
            l_arRun.Do(m => Messenger.Default.Send(new NotificationMessage("ReloadDataRequired")), m => Zone.Items.Count == 1 && Zone.Items[0].Lines != null);
            Assert.Equal("L", Zone.Items[0].Lines.Single().Name);
        }
    }
}
