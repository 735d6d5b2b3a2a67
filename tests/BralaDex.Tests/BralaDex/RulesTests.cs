/*
 * Checks single rules of the models and settings, each test starting from AppData.Start's fresh
 * folder, empty database and selected customer. The rules are the defect codes of a curve, the
 * grade at which a visual defect changes a rating, a hand correction without measurements, and
 * tables made again after the database is deleted. They also include lists that follow the units
 * system, finding customers by code, and how settings change when the customer or units are set.
 * Inspections come from ModelsJobsTests.NewInspectionAsync and measurements from
 * AppData.Measurement.
 */
using System;
using System.Linq;
using BralaDex.Models;
using BralaDex.Services;
using WELRINEX.Polux;
using Xamarin.Forms;
using Xunit;

namespace BralaDex.Tests.ModelsAndServices
{
    using Inspection = global::BralaDex.Models.Inspection;

    /// <summary>The rules that the store, the customers, the rating and the settings rest on.</summary>
    public class RulesTests
    {
        /// <summary>
        /// Several defect codes are joined by a space, and a curve without defects gives an empty
        /// string.
        /// </summary>
        [Theory]
        [InlineData(0, null, "")]
        [InlineData(1, null, "PXC")]
        [InlineData(4, null, "PXF PXC")]
        [InlineData(0, new[] { 20, 20, 21, 21, 22, 22, 23, 23, 24, 24, 25, 25, 26, 26, 27, 150 }, "PXO")]
        public void EachCurveGetsTheAnalysisOfItsDefects(int p_nSample, int[] p_arnForces, string p_strAnalysis)
        {
            AppData.Start();
            Ui.Run(async () =>
            {
                Inspection l_iPole = await ModelsJobsTests.NewInspectionAsync();
                // When forces are given, the 16 listed values fill the first 16 force fields and
                // the last one, 150, fills the other 34, which turns sample 0's defect-free curve
                // into one analysed as PXO.
                l_iPole.MeasurementString1 = AppData.Measurement(p_nSample, p_arnForces);

                Assert.Equal(p_strAnalysis, l_iPole.Analysis1);
            });
        }

        [Theory]
        [InlineData(1, false)]
        [InlineData(2, true)]
        public void AVisualDefectCountsForTheStandardRatingFromGradeTwo(int p_nGrade, bool p_bChangesTheResult)
        {
            AppData.Start();
            Ui.Run(async () =>
            {
                Inspection l_iPole = await ModelsJobsTests.NewInspectionAsync();
                l_iPole.ImpregnationID = "CCA";
                l_iPole.MeasurementString1 = AppData.Measurement(3);
                l_iPole.MeasurementString2 = AppData.Measurement(8);
                // The rating before any visual grade is the reference that the crack grade is
                // compared with.
                PoluxResults l_prSound = l_iPole.FinalResult;

                // Grade 1 must leave the final result unchanged, and grade 2 must change it.
                l_iPole.Cracks = p_nGrade;

                Assert.NotEqual(PoluxResults.Undefined, l_prSound);
                Assert.Equal(p_bChangesTheResult, l_iPole.FinalResult != l_prSound);
            });
        }

        [Fact]
        public void WithoutMeasurementsOnlyTheCorrectionGivesAResult()
        {
            AppData.Start();
            Ui.Run(async () =>
            {
                Inspection l_iPole = await ModelsJobsTests.NewInspectionAsync();
                Assert.Equal((PoluxResults.Undefined, false), (l_iPole.FinalResult, l_iPole.IsOnlyResultCorrection));

                // A hand correction alone sets the final result and marks it as the only result.
                l_iPole.ResultCorrection = PoluxResults.Red;

                Assert.Equal((PoluxResults.Red, true), (l_iPole.FinalResult, l_iPole.IsOnlyResultCorrection));
            });
        }

        [Fact]
        public void AfterTheDatabaseIsDeletedTheNextOneHasItsTables()
        {
            AppData.Start();
            Ui.Run(async () =>
            {
                await Zone.AddItemAsync("Before");
                await App.Locator.DataProvider.DeleteDatabaseAsync();

                // Adding after the delete works only if the new database has its tables again. The
                // listing then shows that the zone made before the delete is gone.
                await Zone.AddItemAsync("After");

                Assert.Equal(new[] { "After" }, (await App.Locator.DataProvider.GetZonesAsync()).Select(X => X.Name));
            });
        }

        [Fact]
        public void TheInspectionListsFollowTheUnitsSystem()
        {
            AppData.Start();
            Ui.Run(() =>
            {
                // The longest pole of the data tab's length picker, as the page shows it.
                var l_pckLengths = new Picker { BindingContext = App.Locator.InspectionDataPageViewModel };
                // The picker is bound to the view model's PoleLengthsList and rereads it when the
                // units change, without a new binding.
                l_pckLengths.SetBinding(Picker.ItemsSourceProperty, "PoleLengthsList");
                try
                {
                    UnitsConverter.Current.DimensionsSystem = SystemsOfUnits.Imperial;
                    // Items[0] is the longest length, shown in the current units.
                    Assert.Equal("165", l_pckLengths.Items[0]);
                }
                finally
                {
                    // Metric is put back even if the assert fails, because UnitsConverter.Current
                    // is shared with later tests.
                    UnitsConverter.Current.DimensionsSystem = SystemsOfUnits.Metric;
                }
                Assert.Equal("50", l_pckLengths.Items[0]);
            });
        }

        [Theory]
        [InlineData("northgrid", "NorthGrid", true, false)]
        [InlineData("Generic", "Generic", false, true)]
        [InlineData("NorthGrid Maintenance", null, false, false)]
        public void ACustomerIsFoundByItsCodeInAnyCase(string p_strCode, string p_strID, bool p_bUseSecurity, bool p_bIsMaintenance)
        {
            AppData.Start();
            Customer l_cFound = Customer.GetItemFromCode(p_strCode);

            Assert.Equal(p_strID, l_cFound?.ID);
            // A code that matches no customer gives null, and the ?? false makes both flags false.
            Assert.Equal((p_bUseSecurity, p_bIsMaintenance), (l_cFound?.UseSecurity ?? false, l_cFound?.IsMaintenance ?? false));
        }

        [Fact]
        public void ClearingTheCustomerKeepsOnlyTheCredentialsTypedByHand()
        {
            AppData.Start();
            ApplicationSettings.UpdateSelectedCustomer(Customer.GetItem("Generic"));
            // Selecting Generic sets the SFTP credentials from its customer settings.
            Assert.Equal(("inspections", "inspections-pw"), (ApplicationSettings.SFTPUserName, ApplicationSettings.SFTPPassword));
            ApplicationSettings.SFTPPassword = "typed";

            // Clearing the customer empties the ID and the user name it had set, but the password
            // typed over it stays.
            ApplicationSettings.UpdateSelectedCustomer(null);

            Assert.Equal(((string)null, (string)null, "typed"), (ApplicationSettings.SelectedCustomerID, ApplicationSettings.SFTPUserName, ApplicationSettings.SFTPPassword));
        }

        [Fact]
        public void TheStrengthUnitsFollowTheDimensionUnitsUntilChosen()
        {
            AppData.Start();
            string l_strImperial = IDName.GetEnumAbbreviation(SystemsOfUnits.Imperial);
            // While no strength system has been chosen, the strength system reads back as the
            // dimensions system.
            ApplicationSettings.DimensionsSystemOfUnitsID = l_strImperial;
            Assert.Equal(l_strImperial, ApplicationSettings.StrengthSystemOfUnitsID);

            // Once set, the strength system keeps its own value.
            ApplicationSettings.StrengthSystemOfUnitsID = IDName.GetEnumAbbreviation(SystemsOfUnits.Metric);

            Assert.Equal(IDName.GetEnumAbbreviation(SystemsOfUnits.Metric), ApplicationSettings.StrengthSystemOfUnitsID);
        }
    }
}
