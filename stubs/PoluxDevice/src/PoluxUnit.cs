// Stand-in for a Polux device: answers, over the Bluetooth stand-in's RFCOMM link, the serial protocol that PoluxCommunicator speaks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace PoluxStandIn
{
    /// <summary>
    /// A Polux device. Host frames are STX NNN CODE CONTENT CC ETX: NNN the command number, CODE six characters, CC the last
    /// two hex digits of the ASCII sum of what precedes it. Replies are NNN CONTENT CC (MSG CORRUPTED CC for a frame it cannot
    /// read), between STX and ETX from Polux V on, after STX and ended by CR LF on the older devices (names POLUX_...).
    /// Commands under 101 need the device's code, the others the service code; a wrong one is answered WRONG CODE.
    /// Its stored measurements are the lines of the file named by BRALADEX_POLUX_MEASUREMENTS (one GetMeasurement content
    /// a line); each connection reads them from the first.
    /// </summary>
    public sealed class PoluxUnit
    {
        const char STX = '\x0002';
        const char ETX = '\x0003';
        const string SERVICE_CODE = "123A56";
        const string DATE_FORMAT = "ddMMyyyy";
        const string TIME_FORMAT = "HHmmss";
        static readonly CultureInfo s_ciInvariant = CultureInfo.InvariantCulture;

        enum Commands
        {
            GetMeasurement = 2, GetSerialNumber = 101, GetCode = 102, GetFirmwareVersion = 103, GetTotalMeasurementCount = 104,
            GetDate = 105, GetTime = 106, GetCalibrationDate = 107, GetCalibrationTime = 108, GetCalibrationMeasurementCount = 109,
            GetMemoryMeasurementCount = 110, SetDate = 113, SetTime = 114, GetScreenOrientation = 131, GetForceFactor = 134,
            ReadForce = 205, ReadMoisture = 206, ReadTemperature = 207, ResetCalibrationMeasurementCount = 210,
            ClearMeasurementsMemory = 211, ResetMeasurementCount = 212, ResetAutonomousMeasurementIndex = 213,
            LightUpScreenPixels = 216, LightUpLEDs = 217, SwitchOff = 218, FactoryReset = 219,
        }

        /// <summary>Each setting command and the command that reads the value back (SetSpinsLength has no reading).</summary>
        static readonly Dictionary<int, int> s_dicSetToGet = new Dictionary<int, int>
        {
            { 112, 102 }, { 115, 115 }, { 116, 131 }, { 122, 117 }, { 123, 118 }, { 124, 119 }, { 125, 120 }, { 126, 121 },
            { 127, 128 }, { 129, 130 }, { 133, 134 }, { 135, 136 }, { 208, 107 }, { 209, 108 }, { 214, 221 }, { 215, 222 },
            { 223, 224 }, { 226, 225 }, { 228, 227 }, { 230, 229 }, { 232, 231 },
        };

        /// <summary>Factory values of the settings that no BRALADEX_ setting gives.</summary>
        static readonly Dictionary<int, string> s_dicFactory = new Dictionary<int, string>
        {
            { 117, "200" }, { 118, "050" }, { 119, "0001/080" }, { 120, "0001/080" }, { 121, "0001/080" }, { 128, "1" },
            { 130, "1" }, { 131, "D" }, { 132, "1" }, { 136, "000" }, { 221, "0600" }, { 222, "010" }, { 224, "P" },
            { 225, "00000.00000" }, { 227, "00000.00000" }, { 229, "00000.00000" }, { 231, "00000.00000" },
        };

        static readonly Dictionary<string, PoluxUnit> s_dicUnits = new Dictionary<string, PoluxUnit>();

        readonly Dictionary<int, string> m_dicValues = new Dictionary<int, string>();
        readonly StringBuilder m_sbFrame = new StringBuilder();
        readonly DateTime m_dtCalibration;
        TimeSpan m_tsClockOffset;
        bool m_bInFrame;
        bool m_bIsPoluxV;
        int m_nNextMeasurement;
        int? m_nTotalCount;
        int? m_nCalibrationCount;

        PoluxUnit()
        {
            // The device clock starts at BRALADEX_POLUX_CLOCK (yyyy-MM-dd HH:mm:ss) when given, else at the phone's time.
            DateTime l_dtStart;
            if (DateTime.TryParseExact(Setting("POLUX_CLOCK", string.Empty), "yyyy-MM-dd HH:mm:ss", s_ciInvariant, DateTimeStyles.None, out l_dtStart))
            {
                m_tsClockOffset = l_dtStart - DateTime.Now;
            }
            m_dtCalibration = Clock;
        }

        DateTime Clock => DateTime.Now + m_tsClockOffset;

        /// <summary>
        /// Connects to the device at this address, which keeps its state from one connection to the next; its name tells
        /// its type. Returns the link: the bytes sent to the device give the bytes it answers.
        /// </summary>
        public static Func<byte[], byte[]> Connect(string p_strAddress, string p_strName)
        {
            PoluxUnit l_puUnit;
            lock (s_dicUnits)
            {
                if (!s_dicUnits.TryGetValue(p_strAddress, out l_puUnit))
                {
                    l_puUnit = new PoluxUnit();
                    s_dicUnits.Add(p_strAddress, l_puUnit);
                }
            }
            lock (l_puUnit)
            {
                l_puUnit.m_bIsPoluxV = !p_strName.ToUpperInvariant().StartsWith("POLUX_");
                l_puUnit.m_bInFrame = false;
                l_puUnit.m_nNextMeasurement = 0;
            }
            return l_puUnit.Receive;
        }

        byte[] Receive(byte[] p_arbData)
        {
            StringBuilder l_sbReply = new StringBuilder();
            lock (this)
            {
                foreach (char l_cCurrent in Encoding.Latin1.GetString(p_arbData))
                {
                    if (l_cCurrent == STX)
                    {
                        m_sbFrame.Clear();
                        m_bInFrame = true;
                    }
                    else if (m_bInFrame && l_cCurrent == ETX)
                    {
                        m_bInFrame = false;
                        string l_strBody = Answer(m_sbFrame.ToString());
                        l_sbReply.Append(STX).Append(l_strBody).Append(GetChecksum(l_strBody)).Append(m_bIsPoluxV ? ETX.ToString() : "\r\n");
                    }
                    else if (m_bInFrame)
                    {
                        m_sbFrame.Append(l_cCurrent);
                    }
                }
            }
            return Encoding.ASCII.GetBytes(l_sbReply.ToString());
        }

        string Answer(string p_strFrame)
        {
            int l_nCommand;
            if (p_strFrame.Length < 11
                || !int.TryParse(p_strFrame.Substring(0, 3), NumberStyles.None, s_ciInvariant, out l_nCommand)
                || GetChecksum(p_strFrame.Substring(0, p_strFrame.Length - 2)) != p_strFrame.Substring(p_strFrame.Length - 2))
            {
                return "MSG CORRUPTED";
            }
            string l_strCode = p_strFrame.Substring(3, 6);
            string l_strContent = p_strFrame.Substring(9, p_strFrame.Length - 11);
            if (l_strCode != (l_nCommand < 101 ? GetValue((int)Commands.GetCode) : SERVICE_CODE))
            {
                return p_strFrame.Substring(0, 3) + "WRONG CODE";
            }
            return p_strFrame.Substring(0, 3) + (Execute(l_nCommand, l_strContent) ?? "FAILED");
        }

        /// <summary>Carries out a command; null when it fails or the device does not know it.</summary>
        string Execute(int p_nCommand, string p_strContent)
        {
            List<string> l_lstStored = GetStoredMeasurements();
            DateTime l_dtValue;
            switch ((Commands)p_nCommand)
            {
                case Commands.GetMeasurement:
                    // Without content the next stored measurement, else the one at that position (from 1).
                    int l_nIndex = m_nNextMeasurement;
                    if (p_strContent.Length > 0 && !int.TryParse(p_strContent, NumberStyles.None, s_ciInvariant, out l_nIndex))
                        return null;
                    if (p_strContent.Length > 0)
                        l_nIndex--;
                    else
                        m_nNextMeasurement++;
                    return l_nIndex >= 0 && l_nIndex < l_lstStored.Count ? l_lstStored[l_nIndex] : null;
                case Commands.GetTotalMeasurementCount:
                    return (m_nTotalCount ?? l_lstStored.Count).ToString(s_ciInvariant);
                case Commands.GetCalibrationMeasurementCount:
                    return (m_nCalibrationCount ?? l_lstStored.Count).ToString(s_ciInvariant);
                case Commands.GetMemoryMeasurementCount:
                    return l_lstStored.Count.ToString(s_ciInvariant);
                case Commands.GetDate:
                    return Clock.ToString(DATE_FORMAT, s_ciInvariant);
                case Commands.GetTime:
                    return Clock.ToString(TIME_FORMAT, s_ciInvariant);
                case Commands.SetDate:
                    if (!DateTime.TryParseExact(p_strContent, DATE_FORMAT, s_ciInvariant, DateTimeStyles.None, out l_dtValue))
                        return null;
                    m_tsClockOffset = l_dtValue.Date + Clock.TimeOfDay - DateTime.Now;
                    return "OK";
                case Commands.SetTime:
                    if (!DateTime.TryParseExact(p_strContent, TIME_FORMAT, s_ciInvariant, DateTimeStyles.None, out l_dtValue))
                        return null;
                    m_tsClockOffset = Clock.Date + l_dtValue.TimeOfDay - DateTime.Now;
                    return "OK";
                case Commands.ReadForce:
                case Commands.ReadMoisture:
                case Commands.ReadTemperature:
                    // The live sensors: force, moisture and temperature from BRALADEX_POLUX_SENSORS.
                    string[] l_arstrSensors = Setting("POLUX_SENSORS", "0,0,20").Split(',');
                    int l_nSensor = p_nCommand - (int)Commands.ReadForce;
                    return l_nSensor < l_arstrSensors.Length ? l_arstrSensors[l_nSensor].Trim().PadLeft(3, '0') : null;
                case Commands.ClearMeasurementsMemory:
                    File.WriteAllText(MeasurementsFilePath, string.Empty);
                    m_nNextMeasurement = 0;
                    return "OK";
                case Commands.ResetCalibrationMeasurementCount:
                    m_nCalibrationCount = 0;
                    return "OK";
                case Commands.ResetMeasurementCount:
                    m_nTotalCount = 0;
                    return "OK";
                case Commands.ResetAutonomousMeasurementIndex:
                    m_nNextMeasurement = 0;
                    return "OK";
                case Commands.FactoryReset:
                    m_dicValues.Clear();
                    return "OK";
                case Commands.LightUpScreenPixels:
                case Commands.LightUpLEDs:
                case Commands.SwitchOff:
                    return "OK";
            }

            int l_nReadCommand;
            if (s_dicSetToGet.TryGetValue(p_nCommand, out l_nReadCommand))
            {
                if (!IsValidValue(l_nReadCommand, p_strContent))
                    return null;
                m_dicValues[l_nReadCommand] = p_strContent;
                return "OK";
            }
            return GetValue(p_nCommand);
        }

        /// <summary>A setting takes a value of its kind: G or D for the orientation, six characters for the code, a
        /// number where the setting holds a number.</summary>
        bool IsValidValue(int p_nReadCommand, string p_strValue)
        {
            double l_dValue;
            if (p_nReadCommand == (int)Commands.GetScreenOrientation)
                return p_strValue == "G" || p_strValue == "D";
            if (p_nReadCommand == (int)Commands.GetCode)
                return p_strValue.Length == 6;
            if (double.TryParse(GetValue(p_nReadCommand), NumberStyles.Float, s_ciInvariant, out l_dValue))
                return double.TryParse(p_strValue, NumberStyles.Float, s_ciInvariant, out l_dValue);
            return p_strValue.Length > 0;
        }

        string GetValue(int p_nReadCommand)
        {
            string l_strValue;
            if (m_dicValues.TryGetValue(p_nReadCommand, out l_strValue))
                return l_strValue;
            switch ((Commands)p_nReadCommand)
            {
                case Commands.GetSerialNumber:
                    return Setting("POLUX_SERIAL", "PX05-01-0001");
                case Commands.GetCode:
                    return Setting("POLUX_CODE", "K7Q2M9").ToUpperInvariant();
                case Commands.GetFirmwareVersion:
                    return Setting("POLUX_FIRMWARE", "V_15_06_2020_10:00");
                case Commands.GetForceFactor:
                    return Setting("POLUX_FORCE_FACTOR", "700");
                case Commands.GetCalibrationDate:
                    return m_dtCalibration.ToString(DATE_FORMAT, s_ciInvariant);
                case Commands.GetCalibrationTime:
                    return m_dtCalibration.ToString(TIME_FORMAT, s_ciInvariant);
            }
            return s_dicFactory.TryGetValue(p_nReadCommand, out l_strValue) ? l_strValue : null;
        }

        static string MeasurementsFilePath => Setting("POLUX_MEASUREMENTS", "PoluxMeasurements.txt");

        static List<string> GetStoredMeasurements()
        {
            if (!File.Exists(MeasurementsFilePath))
                return new List<string>();
            return File.ReadAllLines(MeasurementsFilePath).Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        }

        static string GetChecksum(string p_strValue)
        {
            return (p_strValue.Sum(c => (int)c) & 0xFF).ToString("X2", s_ciInvariant);
        }

        static string Setting(string p_strName, string p_strDefault)
        {
            string l_strValue = Environment.GetEnvironmentVariable("BRALADEX_" + p_strName);
            return string.IsNullOrEmpty(l_strValue) ? p_strDefault : l_strValue;
        }
    }
}
