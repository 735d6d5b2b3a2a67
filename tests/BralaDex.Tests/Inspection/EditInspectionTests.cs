/*
 * Drives the edit page of a newly added inspection through EditRun, which opens it from the main
 * page after adding zone "Z" and line "L", and checks both the view model's Inspection and what
 * the data provider stores for that line. Each touch goes through EditRun.Do, so it runs on the
 * app's main thread and the test waits until its condition holds; reads of views go through Get
 * for the same reason. The GPS position and the camera picture are set through BRALADEX_*
 * environment variables before EditRun.Start. Tests in the assembly run one at a time, and Dispose
 * calls EditRun.End after each test to close leftover modal pages and clear those variables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BralaDex.Models;
using BralaDex.Services;
using BralaDex.Tests.MainPage;
using BralaDex.ViewModels;
using BralaDex.Views;
using BralaDex.Views.Controls;
using GalaSoft.MvvmLight.Messaging;
using Xamarin.Forms;
using Xunit;

namespace BralaDex.Tests.InspectionTabs
{
    /// <summary>Editing an inspection through the edit page's tabs, as the main page opens it.</summary>
    public class EditInspectionTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test and disposes it afterwards, so End runs after
        /// every test, passing or failing; without it, a modal left open by a failed test would sit
        /// on top of the next test's pages.
        /// </summary>
        public void Dispose() => EditRun.End();

        /// <summary>
        /// Reads the inspections the data provider holds for the edited inspection's line, on the
        /// main thread through Ui.Run; it reads storage, not the view model, so it shows what was
        /// saved.
        /// </summary>
        private static IList<Models.Inspection> Stored(EditRun p_erRun) => Ui.Run(() => App.Locator.DataProvider.GetInspectionsAsync(p_erRun.Inspection.LineID));

        [Fact]
        public void FilledInDataAreSavedAndBecomeTheNextInspectionsDefaults()
        {
            EditRun l_erRun = EditRun.Start("GENERIC");
            InspectionDataPage l_pgeData = l_erRun.Tab<InspectionDataPage>();
            // Looks the picker up by its caption's grid row on each call rather than keeping one
            // instance.
            Picker Field(string p_strCaption) => EditRun.Field<Picker>(l_pgeData, p_strCaption);

            // A blank name is answered first: the command still asks for a name, but the asserts
            // below expect the inspector list to stay empty.
            l_erRun.App.Answer(" ");
            l_erRun.Do(() => EditRun.Command(l_pgeData, "AddInspectorCommand").Execute(null), () => EditRun.Command(l_pgeData, "AddInspectorCommand").CanExecute(null));
            Assert.Equal("Inspector name", l_erRun.App.Asked.Last().Title);
            Assert.Empty(Inspector.Items);
            // With "Ann" the same command adds the inspector and sets it on the inspection; the
            // wait is on the inspection, and the picker is read afterwards to check that it
            // follows.
            l_erRun.App.Answer("Ann");
            l_erRun.Do(() => EditRun.Command(l_pgeData, "AddInspectorCommand").Execute(null), () => l_erRun.Inspection.Inspector?.Name == "Ann");
            Assert.Equal("Ann", l_erRun.Get(() => Field("Inspector").SelectedItem?.ToString()));

            // All fields are set in one main-thread touch whose done condition is simply true, so
            // the asserts below rely on the values having reached the inspection when the touch
            // returns.
            l_erRun.Do(() =>
            {
                EditRun.Field<Entry>(l_pgeData, "Pole number").Text = "P-17";
                EditRun.Field<ExtendEntry>(l_pgeData, "Pole tag").Text = "4711";
                Field("Temperature").SelectedItem = 15;
                Field("Rain").SelectedIndex = 2;
                Field("Pole length").SelectedItem = 12d;
                // The circumference is chosen by the converter's display string for 95, and the
                // inspection is expected to store it as the number 95d.
                Field("Circumference").SelectedItem = UnitsConverter.GetIntToCircumferenceString(95);
                Field("Impregnation").SelectedIndex = 0;
                Field("Impregnation year").SelectedItem = 1990;
            }, () => true);
            Models.Inspection l_iFilled = l_erRun.Inspection;
            Assert.NotNull(l_iFilled.ImpregnationID);
            // Values are paired by position: temperature 15 comes back as 15d, the third rain
            // choice (index 2) as "Rains_Strong", and length 12d stays 12d.
            Assert.Equal(new object[] { "P-17", "4711", 15d, "Rains_Strong", 12d, 95d, 1990 },
                         new object[] { l_iFilled.PoleNumber, l_iFilled.PoleTag, l_iFilled.Temperature, l_iFilled.RainID, l_iFilled.PoleLength, l_iFilled.Circumference, l_iFilled.ImpregnationYear });
            // Saving is checked in storage, matched on the pole fields and the inspector's ID,
            // with a condition given to AppRun.Eventually rather than a single read.
            AppRun.Eventually(() => Stored(l_erRun).Any(X => X.PoleNumber == "P-17" && X.PoleTag == "4711" && X.ImpregnationYear == 1990 && X.InspectorID == l_iFilled.InspectorID));

            l_erRun.Close();
            // The next inspection is expected to carry over the inspector, weather, pole size and
            // impregnation of the last one, while PoleNumber starts null.
            l_erRun.AddInspection();
            Models.Inspection l_iNext = l_erRun.Inspection;
            Assert.NotSame(l_iFilled, l_iNext);
            Assert.Equal(new object[] { l_iFilled.InspectorID, 15d, "Rains_Strong", 12d, 95d, l_iFilled.ImpregnationID, 1990, null },
                         new object[] { l_iNext.InspectorID, l_iNext.Temperature, l_iNext.RainID, l_iNext.PoleLength, l_iNext.Circumference, l_iNext.ImpregnationID, l_iNext.ImpregnationYear, l_iNext.PoleNumber });
            // The carried-over temperature also shows in the new edit page's picker as "15".
            Assert.Equal("15", l_erRun.Get(() => Field("Temperature").SelectedItem?.ToString()));
        }

        /// <summary>
        /// The second position differs from the first by 0.00003° of latitude, about 3.3 m, and
        /// 0.00004° of longitude, about 3.1 m at that latitude.
        /// </summary>
        [Theory]
        [InlineData("46.2044,6.1432,4.5")]
        [InlineData("46.20443,6.14324,4.5")]
        public void TheGPSPositionIsStoredAndASecondInspectionThereIsWarned(string p_strSecondPosition)
        {
            // The value is read as latitude, longitude and accuracy, as the first assert shows; it
            // must be set before the location command runs.
            Environment.SetEnvironmentVariable("BRALADEX_GPS_POSITION", "46.2044,6.1432,4.5");
            EditRun l_erRun = EditRun.Start("GENERIC");
            InspectionLocationPage l_pgeLocation = l_erRun.Tab<InspectionLocationPage>();
            // The warning counts as shown only when the label's parent row is visible; the label's
            // own visibility is not what is checked.
            bool Warned() => EditRun.Views<Label>(l_pgeLocation).Single(X => X.Text == "Another inspection was made at this location.").Parent is View l_vRow && l_vRow.IsVisible;

            l_erRun.Do(() => EditRun.Command(l_pgeLocation, "GetLocationCommand").Execute(null), () => l_erRun.Inspection.HasGPSCoordinates);
            Models.Inspection l_iFirst = l_erRun.Inspection;
            Assert.Equal(new double?[] { 46.2044, 6.1432, 4.5 }, new[] { l_iFirst.Latitude, l_iFirst.Longitude, l_iFirst.Accuracy });
            // The first inspection on the line has no stored neighbour, so no warning is expected.
            Assert.False(l_erRun.Get(Warned));
            AppRun.Eventually(() => Stored(l_erRun).Single().Accuracy == 4.5);
            l_erRun.Close();

            // The same pole, or a pole about 3 m away, is warned.
            Environment.SetEnvironmentVariable("BRALADEX_GPS_POSITION", p_strSecondPosition);
            // The first inspection is compared against from storage, where its coordinates were
            // checked above.
            l_erRun.AddInspection();
            l_erRun.Do(() => EditRun.Command(l_pgeLocation, "GetLocationCommand").Execute(null), () => l_erRun.Inspection.HasGPSCoordinates);
            Assert.True(l_erRun.Inspection.HasTooCloseNeighbour);
            Assert.True(l_erRun.Get(Warned));
        }

        [Fact]
        public void VisualGradesAreSavedAndThePolesResultIsRecomputed()
        {
            // Sample records go to the device before the start, and the device code is given after
            // it; Measure then gives the inspection a SigmaAvg.
            PoluxRun.Device(PoluxRun.SampleRecords(3, 7));
            EditRun l_erRun = EditRun.Start("SOUTHWOOD");
            PoluxRun.Code(PoluxRun.DEVICE_CODE);
            InspectionDataPage l_pgeData = l_erRun.Tab<InspectionDataPage>();
            l_erRun.Do(() =>
            {
                EditRun.Field<Picker>(l_pgeData, "Species").SelectedIndex = 0;
                EditRun.Field<Picker>(l_pgeData, "Temperature").SelectedItem = 20;
                EditRun.Field<Picker>(l_pgeData, "Pole length").SelectedItem = 10d;
                EditRun.Field<Picker>(l_pgeData, "Circumference").SelectedItem = UnitsConverter.GetIntToCircumferenceString(90);
            }, () => true);
            PoluxRun.Measure(l_erRun);
            // Kept before any visual grade is set, so the drop the grades cause can be checked.
            double l_dSoundSigma = l_erRun.Inspection.SigmaAvg.Value;

            InspectionVisualPage l_pgeVisual = l_erRun.Tab<InspectionVisualPage>();
            l_erRun.Do(() =>
            {
                EditRun.Field<Picker>(l_pgeVisual, "Wet ground").SelectedIndex = 2;
                // Depths are chosen by their display strings and stored as the numbers 10d and 3d.
                EditRun.Field<Picker>(l_pgeVisual, "Mechanical damage").SelectedItem = "10";
                EditRun.Field<Picker>(l_pgeVisual, "Surface decay").SelectedItem = "3";
            }, () => true);

            Models.Inspection l_iGraded = l_erRun.Inspection;
            Assert.Equal(new object[] { 2, 10d, 3d }, new object[] { l_iGraded.WetGround, l_iGraded.MechanicalDamageNumeric, l_iGraded.SurfaceDecay });
            // A lower SigmaAvg after grading shows that the pole's result is recomputed when a
            // visual grade changes.
            Assert.True(l_iGraded.SigmaAvg < l_dSoundSigma);
            // The cross-section drawing shows the surface decay as a ring along the trunk's edge.
            SkiaSharp.SKBitmap l_sbDrawing = l_erRun.Get(() => ((SkiaSharp.Views.Forms.SKBitmapImageSource)((ImageButton)EditRun.Views<DCalcDrawing>(l_pgeVisual).Single().Children.Single()).Source).Bitmap);
            // Pixel (15, 100) is expected to be painted in exactly this color.
            Assert.Equal(SkiaSharp.SKColor.Parse("#5c4033"), l_sbDrawing.GetPixel(15, 100));
            // Storage must hold the grades and the same SigmaAvg and ResultAvg as the view model,
            // so the recomputed results are saved too.
            AppRun.Eventually(() => Stored(l_erRun).Single() is Models.Inspection X && X.WetGround == 2 && X.MechanicalDamageNumeric == 10 && X.SurfaceDecay == 3 && X.SigmaAvg == l_iGraded.SigmaAvg && X.ResultAvg == l_iGraded.ResultAvg);
        }

        [Fact]
        public void TwoPicturesTakenAndOneDeletedLeaveOneToSend()
        {
            // A small JPEG is written to the temp folder, and the camera variable points at it;
            // each take is expected to add a new file in the pictures folder, named as asserted
            // below.
            string l_strCameraPicture = Path.Combine(Path.GetTempPath(), "braladex-camera-" + Guid.NewGuid().ToString("N") + ".jpg");
            using (var l_sbPicture = new SkiaSharp.SKBitmap(8, 6))
            using (var l_sdJpeg = l_sbPicture.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 80))
            {
                File.WriteAllBytes(l_strCameraPicture, l_sdJpeg.ToArray());
            }
            Environment.SetEnvironmentVariable("BRALADEX_CAMERA_PICTURE", l_strCameraPicture);
            EditRun l_erRun = EditRun.Start("GENERIC");
            var l_arstrMessages = new List<string>();
            // The list itself is the recipient token, so Unregister removes only this handler.
            Messenger.Default.Register<NotificationMessage>(l_arstrMessages, X => { if (X.Notification.StartsWith("TakePicture")) l_arstrMessages.Add(X.Notification); });
            InspectionPicturesAndRemarksPage l_pgePictures = l_erRun.Tab<InspectionPicturesAndRemarksPage>();
            System.Collections.ObjectModel.ObservableCollection<string> Pictures() => EditRun.Bound<System.Collections.ObjectModel.ObservableCollection<string>>(l_pgePictures, "Pictures");
            ListView l_lvList = l_erRun.Get(() => EditRun.Views<ListView>(l_pgePictures).Single());

            l_erRun.Do(() => EditRun.Command(l_pgePictures, "TakePictureCommand").Execute(null), () => Pictures()?.Count == 1);
            // The second take also waits until the command can run again, so the picture flow has
            // ended before the list is read.
            l_erRun.Do(() => EditRun.Command(l_pgePictures, "TakePictureCommand").Execute(null), () => Pictures().Count == 2 && EditRun.Command(l_pgePictures, "TakePictureCommand").CanExecute(null));
            string[] l_astrTaken = Pictures().ToArray();
            // Selecting the first picture in the list view makes it the one that
            // DeletePictureCommand removes.
            l_erRun.Do(() => l_lvList.SelectedItem = l_astrTaken[0], () => true);
            l_erRun.Do(() => EditRun.Command(l_pgePictures, "DeletePictureCommand").Execute(null), () => Pictures().Count == 1);
            l_erRun.Do(() => EditRun.Views<Editor>(l_pgePictures).Single().Text = "Cracked at 1 m", () => true);
            Messenger.Default.Unregister(l_arstrMessages);

            string l_strFolder = Ui.Run(() => App.Locator.PicturesManager.GetPicturesFolderPathAsync());
            // Both files are numbered for the same inspection, with the bracketed index 00 and 01
            // in the order taken.
            Assert.Equal(new[] { "000001[00].jpg", "000001[01].jpg" }, l_astrTaken.Select(Path.GetFileName));
            Assert.All(l_astrTaken, X => Assert.Equal(l_strFolder, Path.GetDirectoryName(X)));
            Assert.Equal(new[] { l_astrTaken[1] }, Pictures());
            Assert.Equal(new[] { l_astrTaken[1] }, l_lvList.ItemsSource.Cast<string>());
            Assert.Equal("Cracked at 1 m", l_erRun.Inspection.Remarks);
            // The handler is expected to have seen three pairs, each a TakePictureStarted followed
            // by a TakePictureTerminated.
            Assert.Equal(Enumerable.Repeat(new[] { "TakePictureStarted", "TakePictureTerminated" }, 3).SelectMany(X => X), l_arstrMessages);
            l_erRun.Close();

            // Sending starts with the data's preparation; the server is not there, so it stops after it.
            Ui.Run(() => { ApplicationSettings.SFTPServerAddress = "127.0.0.1"; ApplicationSettings.SFTPServerPort = "9"; });
            // The main menu is opened first; its second item opens SendDataPage as the top modal.
            l_erRun.App.Do(m => m.DisplayMainMenuCommand.Execute(null), m => m.IsMainMenuVisible);
            l_erRun.App.Do(m => m.MainMenuItems[1].Command.Execute(null), m => l_erRun.App.Modals.LastOrDefault() is SendDataPage);
            var l_sdpvmSend = (SendDataPageViewModel)l_erRun.App.Top.BindingContext;
            // Sending is taken as finished when ClosePage can run again, which covers the
            // preparation and the failed connection to the address set above.
            l_erRun.Do(() => l_sdpvmSend.StartSendData.Execute(null), () => l_sdpvmSend.ClosePage.CanExecute(null));
            // After preparation the pictures folder holds only the kept picture, so the deleted
            // one is gone from disk too.
            Assert.Equal(new[] { l_astrTaken[1] }, Directory.GetFiles(l_strFolder));
            l_erRun.Do(() => l_sdpvmSend.ClosePage.Execute(null), () => l_erRun.App.Modals.Count == 0);
        }

        [Fact]
        public void AfterTheEditPageClosesTheMainPagesListShowsTheInspection()
        {
            EditRun l_erRun = EditRun.Start("GENERIC");
            InspectionDataPage l_pgeData = l_erRun.Tab<InspectionDataPage>();
            l_erRun.Do(() => EditRun.Field<Entry>(l_pgeData, "Pole number").Text = "P-9", () => true);
            Models.Inspection l_iEdited = l_erRun.Inspection;

            // Closing clears the view model's inspection, which the next assert checks.
            l_erRun.Close();

            Assert.Null(l_erRun.Inspection);
            Assert.Equal(new[] { "P-9" }, l_erRun.App.Get(m => m.Inspections.Select(X => X.PoleNumber).ToList()));
            // The main page keeps the very object that was edited selected, not a reloaded copy.
            Assert.Same(l_iEdited, l_erRun.App.Get(m => m.SelectedInspection));
        }
    }
}
