/*
 * Drives Polux sessions, live readings, charts, the sigma gauge and device naming through the
 * WELRINEX.Polux forms. Most device tests go through WithDevice, which registers ScriptedPort as
 * the Bluetooth serial port. Every frame the library writes is then recorded in Sent and answered
 * at once by the test's Answer function, which puts the reply on a channel that the library's
 * reads take from. Frame, Reply and DeviceAnswer build replies: a body between \x02 and \x03 with
 * a two-digit hex checksum, echoing the three-digit command code of the sent frame. WithDevice
 * resets the port's static state on each use, and the retry test restores the static MaxRetry it
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using WELRINEX.Polux;
using WELRINEX.Polux.Communication;
using WELRINEX.Polux.Forms;
using WELRINEX.Polux.Forms.Controls;
using WELRINEX.Polux.Measurement;
using Xamarin.Forms;
using Xunit;

namespace BralaDex.Tests.Polux
{
    /// <summary>Polux sessions, live readings and the measurement detail page, on the Android stand-in.</summary>
    public class CommunicationTests
    {
        /// <summary>A paired device whose replies the test writes: each frame the library sends is answered by Answer.</summary>
        public sealed class ScriptedPort : IPlatformBluetoothSerialPort
        {
            /// <summary>
            /// Static so that whichever ScriptedPort instance DependencyService creates reads the
            /// script the current test set through Reset.
            /// </summary>
            public static Func<string, string> Answer;
            /// <summary>
            /// Every written string in write order, used by tests to check exact frames and send
            /// counts.
            /// </summary>
            public static List<string> Sent = new List<string>();
            /// <summary>
            /// Null until the first Reset, so Reset has to run before the port is read or written.
            /// </summary>
            static Channel<string> s_chReplies;

            public static void Reset(Func<string, string> p_fAnswer)
            {
                Answer = p_fAnswer;
                Sent = new List<string>();
                // A new channel on each Reset drops replies left queued by an earlier test and
                // undoes a Fail.
                s_chReplies = Channel.CreateUnbounded<string>();
            }

            public Task<List<PoluxDevice>> GetPoluxDevicesListAsync() => Task.FromResult(new List<PoluxDevice>());
            public Task OpenSerialPortAsync(string p_strDeviceID) => Task.CompletedTask;
            /// <summary>
            /// Waits until a reply is queued or the token is cancelled, so a reply that is never
            /// written leaves the read pending.
            /// </summary>
            public async Task<string> ReadStringAsync(CancellationToken p_ctToken) => await s_chReplies.Reader.ReadAsync(p_ctToken);
            public void CloseSerialPort() { }

            /// <summary>Reads fail from now on, as on a link that broke.</summary>
            public static void Fail() => s_chReplies.Writer.TryComplete(new System.IO.IOException("Connection reset"));

            /// <summary>
            /// The reply is queued before the returned task completes, so the library's next read
            /// already finds it.
            /// </summary>
            public Task WriteStringAsync(string p_strValue)
            {
                // Guards the list against writes from more than one thread at once.
                lock (Sent) Sent.Add(p_strValue);
                string l_strReply = Answer(p_strValue);
                // A null answer queues nothing, which is how a test makes a read wait, or makes it
                // fail when combined with Fail.
                if (l_strReply != null) s_chReplies.Writer.TryWrite(l_strReply);
                return Task.CompletedTask;
            }
        }

        sealed class PoluxHost : Xamarin.Forms.Platform.Android.FormsAppCompatActivity
        {
            public static INavigation Start()
            {
                // Each call creates a new Application with an empty ContentPage, and the tests
                // push their modal pages on its navigation.
                new PoluxHost().LoadApplication(new Application { MainPage = new ContentPage() });
                return Application.Current.MainPage.Navigation;
            }
        }

        /// <summary>
        /// Its name gives DeviceTypes.PoluxV, as the last test shows for the same name.
        /// </summary>
        static readonly PoluxDevice s_pdDevice = new PoluxDevice("00:06:66:01:00:42", "PX05-0042");

        /// <summary>Last two hex digits of the ASCII sum.</summary>
        static string Checksum(string p_strText)
        {
            // Sums the character codes, prints the sum as uppercase hex of at least two digits and
            // keeps the last two: a sum of 0x1A3 gives "A3".
            string l_strSum = p_strText.Sum(X => X).ToString("X2");
            return l_strSum.Substring(l_strSum.Length - 2);
        }

        /// <summary>
        /// The checksum covers the body only, and the start and end characters wrap body plus
        /// checksum.
        /// </summary>
        internal static string Frame(string p_strBody) => "\x02" + p_strBody + Checksum(p_strBody) + "\x03";

        /// <summary>
        /// Characters 1 to 3 of a sent frame, after the \x02, are its command code, so each reply
        /// names the command it answers.
        /// </summary>
        static string Reply(string p_strSent, string p_strContent) => Frame(p_strSent.Substring(1, 3) + p_strContent);

        /// <summary>
        /// Throws on strings without three digits after the first character, so raw texts such as
        /// "$$$" have to be handled before it is called.
        /// </summary>
        static int CommandOf(string p_strSent) => int.Parse(p_strSent.Substring(1, 3));

        /// <summary>Runs the code with the scripted device as the Bluetooth port, then gives the port back.</summary>
        static void WithDevice(Func<string, string> p_fAnswer, Func<INavigation, Task> p_fTest)
        {
            Ui.Run(async () =>
            {
                // The type of the current registration, or null when there is none, so it can be
                // put back afterwards.
                Type l_tPrevious = DependencyService.Get<IPlatformBluetoothSerialPort>()?.GetType();
                ScriptedPort.Reset(p_fAnswer);
                DependencyService.Register<IPlatformBluetoothSerialPort, ScriptedPort>();
                try
                {
                    await p_fTest(PoluxHost.Start());
                }
                finally
                {
                    if (l_tPrevious != null)
                    {
                        // Register<TService, TImpl> needs the implementation as a type argument,
                        // but only a runtime Type is known here. The overload with two generic
                        // arguments is therefore found and closed by reflection. With no previous
                        // registration, ScriptedPort stays registered.
                        typeof(DependencyService).GetMethods().Single(X => X.Name == "Register" && X.GetGenericArguments().Length == 2)
                            .MakeGenericMethod(typeof(IPlatformBluetoothSerialPort), l_tPrevious).Invoke(null, null);
                    }
                }
            });
        }

        static string DeviceAnswer(string p_strSent)
        {
            // Commands not listed here get "FAILED", which the retry test shows is kept as
            // OperationFailed.
            switch (CommandOf(p_strSent))
            {
                case (int)PoluxCommands.GetSerialNumber: return Reply(p_strSent, "PX05-01-0042");
                case (int)PoluxCommands.GetFirmwareVersion: return Reply(p_strSent, "V_09.01.2019_09:30");
                case (int)PoluxCommands.GetForceFactor: return Reply(p_strSent, "700");
                case (int)PoluxCommands.ReadForce: return Reply(p_strSent, "102");
                case (int)PoluxCommands.ReadMoisture: return Reply(p_strSent, "045");
                case (int)PoluxCommands.ReadTemperature: return Reply(p_strSent, "021");
                case (int)PoluxCommands.StartMeasurement: return Reply(p_strSent, "OK");
                case (int)PoluxCommands.GetMeasurement:
                    // Characters 4 to 9 of the sent frame are the session code: only "ABC123"
                    // returns the measurement record, and any other code gets "WRONG CODE".
                    return Reply(p_strSent, p_strSent.Substring(4, 6) == "ABC123" ? MeasurementTests.Content(true) : "WRONG CODE");
                default: return Reply(p_strSent, "FAILED");
            }
        }

        /// <summary>
        /// Each command is named after its enum value and sent with the same false flag and no
        /// limits.
        /// </summary>
        static CommandToSend[] Commands(params PoluxCommands[] p_arpcCommands) =>
            p_arpcCommands.Select(X => new CommandToSend(X.ToString(), new PoluxCommand(X), false)).ToArray();

        /// <summary>
        /// The code is "-TEST-" and no scripted port is registered, yet the serial number comes
        /// back as PX05-01-SIMU, and the three responses keep the order of the commands.
        /// </summary>
        [Fact]
        public void SimulatedSessionSendsTheCommandsInOrderAndReturnsTheResponses()
        {
            Ui.Run(async () =>
            {
                INavigation l_inNavigation = PoluxHost.Start();

                ResponseCollection l_rcResponses = await PoluxCommunicator.ShowModalPoluxCommunicationPage(l_inNavigation, "Session", "-TEST-", s_pdDevice,
                    Commands(PoluxCommands.GetSerialNumber, PoluxCommands.GetFirmwareVersion, PoluxCommands.GetMeasurement));

                Assert.True(l_rcResponses.Succeed);
                Assert.Equal(new[] { PoluxCommands.GetSerialNumber, PoluxCommands.GetFirmwareVersion, PoluxCommands.GetMeasurement }, l_rcResponses.Select(X => X.Command));
                Assert.Equal("PX05-01-SIMU", l_rcResponses.GetStringContent(PoluxCommands.GetSerialNumber));
                Assert.True(new PoluxMeasurement(l_rcResponses.GetStringContent(PoluxCommands.GetMeasurement), l_rcResponses.GetStringContent(PoluxCommands.GetFirmwareVersion), null).IsValid);
                // The page removes itself once the session is done, which leaves the modal stack
                // empty.
                await Ui.Until(() => l_inNavigation.ModalStack.Count == 0);
            });
        }

        [Fact]
        public void DeviceSessionSendsFramedCommandsWithTheCodeAndParsesTheReplies()
        {
            WithDevice(DeviceAnswer, async p_inNavigation =>
            {
                ResponseCollection l_rcResponses = await PoluxCommunicator.ShowModalPoluxCommunicationPage(p_inNavigation, "Session", "ABC123", s_pdDevice,
                    Commands(PoluxCommands.GetSerialNumber, PoluxCommands.GetMeasurement));

                // Each command goes out as one framed string, in order, and only the measurement
                // frame carries the session code after its command code.
                Assert.Equal(new[] { Frame("101123A56"), Frame("002ABC123") }, ScriptedPort.Sent);
                Assert.True(l_rcResponses.Succeed);
                Assert.Equal("PX05-01-0042", l_rcResponses.GetStringContent(PoluxCommands.GetSerialNumber));
                // The factor 700 is passed by hand, as GetForceFactor was not among the session's
                // commands.
                Assert.Equal(200, new PoluxMeasurement(l_rcResponses.GetStringContent(PoluxCommands.GetMeasurement), null, 700).FinalForce);
            });
        }

        [Theory]
        [InlineData("700", "280")]
        [InlineData("350", "140")]
        public void LivePageShowsForceMoistureAndTemperature(string p_strForceFactor, string p_strForce)
        {
            // Only the force factor reply differs between cases and the raw force stays "102", so
            // halving the factor halves the shown force from 280 to 140.
            WithDevice(p_strSent => CommandOf(p_strSent) == (int)PoluxCommands.GetForceFactor ? Reply(p_strSent, p_strForceFactor) : DeviceAnswer(p_strSent), async p_inNavigation =>
            {
                var l_pgePage = new pgePoluxCommunication("Live", "ABC123", s_pdDevice) { ShowRealTime = true, LoopInterval = 50 };
                l_pgePage.AddCommand("Force", PoluxCommands.ReadForce);
                l_pgePage.AddCommand("Moisture", PoluxCommands.ReadMoisture);
                l_pgePage.AddCommand("Temperature", PoluxCommands.ReadTemperature);

                await p_inNavigation.PushModalAsync(l_pgePage);
                // Reads the three value labels by name, in the order force, moisture, temperature.
                string[] Values() => new[] { "Force", "Moisture", "Temperature" }.Select(X => l_pgePage.FindByName<Label>($"m_lblRealTime{X}Value").Text).ToArray();
                // The moisture reply "045" and temperature reply "021" are shown as 45 and 21,
                // without leading zeros.
                await Ui.Until(() => Values().SequenceEqual(new[] { p_strForce, "45", "21" }));
                Assert.Equal(1, l_pgePage.FindByName<Grid>("m_grdRealTime").Opacity, 6);
                int l_nSent = ScriptedPort.Sent.Count;
                // More than three further frames after the first values show that the page keeps
                // polling, with LoopInterval 50.
                await Ui.Until(() => ScriptedPort.Sent.Count > l_nSent + 3);
                l_pgePage.FindByName<Button>("m_cmdCancel").SendClicked();

                await Ui.Until(() => p_inNavigation.ModalStack.Count == 0);
                // Before any reading, the page asks first for the firmware version and then for
                // the force factor.
                Assert.Equal(new[] { PoluxCommands.GetFirmwareVersion, PoluxCommands.GetForceFactor }, ScriptedPort.Sent.Take(2).Select(X => (PoluxCommands)CommandOf(X)));
            });
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void DetailPageDrawsTheChartOfEachMeasurementWithoutTheHiddenCurves(int p_nCount)
        {
            Ui.Run(async () =>
            {
                INavigation l_inNavigation = PoluxHost.Start();
                // With one measurement the second argument is null, and the page shows a single
                // chart.
                PoluxMeasurement[] l_arpm = { new PoluxMeasurement(150, 30, 1), p_nCount == 2 ? new PoluxMeasurement(90, 40, 2) : null };

                // PinsPower is passed as the chart type, yet every chart must hide pins power
                // while showing force, moisture and screw power.
                await pgeMeasurementDetail.ShowModalDetailPageAsync(l_inNavigation, l_arpm[0], l_arpm[1], ChartTypes.PinsPower);

                Page l_pgeDetail = l_inNavigation.ModalStack.Single();
                PoluxChart[] l_arpcCharts = l_pgeDetail.FindByName<Grid>("m_grdCharts").Children.OfType<PoluxChart>().ToArray();
                // Charts follow the order of the measurements, and a null second measurement adds
                // no chart.
                Assert.Equal(l_arpm.Take(p_nCount), l_arpcCharts.Select(X => X.Measurement));
                foreach (PoluxChart l_pcChart in l_arpcCharts)
                {
                    Assert.False(l_pcChart.IsPinsPowerShown);
                    Assert.False(l_pcChart.FindByName<StackLayout>("m_slPinsPower").IsVisible);
                    Assert.True(l_pcChart.IsForceShown && l_pcChart.IsMoistureShown && l_pcChart.IsScrewPowerShown);
                    Assert.True(ForceCurveDrawn(l_pcChart));
                }
            });
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ChartMadeWithItsMeasurementDrawsIt(bool p_bNoPinsPowerRead)
        {
            Ui.Run(async () =>
            {
                // A device record whose pins power values are unreadable gives no pins power samples.
                string l_strContent = MeasurementTests.Content(true);
                // Builds either a device record whose last 150 characters are made unreadable, or
                // a measurement from a force and a moisture; both must still draw the force curve.
                var l_pmMeasurement = p_bNoPinsPowerRead ? new PoluxMeasurement(l_strContent.Substring(0, l_strContent.Length - 150) + new string('?', 150), null, null) : new PoluxMeasurement(150, 30);
                var l_pcChart = new PoluxChart(l_pmMeasurement) { HeightRequest = 300 };
                var l_pgePage = new ContentPage { Content = l_pcChart };

                await PoluxHost.Start().PushModalAsync(l_pgePage);

                Assert.True(ForceCurveDrawn(l_pcChart));
            });
        }

        [Fact]
        public void GaugeMarksAValueAtGreenSigmaAtTheGreenBandsEdgeAndNoneWithoutValue()
        {
            Ui.Run(() =>
            {
                var l_csgGauge = new ctrlSigmaGauge { OrangeSigma = 15, LightGreenSigma = 30, GreenSigma = 50, Value = 50 };

                // With Value equal to GreenSigma, the marker, which is the gauge's last child,
                // sits at X 0.75 in its layout bounds.
                Assert.Equal(0.75, AbsoluteLayout.GetLayoutBounds(l_csgGauge.Children.Last()).X, 6);
                // A gauge without a Value hides its marker.
                Assert.False(new ctrlSigmaGauge().Children.Last().IsVisible);
            });
        }

        /// <summary>Redraws the chart and looks for the force curve's colour on its surface.</summary>
        static bool ForceCurveDrawn(PoluxChart p_pcChart)
        {
            bool l_bDrawn = false;
            var l_scvCanvas = p_pcChart.FindByName<SKCanvasView>("m_scvChart");
            // Looks for one exact opaque colour on a snapshot of the surface being painted.
            EventHandler<SKPaintSurfaceEventArgs> l_ehCheck = (p_objSender, p_eArgs) =>
            {
                using (SKImage l_siImage = p_eArgs.Surface.Snapshot())
                using (SKBitmap l_sbBitmap = SKBitmap.FromImage(l_siImage))
                {
                    l_bDrawn = l_sbBitmap.Pixels.Any(X => X.Red == 0x4C && X.Green == 0x8C && X.Blue == 0x00 && X.Alpha == 0xFF);
                }
            };
            l_scvCanvas.PaintSurface += l_ehCheck;
            l_scvCanvas.InvalidateSurface();
            // The handler is removed right after InvalidateSurface, so only a paint raised during
            // that call is checked; otherwise the result stays false.
            l_scvCanvas.PaintSurface -= l_ehCheck;
            return l_bDrawn;
        }

        /// <summary>
        /// Traces: "FAILED" with MaxRetry 3 is sent 4 times and keeps OperationFailed. A corrupted
        /// first reply with MaxRetry 3 is resent once, and the second try succeeds. A reply that is
        /// always corrupted, with MaxRetry 1, is still sent 4 times. "WRONG CODE" with MaxRetry 1
        /// is sent twice and keeps WrongCode.
        /// </summary>
        [Theory]
        [InlineData("FAILED", 3, ResponseErrors.OperationFailed, 4)]
        [InlineData("MSG CORRUPTED ONCE", 3, ResponseErrors.None, 2)]
        [InlineData("MSG CORRUPTED", 1, ResponseErrors.MessageCorrupted, 4)]
        [InlineData("WRONG CODE", 1, ResponseErrors.WrongCode, 2)]
        public void ErrorRepliesAreResentOrRetriedThenKept(string p_strReply, int p_nMaxRetry, ResponseErrors p_reError, int p_nSent)
        {
            int l_nDefaultRetry = pgePoluxCommunication.MaxRetry;
            // MaxRetry is static and shared by every page, so the finally block puts the default
            // back even when an assertion fails.
            pgePoluxCommunication.MaxRetry = p_nMaxRetry;
            try
            {
                WithDevice(p_strSent =>
                {
                    if (p_strReply == "MSG CORRUPTED ONCE")
                        return ScriptedPort.Sent.Count == 1 ? Frame("MSG CORRUPTED") : DeviceAnswer(p_strSent);
                    // "MSG CORRUPTED" is framed alone, without the echoed command code.
                    return p_strReply == "MSG CORRUPTED" ? Frame(p_strReply) : Reply(p_strSent, p_strReply);
                }, async p_inNavigation =>
                {
                    ResponseCollection l_rcResponses = await PoluxCommunicator.ShowModalPoluxCommunicationPage(p_inNavigation, "Session", "ABC123", s_pdDevice,
                        Commands(PoluxCommands.StartMeasurement));

                    Assert.Equal(p_reError, l_rcResponses.Single().Error);
                    Assert.Equal(p_reError == ResponseErrors.None, l_rcResponses.Succeed);
                    Assert.Equal(p_nSent, ScriptedPort.Sent.Count);
                    // Every resend repeats the same frame, code included.
                    Assert.All(ScriptedPort.Sent, X => Assert.Equal(Frame("001ABC123"), X));
                });
            }
            finally
            {
                pgePoluxCommunication.MaxRetry = l_nDefaultRetry;
            }
        }

        /// <summary>
        /// Each of these replies ends in PoluxNeedsReset. The session then waits with its warning
        /// shown until Cancel, and the second command is never sent.
        /// </summary>
        [Theory]
        [InlineData(PoluxCommands.GetSerialNumber, "XX05-01-0042")]
        [InlineData(PoluxCommands.GetCode, "??????")]
        [InlineData(PoluxCommands.GetTotalMeasurementCount, "12A")]
        [InlineData(PoluxCommands.GetSerialNumber, "02 001 000123 1 01")]
        public void NeedsResetReplyStopsTheSessionUntilCancelled(PoluxCommands p_pcCommand, string p_strReply)
        {
            // A reply that begins "02 " is taken as is, as a Polux IV code reply cut short.
            WithDevice(p_strSent => p_strReply.StartsWith("02 ") ? Frame(p_strReply) : Reply(p_strSent, p_strReply), async p_inNavigation =>
            {
                Task<ResponseCollection> l_tSession = PoluxCommunicator.ShowModalPoluxCommunicationPage(p_inNavigation, "Session", "ABC123", s_pdDevice,
                    Commands(p_pcCommand, PoluxCommands.GetSerialNumber));
                // The page is already on the modal stack while the session task is still pending,
                // so it can be found and driven from here.
                Page l_pgePage = p_inNavigation.ModalStack.Single();

                await Ui.Until(() => l_pgePage.FindByName<StackLayout>("m_slWarning").Opacity == 1);
                // Leaves the session time to move on; it must still be pending afterwards.
                await Task.Delay(300);
                Assert.False(l_tSession.IsCompleted);
                // Back does not leave the session without its page.
                l_pgePage.SendBackButtonPressed();
                await Task.Delay(100);
                Assert.Same(l_pgePage, p_inNavigation.ModalStack.Single());
                l_pgePage.FindByName<Button>("m_cmdCancel").SendClicked();
                ResponseCollection l_rcResponses = await l_tSession;

                Assert.Equal(ResponseErrors.PoluxNeedsReset, l_rcResponses.Single().Error);
                // Only the first command went out; the serial number command after it was never
                // sent.
                Assert.Single(ScriptedPort.Sent);
            });
        }

        [Fact]
        public void ReplyWithAWrongChecksumIsRetriedThenKeptAsFailed()
        {
            // The checksum of 101PX05-01-0042 is 20.
            WithDevice(p_strSent => "\x02" + "101PX05-01-0042" + "21" + "\x03", async p_inNavigation =>
            {
                // Every reply, including those to the resends, has the same wrong checksum, so the
                // command is sent MaxRetry + 1 times and then kept as failed.
                ResponseCollection l_rcResponses = await PoluxCommunicator.ShowModalPoluxCommunicationPage(p_inNavigation, "Session", "ABC123", s_pdDevice,
                    Commands(PoluxCommands.GetSerialNumber));

                Assert.False(l_rcResponses.Succeed);
                Assert.Equal(pgePoluxCommunication.MaxRetry + 1, ScriptedPort.Sent.Count);
            });
        }

        [Fact]
        public void IgnoredNeedsResetReplyLetsTheSessionGoOn()
        {
            WithDevice(p_strSent => CommandOf(p_strSent) == (int)PoluxCommands.GetCode ? Reply(p_strSent, "??????") : DeviceAnswer(p_strSent), async p_inNavigation =>
            {
                // The page is built directly so that IgnorePoluxNeedsReset can be set; when the
                // session ends, the page completes this source with the responses.
                var l_tcsSession = new TaskCompletionSource<ResponseCollection>();
                var l_pgePage = new pgePoluxCommunication("Session", "ABC123", s_pdDevice, l_tcsSession) { IgnorePoluxNeedsReset = true };
                l_pgePage.AddCommand("Code", PoluxCommands.GetCode);
                l_pgePage.AddCommand("Serial number", PoluxCommands.GetSerialNumber);

                await p_inNavigation.PushModalAsync(l_pgePage);
                await Ui.Until(() => l_tcsSession.Task.IsCompleted);

                // The GetCode reply still records PoluxNeedsReset, but the session goes on and the
                // serial number succeeds.
                Assert.Equal(new[] { ResponseErrors.PoluxNeedsReset, ResponseErrors.None }, l_tcsSession.Task.Result.Select(X => X.Error));
            });
        }

        [Theory]
        [InlineData(PoluxCommands.GetAutoSwitchOffTime, "9999", ResponseErrors.WrongResult)]
        [InlineData(PoluxCommands.FactoryReset, "OK", ResponseErrors.None)]
        public void OnlyNumberRepliesAreCheckedAgainstTheLimits(PoluxCommands p_pcCommand, string p_strReply, ResponseErrors p_reError)
        {
            WithDevice(p_strSent => Reply(p_strSent, p_strReply), async p_inNavigation =>
            {
                // The last two arguments give the limits 0 and 600: "9999" is a number outside
                // them and gives WrongResult, while "OK" is not a number and is not checked.
                Task<ResponseCollection> l_tSession = PoluxCommunicator.ShowModalPoluxCommunicationPage(p_inNavigation, "Session", "ABC123", s_pdDevice,
                    new CommandToSend("Limits", new PoluxCommand(p_pcCommand), false, 0, 600));

                await Ui.Until(() => l_tSession.IsCompleted);
                Assert.Equal(p_reError, l_tSession.Result.Single().Error);
            });
        }

        [Fact]
        public void FailedReadEndsTheSession()
        {
            // Fail completes the reply channel with an error and the answer queues nothing, so the
            // first read fails.
            WithDevice(p_strSent => { ScriptedPort.Fail(); return null; }, async p_inNavigation =>
            {
                Task<ResponseCollection> l_tSession = PoluxCommunicator.ShowModalPoluxCommunicationPage(p_inNavigation, "Session", "ABC123", s_pdDevice,
                    Commands(PoluxCommands.GetSerialNumber));

                await Ui.Until(() => l_tSession.IsCompleted);
                // A session whose read fails returns no responses at all, rather than one response
                // with an error.
                Assert.Empty(l_tSession.Result);
            });
        }

        [Fact]
        public void NestedOpeningsKeepThePortOpenUntilTheLastClosing()
        {
            WithDevice(DeviceAnswer, async p_inNavigation =>
            {
                var l_pcCommunicator = new PoluxCommunicator { Device = s_pdDevice };

                // Two openings need two closings: the port stays open after the first close.
                await l_pcCommunicator.OpenSerialPort();
                await l_pcCommunicator.OpenSerialPort();
                l_pcCommunicator.CloseSerialPort();
                Assert.True(l_pcCommunicator.IsPortOpened);
                l_pcCommunicator.CloseSerialPort();
                Assert.False(l_pcCommunicator.IsPortOpened);
            });
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void BluetoothNameIsSetBeforeListeningThenTheSessionGoesOn(bool p_bThenSerialNumber)
        {
            WithDevice(p_strSent =>
            {
                // Raw texts are matched before DeviceAnswer is called, since CommandOf cannot
                // parse them.
                switch (p_strSent)
                {
                    case "$$$": return "CMD\r\n";
                    case "SN,PX05-Pole tester\r\n": return "AOK\r\n";
                    case "---\r\n": return "END\r\n";
                    default: return DeviceAnswer(p_strSent);
                }
            }, async p_inNavigation =>
            {
                CommandToSend[] l_arctsCommands = { new CommandToSend("Bluetooth name", new PoluxCommand(PoluxCommands.SetBluetoothName, "PX05-Pole tester"), false),
                    new CommandToSend("Serial number", new PoluxCommand(PoluxCommands.GetSerialNumber), false) };
                ResponseCollection l_rcResponses = await PoluxCommunicator.ShowModalPoluxCommunicationPage(p_inNavigation, "Rename", "ABC123", s_pdDevice,
                    l_arctsCommands.Take(p_bThenSerialNumber ? 2 : 1).ToArray());

                // Renaming first sends "$$$", then the SN line with the new name, then "---".
                Assert.Equal(new[] { "$$$", "SN,PX05-Pole tester\r\n", "---\r\n" }, ScriptedPort.Sent.Take(3));
                // The rename adds no response of its own; only a following serial number command
                // shows up.
                Assert.Equal(p_bThenSerialNumber ? new[] { "PX05-01-0042" } : new string[0], l_rcResponses.Select(X => X.Content));
            });
        }

        [Theory]
        [InlineData("PX05-0042", DeviceTypes.PoluxV, "Polux V")]
        [InlineData("POLUX_2A", DeviceTypes.PoluxII, "Polux II")]
        [InlineData("POLUX_9", DeviceTypes.PoluxIV, "Polux IV")]
        [InlineData("CB05-0001", DeviceTypes.CalibrationBench, "Calibration bench")]
        [InlineData("Headset", DeviceTypes.Undefined, "Unknown device")]
        public void DeviceTypeAndDescriptionComeFromTheBluetoothName(string p_strName, DeviceTypes p_dtType, string p_strDescription)
        {
            var l_pdDevice = new PoluxDevice("00:06:66:01:00:01", p_strName);

            // The type comes from the Bluetooth name alone. IsPoluxDevice is true for each
            // recognised type, the calibration bench included, and false for the unknown name.
            Assert.Equal(p_dtType, l_pdDevice.DeviceType);
            Assert.Equal(p_strDescription, l_pdDevice.Description);
            Assert.Equal(p_dtType != DeviceTypes.Undefined, PoluxDevice.IsPoluxDevice(p_strName));
        }
    }
}
