/*
 * Holds one device measurement: ID, time, error, fixation step, temperature, tilt, screw power and
 * four value series (screw power, moisture, force, pins power) kept in MeasValues. Four
 * constructors build it from fixed-width device text, from a '|' record written by XMLString, from
 * space-separated text carrying two measurements, or from a single force and moisture value.
 * ForceFactor, taken from a stored factor or the firmware date, is handed to the force series and
 * caps FinalForce, so firmware and factor are set before that series is built. Static helpers
 * convert moisture between scales, join or split measurement pairs per serial, and track already
 * downloaded indices in the application properties.
 */
using WELRINEX.Polux.Communication;
using WELRINEX.Polux.Forms;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;


namespace WELRINEX.Polux.Measurement
{
	public class PoluxMeasurement
	{
		internal static char XMLSeparator => '|';

		// Adapt of Force computation because of new Firmware.
		// Firmware V_1.01_2018:_16.01._10:_15
		public static readonly DateTime V_16_01_2018_10_15 = new DateTime(2018, 01, 16, 10, 15, 00);
		// Firmware V_1.01_2019:_09.01._09:_30:
		public static readonly DateTime V_09_01_2019_09_30 = new DateTime(2019, 01, 09, 9, 30, 0);

		#region Properties
		public string ID => m_strID;
		public DateTime? FirmwareVersion { get; private set; }
		public DateTime MeasurementTime => m_dtMeasurementTime;
		public int Error => m_nError;
		public int FixationStep => m_nFixationStep;
		public int? Temperature => m_nTemperature;
		public int? Tilt => m_nTilt;
		public int? ScrewPower => m_nScrewPower;
		public int ScrewPowerCount => m_mvScrewPower.Count;
		public List<int> ScrewPowerValues => m_mvScrewPower.Values;
		public List<int> SmoothScrewPowerValues => m_mvScrewPower.SmoothValues;
		public int MoistureCount => m_mvMoisture.Count;
		public List<int> RoughMoistureValues => m_mvMoisture.RoughValues;
		public int? RoughMoisture => m_mvMoisture.RoughValue;
		public List<int> MoistureValues => m_mvMoisture.Values;
		public List<int> SmoothMoistureValues => m_mvMoisture.SmoothValues;
		public int? Moisture => m_mvMoisture.Value;
		public int ForceCount => m_mvForce.Count;
		public List<int> RoughForceValues => m_mvForce.RoughValues;
		public List<int> SmoothForceValues => m_mvForce.SmoothValues;
		public int? RoughForce => m_mvForce.Value;
		/// <summary>
		/// Computed on first read and cached in m_nFinalForce. Starts from the largest smooth force
		/// value and adds a correction that is zero or negative, built from drops between
		/// neighbouring values. Needs at least one smooth value for Max.
		/// </summary>
		public int? FinalForce
		{
			get
			{
				// check if final force value is already defined
				if (m_nFinalForce != null)
					return m_nFinalForce;

				// calculate the last smooth value (strongest smoothing)
				int nForce = SmoothForceValues.Max();


				// apply correction factor for local min values
				// find porportion of lowering values with depencyr to the force value
				double dCorrection = 0;
				// Thirds of the series. With 30 values, indices 0-9 are the start part, 10-19 the
				// tail part, 20-29 the top part.
				int nIndexStart = SmoothForceValues.Count / 3;
				int nIndexSteady = (SmoothForceValues.Count * 2) / 3;
				double dPartWeight;
				int nSmoothForce;
				double dSmoothForceWeight;
				double dSpreadWeight;
				int nValueChange;
				double dValueChangeWeight;
				for (int i = 0; i < SmoothForceValues.Count; i++)
				{
					nSmoothForce = SmoothForceValues[i];
					dPartWeight = double.NaN;

					if (i < nIndexStart)
						// start part: maximum weighing reduced to half
						dPartWeight = 0.5;
					else if (i < nIndexSteady)
						// tail part: full weighing
						dPartWeight = 2;
					else
						// top part: minimum weighing
						dPartWeight = 1;

					// A smooth value of 150 weighs 1; a value of 75 weighs 0.5.
					dSmoothForceWeight = nSmoothForce / 150d;

					// checks if current weight is lower (or higher) than the last weighting
					nValueChange = 0;
					// The first value has no predecessor, so its change is 0 and it adds nothing.
					if (i > 0)
						nValueChange = nSmoothForce - SmoothForceValues[i - 1];

					// weight reduction depending on valuechange
					dValueChangeWeight = double.NaN;
					// A drop of 5 or more gives -2.5, a drop of 2 to 4 gives -1, a drop of 1 gives
					// -0.5, and a rise or no change gives 0.
					if (nValueChange <= -5)
						dValueChangeWeight = -2.5;
					else if (nValueChange < -1)
						dValueChangeWeight = -1;
					else if (nValueChange < 0)
						dValueChangeWeight = -0.5;
					else
						dValueChangeWeight = 0;

					// A drop of 6 at index 15 of 30 values, with value 150, adds -2.5 * 2 * 1 =
					// -5.
					dCorrection += dValueChangeWeight * dPartWeight * dSmoothForceWeight;


				}

				// weighing reduction when force values not reached 14 (-> measurement has been stopped)

				dSpreadWeight = 1;
				int nShortStarted = 14;

				// The spread is measured only over values from index 14 on. It needs at least 16
				// values, since with exactly 15 the divisor Count - 14 - 1 is 0; with fewer the
				// weight stays 1.
				if (SmoothForceValues.Count > nShortStarted + 1)
				{
					double dSum = 0;
					for (int i = nShortStarted; i < SmoothForceValues.Count; i++)
						dSum += SmoothForceValues[i];

					double dAvg = dSum / (SmoothForceValues.Count - nShortStarted);

					double dDiffSum = 0;
					for (int i = nShortStarted; i < SmoothForceValues.Count; i++)
					{
						double dDiff = SmoothForceValues[i] - dAvg;
						dDiffSum += dDiff * dDiff;
					}

					// Relative sample standard deviation of the values from index 14 on, capped at
					// 0.1 and divided by 0.1. An average of 100 with deviation 5 gives 0.5, so
					// only half the correction applies; a spread of 10% or more applies it in
					// full.
					dSpreadWeight = Math.Min(Math.Sqrt(dDiffSum / (SmoothForceValues.Count - nShortStarted - 1)) / dAvg, 0.1) / 0.1;

				}


				// The cast truncates toward zero: 120 + 0.5 * -7.3 = 116.35 becomes 116. The
				// result is then capped at 255 times ForceFactor (510 for factor 2) and raised to
				// 0 if negative.
				m_nFinalForce = (int)(nForce + dSpreadWeight * dCorrection);

				// Adapt of Force computation because of new Firmware.
				if (m_nFinalForce > (int)(255 * ForceFactor))
					m_nFinalForce = (int)(255 * ForceFactor);

				if (m_nFinalForce < 0) m_nFinalForce = 0;
				return m_nFinalForce;
			}
		}
		public int PinsPowerCount => m_mvPinsPower.Count;
		public List<int> PinsPowerValues => m_mvPinsPower.Values;
		public List<int> SmoothPinsPowerValues => m_mvPinsPower.RoughValues;
		public int? PinsPower => m_mvPinsPower.Value;

		/// <summary>
		/// Screw power, moisture, force and pins power must all be present for the record to count
		/// as valid, along with ID, time and temperature; tilt and the error fields are not
		/// checked. The raw-text constructor leaves the ID empty for content under 26 characters,
		/// so such a record is invalid.
		/// </summary>
		public bool IsValid
		{
			get
			{
				if (string.IsNullOrEmpty(m_strID))
					return false;
				if (m_dtMeasurementTime == DateTime.MinValue)
					return false;
				if (m_nTemperature == null)
					return false;
				if (m_nScrewPower == null)
					return false;
				if (m_mvMoisture == null)
					return false;
				if (!m_mvMoisture.IsValid)
					return false;
				if (m_mvForce == null)
					return false;
				if (!m_mvForce.IsValid)
					return false;
				if (m_mvPinsPower == null)
					return false;
				if (!m_mvPinsPower.IsValid)
					return false;

				return true;
			}
		}

		/// <summary>
		/// Needs all four series built; after the early return in the raw-text constructor they are
		/// null.
		/// </summary>
		public int MaxCount
		{
			get
			{
				int nMax = m_mvScrewPower.Count;
				if (m_mvMoisture.Count > nMax)
					nMax = m_mvMoisture.Count;
				if (m_mvForce.Count > nMax)
					nMax = m_mvForce.Count;
				if (m_mvPinsPower.Count > nMax)
					nMax = m_mvPinsPower.Count;
				return nMax;
			}
		}
		/// <summary>
		/// The field order must match the '|' constructor. FirmwareVersion and the force factor are
		/// written only when set, and the reader tells them apart by the field count: 13 fields
		/// means both are present, 12 means firmware only. A record with a force factor but no
		/// firmware writes an empty firmware field, so it still has 13 fields.
		/// </summary>
		public string XMLString
		{
			get
			{
				StringBuilder sbLine = new StringBuilder();
				sbLine.Append(m_strID);
				if (FirmwareVersion != null || m_nForceFactor != null)
				{
					sbLine.Append(XMLSeparator);
					// A null FirmwareVersion converts to an empty string, which gives the empty
					// field the reader skips.
					sbLine.Append(Convert.ToString(FirmwareVersion, CultureInfo.InvariantCulture));
				}

				if (m_nForceFactor != null)
				{
					sbLine.Append(XMLSeparator);
					sbLine.Append(Convert.ToString(m_nForceFactor, CultureInfo.InvariantCulture));
				}

				sbLine.Append(XMLSeparator);
				// Written in invariant format so the '|' constructor can read it back with the
				// same culture.
				sbLine.Append(Convert.ToString(MeasurementTime, CultureInfo.InvariantCulture));
				sbLine.Append(XMLSeparator);
				sbLine.Append(Convert.ToString(Error, CultureInfo.InvariantCulture));
				sbLine.Append(XMLSeparator);
				sbLine.Append(Convert.ToString(FixationStep, CultureInfo.InvariantCulture));
				sbLine.Append(XMLSeparator);
				sbLine.Append(Convert.ToString(Temperature, CultureInfo.InvariantCulture));
				sbLine.Append(XMLSeparator);
				sbLine.Append(Convert.ToString(Tilt, CultureInfo.InvariantCulture));
				sbLine.Append(XMLSeparator);
				sbLine.Append(Convert.ToString(ScrewPower, CultureInfo.InvariantCulture));
				sbLine.Append(XMLSeparator);
				sbLine.Append(m_mvScrewPower.XMLString);
				sbLine.Append(XMLSeparator);
				sbLine.Append(m_mvMoisture.XMLString);
				sbLine.Append(XMLSeparator);
				sbLine.Append(m_mvForce.XMLString);
				sbLine.Append(XMLSeparator);
				sbLine.Append(m_mvPinsPower.XMLString);
				return sbLine.ToString();
			}
		}

		// Adapt of Force computation because of new Firmware.
		public double ForceFactor
		{
			get
			{
				if (m_nForceFactor != null)
					return m_nForceFactor.Value / 350d;

				if (FirmwareVersion == null)
					return 1;

				if (FirmwareVersion >= V_16_01_2018_10_15)
					return 2;

				return 1;
			}
		}


		internal static Color ForceChartColor => m_colForceChartColor;
		static readonly Color m_colForceChartColor = Color.FromHex("4C8C00");
		internal static Color MoistureChartColor => m_colMoistureChartColor;
		static readonly Color m_colMoistureChartColor = Color.FromHex("0094FF");
		internal static Color PinsPowerChartColor => m_colPinsPowerChartColor;
		static readonly Color m_colPinsPowerChartColor = Color.FromHex("4CC200");
		internal static Color PinsPowerChartFillColor => m_colPinsPowerChartFillColor;
		/// <summary>
		/// Same RGB as PinsPowerChartColor with a leading alpha byte, giving a translucent fill.
		/// </summary>
		static readonly Color m_colPinsPowerChartFillColor = Color.FromHex("334CC200");
		internal static Color ScrewChartColor => m_colScrewChartColor;
		static readonly Color m_colScrewChartColor = Color.LightSlateGray;

		#endregion Properties
		#region Member variables
		string m_strID = string.Empty;
		DateTime m_dtMeasurementTime = DateTime.MinValue;
		int m_nError;
		/// <summary>
		/// Kept at 1 when the source carries no fixation step.
		/// </summary>
		int m_nFixationStep = 1;
		int? m_nTemperature;
		int? m_nTilt;
		int? m_nScrewPower;
		MeasValues m_mvScrewPower;
		MeasValues m_mvMoisture;
		MeasValues m_mvForce;
		MeasValues m_mvPinsPower;
		/// <summary>
		/// Nothing in this class resets it, so once read FinalForce stays fixed.
		/// </summary>
		int? m_nFinalForce;
		/// <summary>
		/// When set, it overrides the firmware date in ForceFactor.
		/// </summary>
		int? m_nForceFactor;
		#endregion Member variables

		#region Public methods
		/// <summary>
		/// Reads fixed-width fields: an 8-character ID, 6-character time, 8-character date, then,
		/// for content of 815 characters or more, a 2-character error and a 2-character fixation
		/// step. Next come three 3-character values and the series at 3 characters per value. In
		/// the long form the series start at 35: screw power 35-334, moisture 335-514, force
		/// 515-664, and pins power from 665 up to 814.
		/// </summary>
		public PoluxMeasurement(string p_strContent, string p_strFirmwareVersion, int? p_nForceFactor)
		{
			if (p_strContent.Length < 26)
				return;

			m_strID = p_strContent.Substring(0, 8);

			FirmwareVersion = ParseFirmwareVersion(p_strFirmwareVersion);
			if (p_nForceFactor != null)
				m_nForceFactor = p_nForceFactor;

			// Calculate the time and data information
			DateTime dtTime = BaseMessage.GetTimeValue(p_strContent.Substring(8, 6));
			DateTime dtDate = BaseMessage.GetDateValue(p_strContent.Substring(14, 8));
			// Date and time come from separate fields and are combined here.
			m_dtMeasurementTime = new DateTime(dtDate.Year, dtDate.Month, dtDate.Day, dtTime.Hour, dtTime.Minute, dtTime.Second);

			int nCount = 22;
			if (p_strContent.Length >= 815)
			{
				//***********************************************************************
				// Adapt of Error and FixationStep.
				//***********************************************************************
				m_nError = BaseMessage.GetIntValue(p_strContent.Substring(nCount, 2)).Value;
				nCount += 2;

				m_nFixationStep = BaseMessage.GetIntValue(p_strContent.Substring(nCount, 2)).Value;
				nCount += 2;
			}

			m_nTemperature = BaseMessage.GetIntValue(p_strContent.Substring(nCount, 3));
			nCount += 3;
			m_nTilt = BaseMessage.GetIntValue(p_strContent.Substring(nCount, 3));
			nCount += 3;
			m_nScrewPower = BaseMessage.GetIntValue(p_strContent.Substring(nCount, 3));
			nCount += 3;

			m_mvScrewPower = new MeasValues(ref p_strContent, nCount, 100, MeasValues.MeasTypes.ScrewPower);
			nCount += 300;
			m_mvMoisture = new MeasValues(ref p_strContent, nCount, 60, MeasValues.MeasTypes.Moisture);
			nCount += 180;

			// Uses ForceFactor, so FirmwareVersion and m_nForceFactor must already be assigned
			// above.
			m_mvForce = new MeasValues(ref p_strContent, nCount, 50, MeasValues.MeasTypes.Force, ForceFactor);
			nCount += 150;
			m_mvPinsPower = new MeasValues(ref p_strContent, nCount, 50, MeasValues.MeasTypes.PinsPower);
		}

		/// <summary>
		/// The field count decides the layout. Nine fields hold ID, time, temperature, tilt, screw
		/// power and the four series; 11 add error and fixation step; 12 add firmware; 13 add the
		/// force factor.
		/// </summary>
		public PoluxMeasurement(string p_strXMLContent)
		{
			string[] arstrSplit = p_strXMLContent.Split(XMLSeparator);
			int nIndex = 0;
			m_strID = arstrSplit[nIndex++];

			// With 12 or more fields the firmware slot is consumed even when empty, leaving
			// FirmwareVersion null.
			if (arstrSplit.Length >= 12 && arstrSplit[nIndex++].Length > 0)
				FirmwareVersion = Convert.ToDateTime(arstrSplit[nIndex - 1], CultureInfo.InvariantCulture);

			if (arstrSplit.Length >= 13)
				m_nForceFactor = Convert.ToInt32(arstrSplit[nIndex++], CultureInfo.InvariantCulture);

			//***********************************************************************
			// Adapt of Error and FixationStep.
			//***********************************************************************
			m_dtMeasurementTime = Convert.ToDateTime(arstrSplit[nIndex++], CultureInfo.InvariantCulture);

			// Records with fewer fields keep error 0 and fixation step 1.
			if (arstrSplit.Length >= 11)
			{
				m_nError = Convert.ToInt32(arstrSplit[nIndex++], CultureInfo.InvariantCulture);
				m_nFixationStep = Convert.ToInt32(arstrSplit[nIndex++], CultureInfo.InvariantCulture);
			}

			m_nTemperature = Convert.ToInt32(arstrSplit[nIndex++], CultureInfo.InvariantCulture);
			// A tilt that the device gave as no number is stored as an empty field.
			m_nTilt = BaseMessage.GetIntValue(arstrSplit[nIndex++]);
			m_nScrewPower = Convert.ToInt32(arstrSplit[nIndex++], CultureInfo.InvariantCulture);

			m_mvScrewPower = new MeasValues(arstrSplit[nIndex++], MeasValues.MeasTypes.ScrewPower);
			m_mvMoisture = new MeasValues(arstrSplit[nIndex++], MeasValues.MeasTypes.Moisture);

			// Built only after firmware and factor are read, since ForceFactor depends on them.
			m_mvForce = new MeasValues(arstrSplit[nIndex++], MeasValues.MeasTypes.Force, ForceFactor);
			m_mvPinsPower = new MeasValues(arstrSplit[nIndex++], MeasValues.MeasTypes.PinsPower);
		}

		/// <summary>
		/// Token 1 is a ddMMyy date, tokens 2 and 3 complete the ID, and tokens 4 to 7 are force
		/// and moisture for the first reading, then force and moisture for the second. Index 0
		/// gives an ID starting "PX01", index 1 one starting "PX02".
		/// </summary>
		public PoluxMeasurement(string p_strPoluxIVContent, int p_nMeasurementIndex)
		{
			string[] arstrSplit = p_strPoluxIVContent.Split(' ');
			m_strID = $@"PX{p_nMeasurementIndex + 1:00}{arstrSplit[2]}{arstrSplit[3]}";

			m_dtMeasurementTime = DateTime.Now;
			DateTime.TryParseExact(arstrSplit[1], "ddMMyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out m_dtMeasurementTime);

			int[] arnForce = new int[2];
			int[] arnMoisture = new int[2];

			// A token that fails to parse leaves its value at 0.
			int.TryParse(arstrSplit[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out arnForce[0]);
			int.TryParse(arstrSplit[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out arnMoisture[0]);
			int.TryParse(arstrSplit[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out arnForce[1]);
			int.TryParse(arstrSplit[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out arnMoisture[1]);

			// Moves each nonzero value from this device's scale to the rough scale through the
			// real moisture; 100 becomes real 49, then rough 47.
			if (arnMoisture[0] > 0) arnMoisture[0] = GetTransposedRoughMoisture(arnMoisture[0]);
			if (arnMoisture[1] > 0) arnMoisture[1] = GetTransposedRoughMoisture(arnMoisture[1]);

			m_nFixationStep = 1;
			m_nTemperature = 20;
			m_nTilt = 0;
			m_nScrewPower = 0;

			m_mvScrewPower = new MeasValues(0, MeasValues.MeasTypes.ScrewPower);
			// The index picks one of the two readings, so it must be 0 or 1.
			m_mvMoisture = new MeasValues(arnMoisture[p_nMeasurementIndex], MeasValues.MeasTypes.Moisture);

			m_mvForce = new MeasValues(arnForce[p_nMeasurementIndex], MeasValues.MeasTypes.Force);
			m_mvPinsPower = new MeasValues(0, MeasValues.MeasTypes.PinsPower);

		}

		/// <summary>
		/// Builds a single-value measurement, with an ID such as "PX000042" for index 42. The real
		/// moisture is turned into a rough value first. Unlike the raw-text and '|' constructors,
		/// no ForceFactor is passed to the force series.
		/// </summary>
		public PoluxMeasurement(int p_nForce, int p_nRealMoisture, int p_nIndex = 1, string p_strFirmwareVersion = null, int? p_nForceFactor = null)
		{
			m_strID = $@"PX{p_nIndex:000000}";

			FirmwareVersion = ParseFirmwareVersion(p_strFirmwareVersion);
			m_nForceFactor = p_nForceFactor;

			m_dtMeasurementTime = DateTime.Now;
			m_nFixationStep = 1;
			m_nTemperature = 20;
			m_nTilt = 0;
			m_nScrewPower = 0;

			int nMoistureRough = GetRoughMoisture(p_nRealMoisture);

			m_mvScrewPower = new MeasValues(0, MeasValues.MeasTypes.ScrewPower);
			m_mvMoisture = new MeasValues(nMoistureRough, MeasValues.MeasTypes.Moisture);

			m_mvForce = new MeasValues(p_nForce, MeasValues.MeasTypes.Force);
			m_mvPinsPower = new MeasValues(0, MeasValues.MeasTypes.PinsPower);
		}

		/// <summary>
		/// Applies the firmware-date rule that ForceFactor uses when no factor is stored.
		/// </summary>
		public static double GetForceFactorFromFirmware(string p_strFirmwareVersion)
		{
			return GetForceFactorFromFirmware(ParseFirmwareVersion(p_strFirmwareVersion));
		}

		public static void ParsePoluxIVMeasurement(string p_strData, out PoluxMeasurement p_pmMeasurement1, out PoluxMeasurement p_pmMeasurement2)
		{
			p_pmMeasurement1 = new PoluxMeasurement(p_strData, 0);
			p_pmMeasurement2 = new PoluxMeasurement(p_strData, 1);
		}

		/// <summary>
		/// Expects the serial, then two measurement records, joined by
		/// Constants.MeasurementSeparator as ConcatMeasurements writes them. It returns two nulls
		/// when there are fewer than three parts or either record is empty. The serial part is not
		/// used, and parts after the third are ignored.
		/// </summary>
		public static PoluxMeasurement[] SplitMeasurements(string p_strXMLString)
		{
			PoluxMeasurement[] arpmMeasurements = new PoluxMeasurement[2] { null, null };

			string[] arstrSplit = p_strXMLString.Split(Constants.MeasurementSeparator);
			if (arstrSplit.Length < 3)
				return arpmMeasurements;

			if (String.IsNullOrEmpty(arstrSplit[1]))
				return arpmMeasurements;

			if (String.IsNullOrEmpty(arstrSplit[2]))
				return arpmMeasurements;

			arpmMeasurements[0] = new PoluxMeasurement(arstrSplit[1]);
			arpmMeasurements[1] = new PoluxMeasurement(arstrSplit[2]);

			return arpmMeasurements;
		}

		public static string ConcatMeasurements(string p_strPoluxSerial, PoluxMeasurement p_pmMeasurement01, PoluxMeasurement p_pmMeasurement02)
		{
			return p_strPoluxSerial + Constants.MeasurementSeparator + p_pmMeasurement01.XMLString + Constants.MeasurementSeparator + p_pmMeasurement02.XMLString;
		}

		/// <summary>
		/// Returns a warning for IDs at or below the last index stored for this serial in the
		/// application properties, or null when there are none. When asked, it stores the highest
		/// index checked when it is above the stored one, and saves it in the background without
		/// waiting.
		/// </summary>
		public static string GetAldreadyDownloadedMeasurementsMessage(string p_strSerial, bool p_bUpdateLastIndex, params PoluxMeasurement[] p_arpmToCheck)
		{
			if (string.IsNullOrWhiteSpace(p_strSerial))
				return null;

			List<int> lstIndices = new List<int>();
			foreach (PoluxMeasurement pmToCheck in p_arpmToCheck)
				lstIndices.Add(GetMeasurementIndex(pmToCheck.ID));

			lstIndices.Sort();

			// -1 means nothing is stored, so no index counts as already downloaded.
			int nLastStoredIndex = -1;
			bool bForceSaving = false;
			if (Application.Current.Properties.ContainsKey(p_strSerial))
			{
				// Compared against the value read before any update, so indices from this call are
				// reported only against earlier calls.
				nLastStoredIndex = (int)Application.Current.Properties[p_strSerial];
				if (p_bUpdateLastIndex)
				{
					// Max needs at least one measurement to check.
					Application.Current.Properties[p_strSerial] = Math.Max(nLastStoredIndex, lstIndices.Max());
					bForceSaving = true;
				}
			}
			else
			{
				if (p_bUpdateLastIndex)
				{
					Application.Current.Properties.Add(new KeyValuePair<string, object>(p_strSerial, lstIndices.Max()));
					bForceSaving = true;
				}
			}

			if (bForceSaving)
				Task.Run(async () => { await Application.Current.SavePropertiesAsync(); });

			List<int> lstAlreadyDone = new List<int>();
			foreach (int nIndex in lstIndices)
			{
				if (nIndex <= nLastStoredIndex)
					lstAlreadyDone.Add(nIndex);
			}

			if (lstAlreadyDone.Count == 0)
				return null;

			// With exactly one match, that match is the smallest index, since matches are those at
			// or below the stored one and the list is sorted; lstIndices[0] therefore names it.
			if (lstAlreadyDone.Count == 1)
				return string.Format(Localization.LocalStrings.GetString("PoluxMeasurement.AlreadyDownloadedOneMeas"), GetMeasurementID(lstIndices[0]), p_strSerial);

			bool bFirst = true;
			StringBuilder sbMessage = new StringBuilder();
			foreach (int nIndex in lstAlreadyDone)
			{
				if (bFirst)
					bFirst = false;
				else
					sbMessage.Append(", ");
				// Builds a list such as "[PX000041], [PX000042]" for the {0} slot; {1} takes the
				// serial.
				sbMessage.AppendFormat("[{0}]", GetMeasurementID(nIndex));
			}

			return string.Format(Localization.LocalStrings.GetString("PoluxMeasurement.AlreadyDownloadedMultipleMeas"), sbMessage, p_strSerial);
		}
		/// <summary>
		/// Uses 330.3 * e^(-0.04 * real), rounded and clamped to 0..255. Real 20 gives 148, and
		/// real 0 gives 330, clamped to 255. The rough value falls as the real value rises.
		/// </summary>
		public static int GetRoughMoisture(int p_nRealMoisture)
		{
			int nRoughMoisture = (int)Math.Round((330.3 * Math.Pow(Math.E, -0.04 * p_nRealMoisture)), 0);
			if (nRoughMoisture > 255) nRoughMoisture = 255;
			if (nRoughMoisture < 0) nRoughMoisture = 0;
			return nRoughMoisture;
		}
		/// <summary>
		/// Uses 100 * (1.45 - 0.25 * ln rough); rough 148 gives 20, matching GetRoughMoisture.
		/// </summary>
		public static int GetRealMoisture(int p_nRoughMoisture)
		{
			if (p_nRoughMoisture <= 0) return 180;  // -> Realfeuchte größer 180
			return (int)Math.Round(100 * (1.45 - 0.25 * Math.Log(p_nRoughMoisture)));
		}
		/// <summary>
		/// Values below 9 give 0. Value 100 gives dTemp of about 426,500, so the lower branch
		/// applies: (12.963 - 14.239) / -0.026 is about 49.07, which truncates to 49. From about
		/// 110 upward dTemp passes 600,000 and the other curve is used.
		/// </summary>
		public static int GetRealMoistureFromPoluxIV(int p_nRoughPoluxIVValue)
		{
			if (p_nRoughPoluxIVValue < 9)
				return 0;

			double dTemp = Math.Pow(10, p_nRoughPoluxIVValue * 5d / 255d / 1.203d + 4d);
			double dReal = 0;
			if (dTemp > 600000)
				dReal = (Math.Log(dTemp) / Math.Log(Math.E) - 23.92) / -0.305;
			else
				dReal = (Math.Log(dTemp) / Math.Log(Math.E) - 14.239) / -0.026;

			return (int)dReal;
		}

		public async void ShowModalDetailPageAsync(INavigation p_inContext)
		{
			await pgeMeasurementDetail.ShowModalDetailPageAsync(p_inContext, this);
		}

		/// <summary>
		/// Writes one export row with the caller's separator. Date and time use current-culture
		/// short formats, unlike XMLString. Firmware is written as "V_dd.MM.yyyy_HH:mm", a shape
		/// ParseFirmwareVersion can read back. Reading FinalForce here computes and caches it.
		/// </summary>
		public string GetDataContent(char p_cSeparator)
		{
			StringBuilder sbLine = new StringBuilder();
			sbLine.Append(ID);
			sbLine.Append(p_cSeparator);
			sbLine.Append($@"V_{FirmwareVersion:dd.MM.yyyy_HH:mm}");
			sbLine.Append(p_cSeparator);
			sbLine.Append(MeasurementTime.ToString("d"));
			sbLine.Append(p_cSeparator);
			sbLine.Append(MeasurementTime.ToString("t"));
			sbLine.Append(p_cSeparator);
			sbLine.Append(Error);
			sbLine.Append(p_cSeparator);
			sbLine.Append(FixationStep);
			sbLine.Append(p_cSeparator);
			sbLine.Append(Temperature);
			sbLine.Append(p_cSeparator);
			sbLine.Append(Tilt);
			sbLine.Append(p_cSeparator);
			sbLine.Append(ScrewPower);
			sbLine.Append(p_cSeparator);
			sbLine.Append(m_mvScrewPower.GetValuesString(p_cSeparator));
			sbLine.Append(p_cSeparator);
			sbLine.Append(m_mvMoisture.GetValuesString(p_cSeparator));
			sbLine.Append(p_cSeparator);
			sbLine.Append(RoughMoisture);
			sbLine.Append(p_cSeparator);
			sbLine.Append(Moisture);
			sbLine.Append(p_cSeparator);
			sbLine.Append(m_mvForce.GetValuesString(p_cSeparator));
			sbLine.Append(p_cSeparator);
			sbLine.Append(FinalForce);
			sbLine.Append(p_cSeparator);
			sbLine.Append(m_mvPinsPower.GetValuesString(p_cSeparator));
			sbLine.Append(p_cSeparator);
			sbLine.Append(PinsPower);
			return sbLine.ToString();
		}



		/// <summary>
		/// Scales each rough force value by the factor given, so 350 becomes 255.
		/// </summary>
		public void RectifyRoughForceValues()
		{
			m_mvForce.ApplyFactorOnRoughValues(0.7285714285714285);
		}
		#endregion Public methods

		#region Private methods
		static double GetForceFactorFromFirmware(DateTime? p_dtFirmwareVersion)
		{
			if (p_dtFirmwareVersion == null)
				return 1;

			if (p_dtFirmwareVersion >= V_16_01_2018_10_15)
				return 2;

			return 1;
		}
		static int GetMeasurementIndex(string p_strMeasurementID)
		{
			return Convert.ToInt32(p_strMeasurementID.Substring(2), CultureInfo.InvariantCulture);
		}

		static string GetMeasurementID(int p_nIndex)
		{
			return $@"PX{p_nIndex:000000}";
		}

		void TraceArray(string p_strTitle, List<int> p_arnArray)
		{
			foreach (int nTemp in p_arnArray)
			{
			}
		}

		/// <summary>
		/// Returns the absolute difference, multiplied by the factor when the first value is not
		/// above the second: (3, 5, 4) gives 8, while (5, 3, 4) gives 2.
		/// </summary>
		int GetDeltaWeight(int p_nValue1, int p_nValue2, int p_nFactor)
		{
			int nDiff = p_nValue1 - p_nValue2;
			int nWeight = p_nValue1 - p_nValue2 <= 0 ? p_nFactor : 1;
			return Math.Abs(nDiff) * nWeight;
		}
		/// <summary>
		/// Chains the device scale to real moisture and then to the rough scale.
		/// </summary>
		int GetTransposedRoughMoisture(int p_nRoughPoluxIVMoisture)
		{
			int? nRealMoisture = GetRealMoistureFromPoluxIV(p_nRoughPoluxIVMoisture);
			if (nRealMoisture != null)
				nRealMoisture = GetRoughMoisture((int)nRealMoisture);
			if (nRealMoisture == null)
				return 0;
			return (int)nRealMoisture;
		}
		
		/// <summary>
		/// Splits on '_', '.', ':', '/' and '-', ignores the first token, and reads day, month,
		/// year, hour and minute from the next five. "V_16.01.2018_10:15" gives 16 January 2018
		/// 10:15, equal to V_16_01_2018_10_15. Seconds are always 0.
		/// </summary>
		public static DateTime? ParseFirmwareVersion(string p_strFirmwareVersion)
		{
			if (String.IsNullOrEmpty(p_strFirmwareVersion))
				return null;

			string[] arstrVersions = p_strFirmwareVersion.Split('_', '.', ':', '/', '-');

			int nDay = Convert.ToInt32(arstrVersions[1], CultureInfo.InvariantCulture);
			int nMonth = Convert.ToInt32(arstrVersions[2], CultureInfo.InvariantCulture);
			int nYear = Convert.ToInt32(arstrVersions[3], CultureInfo.InvariantCulture);
			int nHour = Convert.ToInt32(arstrVersions[4], CultureInfo.InvariantCulture);
			int nMinute = Convert.ToInt32(arstrVersions[5], CultureInfo.InvariantCulture);

			return new DateTime(nYear, nMonth, nDay, nHour, nMinute, 0);
		}
		#endregion Private methods


	}
}
