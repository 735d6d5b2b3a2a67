/*
 * Tests the app's models against the SQLite database file. The tests cover zones, lines,
 * inspectors and inspections being kept and deleted, customers loaded from the bundled workbook, a
 * pole rated from two device measurements, and the folder of data prepared for sending. Each test
 * first calls AppData.Start, which gives it a new data folder, an empty database and a selected
 * customer, and then runs its async steps through Ui.Run. NewInspectionAsync and Title are shared
 * with RulesTests: the first adds an inspection under the first zone and line, making them if
 * needed, and the second reads a column title from the app's resources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BralaDex.Models;
using BralaDex.Services;
using FlexCel.XlsAdapter;
using WELRINEX.Polux;
using Xunit;

namespace BralaDex.Tests.ModelsAndServices
{
    using Inspection = global::BralaDex.Models.Inspection;

    /// <summary>The models' jobs: the SQLite store, customers, pole rating and the data to send.</summary>
    public class ModelsJobsTests
    {
        [Fact]
        public void ZonesLinesInspectorsAndInspectionsAreKeptInTheDatabase()
        {
            AppData.Start();
            Ui.Run(async () =>
            {
                Zone l_zZone = await Zone.AddItemAsync("North");
                Line l_lKept = await l_zZone.AddNewLineAsync("L1");
                Line l_lDropped = await l_zZone.AddNewLineAsync("L2");
                Inspector l_iAnn = await Inspector.AddItemAsync("Ann");
                Inspector l_iBob = await Inspector.AddItemAsync("Bob");
                // The line's inspections are loaded before one is added, as NewInspectionAsync
                // also does.
                await l_lKept.LoadInspectionsAsync();
                Inspection l_iKept = await l_lKept.AddNewInspectionAsync();
                // Two inspections go on the kept line, so deleting one shows that the other
                // survives.
                Inspection l_iDropped = await l_lKept.AddNewInspectionAsync();

                l_zZone.Name = "North 2";
                l_lKept.Name = "L1 bis";
                l_iAnn.Name = "Anna";
                l_iKept.PoleNumber = "17";
                l_iKept.InspectorID = l_iAnn.ID;
                // SavedAsync awaits each model's save, so the renames and pole data are in the
                // file before the deletes and the reload.
                await AppData.SavedAsync(l_zZone, l_lKept, l_iAnn, l_iKept);
                await l_zZone.DeleteLineAsync(l_lDropped);
                await l_lKept.DeleteInspectionAsync(l_iDropped);
                await l_iBob.DeleteAsync();

                // A new start reads the same database file through a provider of its own.
                DataProvider l_dpRestarted = new DataProvider();
                // Each Single fails if the deleted line or inspection is still in the file.
                Zone l_zReloaded = (await l_dpRestarted.GetZonesAsync()).Single();
                Line l_lReloaded = (await l_dpRestarted.GetLinesAsync(l_zReloaded.ID)).Single();
                Inspection l_iReloaded = (await l_dpRestarted.GetInspectionsAsync(l_lReloaded.ID)).Single();
                Assert.Equal("North 2", l_zReloaded.Name);
                Assert.Equal("L1 bis", l_lReloaded.Name);
                // Only Anna is left, because Bob was deleted and Ann's rename was saved.
                Assert.Equal(new[] { "Anna" }, (await l_dpRestarted.GetInspectorsAsync()).Select(X => X.Name));
                // After a start's load, a renamed inspector is kept too.
                await Inspector.LoadInspectorsAsync();
                Inspector.Items.Single().Name = "Anne";
                await AppData.SavedAsync(Inspector.Items.Single());
                Assert.Equal(new[] { "Anne" }, (await l_dpRestarted.GetInspectorsAsync()).Select(X => X.Name));
                Assert.Equal(("17", l_iAnn.ID), (l_iReloaded.PoleNumber, l_iReloaded.InspectorID));
                // Only the kept inspection was given Ann's ID, so her count is one.
                Assert.Equal(1, await l_dpRestarted.GetInspectorInspectionsCountAsync(l_iAnn.ID));

                // Deleting the zone also removes the inspections of its line, so the total count
                // falls to zero.
                await l_zReloaded.DeleteAsync();
                Assert.Empty(await l_dpRestarted.GetZonesAsync());
                Assert.Equal(0, await l_dpRestarted.GetTotalInspectionsCountAsync());
            });
        }

        [Fact]
        public void CustomerSettingsAreLoadedAndOneIsSelectedByItsCode()
        {
            AppData.Start();
            Ui.Run(async () =>
            {
                await Customer.LoadCustomersAsync(true);
                int l_nChanges = 0;
                // Counts CustomerChanged raises. CustomerChanged is a static event, so the handler
                // is removed again before the asserts.
                EventHandler l_ehChanged = (s, e) => ++l_nChanges;
                Customer.CustomerChanged += l_ehChanged;
                // The lower-case code finds the customer whose ID is SouthWood.
                Customer l_cFound = Customer.GetItemFromCode("southwood");
                Customer.SetCurrent(l_cFound.ID);
                // Stores the selected ID and the customer's SFTP credentials in the settings.
                ApplicationSettings.UpdateSelectedCustomer(l_cFound);
                Customer.CustomerChanged -= l_ehChanged;

                Assert.Equal(new[] { "Generic", "NorthGrid", "SouthWood" }, Customer.Items.Select(X => X.ID));
                Assert.Same(l_cFound, Customer.Current);
                // SetCurrent raised CustomerChanged exactly once.
                Assert.Equal(1, l_nChanges);
                Assert.Equal(("South Wood Networks", Customer.FileExchangeProtocols.SMB, true, 2), (l_cFound.Name, l_cFound.FileExchangeProtocol, l_cFound.IsMultivariateCalculation, l_cFound.MeasurementsCount));
                Assert.Equal("SouthWood", ApplicationSettings.SelectedCustomerID);
                // Without login cells the customer's ID and code are its SFTP credentials.
                Assert.Equal(("SouthWood", "SOUTHWOOD"), (ApplicationSettings.SFTPUserName, ApplicationSettings.SFTPPassword));
            });
        }

        [Theory]
        [InlineData("Generic")]
        [InlineData("SouthWood")]
        public void APoleIsRatedFromItsMeasurementsAndVisualGrades(string p_strCustomerID)
        {
            AppData.Start(p_strCustomerID);
            Ui.Run(async () =>
            {
                Inspection l_iPole = await NewInspectionAsync();
                l_iPole.ImpregnationID = "CCA";
                l_iPole.SpeciesID = "SouthernPine";
                // The year is set twenty years before the current one, so the pole's age is the
                // same whichever year the test runs.
                l_iPole.ImpregnationYear = DateTime.Today.Year - 20;
                l_iPole.Temperature = 15;
                l_iPole.PoleLength = 12;
                l_iPole.Circumference = 110;
                l_iPole.WetGround = 2;
                l_iPole.MechanicalDamageNumeric = 2;
                // Sample records 0 and 1 of the library feed the per-curve values 1 and 2 and
                // their average.
                l_iPole.MeasurementString1 = AppData.Measurement(0);
                l_iPole.MeasurementString2 = AppData.Measurement(1);

                Assert.True(l_iPole.Force1 > 0 && l_iPole.Force2 > 0);
                Assert.True(l_iPole.Moisture1 > 0 && l_iPole.Moisture2 > 0);
                Assert.True(l_iPole.Sigma1 > 0 && l_iPole.Sigma2 > 0);
                Assert.NotNull(l_iPole.Analysis1);
                Assert.NotEqual(PoluxResults.Undefined, l_iPole.Result1);
                Assert.NotEqual(PoluxResults.Undefined, l_iPole.ResultAvg);
                // No ResultCorrection is set, and FinalResult must equal ResultAvg for both
                // customers.
                Assert.Equal(l_iPole.ResultAvg, l_iPole.FinalResult);
                // The inspection carries the ActivationID of the customer that Start selected.
                Assert.Equal(Customer.Current.ActivationID, l_iPole.CustomerID);
            });
        }

        [Theory]
        [InlineData("Generic", new[] { "PoleTag", "ImpregnationType" }, new[] { "CrossBeam", "Species", "Knots" })]
        [InlineData("SouthWood", new[] { "PoleTag", "Species", "Knots" }, new[] { "CrossBeam", "ImpregnationType" })]
        public void TheDataToSendAreWrittenToTheToSendFolder(string p_strCustomerID, string[] p_arstrShown, string[] p_arstrRemoved)
        {
            AppData.Start(p_strCustomerID);
            string l_strFolder = Ui.Run(async () =>
            {
                Inspection l_iPole = await NewInspectionAsync();
                l_iPole.PoleNumber = "P-1";
                l_iPole.MeasurementString1 = AppData.Measurement(0);
                l_iPole.MeasurementString2 = AppData.Measurement(1);
                // The inspection is saved before the export so that its pole number and
                // measurements are in the database being copied.
                await AppData.SavedAsync(l_iPole);
                await NewInspectionAsync();
                string l_strPictures = await App.Locator.PicturesManager.GetPicturesFolderPathAsync();
                // Picture files are named by the inspection ID in six digits plus a two-digit
                // index, so ID 7 gives 000007[00].jpg and 000007[01].jpg. One picture is landscape
                // and one portrait.
                WritePicture(Path.Combine(l_strPictures, $"{l_iPole.ID:000000}[00].jpg"), 40, 30);
                WritePicture(Path.Combine(l_strPictures, $"{l_iPole.ID:000000}[01].jpg"), 30, 40);
                return await App.Locator.DataProvider.PrepareDataToSendAsync();
            });

            // AppData.Folder follows the XDG_DATA_HOME that Start sets, so the export lands inside
            // this test's own data folder.
            Assert.Equal(Path.Combine(AppData.Folder, "ToSend"), Path.GetDirectoryName(l_strFolder));
            Assert.True(File.Exists(Path.Combine(l_strFolder, "BralaDex.db3")));
            // Two PNG charts and one JPEG mosaic are expected, and only the first pole has
            // measurements and pictures.
            Assert.Equal(2, Directory.GetFiles(Path.Combine(l_strFolder, "Charts"), "*.png").Length);
            Assert.Single(Directory.GetFiles(Path.Combine(l_strFolder, "Mosaics"), "*.jpg"));
            XlsFile l_xfData = new XlsFile(Path.Combine(l_strFolder, "Data.xlsx"));
            l_xfData.ActiveSheetByName = "Data";
            // Titles are read from row 2, columns 1 to 80. The pole number is found through its
            // title's column, so the test holds whatever the column order.
            List<string> l_lstTitles = Enumerable.Range(1, 80).Select(X => l_xfData.GetCellValue(2, X) as string).ToList();
            Assert.Equal(5, l_xfData.RowCount);
            Assert.Equal("P-1", l_xfData.GetCellValue(4, l_lstTitles.IndexOf(Title("PoleNumber")) + 1));
            Assert.All(p_arstrShown, X => Assert.Contains(Title(X), l_lstTitles));
            Assert.All(p_arstrRemoved, X => Assert.DoesNotContain(Title(X), l_lstTitles));
        }

        internal static async Task<Inspection> NewInspectionAsync()
        {
            // Reuses the first zone and its first line when they exist, and otherwise makes Z and
            // L, so repeated calls in one test put every inspection on the same line.
            Zone l_zZone = Zone.Items.FirstOrDefault() ?? await Zone.AddItemAsync("Z");
            Line l_lLine = l_zZone.Lines.FirstOrDefault() ?? await l_zZone.AddNewLineAsync("L");
            await l_lLine.LoadInspectionsAsync();
            return await l_lLine.AddNewInspectionAsync();
        }

        /// <summary>
        /// Title("Species"), for example, reads DataTemplateSpecies from
        /// BralaDex.Properties.Resources in the current UI culture.
        /// </summary>
        internal static string Title(string p_strColumn) => new System.Resources.ResourceManager("BralaDex.Properties.Resources", typeof(App).Assembly).GetString("DataTemplate" + p_strColumn);

        private static void WritePicture(string p_strPath, int p_nWidth, int p_nHeight)
        {
            // A blank bitmap of the given size, JPEG-encoded at quality 80, is written as the
            // picture file.
            using (var l_sbPicture = new SkiaSharp.SKBitmap(p_nWidth, p_nHeight))
            using (var l_sdData = l_sbPicture.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 80))
            {
                File.WriteAllBytes(p_strPath, l_sdData.ToArray());
            }
        }
    }
}
