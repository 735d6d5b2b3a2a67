/*
 * Loads calculation parameter sets through ParametersReader under the name "CalcParameters", one
 * per row, into a static list, and keeps one of them selected for the calculation code. The static
 * constructor builds every row once on first use. SelectParameters then picks the first row
 * matching an ID, an impregnation and an age bound, and the static properties and helpers read
 * from that selection. The getters, IsDangerousYear and GetYouthForceOffset dereference the
 * selection and throw NullReferenceException until one has succeeded, except RedTrigger and
 * OneCurveGivesRed. GetImpregnations scans the whole list and needs no selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace WELRINEX.Polux.Calculation
{
	/// <summary>
	/// Level standard calculation parameters.
	/// </summary>
	internal class StandardCalcParameters
	{
		/// <summary>
		/// Column numbers start at 1 for ID and rise by one per member, so adding or moving a
		/// member shifts every later column.
		/// </summary>
		private enum ParametersCols
		{
			ID=1,
			Impregnation,
			YouthFactorYears,
			YouthFactor,
			DangerFirstYear,
			DangerLastYear,
			PoleAge,
			RedTrigger,
			OneCurveGivesRed,
			SigmaForce,
			SigmaMoist,
			SigmaConst,
			SecFR,
			SecFG,
			SecG,
			SecRForce,
			MaintFR,
			MaintFG,
			MaintG,
			MaintRForce,
			MaintMoistG,
			MaintMoistR,
			SecAvgFR,
			SecAvgFG,
			SecAvgG,
			SecAvgRForce,
			MaintAvgFR,
			MaintAvgFG,
			MaintAvgG,
			MaintAvgRForce,
			MaintAvgMoistG,
			MaintAvgMoistR
		}

		/// <summary>
		/// All loaded rows in row order; SelectParameters searches it front to back.
		/// </summary>
		static List<StandardCalcParameters>	m_arscpParameters=null;
		/// <summary>
		/// Set by SelectParameters; null before a selection and after a failed one.
		/// </summary>
		static StandardCalcParameters	m_scpSelected=null;

		/// <summary>
		/// Null when the ID cell did not parse, which keeps the row out of both SelectParameters
		/// and GetImpregnations.
		/// </summary>
		CalcParameterIDs?		m_scpID=null;
		Impregnation			m_iImpregnation=null;
		/// <summary>
		/// Exclusive upper bound on pole age; null means any age.
		/// </summary>
		int?					m_nMaxPoleAge=null;

		double?					m_dSigmaForce=null;
		double?					m_dSigmaMoist=null;
		double?					m_dSigmaConst=null;

		double?					m_dSecFR=null;
		double?					m_dSecFG=null;
		double?					m_dSecG=null;
		int?					m_nSecRForce=null;

		double?					m_dMaintFR=null;
		double?					m_dMaintFG=null;
		double?					m_dMaintG=null;
		int?					m_nMaintRForce=null;
		int?					m_nMaintMoistG=null;
		int?					m_nMaintMoistR=null;

		double?					m_dSecAvgFR=null;
		double?					m_dSecAvgFG=null;
		double?					m_dSecAvgG=null;
		int?					m_nSecAvgRForce=null;

		double?					m_dMaintAvgFR=null;
		double?					m_dMaintAvgFG=null;
		double?					m_dMaintAvgG=null;
		int?					m_nMaintAvgRForce=null;
		int?					m_nMaintAvgMoistG=null;
		int?					m_nMaintAvgMoistR=null;

		/// <summary>
		/// Inclusive year range used by IsDangerousYear; either end may be null.
		/// </summary>
		int?					m_nDangerFirstYear=null;
		int?					m_nDangerLastYear=null;

		/// <summary>
		/// Both must be set for GetYouthForceOffset to return anything but 0.
		/// </summary>
		int?					m_nYouthFactorYear=null;
		int?					m_nYouthFactor=null;

		bool					m_bRedTrigger=false;
		bool					m_bOneCurveGivesRed=false;

		/// <summary>
		/// These values may be null when a cell is empty, and StandardCalcOneMeasurement takes
		/// .Value on the Sec and Maint limits, which then throws InvalidOperationException.
		/// </summary>
		internal static double?	SigmaForce								=>m_scpSelected.m_dSigmaForce;
		internal static double?	SigmaMoist								=>m_scpSelected.m_dSigmaMoist;
		internal static double?	SigmaConst								=>m_scpSelected.m_dSigmaConst;

		internal static double?	SecFR									=>m_scpSelected.m_dSecFR;
		internal static double?	SecFG									=>m_scpSelected.m_dSecFG;
		internal static double?	SecG									=>m_scpSelected.m_dSecG;
		internal static int?	SecRForce								=>m_scpSelected.m_nSecRForce;

		internal static double?	MaintFR									=>m_scpSelected.m_dMaintFR;
		internal static double?	MaintFG									=>m_scpSelected.m_dMaintFG;
		internal static double?	MaintG									=>m_scpSelected.m_dMaintG;
		internal static int?	MaintRForce								=>m_scpSelected.m_nMaintRForce;
		internal static int?	MaintMoistG								=>m_scpSelected.m_nMaintMoistG;
		internal static int?	MaintMoistR								=>m_scpSelected.m_nMaintMoistR;

		internal static double?	SecAvgFR								=>m_scpSelected.m_dSecAvgFR;
		internal static double?	SecAvgFG								=>m_scpSelected.m_dSecAvgFG;
		internal static double?	SecAvgG									=>m_scpSelected.m_dSecAvgG;
		internal static int?	SecAvgRForce							=>m_scpSelected.m_nSecAvgRForce;

		internal static double?	MaintAvgFR								=>m_scpSelected.m_dMaintAvgFR;
		internal static double?	MaintAvgFG								=>m_scpSelected.m_dMaintAvgFG;
		internal static double?	MaintAvgG								=>m_scpSelected.m_dMaintAvgG;
		internal static int?	MaintAvgRForce							=>m_scpSelected.m_nMaintAvgRForce;
		internal static int?	MaintAvgMoistG							=>m_scpSelected.m_nMaintAvgMoistG;
		internal static int?	MaintAvgMoistR							=>m_scpSelected.m_nMaintAvgMoistR;

		/// <summary>
		/// Unlike the other getters these fall back to false when nothing is selected.
		/// </summary>
		internal static bool	RedTrigger								=>m_scpSelected?.m_bRedTrigger ?? false;
		internal static bool	OneCurveGivesRed						=>m_scpSelected?.m_bOneCurveGivesRed ?? false;

		static bool				m_bLoaded								=false;


		/// <summary>
		/// The runtime runs this once, before the first access to any static member, so the list is
		/// filled before SelectParameters or GetImpregnations can search it.
		/// </summary>
		static StandardCalcParameters()
		{
			m_arscpParameters=new List<StandardCalcParameters>();
			m_scpSelected=null;
			m_bLoaded=false;

			if(m_bLoaded)
				return;
			m_bLoaded=true;
			ParametersReader	prParameters=new ParametersReader("CalcParameters");

			// Rows are read from 3 up to RowsCount inclusive, so the first two rows never become
			// parameter sets.
			for(int nRow=3; nRow<=prParameters.RowsCount; ++nRow)
				new StandardCalcParameters(prParameters, nRow);
		}
		internal StandardCalcParameters(ParametersReader p_prReader, int p_nRow)
		{
		string	s;

			s=p_prReader.GetString(p_nRow, ParametersCols.ID);
			CalcParameterIDs	scpID=CalcParameterIDs.Generic;
			if(Enum.TryParse<CalcParameterIDs>(s, out scpID))
				this.m_scpID=scpID;

			this.m_iImpregnation=Impregnation.GetItem(p_prReader.GetString(p_nRow, ParametersCols.Impregnation));

			this.m_nMaxPoleAge=p_prReader.GetInt(p_nRow, ParametersCols.PoleAge);

			this.m_nYouthFactorYear=p_prReader.GetInt(p_nRow, ParametersCols.YouthFactorYears);

			this.m_nYouthFactor=p_prReader.GetInt(p_nRow, ParametersCols.YouthFactor);

			this.m_nDangerFirstYear=p_prReader.GetInt(p_nRow, ParametersCols.DangerFirstYear);

			this.m_nDangerLastYear=p_prReader.GetInt(p_nRow, ParametersCols.DangerLastYear);

			this.m_bRedTrigger=p_prReader.GetBool(p_nRow, ParametersCols.RedTrigger);
			this.m_bOneCurveGivesRed=p_prReader.GetBool(p_nRow, ParametersCols.OneCurveGivesRed);

			this.m_dSigmaForce=p_prReader.GetDouble(p_nRow, ParametersCols.SigmaForce);
			this.m_dSigmaMoist=p_prReader.GetDouble(p_nRow, ParametersCols.SigmaMoist);
			this.m_dSigmaConst=p_prReader.GetDouble(p_nRow, ParametersCols.SigmaConst);

			this.m_dSecFR=p_prReader.GetDouble(p_nRow, ParametersCols.SecFR);
			this.m_dSecFG=p_prReader.GetDouble(p_nRow, ParametersCols.SecFG);
			this.m_dSecG=p_prReader.GetDouble(p_nRow, ParametersCols.SecG);
			this.m_nSecRForce=p_prReader.GetInt(p_nRow, ParametersCols.SecRForce);

			this.m_dMaintFR=p_prReader.GetDouble(p_nRow, ParametersCols.MaintFR);
			this.m_dMaintFG=p_prReader.GetDouble(p_nRow, ParametersCols.MaintFG);
			this.m_dMaintG=p_prReader.GetDouble(p_nRow, ParametersCols.MaintG);
			this.m_nMaintRForce=p_prReader.GetInt(p_nRow, ParametersCols.MaintRForce);
			this.m_nMaintMoistG=p_prReader.GetInt(p_nRow, ParametersCols.MaintMoistG);
			this.m_nMaintMoistR=p_prReader.GetInt(p_nRow, ParametersCols.MaintMoistR);

			this.m_dSecAvgFR=p_prReader.GetDouble(p_nRow, ParametersCols.SecAvgFR);
			this.m_dSecAvgFG=p_prReader.GetDouble(p_nRow, ParametersCols.SecAvgFG);
			this.m_dSecAvgG=p_prReader.GetDouble(p_nRow, ParametersCols.SecAvgG);
			this.m_nSecAvgRForce=p_prReader.GetInt(p_nRow, ParametersCols.SecAvgRForce);

			this.m_dMaintAvgFR=p_prReader.GetDouble(p_nRow, ParametersCols.MaintAvgFR);
			this.m_dMaintAvgFG=p_prReader.GetDouble(p_nRow, ParametersCols.MaintAvgFG);
			this.m_dMaintAvgG=p_prReader.GetDouble(p_nRow, ParametersCols.MaintAvgG);
			this.m_nMaintAvgRForce=p_prReader.GetInt(p_nRow, ParametersCols.MaintAvgRForce);
			this.m_nMaintAvgMoistG=p_prReader.GetInt(p_nRow, ParametersCols.MaintAvgMoistG);
			this.m_nMaintAvgMoistR=p_prReader.GetInt(p_nRow, ParametersCols.MaintAvgMoistR);

			// Each instance registers itself, so constructing one always grows the shared list.
			m_arscpParameters.Add(this);
		}
		/// <summary>
		/// Select a parameters from impregnation ID and pole age.
		/// </summary>
		/// <param name="p_scpID">Calculation parameters ID</param>
		/// <param name="p_strImpregnationID">Impregnation ID</param>
		/// <param name="p_nPoleAge">Pole age.</param>
		public static void SelectParameters(CalcParameterIDs? p_scpID, string p_strImpregnationID, int p_nPoleAge)
		{
			if(p_scpID==null)
				throw (new InvalidOperationException("Error trying to select calculation parameter while no customer is set"));
			// The previous selection is dropped first, so if no row matches, the exception leaves
			// nothing selected.
			m_scpSelected=null;

			foreach(StandardCalcParameters scpParameters in m_arscpParameters)
			{
				// The first matching row in list order wins: with bounds 20 and none, ages 20 and
				// 25 both skip the first row and take the second, but an unbounded row placed
				// first would hide every later row.
				if(scpParameters.m_scpID.Equals(p_scpID) && scpParameters.m_iImpregnation.ID.Equals(p_strImpregnationID))
				{
					if(scpParameters.m_nMaxPoleAge==null || p_nPoleAge < scpParameters.m_nMaxPoleAge.Value)
					{
						m_scpSelected=scpParameters;
						break;
					}
				}
			}
			if(m_scpSelected==null)
				throw (new InvalidOperationException(string.Format("Cannot find standard calculation parameters with p_scpID=\"{0}\", p_strImpregnationID=\"{1}\", p_nPoleAge={2}", p_scpID, p_strImpregnationID, p_nPoleAge)));
		}
		internal static List<Impregnation> GetImpregnations(CalcParameterIDs p_cpID)
		{
		List<Impregnation>	arip=new List<Impregnation>();

			// Collects each impregnation once, in first-seen row order, using List.Contains
			// equality.
			foreach(StandardCalcParameters scpParameters in m_arscpParameters)
				if(scpParameters.m_scpID==p_cpID && !arip.Contains(scpParameters.m_iImpregnation))
					arip.Add(scpParameters.m_iImpregnation);
			return arip;
		}
		/// <summary>
		/// Tell whether a year is a dangerous year or not
		/// </summary>
		/// <param name="p_nYear">The year to check</param>
		/// <returns>Is a dangerous year or not.</returns>
		internal static bool IsDangerousYear(int p_nYear)
		{
			// Both bounds are inclusive and either may be open: with first 5 and last 8, years 5
			// to 8 give true; with only first 5, any year from 5 up does; with neither, the result
			// is always false.
			if(m_scpSelected.m_nDangerFirstYear==null && m_scpSelected.m_nDangerLastYear==null)
				return false;

			if(m_scpSelected.m_nDangerFirstYear!=null)
				if(p_nYear<m_scpSelected.m_nDangerFirstYear)
					return false;
			if(m_scpSelected.m_nDangerLastYear!=null)
				if(p_nYear>m_scpSelected.m_nDangerLastYear)
					return false;


			return true;
		}
		internal static int GetYouthForceOffset(int p_nPoleAge)
		{
			// The offset falls linearly to zero over the youth years: with 5 years and factor 3,
			// age 2 gives (5-2)*3=9, age 4 gives 3, and age 5 or a negative age gives 0.
			if(m_scpSelected.m_nYouthFactorYear==null)
				return 0;
			if(m_scpSelected.m_nYouthFactor==null)
				return 0;
			if(p_nPoleAge<0)
				return 0;
			if(p_nPoleAge>=m_scpSelected.m_nYouthFactorYear)
				return 0;
			// A negative factor yields a negative offset, which Compute does not add, falling back
			// to its 1.3 rule instead.
			return ((int)m_scpSelected.m_nYouthFactorYear-p_nPoleAge)*(int)m_scpSelected.m_nYouthFactor;
		}
	}
}
