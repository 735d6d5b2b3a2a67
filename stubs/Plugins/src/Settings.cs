// Replacement for Plugin.Settings: a key/value store kept in a file in the app's data folder, so values last across starts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Plugin.Settings.Abstractions;

namespace Plugin.Settings.Abstractions
{
    /// <summary>
    /// Unlike the public Plugin.Settings interface, this one has only the typed get and set pairs:
    /// its methods take no optional file name, and it has no Remove, Clear or Contains.
    /// </summary>
    public interface ISettings
    {
        string GetValueOrDefault(string key, string defaultValue);
        int GetValueOrDefault(string key, int defaultValue);
        double GetValueOrDefault(string key, double defaultValue);
        bool GetValueOrDefault(string key, bool defaultValue);
        bool AddOrUpdateValue(string key, string value);
        bool AddOrUpdateValue(string key, int value);
        bool AddOrUpdateValue(string key, double value);
        bool AddOrUpdateValue(string key, bool value);
    }
}

namespace Plugin.Settings
{
    public static class CrossSettings
    {
        private static readonly ISettings m_sCurrent = new FileSettings();

        public static ISettings Current
        {
            get => m_sCurrent;
        }
    }

    /// <summary>
    /// Settings kept in "Settings.txt" of the app's data folder, one "key=value" a line (both escaped).
    /// The file is read at each access, so a new start (or a new data folder) sees what was stored.
    /// </summary>
    internal class FileSettings : ISettings
    {
        private readonly object m_oLock = new object();

        private static string FilePath
        {
            get => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Settings.txt");
        }

        public string GetValueOrDefault(string key, string defaultValue) => Get(key, defaultValue, (X) => X);
        public int GetValueOrDefault(string key, int defaultValue) => Get(key, defaultValue, (X) => Int32.Parse(X, CultureInfo.InvariantCulture));
        public double GetValueOrDefault(string key, double defaultValue) => Get(key, defaultValue, (X) => Double.Parse(X, CultureInfo.InvariantCulture));
        public bool GetValueOrDefault(string key, bool defaultValue) => Get(key, defaultValue, Boolean.Parse);

        public bool AddOrUpdateValue(string key, string value) => Set(key, value);
        public bool AddOrUpdateValue(string key, int value) => Set(key, value.ToString(CultureInfo.InvariantCulture));
        public bool AddOrUpdateValue(string key, double value) => Set(key, value.ToString("R", CultureInfo.InvariantCulture));
        public bool AddOrUpdateValue(string key, bool value) => Set(key, value.ToString());

        private T Get<T>(string p_strKey, T p_tDefault, Func<string, T> p_fParse)
        {
            lock (m_oLock)
            {
                // A value stored under another type than asked for reads as the default
                if (Load().TryGetValue(p_strKey, out string l_strValue) && l_strValue != null)
                {
                    try
                    {
                        return p_fParse(l_strValue);
                    }
                    catch (FormatException)
                    {
                    }
                }
                return p_tDefault;
            }
        }

        private bool Set(string p_strKey, string p_strValue)
        {
            lock (m_oLock)
            {
                Dictionary<string, string> l_dValues = Load();
                l_dValues[p_strKey] = p_strValue;

                List<string> l_lstLines = new List<string>();
                foreach (KeyValuePair<string, string> l_kvpValue in l_dValues)
                {
                    // A null string is kept with no "=" so it reads back as null
                    l_lstLines.Add(Uri.EscapeDataString(l_kvpValue.Key) + (l_kvpValue.Value == null ? String.Empty : "=" + Uri.EscapeDataString(l_kvpValue.Value)));
                }
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllLines(FilePath, l_lstLines);
                return true;
            }
        }

        private static Dictionary<string, string> Load()
        {
            Dictionary<string, string> l_dValues = new Dictionary<string, string>();
            if (!File.Exists(FilePath))
            {
                return l_dValues;
            }
            foreach (string l_strLine in File.ReadAllLines(FilePath))
            {
                int l_nSeparator = l_strLine.IndexOf('=');
                if (l_nSeparator < 0)
                {
                    l_dValues[Uri.UnescapeDataString(l_strLine)] = null;
                }
                else
                {
                    l_dValues[Uri.UnescapeDataString(l_strLine.Substring(0, l_nSeparator))] = Uri.UnescapeDataString(l_strLine.Substring(l_nSeparator + 1));
                }
            }
            return l_dValues;
        }
    }
}
