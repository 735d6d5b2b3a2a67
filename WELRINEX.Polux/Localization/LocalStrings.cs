/*
 * Keeps the strings of one language in memory, read from a tab-separated table embedded in the
 * assembly, whose header row names a language per column and whose first column holds the keys.
 * Setting CultureName reloads the table for the new two-letter code and then raises
 * CultureChanged. The static constructor does this once from the current culture, so strings are
 * loaded before the first GetString call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace WELRINEX.Polux.Localization
{
	internal class LocalStrings
	{
		internal static string CultureName
		{
			set
			{
				// Only the two-letter language code is kept, in upper case. Setting the same code
				// again does not reload. The invariant culture, whose name is empty, reads as "IV".
				string strCulture = (value.Length >= 2 ? value.Substring(0, 2) : CultureInfo.InvariantCulture.TwoLetterISOLanguageName).ToUpper();
				if (m_strCultureName.CompareTo(strCulture) == 0)
					return;

				// The field must be set before LoadValues, which reads CultureName to pick the
				// column.
				m_strCultureName = strCulture;

				LoadValues();
				// Raised after the reload, so handlers that call GetString already see the new
				// language.
				CultureChanged?.Invoke(null, EventArgs.Empty);
			}
			get { return m_strCultureName; }
		}

		static LocalStrings()
		{
			// Must be non-null before the setter below compares against it.
			m_strCultureName = string.Empty;
			m_arlsValues = new List<LangString>();

			CultureName = CultureInfo.CurrentCulture.Name;
		}


		public static event EventHandler CultureChanged;



		/// <summary>
		/// Linear search: with duplicate keys the first row wins, and an unknown key gives an empty
		/// string.
		/// </summary>
		internal static string GetString(string p_strName)
		{
			foreach (LangString lsLangNotion in m_arlsValues)
			{
				if (lsLangNotion.Name.CompareTo(p_strName) == 0)
					return lsLangNotion.Value;
			}

			return string.Empty;
		}

		private static void LoadValues()
		{
			Assembly clsAssembly = typeof(LocalStrings).GetTypeInfo().Assembly;
			string strResource = "WELRINEX.Polux.Localization.Localization.txt";
			using (StreamReader srStream = new StreamReader(clsAssembly.GetManifestResourceStream(strResource)))
			{
				string strHeader = srStream.ReadLine();
				string[] arstrHeaders = strHeader.Split('\t');

				int nLanguageColumn;

				bool bFound = false;
				for (nLanguageColumn = 0; nLanguageColumn < arstrHeaders.Length; nLanguageColumn++)
				{
					if (arstrHeaders[nLanguageColumn].ToUpper().CompareTo(CultureName) == 0)
					{
						bFound = true;
						break;
					}
				}

				// A code with no matching header falls back to column 1.
				if (!bFound)
					nLanguageColumn = 1;

				m_arlsValues.Clear();

				string strLine = srStream.ReadLine();
				string[] arstrLine = null;

				while (strLine != null)
				{
					arstrLine = strLine.Split('\t');
					// Rows too short to reach the chosen column are skipped, so their keys read as
					// empty.
					if (arstrLine.Length > nLanguageColumn)
						m_arlsValues.Add(new LangString(arstrLine[0], arstrLine[nLanguageColumn]));
					strLine = srStream.ReadLine();
				}

			}
		}

		static string m_strCultureName;

		static List<LangString> m_arlsValues;

		class LangString
		{
			public LangString(string p_strName, string p_strValue)
			{
				Name = p_strName;
				Value = p_strValue;
			}

			public string Name;
			public string Value;
		}
	}
}
