/*
 * Checks rules behind the edit page's tabs through EditRun: which pole tag characters are kept and
 * which keyboard is shown, how damage depths are listed and stored in each system of units, which
 * visual grades each customer code shows, that the close button is locked during a picture, and
 * that tapping a result corrects the pole's result. Settings are changed directly on the main
 * thread through ApplicationSettings, UnitsConverter or a message, as the settings page would do.
 * Dispose runs EditRun.End after each test to close leftover pages and clear the BRALADEX_*
 * variables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BralaDex.Models;
using BralaDex.Services;
using BralaDex.Views;
using BralaDex.Views.Controls;
using GalaSoft.MvvmLight.Messaging;
using WELRINEX.Polux;
using WELRINEX.Polux.Forms;
using Xamarin.Forms;
using Xunit;

namespace BralaDex.Tests.InspectionTabs
{
    /// <summary>The rules the edit page's tabs rest on.</summary>
    public class InspectionRuleTests : IDisposable
    {
        public void Dispose() => EditRun.End();

        [Theory]
        [InlineData("TagTypes_Numeric", "12A", "12", true)]
        [InlineData("TagTypes_Alphanumeric", "12A", "12A", false)]
        public void ThePoleTagTakesWhatTheTagTypeAllows(string p_strTagType, string p_strTyped, string p_strKept, bool p_bNumericKeyboard)
        {
            EditRun l_erRun = EditRun.Start("GENERIC");
            InspectionDataPage l_pgeData = l_erRun.Tab<InspectionDataPage>();
            ExtendEntry l_eeTag = l_erRun.Get(() => EditRun.Field<ExtendEntry>(l_pgeData, "Pole tag"));

            // The settings page stores the tag type and tells the other pages.
            l_erRun.Do(() => { ApplicationSettings.TagTypeID = p_strTagType; Messenger.Default.Send(new NotificationMessage("TagTypeChanged")); }, () => true);
            // "12" is set first, so the typed text replaces a known value: with numeric tags,
            // "12A" is refused and "12" stays, while alphanumeric tags keep "12A".
            l_erRun.Do(() => { l_eeTag.Text = "12"; l_eeTag.Text = p_strTyped; }, () => true);

            Assert.Equal(p_strKept, l_erRun.Inspection.PoleTag);
            Assert.Equal(p_bNumericKeyboard, l_erRun.Get(() => l_eeTag.Keyboard == Keyboard.Numeric));
        }

        /// <summary>
        /// Metric depths run in whole centimetres, 31 choices from 0; imperial depths run in
        /// quarter inches, 48 choices from 0. "2½" is stored as 2.5 × 2.54 = 6.35 cm.
        /// </summary>
        [Theory]
        [InlineData(SystemsOfUnits.Metric, new[] { "0", "1", "2", "3" }, 31, "3", 3d)]
        [InlineData(SystemsOfUnits.Imperial, new[] { "0", "0¼", "0½", "0¾" }, 48, "2½", 6.35d)]
        public void DepthsAreListedInTheDisplayUnitsAndStoredInCentimetres(SystemsOfUnits p_suUnits, string[] p_astrFirst, int p_nCount, string p_strChosen, double p_dStored)
        {
            EditRun l_erRun = EditRun.Start("SOUTHWOOD");
            InspectionVisualPage l_pgeVisual = l_erRun.Tab<InspectionVisualPage>();
            // The units are switched after the tab is shown and before the picker is read, and its
            // items are expected to be listed in the new units.
            Ui.Run(() => UnitsConverter.CurrentDimensionsSystem = p_suUnits);
            Picker l_pkrDamage = l_erRun.Get(() => EditRun.Field<Picker>(l_pgeVisual, "Mechanical damage"));

            l_erRun.Do(() => l_pkrDamage.SelectedItem = p_strChosen, () => true);

            Assert.Equal(p_astrFirst, l_pkrDamage.Items.Take(4));
            Assert.Equal(p_nCount, l_pkrDamage.Items.Count);
            // Compared to 2 decimal places, so rounding in the conversion does not fail the test.
            Assert.Equal(p_dStored, l_erRun.Inspection.MechanicalDamageNumeric.Value, 2);
            // Read back in display units, the stored depth is still the one chosen.
            Assert.Equal(p_strChosen, l_erRun.Get(() => l_erRun.Inspection.DisplayMechanicalDamageNumeric));
        }

        /// <summary>
        /// GENERIC shows the standard damage grade with 3 choices, and SOUTHWOOD shows the depth
        /// with the 31 metric choices.
        /// </summary>
        [Theory]
        [InlineData("GENERIC", new[] { "Wet ground", "Mechanical damage", "Insects" }, new[] { "Knots", "Surface decay" }, 3)]
        [InlineData("SOUTHWOOD", new[] { "Wet ground", "Knots", "Surface decay" }, new string[0], 31)]
        public void TheVisualTabShowsTheGradesOfTheCalculationAndTheExtendedOnesWhenSet(string p_strCustomer, string[] p_astrShown, string[] p_astrHidden, int p_nDamageChoices)
        {
            EditRun l_erRun = EditRun.Start(p_strCustomer);
            InspectionVisualPage l_pgeVisual = l_erRun.Tab<InspectionVisualPage>();
            // A grade counts as shown only when both its caption label and the label's parent are
            // visible.
            bool Shown(string p_strCaption) => l_erRun.Get(() => EditRun.Views<Label>(l_pgeVisual).Any(X => X.Text == p_strCaption && X.IsVisible && ((View)X.Parent).IsVisible));

            Assert.All(p_astrShown, X => Assert.True(Shown(X), X));
            Assert.All(p_astrHidden, X => Assert.False(Shown(X), X));
            // The standard grade is chosen among No, Light and Yes; the multivariate one is a depth.
            Assert.Equal(p_nDamageChoices, l_erRun.Get(() => EditRun.Field<Picker>(l_pgeVisual, "Mechanical damage").Items.Count));

            // The settings page's switch turns the extended grades on and off.
            Ui.Run(() => ApplicationSettings.ExtendedVisual = true);
            // Turning ExtendedVisual on shows both extra grades, and turning it off hides both.
            Assert.True(Shown("Top decay") && Shown("Trim trees"));
            Ui.Run(() => ApplicationSettings.ExtendedVisual = false);
            Assert.False(Shown("Top decay") || Shown("Trim trees"));
        }

        [Theory]
        [InlineData(true, 1)]
        [InlineData(false, 0)]
        public void TheCloseButtonIsLockedWhileAPictureIsTakenEvenWithoutCamera(bool p_bCamera, int p_nPictures)
        {
            // Without a camera the variable names a file that is never written, so no picture is
            // expected to be added, yet the lock must still be lifted.
            string l_strPicture = Path.Combine(Path.GetTempPath(), "braladex-camera-" + Guid.NewGuid().ToString("N") + ".jpg");
            if (p_bCamera)
            {
                using (var l_sbPicture = new SkiaSharp.SKBitmap(4, 4))
                using (var l_sdJpeg = l_sbPicture.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 80))
                {
                    File.WriteAllBytes(l_strPicture, l_sdJpeg.ToArray());
                }
            }
            Environment.SetEnvironmentVariable("BRALADEX_CAMERA_PICTURE", l_strPicture);
            EditRun l_erRun = EditRun.Start("GENERIC");
            // With the pictures folder made, the tab's list loads at once, before the tap.
            Ui.Run(() => BralaDex.App.Locator.PicturesManager.GetPicturesFolderPathAsync());
            InspectionPicturesAndRemarksPage l_pgePictures = l_erRun.Tab<InspectionPicturesAndRemarksPage>();
            var l_arbCanClose = new List<bool>();
            // Records ClosePage.CanExecute at each TakePicture notification, so the lock state is
            // seen at the start and at the end of the take.
            Messenger.Default.Register<NotificationMessage>(l_arbCanClose, X => { if (X.Notification.StartsWith("TakePicture")) l_arbCanClose.Add(l_erRun.Edit.ClosePage.CanExecute(null)); });

            l_erRun.Do(() => EditRun.Command(l_pgePictures, "TakePictureCommand").Execute(null), () => l_arbCanClose.Count == 2);
            Messenger.Default.Unregister(l_arbCanClose);

            // The close button is locked when the take starts and unlocked when it ends, with or
            // without a picture.
            Assert.Equal(new[] { false, true }, l_arbCanClose);
            Assert.Equal(p_nPictures, l_erRun.Get(() => EditRun.Views<ListView>(l_pgePictures).Single().ItemsSource.Cast<object>().Count()));
        }

        [Theory]
        [InlineData(PoluxResults.Black)]
        [InlineData(PoluxResults.Red)]
        [InlineData(PoluxResults.Orange)]
        [InlineData(PoluxResults.LightGreen)]
        [InlineData(PoluxResults.Green)]
        public void ATappedResultCorrectsThePolesResultAndASecondTapClearsIt(PoluxResults p_prResult)
        {
            EditRun l_erRun = EditRun.Start("GENERIC");
            InspectionPoluxMeasurementPage l_pgePolux = l_erRun.Tab<InspectionPoluxMeasurementPage>();
            SelectResult l_srChoice = l_erRun.Get(() => EditRun.Views<SelectResult>(l_pgePolux).Single(X => X.ResultType == p_prResult));
            // Taps by raising the view's single TapGestureRecognizer, as a touch would.
            void Tap() => ((TapGestureRecognizer)l_srChoice.GestureRecognizers.Single()).SendTapped(l_srChoice);

            l_erRun.Do(Tap, () => true);
            // One tap sets both ResultCorrection and FinalResult to the tapped result and paints
            // the view in pgePoluxCommunication's maintenance color for it.
            Assert.Equal(new object[] { p_prResult, p_prResult, pgePoluxCommunication.GetMaintenanceColor(p_prResult) },
                         new object[] { l_erRun.Inspection.ResultCorrection, l_erRun.Inspection.FinalResult, l_srChoice.BackgroundColor });
            // Every other SelectResult view is expected to hold the chosen result as its
            // ResultValue.
            Assert.All(EditRun.Views<SelectResult>(l_pgePolux).Where(X => X != l_srChoice), X => Assert.Equal(p_prResult, X.ResultValue));

            // A second tap on the same view clears the correction back to Undefined.
            l_erRun.Do(Tap, () => true);
            Assert.Equal(PoluxResults.Undefined, l_erRun.Inspection.ResultCorrection);
        }
    }
}
