/*
 * Wraps one reply from the Polux device, or a simulated one, and turns its text into an error
 * state that callers can act on. Received replies go through the StringBuilder constructor: the
 * base Initialize parses the text, a switch maps status words to errors, and a reply with no
 * status error is then checked by UpdatePoluxNeedsResetError for a malformed serial, code, counter
 * or measurement. Validate must be called afterwards to range-check integer results against the
 * command sent, using the type chosen by GetCommandResultType. In simulation mode
 * GetSimulationResponse builds canned replies through the command/content constructor, sharing
 * static ramp counters and one random generator across all instances.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.IO;
using System.Text;

namespace WELRINEX.Polux.Communication
{
    /// <summary>
    /// This the response that Polux device send (internal or test messages have a null command ID value)
    /// </summary>
    public class Response : BaseMessage
    {
        /// <summary>
        /// Holds the classified error. The parsing constructor sets it from a status word or the
        /// reset check, and Validate may later set WrongResult. IsSucceed, ErrorDescription and the
        /// three retry properties all read this one field.
        /// </summary>
        private ResponseErrors m_reError;

        /// <summary>
        /// Shared by every simulated measurement. It is created on the first call to
        /// GetRandomMeasurement, so all later draws come from the same generator.
        /// </summary>
        private static Random m_rRandom = null;
        /// <summary>
        /// Simulated force level, moved one step per simulated ReadForce call and kept between 0
        /// and 255. It is static, so calls from any instance continue the same ramp.
        /// </summary>
        private static Int32 m_nSimulationForce = 0;
        /// <summary>
        /// Direction of the force ramp: true climbs, false descends. It flips only on a call that
        /// finds the level already at a bound.
        /// </summary>
        private static Boolean m_bIsSimulationForceInc = true;
        /// <summary>
        /// Simulated moisture level, moved exactly like the force level but stored separately.
        /// </summary>
        private static Int32 m_nSimulationMoisture = 0;
        /// <summary>
        /// Direction of the moisture ramp, independent of the force direction.
        /// </summary>
        private static Boolean m_bIsSimulationMoistureInc = true;

        /// <summary>
        /// Gets a value indicated if the response is received without error and with valid content
        /// </summary>
        public Boolean IsSucceed { get { return IsValid && (m_reError == ResponseErrors.None); } }

        /// <summary>
        /// Gets the error
        /// </summary>
        public ResponseErrors Error { get { return m_reError; } }

        /// <summary>
        /// Gets the error description
        /// </summary>
        public String ErrorDescription
        {
            get
            {
                // Maps each error to a fixed English text. Any error not listed, such as
                // WrongResult set by Validate, falls to the default "Invalid message".
                switch (m_reError)
                {
                    // No error gives an empty string, so every branch returns a non-null text.
                    case ResponseErrors.None:
                        return String.Empty;

                    case ResponseErrors.MessageCorrupted:
                        return "Message corrupted";

                    case ResponseErrors.OperationFailed:
                        return "Operation failed";

                    case ResponseErrors.WrongCode:
                        return "Wrong Polux code";

                    case ResponseErrors.PoluxNeedsReset:
                        return "Polux needs reset";

                    default:
                        return "Invalid message";
                }
            }
        }

        /// <summary>
        /// Gets the type of the result
        /// </summary>
        public ResponseResultTypes ResultType { get { return GetCommandResultType(this.Command); } }

        /// <summary>
        /// Gets a boolean indicating that it is not necessary to send the error again (Error #98)
        /// </summary>
        internal Boolean IsErrorToRetryImmediately
        {
            get
            {
                // Returns true for every error except WrongCode and PoluxNeedsReset. This includes
                // None, MessageCorrupted, OperationFailed and WrongResult.
                if (m_reError == ResponseErrors.WrongCode)
                {
                    return false;
                }
                else if (m_reError == ResponseErrors.PoluxNeedsReset)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Gets a boolean indicating that it is necessary to send again when error occured
        /// </summary>
        internal Boolean IsErrorNeedToRetry
        {
            get
            {
                // Only PoluxNeedsReset stops a retry; every other value returns true. WrongCode is
                // therefore retried, but not immediately, because IsErrorToRetryImmediately
                // returns false for it.
                if (m_reError == ResponseErrors.PoluxNeedsReset)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Gets a boolean indicating that it is not necessary to wait long time
        /// </summary>
        internal Boolean IsRealTime
        {
            get
            {
                // These commands are polled live, so their replies are treated as real-time
                // rather than as long waits.
                switch (this.Command)
                {
                    // GetForceFactor counts as real-time here, but GetSimulationResponse has no
                    // case for it, so simulating it throws.
                    case PoluxCommands.GetForceFactor:
                    case PoluxCommands.ReadForce:
                    case PoluxCommands.ReadMoisture:
                    case PoluxCommands.ReadTemperature:
                        return true;

                    // Every other command counts as not real-time, including the measurement
                    // transfers.
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Creates a new response
        /// </summary>
        internal Response() : base() { }

        /// <summary>
        /// Creates a new response
        /// </summary>
        /// <param name="p_pcCommand">Command ID</param>
        /// <param name="p_strContent">Content</param>
        internal Response(PoluxCommands p_pcCommand, String p_strContent) : base()
        {
            // The command number is padded to three digits with invariant culture, e.g. a command
            // value of 7 becomes "007", so the header has a fixed width. Unlike the StringBuilder
            // constructor, this one classifies no status words, so the error field keeps its
            // initial value.
            String l_strCommand = String.Format(CultureInfo.InvariantCulture, "{0:000}", (Int32)p_pcCommand);
            // The checksum is taken over the same command text and content that are joined on the
            // next line, so it matches the framed string.
            String l_strChecksum = BaseMessage.GetChecksum(0, new String[] { l_strCommand, p_strContent });
            // The framing order is command, content, checksum. The string goes through the same
            // Initialize used for received replies.
            this.Initialize(l_strCommand + p_strContent + l_strChecksum);
        }

        /// <summary>
        /// Creates a new response
        /// </summary>
        /// <param name="p_sbResponse">Complete response</param>
        internal Response(StringBuilder p_sbResponse) : base()
        {
            // The text is taken out of the builder once; the steps below work on this string.
            String l_strResponse = p_sbResponse.ToString();
            // Unless the reply begins with "MSG C", every "RRUPTED" fragment is removed before
            // parsing. A reply that begins with the full marker keeps it, so the switch below can
            // still match "MSG CORRUPTED".
            if (!l_strResponse.StartsWith("MSG C"))
            {
                l_strResponse = l_strResponse.Replace("RRUPTED", String.Empty);
            }

            // Initialize must run first, because it fills m_strContent, which the switch reads.
            this.Initialize(l_strResponse);
            // Matching uses the upper-cased content, so status words are recognized in any letter
            // case. Content that matches none of them leaves the error unchanged.
            switch (m_strContent.ToUpper())
            {
                case "MSG CORRUPTED":
                    m_reError = ResponseErrors.MessageCorrupted;
                    break;

                case "FAILED":
                    m_reError = ResponseErrors.OperationFailed;
                    break;

                // WrongCode is later read by IsErrorToRetryImmediately, which returns false for
                // it.
                case "WRONG CODE":
                    m_reError = ResponseErrors.WrongCode;
                    break;
            }

            // Only a value reply is checked for a malformed serial, code, counter or measurement;
            // a status word keeps its own error, so the user sees WRONG CODE or FAILED.
            if (m_reError == ResponseErrors.None)
                this.UpdatePoluxNeedsResetError();
        }

        /// <summary>
        /// Gets a response at simulation mode
        /// </summary>
        internal static Response GetSimulationResponse(PoluxCommands p_pcCommand)
        {
            // Each canned reply is built through the command/content constructor, so it carries a
            // checksum computed the same way as a framed message. A command with no case falls out
            // of the switch to the exception at the end.
            switch (p_pcCommand)
            {
                // StartMeasurement and GetScrewMeasurement are both simulated with the FAILED
                // status word.
                case PoluxCommands.StartMeasurement:
                    return new Response(p_pcCommand, "FAILED");

                // Measurements are read from the embedded sample file instead of using a fixed
                // string.
                case PoluxCommands.GetMeasurement:
                    return Response.GetRandomMeasurement();

                case PoluxCommands.GetScrewMeasurement:
                    return new Response(p_pcCommand, "FAILED");

                case PoluxCommands.GetSerialNumber:
                    // This serial has the shape UpdatePoluxNeedsResetError accepts: it starts with
                    // PX05 and has dashes at indices 4 and 7.
                    return new Response(p_pcCommand, "PX05-01-SIMU");

                case PoluxCommands.GetCode:
                    return new Response(p_pcCommand, "-TEST-");

                case PoluxCommands.GetFirmwareVersion:
                    return new Response(p_pcCommand, "V_31_05_2017_14:10");

                case PoluxCommands.GetTotalMeasurementCount:
                    return new Response(p_pcCommand, "500");

                // Date and time come from the host clock, formatted as ddMMyyyy and HHmmss with
                // invariant culture. The result is all digits, so it would also pass the digit
                // check.
                case PoluxCommands.GetDate:
                    return new Response(p_pcCommand, string.Format(CultureInfo.InvariantCulture, "{0:ddMMyyyy}", System.DateTime.Now));

                case PoluxCommands.GetTime:
                    return new Response(p_pcCommand, string.Format(CultureInfo.InvariantCulture, "{0:HHmmss}", System.DateTime.Now));

                case PoluxCommands.GetCalibrationDate:
                    return new Response(p_pcCommand, "01012017");

                case PoluxCommands.GetCalibrationTime:
                    return new Response(p_pcCommand, "140000");

                case PoluxCommands.GetCalibrationMeasurementCount:
                    return new Response(p_pcCommand, "25");

                case PoluxCommands.GetMemoryMeasurementCount:
                    return new Response(p_pcCommand, "25");

                case PoluxCommands.SetSerialNumber:
                case PoluxCommands.SetCode:
                case PoluxCommands.SetDate:
                case PoluxCommands.SetTime:
                case PoluxCommands.SetSpinsLength:
                case PoluxCommands.SetScreenOrientation:
                    return new Response(p_pcCommand, "OK");

                case PoluxCommands.GetTotalScrewTime:
                    return new Response(p_pcCommand, "100");

                case PoluxCommands.GetDetection01:
                case PoluxCommands.GetDetection02:
                case PoluxCommands.GetDetection03:
                    // All three detection getters return the same slash-separated pair.
                    return new Response(p_pcCommand, "0001/080");

                case PoluxCommands.SetTotalScrewTime:
                case PoluxCommands.SetFastScrewTime:
                case PoluxCommands.SetDetection01:
                case PoluxCommands.SetDetection02:
                case PoluxCommands.SetDetection03:
                case PoluxCommands.SetMeasurementPointsDuplication:
                case PoluxCommands.SetAutoScrewInTrigger:
                    return new Response(p_pcCommand, "OK");

                case PoluxCommands.GetMeasurementPointsDuplication:
                    return new Response(p_pcCommand, "1");

                case PoluxCommands.SetMechanicVersion:
                    return new Response(p_pcCommand, "OK");

                case PoluxCommands.GetMechanicVersion:
                    return new Response(p_pcCommand, "1");

                case PoluxCommands.GetScreenOrientation:
                    return new Response(p_pcCommand, "D");

                case PoluxCommands.SetCalibrationForceZero:
                case PoluxCommands.SetManualCalibrationForceValue:
                    return new Response(p_pcCommand, "OK");

                // Automatic force calibration answers with a value and a status joined by a slash,
                // unlike the plain OK of the other setters.
                case PoluxCommands.SetAutomaticCalibrationForceValue:
                    return new Response(p_pcCommand, "200/OK");

                case PoluxCommands.SetCalibrationMoistureValue:
                    return new Response(p_pcCommand, "OK");

                // Force follows a triangle wave: each call moves one step toward the current
                // bound, and a call at a bound only flips the direction, so that bound is returned
                // twice. E.g. rising from 254, a call returns "255", the next returns "255" again
                // and turns downward, and the one after returns "254".
                case PoluxCommands.ReadForce:
                    if (m_bIsSimulationForceInc)
                    {
                        if (m_nSimulationForce < 255)
                        {
                            m_nSimulationForce++;
                        }
                        else
                        {
                            m_bIsSimulationForceInc = false;
                        }
                    }
                    else
                    {
                        if (m_nSimulationForce > 0)
                        {
                            m_nSimulationForce--;
                        }
                        else
                        {
                            m_bIsSimulationForceInc = true;
                        }
                    }

                    // Padded to three digits, e.g. 7 becomes "007"; the range 0 to 255 always
                    // fits.
                    return new Response(p_pcCommand, String.Format(CultureInfo.InvariantCulture, "{0:000}", m_nSimulationForce));

                // Same ramp as force, but with its own level and direction, so the two signals
                // move independently.
                case PoluxCommands.ReadMoisture:
                    if (m_bIsSimulationMoistureInc)
                    {
                        if (m_nSimulationMoisture < 255)
                        {
                            m_nSimulationMoisture++;
                        }
                        else
                        {
                            m_bIsSimulationMoistureInc = false;
                        }
                    }
                    else
                    {
                        if (m_nSimulationMoisture > 0)
                        {
                            m_nSimulationMoisture--;
                        }
                        else
                        {
                            m_bIsSimulationMoistureInc = true;
                        }
                    }

                    return new Response(p_pcCommand, String.Format(CultureInfo.InvariantCulture, "{0:000}", m_nSimulationMoisture));

                // Temperature stays constant in simulation.
                case PoluxCommands.ReadTemperature:
                    return new Response(p_pcCommand, "20");

                case PoluxCommands.SetCalibrationDate:
                case PoluxCommands.SetCalibrationTime:
                case PoluxCommands.ResetCalibrationMeasurementCount:
                case PoluxCommands.ResetAutonomousMeasurementIndex:
                case PoluxCommands.SetAutoSwitchOffTime:
                case PoluxCommands.SetMoistureMeasurementDuration:
                case PoluxCommands.LightUpScreenPixels:
                case PoluxCommands.LightUpLEDs:
                case PoluxCommands.SwitchOff:
                case PoluxCommands.FactoryReset:
                case PoluxCommands.StartCalibrationProcedure:
                    return new Response(p_pcCommand, "OK");

                case PoluxCommands.GetAutoSwitchOffTime:
                    return new Response(p_pcCommand, "9999");

                case PoluxCommands.GetMoistureMeasurementDuration:
                    return new Response(p_pcCommand, "010");

                case PoluxCommands.SetDeviceType:
                    return new Response(p_pcCommand, "OK");

                case PoluxCommands.GetDeviceType:
                    return new Response(p_pcCommand, "P");

                case PoluxCommands.GetLeftCalibrationGain:
                    return new Response(p_pcCommand, "00000.00000");

                case PoluxCommands.SetLeftCalibrationGain:
                    return new Response(p_pcCommand, "OK");

                case PoluxCommands.GetLeftCalibrationOffset:
                    return new Response(p_pcCommand, "00000.00000");

                case PoluxCommands.SetLeftCalibrationOffset:
                    return new Response(p_pcCommand, "OK");

                case PoluxCommands.GetRightCalibrationGain:
                    return new Response(p_pcCommand, "00000.00000");

                case PoluxCommands.SetRightCalibrationGain:
                    return new Response(p_pcCommand, "OK");

                case PoluxCommands.GetRightCalibrationOffset:
                    return new Response(p_pcCommand, "00000.00000");

                case PoluxCommands.SetRightCalibrationOffset:
                    return new Response(p_pcCommand, "OK");

                case PoluxCommands.GetAutoScrewInTrigger:
                    return new Response(p_pcCommand, "000");
            }

            // Reached by any command without a case above. Examples are GetForceFactor,
            // GetElectronicVersion, GetFastScrewTime and ClearMeasurementsMemory, which have
            // result types but no simulated reply.
            throw new InvalidOperationException(String.Format("\"{0}\" is not available in simulation mode", new Object[] { p_pcCommand }));
        }

        /// <summary>
        /// Validates the response
        /// </summary>
        /// <param name="p_ctsCommand">Command sent</param>
        internal void Validate(CommandToSend p_ctsCommand)
        {
            // Skips responses that Initialize left invalid; they already fail IsSucceed through
            // IsValid.
            if (!this.IsValid) return;
            // Only commands that ask for result validation are checked.
            if (!p_ctsCommand.MustValidateResult) return;
            // Only integer-typed results, as chosen by GetCommandResultType, are compared. String,
            // date, double and OK/FAILED replies pass through untouched.
            if (this.ResultType != ResponseResultTypes.Integer) return;

            // A value outside the command's criteria turns the response into a WrongResult error,
            // which makes IsSucceed false.
            if (!p_ctsCommand.MeetsCriteria(this.IntContent))
            {
                m_reError = ResponseErrors.WrongResult;
            }
        }

        /// <summary>
        /// Gets a random measurement
        /// </summary>
        /// <returns>Measurement</returns>
        private static Response GetRandomMeasurement()
        {
            // Uses the parameterless constructor and fills the response through the Initialize
            // overload that takes the command, PoluxCommand.PoluxCode and one line of the sample
            // file.
            Response l_respResponse = new Response();
            // The generator is created on the first call and kept in the static field for later
            // draws.
            if (m_rRandom == null)
            {
                m_rRandom = new Random();
            }
            // Next(0, 200) yields 0 to 199, so the resource needs at least 200 lines for every
            // draw to land on a line.
            Int32 l_nIndex = m_rRandom.Next(0, 200);
            Assembly l_aAssembly = typeof(Response).GetTypeInfo().Assembly;
            // This is the manifest resource name inside this assembly. GetManifestResourceStream
            // returns null if no resource has this name, and the StreamReader constructor then
            // throws.
            String l_strResourceName = "WELRINEX.Polux.Measurement.Simulation.txt";
            using (Stream l_stmStream = l_aAssembly.GetManifestResourceStream(l_strResourceName))
            {
                using (StreamReader l_rdReader = new StreamReader(l_stmStream))
                {
                    // Skips l_nIndex lines, so the next ReadLine returns the line at that
                    // zero-based position. E.g. a draw of 3 skips three lines and uses the fourth.
                    for(Int32 l_i = 0; l_i < l_nIndex; l_i++)
                    {
                        l_rdReader.ReadLine();
                    }
                    l_respResponse.Initialize(PoluxCommands.GetMeasurement, PoluxCommand.PoluxCode, l_rdReader.ReadLine());
                }
            }

            return l_respResponse;
        }

        /// <summary>
        /// Gets the type of the command result
        /// </summary>
        /// <param name="p_cCommand">The command</param>
        private static ResponseResultTypes GetCommandResultType(PoluxCommands p_cCommand)
        {
            // Drives ResultType, which Validate uses to decide whether an integer check applies.
            // Commands without a case map to None, and so does SetBluetoothName explicitly;
            // Validate never checks these.
            switch (p_cCommand)
            {
                case PoluxCommands.ClearMeasurementsMemory:
                    return ResponseResultTypes.OKFailed;

                case PoluxCommands.FactoryReset:
                    return ResponseResultTypes.OKFailed;

                case PoluxCommands.GetAutoSwitchOffTime:
                    return ResponseResultTypes.Integer;

                case PoluxCommands.GetCalibrationDate:
                    return ResponseResultTypes.DateTime;

                case PoluxCommands.GetCalibrationMeasurementCount:
                    return ResponseResultTypes.Integer;

                case PoluxCommands.GetCalibrationTime:
                    return ResponseResultTypes.DateTime;

                case PoluxCommands.GetCode:
                    return ResponseResultTypes.String;

                case PoluxCommands.GetDate:
                    return ResponseResultTypes.DateTime;

                case PoluxCommands.GetDetection01:
                    // The three detection getters share one result type.
                    return ResponseResultTypes.DetectionSlope;

                case PoluxCommands.GetDetection02:
                    return ResponseResultTypes.DetectionSlope;

                case PoluxCommands.GetDetection03:
                    return ResponseResultTypes.DetectionSlope;

                case PoluxCommands.GetDeviceType:
                    return ResponseResultTypes.String;

                case PoluxCommands.GetFastScrewTime:
                    return ResponseResultTypes.Integer;

                case PoluxCommands.GetFirmwareVersion:
                    return ResponseResultTypes.String;

                // Measurement replies are typed as strings, so Validate never range-checks them.
                // Their digits are checked only by UpdatePoluxNeedsResetError.
                case PoluxCommands.GetMeasurement:
                    return ResponseResultTypes.String;

                case PoluxCommands.GetScrewMeasurement:
                    return ResponseResultTypes.String;

                case PoluxCommands.GetMeasurementPointsDuplication:
                    return ResponseResultTypes.Integer;

                case PoluxCommands.GetMechanicVersion:
                    return ResponseResultTypes.Integer;

                case PoluxCommands.GetMemoryMeasurementCount:
                    return ResponseResultTypes.Integer;

                case PoluxCommands.GetMoistureMeasurementDuration:
                    return ResponseResultTypes.Integer;

                case PoluxCommands.GetScreenOrientation:
                    return ResponseResultTypes.String;

                case PoluxCommands.GetElectronicVersion:
                    return ResponseResultTypes.Integer;

                case PoluxCommands.GetForceFactor:
                    return ResponseResultTypes.Integer;

                case PoluxCommands.GetAutoScrewInTrigger:
                    return ResponseResultTypes.Integer;

                case PoluxCommands.GetSerialNumber:
                    return ResponseResultTypes.String;

                case PoluxCommands.GetTime:
                    return ResponseResultTypes.DateTime;

                case PoluxCommands.GetTotalMeasurementCount:
                    return ResponseResultTypes.Integer;

                case PoluxCommands.GetTotalScrewTime:
                    return ResponseResultTypes.Integer;

                case PoluxCommands.LightUpLEDs:
                    return ResponseResultTypes.OKFailed;

                case PoluxCommands.LightUpScreenPixels:
                    return ResponseResultTypes.OKFailed;

                case PoluxCommands.ReadForce:
                    return ResponseResultTypes.Integer;

                case PoluxCommands.ReadMoisture:
                    return ResponseResultTypes.Integer;

                case PoluxCommands.ReadTemperature:
                    return ResponseResultTypes.Integer;

                case PoluxCommands.ResetAutonomousMeasurementIndex:
                    return ResponseResultTypes.OKFailed;

                case PoluxCommands.ResetCalibrationMeasurementCount:
                    return ResponseResultTypes.OKFailed;

                case PoluxCommands.ResetMeasurementCount:
                    return ResponseResultTypes.OKFailed;

                case PoluxCommands.SendPoluxIVCode:
                    return ResponseResultTypes.String;

                // Unlike the other setters, this one is typed Integer, so a call marked for
                // validation has its reply range-checked.
                case PoluxCommands.SetAutomaticCalibrationForceValue:
                    return ResponseResultTypes.Integer;

                case PoluxCommands.SetAutoSwitchOffTime:
                    return ResponseResultTypes.OKFailed;

                case PoluxCommands.SetBluetoothName:
                    return ResponseResultTypes.None;

                case PoluxCommands.SetCalibrationDate:
                    return ResponseResultTypes.OKFailed;

                case PoluxCommands.SetCalibrationForceZero:
                    return ResponseResultTypes.OKFailed;

                case PoluxCommands.SetCalibrationMoistureValue:
                    return ResponseResultTypes.OKFailed;

                case PoluxCommands.SetCalibrationTime:
                    return ResponseResultTypes.OKFailed;

                case PoluxCommands.SetCode:
                    return ResponseResultTypes.OKFailed;

                case PoluxCommands.SetDate:
                    return ResponseResultTypes.OKFailed;

                case PoluxCommands.SetDetection01:
                    return ResponseResultTypes.OKFailed;

                case PoluxCommands.SetDetection02:
                    return ResponseResultTypes.OKFailed;

                case PoluxCommands.SetDetection03:
                    return ResponseResultTypes.OKFailed;

                case PoluxCommands.SetDeviceType:
                    return ResponseResultTypes.OKFailed;

                case PoluxCommands.SetFastScrewTime:
                    return ResponseResultTypes.OKFailed;

                case PoluxCommands.SetManualCalibrationForceValue:
                    return ResponseResultTypes.OKFailed;

                case PoluxCommands.SetMeasurementPointsDuplication:
                    return ResponseResultTypes.OKFailed;

                case PoluxCommands.SetMechanicVersion:
                    return ResponseResultTypes.OKFailed;

                case PoluxCommands.SetMoistureMeasurementDuration:
                    return ResponseResultTypes.OKFailed;

                case PoluxCommands.SetScreenOrientation:
                    return ResponseResultTypes.OKFailed;

                case PoluxCommands.SetSerialNumber:
                    return ResponseResultTypes.OKFailed;

                case PoluxCommands.SetSpinsLength:
                    return ResponseResultTypes.OKFailed;

                case PoluxCommands.SetTime:
                    return ResponseResultTypes.OKFailed;

                case PoluxCommands.SetAutoScrewInTrigger:
                    return ResponseResultTypes.OKFailed;

                case PoluxCommands.SetTotalScrewTime:
                    return ResponseResultTypes.OKFailed;

                case PoluxCommands.StartCalibrationProcedure:
                    return ResponseResultTypes.OKFailed;

                case PoluxCommands.StartMeasurement:
                    return ResponseResultTypes.OKFailed;

                case PoluxCommands.SwitchOff:
                    return ResponseResultTypes.OKFailed;

                case PoluxCommands.WaitPoluxIVMeasurement:
                    return ResponseResultTypes.OKFailed;

                // Calibration gains and offsets are read back as doubles, while their setters
                // answer with OK/FAILED.
                case PoluxCommands.GetLeftCalibrationGain:
                    return ResponseResultTypes.Double;

                case PoluxCommands.SetLeftCalibrationGain:
                    return ResponseResultTypes.OKFailed;

                case PoluxCommands.GetLeftCalibrationOffset:
                    return ResponseResultTypes.Double;

                case PoluxCommands.SetLeftCalibrationOffset:
                    return ResponseResultTypes.OKFailed;

                case PoluxCommands.GetRightCalibrationGain:
                    return ResponseResultTypes.Double;

                case PoluxCommands.SetRightCalibrationGain:
                    return ResponseResultTypes.OKFailed;

                case PoluxCommands.GetRightCalibrationOffset:
                    return ResponseResultTypes.Double;

                case PoluxCommands.SetRightCalibrationOffset:
                    return ResponseResultTypes.OKFailed;

                default:
                    return ResponseResultTypes.None;
            }
        }

        /// <summary>
        /// Updates "PoluxNeedsReset" error
        /// </summary>
        private void UpdatePoluxNeedsResetError()
        {
            // Replies to PoluxIV commands skip every check below.
            if (this.IsPoluxIVCommand)
            {
                return;
            }

            // Runs only when no status word set an error. Each failing case sets PoluxNeedsReset
            // and returns at once, and commands without a case are never checked.
            switch (this.Command)
            {
                case PoluxCommands.GetSerialNumber:
                    // A serial is accepted when it starts with PX05 and has dashes at indices 4
                    // and 7, e.g. "PX05-01-SIMU". Anything else marks the device for reset.
                    if (this.Content.StartsWith("PX05") && (this.Content[4] == '-') && (this.Content[7] == '-'))
                    {
                        break;
                    }
                    else
                    {
                        m_reError = ResponseErrors.PoluxNeedsReset;
                        return;
                    }

                case PoluxCommands.GetCode:
                    // A code equal to this placeholder marks the device for reset. Any other code
                    // passes, including the simulated "-TEST-".
                    const String INITIAL_CODE = "??????";
                    if (this.Content == INITIAL_CODE)
                    {
                        m_reError = ResponseErrors.PoluxNeedsReset;
                        return;
                    };
                    break;

                case PoluxCommands.GetTotalMeasurementCount:
                case PoluxCommands.GetDate:
                case PoluxCommands.GetTime:
                case PoluxCommands.GetCalibrationDate:
                case PoluxCommands.GetCalibrationTime:
                case PoluxCommands.GetCalibrationMeasurementCount:
                case PoluxCommands.GetMemoryMeasurementCount:
                    // Every character must be an ASCII digit, e.g. "01012017" passes and
                    // "0101X017" fails. Empty content has no characters, so it passes.
                    foreach (Char l_cChar in this.Content)
                    {
                        if ((l_cChar < '0') || (l_cChar > '9'))
                        {
                            m_reError = ResponseErrors.PoluxNeedsReset;
                            return;
                        }
                    }
                    break;

                case PoluxCommands.GetMeasurement:
                    // Only indices 2 to 7 inclusive, six characters, must be digits. The first two
                    // characters and anything after index 7 are not checked.
                    for (int l_i = 2; l_i <= 7; l_i++)
                    {
                        Char l_cChar = this.Content[l_i];
                        if ((l_cChar < '0') || (l_cChar > '9'))
                        {
                            m_reError = ResponseErrors.PoluxNeedsReset;
                            return;
                        }
                    }
                    break;

                // Firmware text is not checked, so a version string containing letters and
                // punctuation, like the simulated one, is accepted.
                case PoluxCommands.GetFirmwareVersion:
                    break;
            }
        }


    }
}
