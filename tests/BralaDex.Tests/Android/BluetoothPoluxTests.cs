/*
 * Exercises the app's Android Bluetooth serial port and the Polux communication built on it, with
 * the paired device and adapter set by BRALADEX_ environment variables. xUnit builds a new
 * instance for each test case, so the constructor sets every variable and writes the measurement
 * record file before each test, and Dispose clears them and deletes the file afterwards; a test
 * that changes a variable needs no undo of its own. Some tests go through PoluxDevice,
 * PoluxCommunicator and the modal communication page as the app does, and others fetch the port
 * from the DependencyService and write and read raw frames.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WELRINEX.Polux;
using WELRINEX.Polux.Communication;
using WELRINEX.Polux.Forms;
using WELRINEX.Polux.Measurement;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace BralaDex.Tests.AndroidParts
{
    /// <summary>The Bluetooth port of WELRINEX.Polux.Android, registered as the app registers it, talking to the Polux
    /// device stand-in paired on the Android stand-in.</summary>
    public class BluetoothPoluxTests : IDisposable
    {
        const string ADDRESS = "00:06:66:B1:7E:42";
        const string CODE = "R4T8W2";
        const string FIRMWARE = "V_20_03_2021_08:45";
        /// <summary>
        /// This is the record file named by POLUX_MEASUREMENTS. The constructor writes one record
        /// line to it, and Dispose deletes it.
        /// </summary>
        static readonly string s_strMeasurements = Path.Combine(Path.GetTempPath(), "braladex-android-measurements.txt");

        /// <summary>
        /// Each row is a name and a value. Both the constructor and Dispose add the BRALADEX_
        /// prefix to the name, so both loops must walk this same table.
        /// </summary>
        static readonly string[,] s_arstrSettings =
        {
            { "BLUETOOTH", "on" }, { "POLUX_NAME", "PX05-0042" }, { "POLUX_ADDRESS", ADDRESS }, { "POLUX_CODE", CODE },
            { "POLUX_SERIAL", "PX05-02-0077" }, { "POLUX_FIRMWARE", FIRMWARE }, { "POLUX_CLOCK", "2024-03-15 10:30:00" },
            { "POLUX_MEASUREMENTS", s_strMeasurements },
        };

        /// <summary>
        /// The record line's leading fields are an 8-character ID and a 6-digit time read hhmmss,
        /// so 162005 becomes 16:20:05. Then come an 8-digit date read day, month, year, and the
        /// 3-digit temperature, tilt and screw power, which CommandSession asserts parsed back.
        /// </summary>
        public BluetoothPoluxTests()
        {
            for (int i = 0; i < s_arstrSettings.GetLength(0); i++)
            {
                Environment.SetEnvironmentVariable("BRALADEX_" + s_arstrSettings[i, 0], s_arstrSettings[i, 1]);
            }
            // ID, time, date, temperature, tilt, screw power, then 100 screw power, 60 moisture, 50 force and 50 pins values.
            File.WriteAllText(s_strMeasurements, "PX000042" + "162005" + "14032024" + "021" + "005" + "120"
                + Values(100, 40) + Values(60, 150) + Values(50, 100) + Values(50, 30) + "\n");
            Ui.Init();
        }

        public void Dispose()
        {
            for (int i = 0; i < s_arstrSettings.GetLength(0); i++)
            {
                Environment.SetEnvironmentVariable("BRALADEX_" + s_arstrSettings[i, 0], null);
            }
            File.Delete(s_strMeasurements);
        }

        /// <summary>
        /// Builds p_nCount fields of three zero-padded digits, so Values(3, 40) is "040040040".
        /// Values must stay below 1000 to keep every field three digits wide.
        /// </summary>
        static string Values(int p_nCount, int p_nValue) => string.Concat(Enumerable.Repeat(p_nValue.ToString("000"), p_nCount));

        /// <summary>
        /// Only the device name changes between cases. PX05-0042 is listed as a Polux V, POLUX_3A
        /// as a Polux III, and Headset is not listed at all.
        /// </summary>
        [Theory]
        [InlineData("PX05-0042", DeviceTypes.PoluxV)]
        [InlineData("POLUX_3A", DeviceTypes.PoluxIII)]
        [InlineData("Headset", DeviceTypes.Undefined)]
        public async Task UpdateDevicesList_ListsThePairedPoluxDevices(string p_strName, DeviceTypes p_dtExpected)
        {
            Environment.SetEnvironmentVariable("BRALADEX_POLUX_NAME", p_strName);

            await PoluxDevice.UpdateDevicesList();

            if (p_dtExpected == DeviceTypes.Undefined)
            {
                Assert.Empty(PoluxDevice.Items);
                return;
            }
            PoluxDevice l_pdDevice = Assert.Single(PoluxDevice.Items);
            // The listed device's ID is the address from POLUX_ADDRESS, not its name.
            Assert.Equal((ADDRESS, p_strName, p_dtExpected), (l_pdDevice.ID, l_pdDevice.Name, l_pdDevice.DeviceType));
        }

        [Fact]
        public void CommandSession_WithTheDeviceCode_GetsTheDeviceRepliesParsed()
        {
            Ui.Run(async () =>
            {
                // RunSession takes the one listed device, so the list must be filled first.
                await PoluxDevice.UpdateDevicesList();
                ResponseCollection l_rcResponses = await RunSession(CODE,
                    new PoluxCommand(PoluxCommands.GetSerialNumber), new PoluxCommand(PoluxCommands.GetFirmwareVersion),
                    new PoluxCommand(PoluxCommands.GetDate), new PoluxCommand(PoluxCommands.GetTime),
                    new PoluxCommand(PoluxCommands.GetMeasurement));

                Assert.True(l_rcResponses.Succeed);
                Assert.Equal("PX05-02-0077", l_rcResponses.GetStringContent(PoluxCommands.GetSerialNumber));
                Assert.Equal(FIRMWARE, l_rcResponses.GetStringContent(PoluxCommands.GetFirmwareVersion));
                // The date and time come from the POLUX_CLOCK setting. The time is accepted
                // anywhere in the ten minutes after its 10:30:00 rather than exactly.
                Assert.Equal(new DateTime(2024, 3, 15), l_rcResponses.GetDateContent(PoluxCommands.GetDate));
                Assert.InRange(l_rcResponses.GetTimeContent(PoluxCommands.GetTime).TimeOfDay, new TimeSpan(10, 30, 0), new TimeSpan(10, 40, 0));
                // The reply is parsed with FIRMWARE as its firmware version. The record's force
                // fields hold 100, so the first rough force reads back as 200.
                var l_pmMeasurement = new PoluxMeasurement(l_rcResponses.GetStringContent(PoluxCommands.GetMeasurement), FIRMWARE, null);
                Assert.Equal("PX000042", l_pmMeasurement.ID);
                Assert.Equal(new DateTime(2024, 3, 14, 16, 20, 5), l_pmMeasurement.MeasurementTime);
                Assert.Equal((21, 5, 120), (l_pmMeasurement.Temperature, l_pmMeasurement.Tilt, l_pmMeasurement.ScrewPower));
                // Firmware from 2018 on doubles the rough force.
                Assert.Equal(200, l_pmMeasurement.RoughForceValues[0]);
            });
        }

        /// <summary>
        /// BLUETOOTH set to none stands for no adapter and off for a disabled one. Each case
        /// expects its own InvalidOperationException message.
        /// </summary>
        [Theory]
        [InlineData("none", "No Bluetooth adapter present on this device")]
        [InlineData("off", "Bluetooth adapter is not enabled")]
        public async Task UpdateDevicesList_WithoutAWorkingAdapter_Fails(string p_strBluetooth, string p_strMessage)
        {
            Environment.SetEnvironmentVariable("BRALADEX_BLUETOOTH", p_strBluetooth);

            // The method group is passed as the Func<Task> that ThrowsAsync awaits.
            var l_exError = await Assert.ThrowsAsync<InvalidOperationException>(PoluxDevice.UpdateDevicesList);

            Assert.Equal(p_strMessage, l_exError.Message);
        }

        [Fact]
        public void OpenSerialPort_UnknownAddress_FailsAndLeavesThePortClosed()
        {
            Ui.Run(async () =>
            {
                // PoluxCode is static, so the value set here stays for any later test in the same
                // process.
                PoluxCommand.PoluxCode = CODE;
                // Addresses are compared case-sensitively, so the lower-case address is not the paired device's.
                var l_pcCommunicator = new PoluxCommunicator { Device = new PoluxDevice(ADDRESS.ToLowerInvariant(), "PX05-0042") };

                await Assert.ThrowsAsync<InvalidOperationException>(l_pcCommunicator.OpenSerialPort);
                Assert.False(l_pcCommunicator.IsPortOpened);

                // The failed open is not counted, so opening the right address really opens the port.
                l_pcCommunicator.Device = new PoluxDevice(ADDRESS, "PX05-0042");
                await l_pcCommunicator.OpenSerialPort();
                Assert.True(l_pcCommunicator.IsPortOpened);
                // The port is closed so it is not left open after the test.
                l_pcCommunicator.CloseSerialPort();
            });
        }

        [Fact]
        public async Task ReadStringAsync_ReturnsNullWhenNothingWaitsAndTheReplyInPiecesOf8Bytes()
        {
            // NewInstance gives a port of its own rather than the DependencyService's shared one.
            // The finally block closes it whatever the asserts do.
            IPlatformBluetoothSerialPort l_iPort = DependencyService.Get<IPlatformBluetoothSerialPort>(DependencyFetchTarget.NewInstance);
            await l_iPort.OpenSerialPortAsync(ADDRESS);
            try
            {
                // Nothing has been written yet, so there is no reply and the read gives null.
                Assert.Null(await l_iPort.ReadStringAsync(CancellationToken.None));

                // The frame is built by the communication tests' Frame helper. The reply checked
                // below starts with STX, 101 and the serial number, and ends with ETX.
                await l_iPort.WriteStringAsync(Polux.CommunicationTests.Frame("101123A56"));
                var l_sbReply = new StringBuilder();
                int l_nPieces = 0;
                // Reads until ETX arrives. A null read appends nothing to the text and adds
                // nothing to the piece count.
                while (!l_sbReply.ToString().EndsWith('\x03'))
                {
                    string l_strPiece = await l_iPort.ReadStringAsync(CancellationToken.None);
                    Assert.InRange(l_strPiece?.Length ?? 0, 0, 8);
                    l_nPieces += l_strPiece == null ? 0 : 1;
                    l_sbReply.Append(l_strPiece);
                }

                Assert.StartsWith("\x02" + "101PX05-02-0077", l_sbReply.ToString(), StringComparison.Ordinal);
                // (Length + 7) / 8 is Length / 8 rounded up, so every piece but the last must be a
                // full 8 characters. A 21-character reply, for example, must come as pieces of 8,
                // 8 and 5.
                Assert.Equal((l_sbReply.Length + 7) / 8, l_nPieces);
            }
            finally
            {
                l_iPort.CloseSerialPort();
            }
        }

        [Fact]
        public async Task OpenSerialPortAsync_AnotherAddressWhileOpen_TalksToThatDevice()
        {
            IPlatformBluetoothSerialPort l_iPort = DependencyService.Get<IPlatformBluetoothSerialPort>(DependencyFetchTarget.NewInstance);
            await l_iPort.OpenSerialPortAsync(ADDRESS);
            try
            {
                // The Polux V is unpaired and a Polux III, which ends its replies with CR LF, is paired instead.
                Environment.SetEnvironmentVariable("BRALADEX_POLUX_NAME", "POLUX_3A");
                Environment.SetEnvironmentVariable("BRALADEX_POLUX_ADDRESS", "00:06:66:C3:00:03");
                // The port is opened again while still open, and must now talk to the Polux III at
                // the new address.
                await l_iPort.OpenSerialPortAsync("00:06:66:C3:00:03");

                await l_iPort.WriteStringAsync(Polux.CommunicationTests.Frame("101123A56"));
                string l_strReply = "";
                // The loop stops at ETX or LF, so it ends whichever device answers. The assert
                // then shows the reply came from the Polux III.
                while (!l_strReply.EndsWith('\x03') && !l_strReply.EndsWith('\n'))
                {
                    l_strReply += await l_iPort.ReadStringAsync(CancellationToken.None);
                }

                Assert.EndsWith("\r\n", l_strReply, StringComparison.Ordinal);
            }
            finally
            {
                l_iPort.CloseSerialPort();
            }
        }

        /// <summary>Runs a command session with the listed device on the communication page, as the app does.</summary>
        static Task<ResponseCollection> RunSession(string p_strCode, params PoluxCommand[] p_arpcCommands)
        {
            // Loading the application into an activity lets the modal page be pushed on its main
            // page's navigation.
            var l_appApplication = new Xamarin.Forms.Application { MainPage = new ContentPage() };
            new TestActivity().Load(l_appApplication);
            // Single throws unless exactly one device is listed. Each command is sent under the
            // name of its PoluxCommands value.
            return PoluxCommunicator.ShowModalPoluxCommunicationPage(l_appApplication.MainPage.Navigation, "Polux", p_strCode,
                PoluxDevice.Items.Single(), p_arpcCommands.Select(c => new CommandToSend(c.Command.ToString(), c)).ToArray());
        }

        /// <summary>
        /// Its only member opens FormsAppCompatActivity's protected LoadApplication to the tests.
        /// </summary>
        sealed class TestActivity : FormsAppCompatActivity
        {
            public void Load(Xamarin.Forms.Application p_appApplication) => LoadApplication(p_appApplication);
        }
    }
}
