/*
 * Runs a queued list of device commands on a modal page and shows progress, retries, warnings and,
 * if asked, live readings. OnAppearing opens the serial port. The PortOpened handler starts
 * listening, ListenStarted sends the entry at m_nCurrentCommand, and each response handled in
 * ResponseReceived moves on through DoNextAction. At the end of the list, or on Cancel, listening
 * stops, ListenEnded closes the port and PortClosed calls Terminate. Terminate pops the page,
 * raises PageClosed and completes the optional TaskCompletionSource. Warnings use a one-second
 * timer that runs a stored continuation at zero, or a stored cancel action once the volatile
 * cancel flag is set.
 */
using WELRINEX.Polux.Communication;
using WELRINEX.Polux.Forms.Converters;
using WELRINEX.Polux.Localization;
using WELRINEX.Polux.Measurement;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace WELRINEX.Polux.Forms
{
    public partial class pgePoluxCommunication : ContentPage
    {
        #region Variables

        /// <summary>
        /// Static, so a change through MaxRetry applies to every page. A failing response is resent
        /// at most this many times in a row for one entry; with 3, the fourth failure is accepted
        /// and the session moves on.
        /// </summary>
        private static int m_nMaxRetry = 3;
        private PoluxCommunicator m_pcCommunicator;
        /// <summary>
        /// When ShowRealTime is set, OnAppearing puts a firmware-version entry and a force-factor
        /// entry in front of the caller's entries.
        /// </summary>
        private List<CommandToSend> m_arcCommandsToSend = new List<CommandToSend>();  // All commands to execute.
        /// <summary>
        /// Filled only outside real-time mode, with one response per entry that got a reply;
        /// entries skipped by SendCommand add nothing.
        /// </summary>
        private ResponseCollection m_arrResponses = new ResponseCollection();
        /// <summary>
        /// Continuation and cancel action of the warning in progress; DisplayCountdown runs one of
        /// them when the countdown reaches zero or Cancel has been pressed.
        /// </summary>
        private Func<Task> m_aCountdownTerminated = null;
        private Action m_aCountdownCanceled = null;
        private int m_nCountdownSeconds = 0;
        /// <summary>
        /// Retries already made for the current entry; reset to 0 whenever a response is accepted.
        /// </summary>
        private int m_nCurrentRetry = 0;
        /// <summary>
        /// Milliseconds to wait before the list runs again from m_nFirstLoopCommandIndex; 0 or less
        /// runs the list once.
        /// </summary>
        private int m_nLoopInterval = 0;
        private bool m_bShowRealTime = false;
        private EventHandler m_ehPortClosed;
        /// <summary>
        /// Where each loop restarts: 0, or 2 after OnAppearing inserted the two set-up entries, so
        /// those are sent only on the first pass.
        /// </summary>
        private int m_nFirstLoopCommandIndex = 0;
        /// <summary>
        /// Stays true when no device is given to the constructor.
        /// </summary>
        private bool m_bIsPoluxV = true;
        /// <summary>
        /// Multiplies raw force readings; stays 1 until a firmware-version or force-factor reply
        /// sets it in real-time mode.
        /// </summary>
        private double m_dForceFactor = 1;
        /// <summary>
        /// Set only from a firmware-version reply outside real-time mode; SendCommand uses it to
        /// answer force-factor entries locally for firmware below a version constant.
        /// </summary>
        private DateTime? m_dtFirmwareVersion = null;
        private TaskCompletionSource<ResponseCollection> m_tcsTerminated;
        private volatile bool m_bCancelClicked = false; // Volatile to ensure it's not cached.
        /// <summary>
        /// Index into m_arcCommandsToSend of the entry being sent or awaited; changed by
        /// DoNextAction, LoopCommands and SetBluetoothName and read from the event handlers.
        /// </summary>
        private volatile int m_nCurrentCommand;

        #endregion

        #region Properties

        public static int MaxRetry { get => m_nMaxRetry; set => m_nMaxRetry = value; }

        public static string CultureName
        {
            get => LocalStrings.CultureName;
            set => LocalStrings.CultureName = value;
        }

        public string PoluxCode
        {
            get => PoluxCommand.PoluxCode;
            set => PoluxCommand.PoluxCode = value;
        }

        public int LoopInterval { get => m_nLoopInterval; set => m_nLoopInterval = value; }

        public bool ShowRealTime { get => m_bShowRealTime; set => m_bShowRealTime = value; }
        public bool IsCanceled => m_bCancelClicked;
        /// <summary>
        /// True only when every entry produced a response and the collection reports success. For
        /// example, 5 entries with one skipped give 4 responses, so the result is false. No
        /// response is collected in real-time mode, so a non-empty real-time session reports false.
        /// </summary>
        public bool SessionSucceed
        {
            get
            {
                if (m_arrResponses.Count != m_arcCommandsToSend.Count)
                {
                    return false;
                }

                if (m_arrResponses.Succeed == false)
                {
                    return false;
                }

                return true;
            }
        }
        public ResponseCollection Responses => m_arrResponses;
        public bool IsPoluxV => m_bIsPoluxV;
        public bool IgnorePoluxNeedsReset { get; set; }

        #endregion

        #region Events
        public event EventHandler<bool> PageClosed;

        #endregion

        #region Constructor

        /// <summary>
        /// Culture handler is called once by hand, so the labels get their texts before any culture
        /// change happens; it is subscribed while the page is shown. The completion source is
        /// optional; when given, it receives the response collection once the page has been popped.
        /// </summary>
        public pgePoluxCommunication(string p_strTitle, string p_strPoluxCode, PoluxDevice p_pdDevice, TaskCompletionSource<ResponseCollection> p_tcsTerminated = null)
        {
            InitializeComponent();

            Localization_CultureChanged(this, EventArgs.Empty);

            Title = p_strTitle;
            PoluxCode = p_strPoluxCode;

            if (p_pdDevice != null)
                m_bIsPoluxV = p_pdDevice.DeviceType >= DeviceTypes.PoluxV;

            SetCurrentTaskIcon("None");
            m_svgWarning.Source = GetImageSourceByConverter("Warning");

            m_pcCommunicator = new PoluxCommunicator() { Device = p_pdDevice };
            // Kept in a field so SetBluetoothName can remove and re-add the same delegate
            // instance.
            m_ehPortClosed = new EventHandler(m_pcCommunicator_PortClosed);
            m_pcCommunicator.PortOpened += m_pcCommunicator_PortOpened;
            m_pcCommunicator.ListenStarted += m_pcCommunicator_ListenStarted;
            m_pcCommunicator.ReceiveProgress += m_pcCommunicator_ReceiveProgress;
            m_pcCommunicator.ResponseReceived += m_pcCommunicator_ResponseReceived;
            m_pcCommunicator.ListenEnded += m_pcCommunicator_ListenEnded;
            m_pcCommunicator.PortClosed += m_ehPortClosed;

            m_tcsTerminated = p_tcsTerminated;
        }

        #endregion
        #region Public methods

        public static bool GetIsPoluxCodeSimulation(string p_strPoluxCode)
        {
            return PoluxCommand.GetIsPoluxCodeSimulation(p_strPoluxCode);
        }

        /// <summary>
        /// Maps a result to a display colour; LightGreen and Green share the same green, and any
        /// other value gives Transparent.
        /// </summary>
        public static Color GetMaintenanceColor(PoluxResults p_prResult)
        {
            switch (p_prResult)
            {
                case PoluxResults.Black:
                    return Color.Black;
                case PoluxResults.Red:
                    return Color.Red;
                case PoluxResults.Orange:
                    return Color.FromHex("FF8000");
                case PoluxResults.LightGreen:
                case PoluxResults.Green:
                    return Color.FromHex("00B050");
                default:
                    return Color.Transparent;
            }
        }

        /// <summary>
        /// Entries run in the order they are added. In the overloads below, a true previous-succeed
        /// flag makes SendCommand skip that entry once the collection reports a failure; value and
        /// min/max arguments are passed on to the command and the entry.
        /// </summary>
        public void AddCommand(CommandToSend p_ctsCommand)
        {
            m_arcCommandsToSend.Add(p_ctsCommand);
        }
        public void AddCommand(string p_strCaption, PoluxCommands p_pcCommand)
        {
            AddCommand(p_strCaption, p_pcCommand, false);
        }
        public void AddCommand(string p_strCaption, PoluxCommands p_pcCommand, string p_strValue)
        {
            AddCommand(p_strCaption, p_pcCommand, p_strValue, false);
        }
        public void AddCommand(string p_strCaption, PoluxCommands p_pcCommand, int p_nValue)
        {
            AddCommand(p_strCaption, p_pcCommand, p_nValue, false);
        }
        public void AddCommand(string p_strCaption, PoluxCommands p_pcCommand, DateTime p_dtValue)
        {
            AddCommand(p_strCaption, p_pcCommand, p_dtValue, false);
        }
        public void AddCommand(string p_strCaption, PoluxCommands p_pcCommand, bool p_bPreviousSucceed)
        {
            m_arcCommandsToSend.Add(new CommandToSend(p_strCaption, new PoluxCommand(p_pcCommand), p_bPreviousSucceed));
        }
        public void AddCommand(string p_strCaption, PoluxCommands p_pcCommand, bool p_bPreviousSucceed, int p_nResultMinValue)
        {
            m_arcCommandsToSend.Add(new CommandToSend(p_strCaption, new PoluxCommand(p_pcCommand), p_bPreviousSucceed, p_nResultMinValue));
        }
        public void AddCommand(string p_strCaption, PoluxCommands p_pcCommand, bool p_bPreviousSucceed, int p_nResultMinValue, string p_strWrongResultMessage)
        {
            m_arcCommandsToSend.Add(new CommandToSend(p_strCaption, new PoluxCommand(p_pcCommand), p_bPreviousSucceed, p_nResultMinValue, p_strWrongResultMessage));
        }
        public void AddCommand(string p_strCaption, PoluxCommands p_pcCommand, bool p_bPreviousSucceed, int p_nResultMinValue, int p_nResultMaxValue)
        {
            m_arcCommandsToSend.Add(new CommandToSend(p_strCaption, new PoluxCommand(p_pcCommand), p_bPreviousSucceed, p_nResultMinValue, p_nResultMaxValue));
        }
        public void AddCommand(string p_strCaption, PoluxCommands p_pcCommand, bool p_bPreviousSucceed, int p_nResultMinValue, int p_nResultMaxValue, string p_strWrongResultMessage)
        {
            m_arcCommandsToSend.Add(new CommandToSend(p_strCaption, new PoluxCommand(p_pcCommand), p_bPreviousSucceed, p_nResultMinValue, p_nResultMaxValue, p_strWrongResultMessage));
        }
        public void AddCommand(string p_strCaption, PoluxCommands p_pcCommand, string p_strValue, bool p_bPreviousSucceed)
        {
            m_arcCommandsToSend.Add(new CommandToSend(p_strCaption, new PoluxCommand(p_pcCommand, p_strValue), p_bPreviousSucceed));
        }
        public void AddCommand(string p_strCaption, PoluxCommands p_pcCommand, int p_nValue, bool p_bPreviousSucceed)
        {
            m_arcCommandsToSend.Add(new CommandToSend(p_strCaption, new PoluxCommand(p_pcCommand, p_nValue), p_bPreviousSucceed));
        }
        public void AddCommand(string p_strCaption, PoluxCommands p_pcCommand, DateTime p_dtValue, bool p_bPreviousSucceed)
        {
            m_arcCommandsToSend.Add(new CommandToSend(p_strCaption, new PoluxCommand(p_pcCommand, p_dtValue), p_bPreviousSucceed));
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Builds an image by calling the SVG converter directly, with the current UI culture,
        /// outside any binding.
        /// </summary>
        private static ImageSource GetImageSourceByConverter(string p_strImageName, object p_oParameter = null)
        {
            var svgConverter = new SVGResourceNameToImageSourceConverter();
            return (ImageSource)svgConverter.Convert(p_strImageName, typeof(ImageSource), p_oParameter, System.Threading.Thread.CurrentThread.CurrentUICulture);
        }
        private async Task SendCurrentCommand()
        {
            await SendCommand(m_nCurrentCommand);
        }
        /// <summary>
        /// Sends one entry or stands in for it. After Cancel nothing is sent, so no response
        /// arrives and the chain of steps stops here.
        /// </summary>
        private async Task SendCommand(int p_nIndex)
        {
            if (m_bCancelClicked)
                return;

            // An entry that needs earlier success is skipped without a response when the
            // collection already reports failure. The next entry is tried at once, so several
            // skips in a row recurse through DoNextAction.
            if (m_arrResponses.Succeed == false && m_arcCommandsToSend[p_nIndex].MustPreviousSucceed)
            {
                await DoNextAction();
                return;
            }

            m_lblStatus.Text = string.Format(LocalStrings.GetString("pgePoluxCommunication.CommandProgress"), p_nIndex + 1, m_arcCommandsToSend.Count);
            m_lblCurrentTask.Text = m_arcCommandsToSend[p_nIndex].Caption;
            SetCurrentTaskIcon("ReceiveData");

            // Firmware older than the V_09_01_2019_09_30 constant is not asked for its force
            // factor. A reply is built here and fed straight to the response handler, which moves
            // on as if the device had answered. Firmware at or after V_16_01_2018_10_15 gets 700;
            // older firmware gets 350.
            if (m_dtFirmwareVersion != null && m_arcCommandsToSend[p_nIndex].Command.Command == PoluxCommands.GetForceFactor && m_dtFirmwareVersion < PoluxMeasurement.V_09_01_2019_09_30)
            {
                string l_strForceFactor = "350";
                if (m_dtFirmwareVersion >= PoluxMeasurement.V_16_01_2018_10_15)
                    l_strForceFactor = "700";
                Response l_rResponse = new Response(PoluxCommands.GetForceFactor, l_strForceFactor);
                m_pcCommunicator_ResponseReceived(m_pcCommunicator, new ResponseReceivedEventHandlerArgs(l_rResponse));
                return;
            }

            await m_pcCommunicator.SendCommand(m_arcCommandsToSend[p_nIndex].Command, false);
        }
        /// <summary>
        /// Timer callback for warnings, also called once directly. With 3 seconds, the direct call
        /// shows 3 and leaves 2, and the ticks at 1 s and 2 s show 2 and 1. The tick at 3 s finds
        /// 0, runs the continuation and returns false, which stops the timer. After Cancel it runs
        /// the cancel action instead and also stops.
        /// </summary>
        private bool DisplayCountdown()
        {
            bool bContinue = false;

            if (m_bCancelClicked == false)
            {
                if (m_nCountdownSeconds > 0)
                {
                    m_lblWarningProgress.Text = string.Format(LocalStrings.GetString("pgePoluxCommunication.NextTry"), m_nCountdownSeconds);
                    m_nCountdownSeconds--;
                    bContinue = true;
                }
                else
                {
                    // The continuation is started but not awaited; the callback returns false
                    // right after.
                    m_aCountdownTerminated?.Invoke();
                }
            }
            else
            {
                m_aCountdownCanceled?.Invoke();
            }

            return bContinue;
        }
        private void StartWarning(string p_strTitle, Func<Task> p_fFinished, Action p_aCanceled, int p_nSeconds)
        {
            StartWarning(p_strTitle, string.Empty, p_fFinished, p_aCanceled, p_nSeconds, true);
        }
        private void StartWarning(string p_strTitle, string p_strDescription, Func<Task> p_fFinished, Action p_aCanceled, int p_nSeconds)
        {
            StartWarning(p_strTitle, p_strDescription, p_fFinished, p_aCanceled, p_nSeconds, true);
        }
        /// <summary>
        /// Shows the warning panel and stores both callbacks. Without a countdown no timer starts,
        /// so the continuation never runs and the panel stays until Cancel runs its own handler.
        /// </summary>
        private void StartWarning(string p_strTitle, string p_strDescription, Func<Task> p_fFinished, Action p_aCanceled, int p_nSeconds, bool p_bShowCountdown)
        {
            m_lblWarningTitle.Text = p_strTitle;
            m_lblWarningDescription.Text = p_strDescription;

            m_slWarning.Opacity = 1;
            m_cmdCancel.IsEnabled = true;

            m_aCountdownTerminated = p_fFinished;
            m_aCountdownCanceled = p_aCanceled;

            m_nCountdownSeconds = p_nSeconds;
            if (p_bShowCountdown)
            {
                m_lblWarningProgress.Opacity = 1;
                // Called once before the timer starts so the first number shows at once rather
                // than after a second.
                DisplayCountdown();
                Device.StartTimer(new TimeSpan(0, 0, 1), () =>
                {
                    return DisplayCountdown();
                });
            }
            else
            {
                m_lblWarningProgress.Opacity = 0;
            }
        }
        /// <summary>
        /// Hides any warning and disables Cancel while the port opens; the PortOpened handler
        /// enables Cancel again. On failure a 3-second countdown calls this method again, and
        /// Cancel during the countdown ends the page through Terminate.
        /// </summary>
        private async Task OpenSerialPort()
        {
            m_slWarning.Opacity = 0;
            m_cmdCancel.IsEnabled = false;
            m_lblCurrentTask.Text = LocalStrings.GetString("pgePoluxCommunication.OpenSerialPort");
            SetCurrentTaskIcon("OpenSerialPort");

            try
            {
                await m_pcCommunicator.OpenSerialPort();
            }
            catch (Exception ex)
            {
                StartWarning(LocalStrings.GetString("pgePoluxCommunication.UnableToOpenSerialPort"), ex.Message, OpenSerialPort, Terminate, 3);
            }
        }
        /// <summary>
        /// Ends listening; the communicator's ListenEnded then closes the port, and PortClosed ends
        /// the page.
        /// </summary>
        private void StopListen()
        {
            m_lblCurrentTask.Text = LocalStrings.GetString("pgePoluxCommunication.StopListen");
            SetCurrentTaskIcon("StopListen");
            m_pcCommunicator.StopListen();
        }
        /// <summary>
        /// Pops the modal page, then raises PageClosed on the main thread with SessionSucceed and
        /// hands the responses to the completion source. The continuation runs however the pop
        /// ends; with no Navigation nothing happens at all.
        /// </summary>
        private void Terminate()
        {
            Navigation?.PopModalAsync().ContinueWith((p_tResult) =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    PageClosed?.Invoke(this, SessionSucceed);
                });

                m_tcsTerminated?.SetResult(m_arrResponses);
            });
        }
        /// <summary>
        /// Update real time value if command is valid.
        /// </summary>
        /// <param name="p_lblToUpdate">Label to update</param>
        /// <param name="p_rValue">Response received</param>
        /// <param name="p_dFactor">Factor applied to the value, e.g. the force factor</param>
        private void UpdateRealTimeValue(Label p_lblToUpdate, Response p_rValue, double p_dFactor = 1)
        {
            // The product is cut to an int and the fraction is dropped: content 123 with factor 2
            // shows 246, and with factor 0.5 it shows 61.
            if (p_rValue.IsValid)
                p_lblToUpdate.Text = ((int)(p_rValue.IntContent * p_dFactor)).ToString();
            else
                p_lblToUpdate.Text = "--";
        }
        /// <summary>
        /// Restarts the list at m_nFirstLoopCommandIndex unless Cancel was pressed; returns whether
        /// it restarted.
        /// </summary>
        private async Task<bool> LoopCommands()
        {
            if (m_bCancelClicked)
                return false;

            m_nCurrentCommand = m_nFirstLoopCommandIndex;
            await SendCurrentCommand();
            return true;
        }
        /// <summary>
        /// Moves to the next entry. After the last one, the list runs again after m_nLoopInterval
        /// milliseconds, or listening stops, which leads to the port closing and the page ending.
        /// </summary>
        private async Task DoNextAction()
        {
            m_nCurrentCommand++;
            if (m_nCurrentCommand < m_arcCommandsToSend.Count)
            {
                await SendCurrentCommand();
            }
            else
            {
                if (m_nLoopInterval > 0)
                {
                    await Task.Delay(m_nLoopInterval);
                    await LoopCommands();
                }
                else
                    StopListen();
            }
        }
        /// <summary>
        /// Runs when the port opens on a SetBluetoothName entry. The name is set over the open port
        /// instead of listening, then the port is closed and reopened for the remaining entries. On
        /// failure a warning counts down 3 seconds with nothing to run at the end, while the steps
        /// below still close the port and reopen it or end the page.
        /// </summary>
        private async Task SetBluetoothName()
        {
            m_lblCurrentTask.Text = m_arcCommandsToSend[m_nCurrentCommand].Caption;
            // The name is the content of the SetBluetoothName entry; the index then moves past it.
            string l_strName = m_arcCommandsToSend[m_nCurrentCommand].Command.Content;
            m_nCurrentCommand++;

            try
            {
                await m_pcCommunicator.SetBluetoothName(l_strName);
            }
            catch (Exception ex)
            {
                StartWarning("Error setting Bluetooth name", ex.Message, null, Terminate, 3);
            }
            finally
            {
                // The PortClosed handler ends the page through Terminate, so it is detached while
                // the port is closed after renaming and attached again before the port is
                // reopened, once the closing has been reported on the main thread.
                m_pcCommunicator.PortClosed -= m_ehPortClosed;
                m_pcCommunicator.CloseSerialPort();
                Device.BeginInvokeOnMainThread(() => m_pcCommunicator.PortClosed += m_ehPortClosed);
            }

            // With no command left after the renaming, the page ends here.
            if (m_nCurrentCommand < m_arcCommandsToSend.Count)
                await OpenSerialPort();
            else
                Terminate();
        }
        private void SetCurrentTaskIcon(string p_strSvg)
        {
            m_svgCurrentTask.Source = GetImageSourceByConverter(p_strSvg);
        }

        #endregion

        #region Overriden methods
        /// <summary>
        /// Back never leaves the page: the session would go on without it. Cancel ends it.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }
        /// <summary>
        /// Starts the session. The firmware version is cleared and the port is opened without
        /// awaiting, so from here on communicator events drive every step.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Released when the page disappears, so the static event does not keep a closed page.
            LocalStrings.CultureChanged += Localization_CultureChanged;

            // The check on the first entry keeps the set-up entries from being inserted again if
            // the page reappears. At least one entry must be queued, because entry 0 is read here.
            if (ShowRealTime && m_arcCommandsToSend[0].Command.Command != PoluxCommands.GetFirmwareVersion)
            {
                m_arcCommandsToSend.Insert(0, new CommandToSend(LocalStrings.GetString("pgePoluxCommunication.GetForceFactor"), new PoluxCommand(PoluxCommands.GetForceFactor)));
                // Inserted in reverse, so the order becomes firmware version, force factor, then
                // the caller's entries. The firmware reply sets a first force factor, and the
                // force-factor reply replaces it when it succeeds.
                m_arcCommandsToSend.Insert(0, new CommandToSend(LocalStrings.GetString("pgePoluxCommunication.GetFirmwareVersion"), new PoluxCommand(PoluxCommands.GetFirmwareVersion)));
                m_nFirstLoopCommandIndex = 2;
            }

            m_dtFirmwareVersion = null;
            OpenSerialPort();
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            LocalStrings.CultureChanged -= Localization_CultureChanged;
        }
        #endregion

        #region Localization


        /// <summary>
        /// Resets every label to its localized default, including status and current task, so a
        /// culture change during a session replaces the progress texts until their next update.
        /// </summary>
        private void Localization_CultureChanged(object sender, EventArgs e)
        {
            m_cmdCancel.Text = LocalStrings.GetString("pgePoluxCommunication.m_cmdCancel");
            m_lblStatus.Text = LocalStrings.GetString("pgePoluxCommunication.m_sbStatus");
            m_lblWarningProgress.Text = LocalStrings.GetString("pgePoluxCommunication.m_lblWarningProgress");
            m_lblWarningDescription.Text = LocalStrings.GetString("pgePoluxCommunication.m_lblWarningDescription");
            m_lblWarningTitle.Text = LocalStrings.GetString("pgePoluxCommunication.m_lblWarningTitle");
            m_lblCurrentTask.Text = LocalStrings.GetString("pgePoluxCommunication.m_lblCurrentTask");
            m_lblRealTimeForceValue.Text = LocalStrings.GetString("pgePoluxCommunication.m_lblRealTimeForceValue");
            m_lblRealTimeTemperatureUnits.Text = LocalStrings.GetString("pgePoluxCommunication.m_lblRealTimeTemperatureUnits");
            m_lblRealTimeTemperatureValue.Text = LocalStrings.GetString("pgePoluxCommunication.m_lblRealTimeTemperatureValue");
            m_lblRealTimeMoistureValue.Text = LocalStrings.GetString("pgePoluxCommunication.m_lblRealTimeMoistureValue");
            m_lblRealTimeForce.Text = LocalStrings.GetString("pgePoluxCommunication.m_lblRealTimeForce");
            m_lblRealTimeTemperature.Text = LocalStrings.GetString("pgePoluxCommunication.m_lblRealTimeTemperature");
            m_lblRealTimeMoisture.Text = LocalStrings.GetString("pgePoluxCommunication.m_lblRealTimeMoisture");

        }

        #endregion

        #region Events handling

        /// <summary>
        /// Terminates commands.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Arguments.</param>

        private void OnCancelClicked(object sender, EventArgs e)
        {
            // The volatile flag is read by SendCommand, LoopCommands and the countdown timer, and
            // each of them stops on it.
            m_bCancelClicked = true;

            if (m_pcCommunicator != null)
                StopListen();
        }

        /// <summary>
        /// A SetBluetoothName entry at the current index is handled over the open port; any other
        /// entry starts listening, and sending waits for ListenStarted.
        /// </summary>
        private async void m_pcCommunicator_PortOpened(object sender, EventArgs e)
        {
            m_lblStatus.Text = LocalStrings.GetString("pgePoluxCommunication.SerialPortOpened");

            if (m_arcCommandsToSend[m_nCurrentCommand].Command.Command == PoluxCommands.SetBluetoothName)
            {
                await SetBluetoothName();
            }
            else
            {
                m_lblCurrentTask.Text = LocalStrings.GetString("pgePoluxCommunication.StartListening");
                SetCurrentTaskIcon("StartListen");
                m_cmdCancel.IsEnabled = true;
                m_pcCommunicator.StartListen();
            }
        }

        private void m_pcCommunicator_ListenStarted(object p_objSender, EventArgs p_eaArgs)
        {
            m_lblStatus.Text = LocalStrings.GetString("pgePoluxCommunication.ListenStarted");
            // Sends the entry at the current index: 0 on the first opening, or the entry after a
            // rename once the port was reopened.
            SendCommand(m_nCurrentCommand);
        }
        private void m_pcCommunicator_ReceiveProgress(object p_objSender, ProgressEventHandlerArgs p_pehaProgress)
        {
            // The percent is divided by 100 to give the bar's fraction; 45 becomes 0.45.
            m_prgProgress.Progress = p_pehaProgress.ProgressPercent / 100d;
            if (m_prgProgress.Opacity == 0)
                m_prgProgress.Opacity = 1;
        }
        /// <summary>
        /// Each reply makes one decision here: retry the current entry or accept the response. An
        /// accepted one shows live values, is recorded, or raises a warning, and in most cases the
        /// session moves to the next entry.
        /// </summary>
        private void m_pcCommunicator_ResponseReceived(object p_objSender, ResponseReceivedEventHandlerArgs p_cargMessage)
        {
            if (m_prgProgress.Opacity == 1)
                m_prgProgress.Opacity = 0;

            // A response with the Undefined command carries an error instead of a command code.
            if (p_cargMessage.ResponseReceived.Command != PoluxCommands.Undefined)
                m_lblStatus.Text = string.Format(LocalStrings.GetString("pgePoluxCommunication.ResponseReceived"), (int)p_cargMessage.ResponseReceived.Command);
            else
                m_lblStatus.Text = LocalStrings.GetString("pgePoluxCommunication.ErrorReceived");

            // Retries happen only for a failed response whose error asks for one, and only while
            // retries remain. With MaxRetry 3, failures one to three are resent, either at once or
            // after a 3-second countdown. A fourth failure is accepted below and recorded like any
            // other response.
            if (p_cargMessage.ResponseReceived.IsSucceed == false && m_nCurrentRetry < m_nMaxRetry && p_cargMessage.ResponseReceived.IsErrorNeedToRetry)
            {
                m_nCurrentRetry++;
                if (p_cargMessage.ResponseReceived.IsErrorToRetryImmediately)
                    SendCurrentCommand();
                else
                    StartWarning(p_cargMessage.ResponseReceived.ErrorDescription, SendCurrentCommand, StopListen, 3);
            }
            else
            {
                m_nCurrentRetry = 0;
                bool bDoNextAction = true;

                // In real-time mode responses only update the display and the force factor;
                // nothing is validated or collected.
                if (m_bShowRealTime)
                {
                    // The force factor reply is real-time too, but it sets the factor below.
                    if (p_cargMessage.ResponseReceived.IsRealTime && p_cargMessage.ResponseReceived.Command != PoluxCommands.GetForceFactor)
                    {
                        if (m_grdRealTime.Opacity == 0)
                            m_grdRealTime.Opacity = 1;

                        switch (p_cargMessage.ResponseReceived.Command)
                        {
                            case PoluxCommands.ReadForce:
                                UpdateRealTimeValue(m_lblRealTimeForceValue, p_cargMessage.ResponseReceived, m_dForceFactor);
                                break;
                            case PoluxCommands.ReadMoisture:
                                UpdateRealTimeValue(m_lblRealTimeMoistureValue, p_cargMessage.ResponseReceived);
                                break;
                            case PoluxCommands.ReadTemperature:
                                UpdateRealTimeValue(m_lblRealTimeTemperatureValue, p_cargMessage.ResponseReceived);
                                break;
                            default:
                                break;
                        }
                    }
                    else if (p_cargMessage.ResponseReceived.Command == PoluxCommands.GetFirmwareVersion)
                    {
                        m_dForceFactor = PoluxMeasurement.GetForceFactorFromFirmware(p_cargMessage.ResponseReceived.Content);
                    }
                    else if (p_cargMessage.ResponseReceived.Command == PoluxCommands.GetForceFactor && p_cargMessage.ResponseReceived.IsSucceed)
                    {
                        // The raw factor is read against 350: 700 gives 2.0 and 350 gives 1.0.
                        // Only a succeeded reply changes it, so a failed one leaves the
                        // firmware-based factor in place.
                        m_dForceFactor = (double)p_cargMessage.ResponseReceived.IntContent / 350;
                    }
                }
                else
                {
                    // Outside real-time mode the firmware version is kept so later force-factor
                    // entries can be answered locally.
                    if (p_cargMessage.ResponseReceived.Command == PoluxCommands.GetFirmwareVersion)
                    {
                        m_dtFirmwareVersion = PoluxMeasurement.ParseFirmwareVersion(p_cargMessage.ResponseReceived.Content);
                    }

                    // Checked against the entry at the current index, which is still the entry
                    // this response answers because DoNextAction has not run yet.
                    p_cargMessage.ResponseReceived.Validate(m_arcCommandsToSend[m_nCurrentCommand]);
                    m_arrResponses.Add(p_cargMessage.ResponseReceived);
                    switch (p_cargMessage.ResponseReceived.Error)
                    {
                        case ResponseErrors.WrongResult:
                            // A wrong result counts down 5 seconds and then continues with the
                            // next entry; Cancel stops listening instead.
                            StartWarning(LocalStrings.GetString("pgePoluxCommunication.WrongResultWarningTitle"), m_arcCommandsToSend[m_nCurrentCommand].WrongResultMessage, DoNextAction, StopListen, 5, true);
                            bDoNextAction = false;
                            break;
                        case ResponseErrors.PoluxNeedsReset:
                            if (IgnorePoluxNeedsReset == false)
                            {
                                // There is no countdown and no continuation, so the session waits
                                // at this warning until Cancel stops listening.
                                StartWarning(LocalStrings.GetString("pgePoluxCommunication.PoluxNeedsResetTitle"), LocalStrings.GetString("pgePoluxCommunication.PoluxNeedsResetMessage"), null, StopListen, 0, false);
                                bDoNextAction = false;
                            }
                            // When the reset warning is ignored, the session goes on with the
                            // next command.
                            break;
                        default:
                            break;
                    }
                }

                // Skipped when a warning has taken over; its continuation or cancel action decides
                // what comes next.
                if (bDoNextAction)
                    DoNextAction();
            }
        }

        /// <summary>
        /// Hides the live values, the warning and the progress bar, then closes the port; the
        /// PortClosed handler ends the page.
        /// </summary>
        private void m_pcCommunicator_ListenEnded(object sender, EventArgs e)
        {
            if (m_grdRealTime.Opacity == 1)
                m_grdRealTime.Opacity = 0;
            if (m_slWarning.Opacity == 1)
                m_slWarning.Opacity = 0;
            if (m_prgProgress.Opacity == 1)
                m_prgProgress.Opacity = 0;

            m_lblStatus.Text = LocalStrings.GetString("pgePoluxCommunication.ListenEnded");
            m_pcCommunicator.CloseSerialPort();
        }
        #endregion

        /// <summary>
        /// This handler is detached while a Bluetooth rename closes the port, so that closing does
        /// not end the page.
        /// </summary>
        private void m_pcCommunicator_PortClosed(object sender, EventArgs e)
        {
            m_lblStatus.Text = "Serial port closed";
            Terminate();
        }
    }
}
