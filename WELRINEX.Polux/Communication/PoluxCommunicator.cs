using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WELRINEX.Polux.Forms;
using Xamarin.Forms;

namespace WELRINEX.Polux.Communication
{
    /// <summary>
    /// Communicator class for any Polux devices.
    /// Manages all Bluetooth OBEX sockets communications to all Polux devices.
    /// <para>
    /// PROs will very likely use this object in their applications in order to:
    /// <list type="bullet">
    /// <item>set a specific Polux device from one of the platform specific Bluetooth classes
    /// (they must set an access to all paired Bluetooth devices for the current app) </item>
    /// <item>send a command by simply calling a single method named SendCommand</item>
    /// <item>drop a Poluxlog file to see all request and responses to and from the Polux device</item>
    /// </list>
    /// Beside sending a command, and without subscribing to any of the available events in this object,
    /// Polux internal strings are properly decoded and the corresponding result is propoerly set and
    /// formatted as a string.
    /// </para>
    /// </summary>
    public class PoluxCommunicator
    {

        #region Members
        private PoluxDevice m_pdDevice;
        /// <summary>
        /// Platform specific object that hold the Socket that connects to PoluxDevice.
        /// This object handles all communication with Polux encoding, emitting and decoding processes.
        /// </summary>
        private IPlatformBluetoothSerialPort m_iSerialPort;

        private CancellationTokenSource m_ctsReadCancellationTokenSource;

        /// <summary>
        /// Sets to true by method OpenSerialPort upon active socket. Set to false in method CloseSerialPort when active socket is close.
        /// </summary>
        private volatile bool m_bIsPortOpened;

        /// <summary>
        /// Sets to true by method ReadAsync when this async method is called.
        /// ReadAsync is called as soon as a valid socket is opened.
        /// Sets to false when ReadAsync exits.
        /// </summary>
        private volatile bool m_bIsListening;

        /// <summary>
        /// Counter that sets to 0 when several commands are sent to the same Polux device or to several Polux devices.
        /// </summary>
        private volatile int m_nOpenCloseCounter;

        /// <summary>
        /// Lenght (number of characters) expected in the Polux answer.
        /// </summary>
        private volatile int m_nExpectedResponseLength;

        /// <summary>
        /// Flag set to true when a command is sent in simulation mode.
        /// Flag is checked in ReadAsync to see if a response must be generated.
        /// </summary>
        private volatile bool m_bCommandSent;

        /// <summary>
        /// Flag set to true if a command are being resent (because of current SerialPort issue) by the current instance.
        /// </summary>
        private volatile bool m_bCommandResent;

        private PoluxCommand m_pcLastSent;

        #endregion

        #region Events
        /// <summary>
        /// Event fired when a response to a command issued from this PoluxCommunicator object is successfully received from Polux device.
        /// Code source simply reads:
        /// <code>
        /// parceivedCommunicator.ResponseReceived += OnResponseReceived;
        /// </code>
        /// </summary>
        public event ResponseReceivedEventHandler ResponseReceived;

        /// <summary>
        /// Event fired when a response to a command issued from this PoluxCommunicator object is successfully received from Polux device.
        /// Code source simply reads:
        /// <code>
        /// parceivedCommunicator.ReceiveProgress += OnReceiveProgress;
        /// </code>
        /// </summary>
        public event ProgressEventHandler ReceiveProgress;

        /// <summary>
        /// Event fired when the socket connecting to Polux device is successfully opened.
        /// </summary>
        public event EventHandler PortOpened;

        /// <summary>
        /// Event fired when the socket connecting to Polux device is closed.
        /// </summary>
        public event EventHandler PortClosed;

        /// <summary>
        /// Event fired when the method ReadAsync, launched as an async method for each Polux device, starts to listen the Socket Network Stream.
        /// </summary>
        public event EventHandler ListenStarted;

        /// <summary>
        /// Event fired when the method ReadAsync, launched as an async method object for each Polux device, exits.
        /// Generic code read:
        /// <code>
        /// if (parceiveCommunicator.IsListening) return;
        /// if (parceiveCommunicator.IsPortOpened)
        /// {
        ///     parceiveCommunicator.ListenEnded += OnListenEnded;
        ///     parceiveCommunicator.StopListen();
        ///     return;
        /// }
        /// parceiveCommunicator.StartListen();
        /// </code>
        /// </summary>
        public event EventHandler ListenEnded;

        /// <summary>
        /// Event fired when a response is received that does not match current Polux device's pattern.
        /// </summary>
        public event EventHandler BadAnswer;

        #endregion

        #region Properties

        /// <summary>
        /// Sets the full file path to a text file in which communication events will be reported.
        /// <para>
        /// Strings will not be saved anymore if LogFilePath is set to null or empty.
        /// </para>
        /// </summary>
        public static string LogFilePath { get; set; }

        /// <summary>
        /// Sets the Device that will communicate.
        /// </summary>
        public PoluxDevice Device
        {
            get { return m_pdDevice; }
            set { m_pdDevice = value; }
        }

        /// <summary>
        /// True to indicate that current Polux device socket is already opened.
        /// </summary>
        public bool IsPortOpened { get { return m_bIsPortOpened; } }

        /// <summary>
        /// True to indicate that the method is listening in opened socket.
        /// </summary>
        public bool IsListening { get { return m_bIsListening; } }

        internal static char StartChar { get { return '\x0002'; } }

        internal static char StopChar { get { return '\x0003'; } }
        #endregion

        #region Methods

        /// <summary>
        /// Launches a page that implements communication.
        /// </summary>
        /// <param name="p_inContext">In app context</param>
        /// <param name="p_strPageTitle">Title of the page</param>
        /// <param name="p_strPoluxCode">Polux code</param>
        /// <param name="p_pdDevice">Polux device to communicate with</param>
        /// <param name="p_arCommands">List of commands to communicate</param>
        public static Task<ResponseCollection> ShowModalPoluxCommunicationPage(INavigation p_inContext, string p_strPageTitle, string p_strPoluxCode, PoluxDevice p_pdDevice, params CommandToSend[] p_arCommands)
        {
            TaskCompletionSource<ResponseCollection> tcsResult = new TaskCompletionSource<ResponseCollection>();

            pgePoluxCommunication pgeCommunication = new pgePoluxCommunication(p_strPageTitle, p_strPoluxCode, p_pdDevice, tcsResult);

            foreach (CommandToSend cmdSending in p_arCommands)
            {
                pgeCommunication.AddCommand(cmdSending);
            }

            // The push is not awaited. The returned task completes only when the page sets
            // tcsResult.
            p_inContext.PushModalAsync(pgeCommunication);

            return tcsResult.Task;
        }

        /// <summary>
        /// Opens the serial port to the Polux device.
        /// <para>
        /// If the serial port is still opened by a command that was issued prevously, nothing is done.
        /// </para>
        /// </summary>
        /// <returns></returns>
        public async Task OpenSerialPort()
        {
            // This is a reference count, so nested Open/Close pairs share one link. Only the first
            // open does real work. Every OpenSerialPort must be matched by one CloseSerialPort.
            m_nOpenCloseCounter++;

            if (m_nOpenCloseCounter > 1) return;

            if (!PoluxCommand.IsPoluxCodeSimulation)
            {
                try
                {
                    if (m_iSerialPort == null)
                    {
                        // The serial port object is created once, as a new platform instance, and
                        // then reused on later opens.
                        m_iSerialPort = DependencyService.Get<IPlatformBluetoothSerialPort>(DependencyFetchTarget.NewInstance);
                    }

                    await m_iSerialPort.OpenSerialPortAsync(m_pdDevice.ID);
                }
                catch (Exception e)
                {
                    // The count is undone so that a failed open does not leave later calls
                    // thinking the port is already open. Rethrowing with "throw e" resets the
                    // exception's stack trace.
                    m_nOpenCloseCounter--;
                    throw e;
                }
            }

            m_bIsPortOpened = true;

            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                PortOpened?.Invoke(this, EventArgs.Empty);
            });
        }

        /// <summary>
        /// Calls the ReadAsync method that received cancellation tocken to allow to stop the method ReadAsync when StopListen is called.
        /// </summary>
        public void StartListen()
        {
            // A new token source is made for each listen. The background loop disposes of it when
            // ReadAsync returns, and clears the field only while it still holds this listen's
            // source, so StopListen must not be relied on after ListenEnded.
            CancellationTokenSource l_ctsCancel = new CancellationTokenSource();
            m_ctsReadCancellationTokenSource = l_ctsCancel;
            Task.Run(async () =>
            {
                try
                {
                    await ReadAsync(l_ctsCancel.Token);
                }
                catch (Exception)
                {
                    // A failed read, e.g. on a port closed while listening, ends the listen.
                    m_bIsListening = false;
                }
                Interlocked.CompareExchange(ref m_ctsReadCancellationTokenSource, null, l_ctsCancel);
                l_ctsCancel.Dispose();

                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    ListenEnded?.Invoke(this, EventArgs.Empty);
                });
            });
        }


        /// <summary>
        /// A Polux device shows a very short bluetooth name: PX05-xxxx or CB05-xxxx.
        /// You can set a full natural string as a bluetooth name for the device
        /// using this method (as a device must be connected to your app before using it).
        /// After thjis method, you should reopen (close then open) the serial port
        /// </summary>
        public async Task SetBluetoothName(string p_strName)
        {
            // The delays around the command-mode exchange give the Bluetooth module time between
            // steps. "$$$" is sent without CR LF, while the other commands end with CR LF. Each
            // reply must match exactly, or an IOException is thrown.
            await Task.Delay(500);
            await SendBluetoothCommandAndWaitForAnswer("$$$", "CMD", true);
            await Task.Delay(250);
            await SendBluetoothCommandAndWaitForAnswer(string.Format("SN,{0}", p_strName), "AOK");
            await Task.Delay(250);

            await SendBluetoothCommandAndWaitForAnswer("---", "END");
            await Task.Delay(500);
        }

        /// <summary>
        /// Method called to send a command string to OBEX stream.
        /// </summary>
        /// <param name="p_cmdToSend">PoluxCommand to send to Polux device</param>
        public async Task SendCommand(PoluxCommand p_cmdToSend, bool p_bIsResend = false)
        {
            // The last command is kept so that ReadAsync can resend it on corruption and so that
            // simulation can build its canned reply.
            m_pcLastSent = p_cmdToSend;
            m_bCommandResent = p_bIsResend;

            // The expected length is reset for each command. ReadAsync may raise it from the reply
            // header to drive progress.
            m_nExpectedResponseLength = p_cmdToSend.ExpectedResponseLength;

            if (!PoluxCommand.IsPoluxCodeSimulation)
            {
                StringBuilder sbCommandString = new StringBuilder();
                // Non-IV commands are wrapped in StartChar/StopChar. Polux IV commands are only
                // written when the command is SendPoluxIVCode, ended with CR LF. Any other IV
                // command builds an empty string and is not sent.
                if (!p_cmdToSend.IsPoluxIVCommand)
                {
                    sbCommandString.Append(StartChar);
                    sbCommandString.Append(p_cmdToSend.CommandString);
                    sbCommandString.Append(StopChar);
                }
                else if (p_cmdToSend.Command == PoluxCommands.SendPoluxIVCode)
                {
                    sbCommandString.Append(p_cmdToSend.CommandString);
                    sbCommandString.Append("\r\n");
                }

                if (sbCommandString.Length > 0)
                {
                    await m_iSerialPort.WriteStringAsync(sbCommandString.ToString());
                }
            }
            else
            {
                // In simulation mode nothing goes on the wire. The flag is picked up by
                // ReadAsync's 200 ms polling loop, which raises a simulated response for
                // m_pcLastSent.
                m_bCommandSent = true;
            }
        }

        /// <summary>
        /// Cancels all OBEX activity done with selected PoluxCommand.
        /// </summary>
        public void StopListen()
        {
            if (!m_bIsListening) return;

            if (m_ctsReadCancellationTokenSource != null)
            {
                if (!m_ctsReadCancellationTokenSource.IsCancellationRequested)
                {
                    m_ctsReadCancellationTokenSource.Cancel();
                }
            }
        }

        /// <summary>
        /// Close port selected at client using OBEX RFCOMM protocol
        /// Before closing the port, the socket stream must first ending before the socket can be closed.
        /// </summary>
        public void CloseSerialPort()
        {
            // The count is always decremented, even when the port is not open. The physical link
            // is closed only when the count comes back to zero, so nested opens keep it.
            m_nOpenCloseCounter--;
            if (m_nOpenCloseCounter > 0 || !m_bIsPortOpened) return;

            if (m_iSerialPort != null)
            {
                m_iSerialPort.CloseSerialPort();
            }

            m_bIsPortOpened = false;
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                PortClosed?.Invoke(this, EventArgs.Empty);
            });
        }

        /// <summary>
        /// Reads until a CR followed by LF and returns the text without them. A lone CR is dropped,
        /// and bytes after LF in the same chunk are thrown away. This keeps reading as long as the
        /// port returns null.
        /// </summary>
        private async Task<string> ReadLine(CancellationToken p_ctCancel)
        {
            StringBuilder l_sbResult = new StringBuilder();
            bool l_bLastCharWasCR = false;
            bool l_bEndReached = false;

            string l_strReceived = null;

            while (!l_bEndReached)
            {
                l_strReceived = await m_iSerialPort.ReadStringAsync(p_ctCancel);

                if (l_strReceived != null)
                {
                    foreach (char l_cCurrent in l_strReceived)
                    {
                        if (l_bLastCharWasCR && l_cCurrent == '\n')
                        {
                            l_bEndReached = true;
                            break;
                        }
                        else if (l_cCurrent == '\r')
                        {
                            l_bLastCharWasCR = true;
                        }
                        else
                        {
                            l_sbResult.Append(l_cCurrent);
                        }
                    }
                }
            }

            return l_sbResult.ToString();
        }

        private async Task SendBluetoothCommandAndWaitForAnswer(string p_strCommand, string p_strExpectedAnswer)
        {
            await SendBluetoothCommandAndWaitForAnswer(p_strCommand, p_strExpectedAnswer, false);
        }

        private async Task SendBluetoothCommandAndWaitForAnswer(string p_strCommand, string p_strExpectedAnswer, bool p_bNoCR)
        {
            await AddLog(string.Format("Sent\t[{0}]", p_strCommand));
            StringBuilder sbCommandString = new StringBuilder(p_strCommand);
            if (!p_bNoCR)
            {
                sbCommandString.Append("\r\n");
            }
            await m_iSerialPort.WriteStringAsync(sbCommandString.ToString());

            // The answer is read with the listen token when listening has started (it then runs
            // alongside ReadAsync on the same port), and without one before.
            string l_strAnswer = await ReadLine(m_ctsReadCancellationTokenSource?.Token ?? CancellationToken.None);
            await AddLog(string.Format("Recieved\t[{0}]", l_strAnswer));

            if (l_strAnswer != p_strExpectedAnswer)
            {
                throw new IOException(string.Format("\"{0}\" is a Bluetooth chip unknown answer", l_strAnswer));
            }
        }

        private async Task ReadAsync(CancellationToken p_ctCancel)
        {
            // If cancel is already requested, this returns before setting m_bIsListening. In that
            // case ListenStarted is never raised.
            if (p_ctCancel.IsCancellationRequested) return;

            m_bIsListening = true;

            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                ListenStarted?.Invoke(this, EventArgs.Empty);
            });

            if (PoluxCommand.IsPoluxCodeSimulation)
            {
                while (!p_ctCancel.IsCancellationRequested)
                {
                    await Task.Delay(200);
                    if (m_bCommandSent)
                    {
                        m_bCommandSent = false;
                        Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                        {
                            ResponseReceived?.Invoke(this, new ResponseReceivedEventHandlerArgs(Response.GetSimulationResponse(m_pcLastSent.Command)));
                        });
                    }
                }
            }
            else
            {
                // The framing depends on the device type. Polux V and later, including the
                // calibration bench, end on StopChar. Older types end on line feed.
                bool l_bIsPoluxV = m_pdDevice.DeviceType >= DeviceTypes.PoluxV;
                char l_cStopChar = l_bIsPoluxV ? StopChar : '\x000a';
                StringBuilder l_sbReceived = new StringBuilder();

                bool l_bIsInCommand = false;

                while (!p_ctCancel.IsCancellationRequested)
                {
                    string l_strCurrent = null;

                    if (!p_ctCancel.IsCancellationRequested)
                    {
                        try
                        {
                            // Cancelling while a read is pending is absorbed here. The loop then
                            // sees the token and exits normally, so ListenEnded is still raised.
                            l_strCurrent = await m_iSerialPort.ReadStringAsync(p_ctCancel);
                        }
                        catch (OperationCanceledException)
                        {
                        }
                    }

                    if (!p_ctCancel.IsCancellationRequested && l_strCurrent != null)
                    {
                        foreach (char l_cCurrent in l_strCurrent)
                        {
                            // Polux V and later frame each reply between StartChar and StopChar,
                            // and the start char itself is not stored. Older devices have no start
                            // marker: the first character after a reply ends only opens the frame
                            // and is dropped, and a line feed closes it.
                            if ((l_bIsPoluxV && l_cCurrent == StartChar) || (!l_bIsPoluxV && !l_bIsInCommand))
                            {
                                l_bIsInCommand = true;
                            }
                            else
                            {
                                if (l_bIsInCommand)
                                {
                                    if (l_cCurrent == l_cStopChar)
                                    {
                                        l_bIsInCommand = false;
                                        await AddLog(string.Format("Received\t[{0}]", l_sbReceived));

                                        Response l_rReceived = new Response(l_sbReceived);
                                        // A corrupted reply triggers one resend of the last
                                        // command, flagged as a resend. If the resent command's
                                        // reply is corrupted too, it is passed on to
                                        // ResponseReceived with its error instead of being resent
                                        // again. This caps the retries at one per command.
                                        if (l_rReceived.Error == ResponseErrors.MessageCorrupted && !m_bCommandResent)
                                        {
                                            await SendCommand(m_pcLastSent, true);
                                        }
                                        else
                                        {
                                            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                            {
                                                ResponseReceived?.Invoke(this, new ResponseReceivedEventHandlerArgs(l_rReceived));
                                            });
                                        }

                                        // Clearing the buffer and dropping its capacity gets it
                                        // ready for the next frame. Any bytes left in the same
                                        // chunk after the stop char go on into the next frame.
                                        l_sbReceived.Length = 0;
                                        l_sbReceived.Capacity = 0;
                                    }
                                    else
                                    {
                                        bool l_bCharIsValid = true;
                                        // For older devices, only characters from space to '}' are
                                        // kept, and '?' is dropped. Carriage returns and other
                                        // control characters therefore never reach the Response
                                        // parser.
                                        if (!l_bIsPoluxV)
                                        {
                                            l_bCharIsValid &= l_cCurrent >= ' ';
                                            l_bCharIsValid &= l_cCurrent <= '}';
                                            l_bCharIsValid &= l_cCurrent != '?';
                                        }
                                        if (l_bCharIsValid)
                                        {
                                            l_sbReceived.Append(l_cCurrent);
                                        }
                                    }
                                }
                            }

                            if (!p_ctCancel.IsCancellationRequested &&
                                l_bIsInCommand &&
                                m_nExpectedResponseLength > 0 &&
                                ReceiveProgress != null)
                            {
                                // Once exactly 8 characters are buffered, a reply that starts with
                                // "003" carries a 5-digit count at positions 3-7. That count is
                                // taken as a number of 5-character units, so it replaces the
                                // expected length used for progress. For example "00300012" gives
                                // 12 * 5 = 60 characters. A reply ending in "FAILE" is left out,
                                // and any parse failure leaves the previous expected length in
                                // place.
                                if (l_sbReceived.Length == 8 && l_sbReceived.ToString().StartsWith("003") && !l_sbReceived.ToString().EndsWith("FAILE"))
                                {
                                    try
                                    {
                                        int l_nFullResponseLength = int.Parse(l_sbReceived.ToString().Substring(3, 5), CultureInfo.InvariantCulture);
                                        m_nExpectedResponseLength = l_nFullResponseLength * 5;
                                    }
                                    catch
                                    {
                                    }
                                }

                                // Progress is the share of characters buffered so far against the
                                // expected length. For example, 30 of 60 gives 50. It can go past
                                // 100, but ProgressEventHandlerArgs caps it at 100. The guard
                                // above keeps m_nExpectedResponseLength above zero, so this never
                                // divides by zero.
                                int l_nPercent = (int)((float)l_sbReceived.Length / (float)m_nExpectedResponseLength * 100f);
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    ReceiveProgress?.Invoke(this, new ProgressEventHandlerArgs(l_nPercent));
                                });
                            }
                        }
                    }

                    l_strCurrent = null;
                }
            }

            m_bIsListening = false;
        }
        private static async Task AddLog(string p_strMessage)
        {
            // Logging is skipped when no path is set. Any I/O failure is swallowed, so logging
            // never breaks the communication.
            if (string.IsNullOrEmpty(LogFilePath)) return;

            try
            {
                StringBuilder l_sbLog = new StringBuilder(string.Format("{0:d} {0:t}\t", DateTime.Now));
                l_sbLog.AppendLine(p_strMessage);

                bool l_bAppend = false;

                // The log is appended while it stays under 1,000,000 bytes. After that it is
                // overwritten, starting again from this message.
                if (File.Exists(LogFilePath))
                {
                    FileInfo l_fiLogFile = new FileInfo(LogFilePath);
                    // check if file size is less than 1M
                    l_bAppend = l_fiLogFile.Length < 1000000;
                }
                using (StreamWriter l_swLog = new StreamWriter(LogFilePath, l_bAppend))
                {
                    await l_swLog.WriteLineAsync(l_sbLog.ToString());
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Constructor for the PoluxCommunicator class
        /// </summary>
        public PoluxCommunicator()
        {
        }

        #endregion
    }

    /// <summary>
    /// Class that provides all properties of a Polux device such as name, id and Bluetooth Stream
    /// </summary>
    public class PoluxDevice : IComparable
    {

        #region Members
        string m_strID;
        string m_strName;
        private static List<PoluxDevice> m_arpdItems = new List<PoluxDevice>();
        #endregion

        #region Properties

        /// <summary>
        /// List of current paired Polux devices.
        /// </summary>
        public static List<PoluxDevice> Items
        {
            get
            {
                return m_arpdItems;
            }
        }

        /// <summary>
        /// Current Bluetooth identifier of current PoluxDevice object
        /// </summary>
        public string ID { get { return m_strID; } }

        /// <summary>
        /// Bluetooth custom name of current PoluxDevice object
        /// </summary>
        public string Name { get { return m_strName; } }

        /// <summary>
        /// Type of the device, according to the addon number that shows in the Bluetooth device name
        /// </summary>
        public DeviceTypes DeviceType { get { return GetDeviceTypeFromName(Name); } }

        /// <summary>
        /// Description of the device, depending on the language of the application
        /// </summary>
        public string Description { get { return Localization.LocalStrings.GetString(string.Format("DeviceNames.{0}", DeviceType)); } }


        #endregion

        #region Methods

        /// <summary>
        /// Constructor for PoluxDevice class
        /// </summary>
        /// <param name="p_strID">Bluetooth identifier</param>
        /// <param name="p_strName">Bluetooth custom name</param>
        public PoluxDevice(string p_strID, string p_strName)
        {
            m_strID = p_strID;
            m_strName = p_strName;
        }

        /// <summary>
        /// Overriden ToString to allow proper behavior in combo boxes.
        /// </summary>
        public override string ToString()
        {
            return this.Name;
        }

        /// <summary>
        /// Checks wether a bluetooth device name corresponds to a polux device name.
        /// </summary>
        /// <param name="p_strName"></param>
        /// <returns></returns>
        public static bool IsPoluxDevice(string p_strName)
        {
            DeviceTypes enumCurrentDeviceType = GetDeviceTypeFromName(p_strName);
            // Undefined must sort outside the range 0 to CalibrationBench for this to reject names
            // that are not from a Polux device.
            return enumCurrentDeviceType >= 0 && enumCurrentDeviceType <= DeviceTypes.CalibrationBench;
        }

        /// <summary>
        /// Sets the devices list according to existing paired devices.
        /// </summary>
        public static async Task UpdateDevicesList()
        {
            // The shared list is emptied before the await, so readers briefly see it empty while
            // the platform lookup runs.
            m_arpdItems.Clear();

            List<PoluxDevice> l_arpdPaired = await DependencyService.Get<IPlatformBluetoothSerialPort>().GetPoluxDevicesListAsync();
            l_arpdPaired.Sort();

            foreach (PoluxDevice pdCurrent in l_arpdPaired)
            {
                m_arpdItems.Add(pdCurrent);
            }
        }

        /// <summary>
        /// Returnd a Polux device type from its Bluetooth name.
        /// </summary>
        /// <param name="p_strName">Device name.</param>
        /// <returns>Polux device type.</returns>
        static internal DeviceTypes GetDeviceTypeFromName(string p_strName)
        {
            // The character at index 6 is read without a length check, so a name of exactly
            // "POLUX_" would throw. Any other character after the prefix maps to PoluxIV.
            if (p_strName.ToUpper().StartsWith(Constants.PoluxIVNamePrefix))
            {
                if (p_strName[6] == '2') return DeviceTypes.PoluxII;
                if (p_strName[6] == '3') return DeviceTypes.PoluxIII;
                return DeviceTypes.PoluxIV;
            }
            else if (p_strName.ToUpper().StartsWith(Constants.PoluxVNamePrefix))
            {
                return DeviceTypes.PoluxV;
            }
            else if (p_strName.ToUpper().StartsWith(Constants.OriginalBTNamePrefix))
            {
                return DeviceTypes.PoluxV;
            }
            else if (p_strName.ToUpper().StartsWith(Constants.CalibrationBenchVPrefix))
            {
                return DeviceTypes.CalibrationBench;
            }

            return DeviceTypes.Undefined;
        }

        #endregion

        #region IComparable implementation

        public int CompareTo(object p_objValue)
        {
            // Ordering is by Name with the current culture's string comparison. A null Name on
            // this side throws.
            if (!(p_objValue is PoluxDevice)) throw new ArgumentException("PoluxDevice must be compared to another PoluxDevice object. p_objValue is not of kind of Poluxdevice", "p_objValue");
            return Name.CompareTo(((PoluxDevice)p_objValue).Name);
        }
        #endregion

    }

    /// <summary>
    /// Argument for ReceiveProgress event of PoluxCommunicator class
    /// </summary>
    public class ProgressEventHandlerArgs : EventArgs
    {
        #region Members
        int m_nProgressPercent;
        #endregion

        #region Properties
        /// <summary>
        /// Progress value in percent of bytes received, when a PoluxCommunicator object sends a command
        /// </summary>
        public int ProgressPercent { get { return m_nProgressPercent; } }
        #endregion

        #region Methods
        internal ProgressEventHandlerArgs(int p_nProgressPercent)
        {
            // Only the upper bound is capped, since the percent computed from buffered text can
            // pass 100.
            m_nProgressPercent = Math.Min(100, p_nProgressPercent);
        }
        #endregion
    }
}
