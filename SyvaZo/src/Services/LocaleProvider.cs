/*
 * Lazily created singleton holding error-text dictionaries per locale, deserialized from embedded
 * YAML resources on first use. A dictionary is registered only if it has the three keys the
 * lookups depend on. Lookups use the current Locale and fall back to the unresolved text.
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

		private static readonly Lazy<LocaleProvider> _Lazy = new Lazy<LocaleProvider>(() => new LocaleProvider());
		public static LocaleProvider Instance => _Lazy.Value;

		public string Locale
		{
			get { return _Locale; }
			// Unknown locales fall back to EN; EN may itself be unregistered, so GetKey checks
			// again.
			set { _Locale = _Locales.ContainsKey(value) ? value : EN; }
		}

		private string _Locale = EN;
		private readonly Dictionary<string, Dictionary<string, string>> _Locales;

		private LocaleProvider()
		{
			_Locales = new Dictionary<string, Dictionary<string, string>>();
			AddDictIfGood(EN, Resource1.en_US_ErrCodes);
			AddDictIfGood(CN, Resource1.zh_CN_ErrCodes);
		}

		public string Unresolved => GetKey(UnresolvedKey);

		const string UnresolvedKey = "UnresolvedQuery";
		const string FaultByUserKey = "FaultByUser";
		const string FaultByDrawKey = "FaultByDraw";

		public static bool IsDrawConFlt(int conFlt)
		{
			return 5001 <= conFlt && conFlt <= 6000;
		}

		public string GetError(int val)
		{

			// Negative values give the user-fault text, 5001..6000 the draw-fault text, others the
			// key "Error_<val>".
			string res = val < 0 ? GetKey(FaultByUserKey) :
						IsDrawConFlt(val) ? GetKey(FaultByDrawKey) :
						GetKey($"Error_{val}");

			// An unknown code 42 becomes "<unresolved text>: 42".
			if (res == Unresolved)
				res = $"{Unresolved}: {val}";
			return res;

		}
		public string GetString(string key) { return GetKey(key); }
		private string GetKey(string key)
		{
			if (!_Locales.ContainsKey(Locale))
				return $"ERR: '{Locale}' NA!";
			var dict = _Locales[Locale];

			// Missing keys return Unresolved, which reads UnresolvedKey; AddDictIfGood requires
			// that key, so the lookup ends there.
			return dict.ContainsKey(key) ? dict[key] : Unresolved;
		}

		private void AddDictIfGood(string locale, string db)
		{
			// Malformed YAML throws here, inside the singleton's construction.
			var dict = new DeserializerBuilder().Build().Deserialize<Dictionary<string, string>>(db);
			if (dict.ContainsKey(UnresolvedKey) &&
				dict.ContainsKey(FaultByUserKey) &&
				dict.ContainsKey(FaultByDrawKey))
			_Locales.Add(locale, dict);
		}
	}
}
