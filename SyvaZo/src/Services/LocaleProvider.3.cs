/*
 * A lazily created singleton that looks up localized strings, chiefly controller error texts, in
 * YAML dictionaries embedded as resources, one per locale. A locale is registered only if its
 * dictionary holds both the unresolved-query and fault-by-user entries. Setting Locale to an
 * unregistered name falls back to English, and unknown keys return the unresolved text.
 */
using System;
using System.Collections.Generic;
using YamlDotNet.Serialization;

namespace SyvaZo.Services
{
    public class LocaleProvider
    {
        public static LocaleProvider Instance => _Lazy.Value;
        private static readonly Lazy<LocaleProvider> _Lazy = new Lazy<LocaleProvider>(() => new LocaleProvider());

        internal const string EN = "en-US";
        internal const string CN = "zh-CN";

        private readonly Dictionary<string, Dictionary<string, string>> _Locales;

        private const string UnresolvedKey = "UnresolvedQuery";
        private const string FaultByUserKey = "FaultByUser";

        private LocaleProvider()
        {
            _Locales = new Dictionary<string, Dictionary<string, string>>();
            var d = new DeserializerBuilder().Build();

            AddDictIfGood(d, LocaleProvider.EN, Resource1.en_US_ErrCodes);
            AddDictIfGood(d, LocaleProvider.CN, Resource1.zh_CN_ErrCodes);
        }

        public string Locale
        {
            get => _Locale;
            set => _Locale = _Locales.ContainsKey(value) ? value : LocaleProvider.EN ;
        }

        public string Unresolved => this.GetKey(UnresolvedKey);

        private string _Locale = LocaleProvider.EN;

        /// <summary>
        /// Looks up "Error_" plus the code. When that resolves to the unresolved text, a negative
        /// code becomes "fault text: -5" and any other code becomes "unresolved text (12)".
        /// </summary>
        public string GetError(int val)
        {
            var unresolved = GetKey($"Error_{val}");
            if (unresolved == Unresolved)
                unresolved = (val < 0) ? $"{GetKey(FaultByUserKey)}: {val}" : $"{Unresolved} ({val})";
            return unresolved;
        }

        public string GetString(string key)
        {
            return GetKey(key);
        }

        private string GetKey(string key)
        {
            // Reachable only if the English dictionary failed validation, because the setter never
            // stores any other unregistered name.
            if (!_Locales.ContainsKey(Locale))
                return "ERR: '" + Locale + "' NA!";
            var lang = _Locales[Locale];
            if (!lang.ContainsKey(key))
                return Unresolved;
            return lang[key];
        }

        private void AddDictIfGood(IDeserializer deserializer, string locale, string db)
        {
            var ret = deserializer.Deserialize<Dictionary<string, string>>(db);
            if (ret.ContainsKey(LocaleProvider.UnresolvedKey) && ret.ContainsKey(LocaleProvider.FaultByUserKey))
                _Locales.Add(locale, ret);
        }
    }
}
