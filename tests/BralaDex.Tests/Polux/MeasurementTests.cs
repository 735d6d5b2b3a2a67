/*
 * Builds GetMeasurement contents from fixed-width fields of three digits and checks how
 * PoluxMeasurement parses them, stores them as XML and rebuilds them from that XML. Each test
 * reloads a parsed measurement from its XMLString and compares fields, so parsing and storage are
 * checked against each other. Concatenating under a device ID and splitting again must give back
 * the same XML. The last test switches the shared culture of pgePoluxCommunication and reads item
 * names back.
 */
using System;
using System.Globalization;
using System.Linq;
using WELRINEX.Polux.Calculation;
using WELRINEX.Polux.Forms;
using WELRINEX.Polux.Measurement;
using Xunit;

namespace BralaDex.Tests.Polux
{
    /// <summary>Polux measurements as the device gives them (GetMeasurement content) and as they are stored.</summary>
    public class MeasurementTests
    {
        /// <summary>A GetMeasurement content: ID, time, date, [error, fixation step,] temperature, tilt, screw power,
        /// then 100 screw power, 60 moisture, 50 force and 50 pins power values of 3 digits.</summary>
        internal static string Content(bool p_bWithErrorAndStep, int p_nForce = 100, int p_nRoughMoisture = 99, int p_nForceZeros = 0)
        {
            // Gives p_nCount fields, the last p_nZeros of them "000": Values(100, 40, 20) is 80
            // times "040" then 20 times "000", 300 characters.
            string Values(int p_nCount, int p_nValue, int p_nZeros = 0) =>
                string.Concat(Enumerable.Repeat($"{p_nValue:000}", p_nCount - p_nZeros).Concat(Enumerable.Repeat("000", p_nZeros)));
            // The header is 22 characters, or 26 with the error and step fields, then 9 for
            // temperature, tilt and screw power; the four blocks add 780, so a content is 815 or
            // 811 long.
            return "PX000042" + "101530" + "24062022" + (p_bWithErrorAndStep ? "0302" : "") + "018" + "004" + "055"
                + Values(100, 40, 20) + Values(60, p_nRoughMoisture, 20) + Values(50, p_nForce, p_nForceZeros) + Values(50, 150, 10);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DeviceContentIsParsedStoredAndReloaded(bool p_bWithErrorAndStep)
        {
            string l_strContent = Content(p_bWithErrorAndStep);

            var l_pmMeasurement = new PoluxMeasurement(l_strContent, "V_16.01.2018_10:15", 700);
            var l_pmReloaded = new PoluxMeasurement(l_pmMeasurement.XMLString);
            PoluxMeasurement[] l_arpmSplit = PoluxMeasurement.SplitMeasurements(PoluxMeasurement.ConcatMeasurements("PX05-01-0042", l_pmMeasurement, l_pmReloaded));

            Assert.Equal(p_bWithErrorAndStep ? 815 : 811, l_strContent.Length);
            Assert.True(l_pmMeasurement.IsValid);
            Assert.Equal("PX000042", l_pmMeasurement.ID);
            Assert.Equal(new DateTime(2022, 6, 24, 10, 15, 30), l_pmMeasurement.MeasurementTime);
            Assert.Equal(p_bWithErrorAndStep ? 3 : 0, l_pmMeasurement.Error);
            Assert.Equal(p_bWithErrorAndStep ? 2 : 1, l_pmMeasurement.FixationStep);
            Assert.Equal(18, l_pmMeasurement.Temperature);
            Assert.Equal(4, l_pmMeasurement.Tilt);
            Assert.Equal(55, l_pmMeasurement.ScrewPower);
            Assert.Equal(30, l_pmMeasurement.Moisture);
            Assert.Equal(200, l_pmMeasurement.FinalForce);
            Assert.Equal(150, l_pmMeasurement.PinsPower);
            Assert.Equal(l_pmMeasurement.XMLString, l_pmReloaded.XMLString);
            Assert.Equal(new object[] { "PX000042", 200, 30, l_pmMeasurement.MeasurementTime }, new object[] { l_pmReloaded.ID, l_pmReloaded.FinalForce, l_pmReloaded.Moisture, l_pmReloaded.MeasurementTime });
            Assert.All(l_arpmSplit, X => Assert.Equal(l_pmMeasurement.XMLString, X.XMLString));
        }

        [Theory]
        [InlineData(null, null, 1.0)]
        [InlineData("V_31.05.2017_14:10", null, 1.0)]
        [InlineData("V_16.01.2018_10:15", null, 2.0)]
        [InlineData(null, 700, 2.0)]
        [InlineData("V_16.01.2018_10:15", 350, 1.0)]
        public void ForceFactorComesFromTheDeviceOrItsFirmwareAndIsKeptInStorage(string p_strFirmware, int? p_nForceFactor, double p_dForceFactor)
        {
            // A given factor wins over the firmware: the newer firmware alone gives 2.0, but with
            // 350 the factor is 1.0; the older firmware and no firmware give 1.0.
            var l_pmMeasurement = new PoluxMeasurement(Content(true), p_strFirmware, p_nForceFactor);

            var l_pmReloaded = new PoluxMeasurement(l_pmMeasurement.XMLString);

            Assert.Equal(p_dForceFactor, l_pmMeasurement.ForceFactor);
            // All force values are 100, so the final force is 100 times the factor, 200 when it is
            // 2.0.
            Assert.Equal((int)(100 * p_dForceFactor), l_pmMeasurement.FinalForce);
            Assert.Equal(p_dForceFactor, l_pmReloaded.ForceFactor);
            Assert.Equal(l_pmMeasurement.FirmwareVersion, l_pmReloaded.FirmwareVersion);
            Assert.Equal(l_pmMeasurement.FinalForce, l_pmReloaded.FinalForce);
        }

        [Fact]
        public void ForceOfAReadingStoppedAfterFifteenValuesIsItsLevel()
        {
            // Of the 50 force values 35 are zeros, leaving 15 of 100; with no firmware or factor
            // the factor is 1.0 and the final force is that level, 100.
            Assert.Equal(100, new PoluxMeasurement(Content(true, 100, 99, 35), null, null).FinalForce);
        }

        [Fact]
        public void SplittingKeepsNothingWhenAMeasurementIsMissing()
        {
            // The string holds a device ID, one stored measurement and an empty part after the
            // last separator; the split gives two nulls instead of the one measurement it could
            // read.
            Assert.Equal(new PoluxMeasurement[] { null, null }, PoluxMeasurement.SplitMeasurements("PX05-01-0042\v" + new PoluxMeasurement(120, 30).XMLString + "\v"));
        }

        [Fact]
        public void TextsLoadUnderTheInvariantCulture()
        {
            // The French culture is set first so the names read below follow the switch back to
            // the invariant culture.
            pgePoluxCommunication.CultureName = "fr-FR";
            pgePoluxCommunication.CultureName = CultureInfo.InvariantCulture.Name;

            Assert.Equal("Creosote", Impregnation.GetItem("Creosote").Name);
            Assert.Equal("Scots pine", Species.GetItem("ScotsPine").Name);
        }
    }
}
