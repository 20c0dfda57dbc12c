using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace PaviseApp
{
    internal static partial class Lang
    {

        /// <summary>
        /// Builds the key table by letting each Add*Messages method insert its group; each value is
        /// an array indexed by language number, where 1 is "en" and 0 is "zh".
        /// </summary>
        private static Dictionary<string, string[]> CreateMessages()
        {
            Dictionary<string, string[]> m = new Dictionary<string, string[]>();
            AddCommonMessages(m);
            AddSettingsMessages(m);
            AddLibraryMessages(m);
            AddGuardMessages(m);
            AddSchedulingMessages(m);
            AddPowerMessages(m);
            AddCheckupMessages(m);
            AddPerformanceMessages(m);
            AddLogsMessages(m);
            return m;
        }

        public static void Init()
        {
            // Any stored value other than "en" selects index 0, so a missing setting falls back to
            // "zh".
            Cur = Settings.LoadStr("Lang", "zh") == "en" ? 1 : 0;
        }
        public static void Set(int i)
        {
            lock (ChangeGate)
            {
                // Clamps any number other than 1 to 0.
                Cur = i == 1 ? 1 : 0;
                Settings.SaveStr("Lang", Cur == 1 ? "en" : "zh");
            }
        }
        public static string T(string key)
        {
            return T(key, Cur);
        }
        public static string T(string key, int language)
        {
            // Keys starting with "log." or containing ".log." are forced to index 0, whatever
            // language was requested.
            if (key != null &&
                (key.StartsWith("log.", StringComparison.Ordinal) ||
                 key.IndexOf(".log.", StringComparison.Ordinal) >= 0))
            {
                language = 0;
            }
            string[] a;
            // An out-of-range index falls back to 0; an unknown or null key returns the key
            // itself, e.g. T("x.missing") gives "x.missing".
            return key != null && M.TryGetValue(key, out a) ? a[language >= 0 && language < a.Length ? language : 0] : key;
        }
        public static string F(string key, params object[] args)
        {
            // Uses the current language's text as the format string.
            return string.Format(T(key), args);
        }
        public static bool HasKey(string key)
        {
            return key != null && M.ContainsKey(key);
        }
        public static void Merge(IDictionary<string, string[]> extra)
        {
            if (extra == null)
            {
                return;
            }
            foreach (KeyValuePair<string, string[]> item in extra)
            {
                // Null keys, null arrays and empty arrays are skipped; existing keys are
                // overwritten.
                if (item.Key != null && item.Value != null && item.Value.Length > 0)
                {
                    M[item.Key] = item.Value;
                }
            }
        }
    }
}
