/*
 * A single lazily created instance holds per-locale string tables that are deserialized from YAML
 * resources. A table is kept only if it contains the unresolved, user-fault and draw-fault keys.
 * The Locale setter falls back to English for any locale not loaded. Lookups return the Unresolved
 * text for missing keys, and GetError maps controller error codes onto keys.
 */
using System;
using System.Collections.Generic;
using YamlDotNet.Serialization;

namespace SyvaZo.Services
{
    public class LocaleProvider
    {
        internal const string EN = "en-US";
        internal const string CN = "zh-CN";

        private readonly Dictionary<string, Dictionary<string, string>> _Locales;

        private const string UnresolvedKey = "UnresolvedQuery";
        private const string FaultByUserKey = "FaultByUser";
        private const string FaultByDrawKey = "FaultByDraw";

        #region Singleton
        private static readonly Lazy<LocaleProvider> _Lazy =
            new(() => new LocaleProvider());

        public static LocaleProvider Instance => _Lazy.Value;
        #endregion Singleton

        private string _Locale = EN;
        public string Locale
        {
            get => _Locale;
            // Any locale without a loaded table, such as "fr-FR", quietly becomes EN.
            set => _Locale = _Locales.ContainsKey(value) ? value : EN;
        }

        private LocaleProvider()
        {
            _Locales = new Dictionary<string, Dictionary<string, string>>();
            AddDictIfGood(EN, Resource1.en_US_ErrCodes);
            AddDictIfGood(CN, Resource1.zh_CN_ErrCodes);
        }

        public string Unresolved => GetKey(UnresolvedKey);
        public static bool IsDrawConFlt(int conFlt) => conFlt is >= 5001 and <= 6000;

        public string GetError(int val)
        {
            // Negative codes map to FaultByUser, and 5001 to 6000 inclusive map to FaultByDraw.
            // Any other code looks up "Error_{val}", for example 42 becomes "Error_42".
            var errStr = val < 0 ? GetKey(FaultByUserKey) : IsDrawConFlt(val) ? GetKey(FaultByDrawKey) : GetKey($"Error_{val}");
            // A missing key yields "<unresolved text>: 42", so the raw code is still shown.
            if (errStr == Unresolved) errStr = $"{Unresolved}: {val}"; // add error code to "Unresolved"
            return errStr;
        }

        public string GetString(string key) => GetKey(key);

        private string GetKey(string key)
        {
            // This is reached only when no table loaded for EN, because the setter never stores an
            // unloaded locale.
            if (!_Locales.ContainsKey(Locale)) return "ERR: '" + Locale + "' NA!";
            var dict = _Locales[Locale];
            if (!dict.ContainsKey(key)) return Unresolved;
            return dict[key];
        }

        private void AddDictIfGood(string locale, string db)
        {
            // Malformed YAML throws here, so the exception escapes from Instance.
            var dict = new DeserializerBuilder().Build().Deserialize<Dictionary<string, string>>(db);
            if (dict.ContainsKey(UnresolvedKey) && dict.ContainsKey(FaultByUserKey) && dict.ContainsKey(FaultByDrawKey))
            {
                _Locales.Add(locale, dict);
            }
        }
    }
}
