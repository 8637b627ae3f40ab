/*
 * Keeps one lazily created instance that holds parameter descriptions for each locale,
 * deserialized with YamlDotNet from embedded resources on first access. Lookups lowercase the name
 * and search only the selected locale. TryGetParamInfo returns null on a miss, while the
 * TryResolve methods return a fresh placeholder from ParameterDescription.BadObj. Sanity checks
 * the structural rules the data must follow.
 */
using System;
using System.Collections.Generic;
using YamlDotNet.Serialization;

namespace SyvaZo.Services.ParamInfo
{
    public class ParametersInfoDB
    {
        /// <summary>
        /// The outer key is the locale name, and the inner key is the lowercased parameter name.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string /* Name.ToLower() */, ParameterInfo>> _Locales;  // Designed to be immutable

        /// <summary>
        /// The default Lazy mode builds the instance once, even when several threads ask for it at
        /// the same time.
        /// </summary>
        private static readonly Lazy<ParametersInfoDB> _Lazy = new Lazy<ParametersInfoDB>(() => new ParametersInfoDB());

        public static ParametersInfoDB Instance => _Lazy.Value;

        private ParametersInfoDB()
        {
            // Extra keys in the YAML are skipped instead of failing deserialization.
            var deserializer = new DeserializerBuilder().IgnoreUnmatchedProperties().Build();

            _Locales = new Dictionary<string, Dictionary<string, ParameterInfo>>()
            {
                { "en-US", deserializer.Deserialize<Dictionary<string, ParameterInfo>>(Resource1.en_US_ParamInfo)},
                { "zh-CN", deserializer.Deserialize<Dictionary<string, ParameterInfo>>(Resource1.zh_CN_ParamInfo)},
            };
        }

        private string _Locale = "en-US";

        public string Locale
        {
            get => _Locale;
            // An unknown locale such as "fr-FR" falls back to "en-US"; matching is case-sensitive.
            set { _Locale = _Locales.ContainsKey(value) ? value : "en-US"; }
        }

        public ParameterInfo TryGetParamInfo(string name) => _Locales.ContainsKey(Locale) && _Locales[Locale].TryGetValue(name.ToLower(), out var pi) ? pi : null;

        /// <summary>
        /// Overloads without an index use index 0. For example, TryResolveBit("x", 3) looks up bit
        /// 3 of index 0.
        /// </summary>
        public ParameterDescription TryResolve(string name) => TryResolveName(name)?.TryResolve(0) ?? ParameterDescription.BadObj;

        public ParameterDescription TryResolve(string name, int index) => TryResolveName(name)?.TryResolve(index) ?? ParameterDescription.BadObj;

        /// <summary>
        /// A byte bit selects the Bits map, while the int value overloads below select the Values
        /// map.
        /// </summary>
        public ParameterDescription TryResolveBit(string name, byte bit) => TryResolveName(name)?.TryResolve(0, bit) ?? ParameterDescription.BadObj;

        public ParameterDescription TryResolveBit(string name, int index, byte bit) => TryResolveName(name)?.TryResolve(index, bit) ?? ParameterDescription.BadObj;

        public ParameterDescription TryResolveValue(string name, int value) => TryResolveName(name)?.TryResolve(0, value) ?? ParameterDescription.BadObj;

        public ParameterDescription TryResolveValue(string name, int index, int value) => TryResolveName(name)?.TryResolve(index, value) ?? ParameterDescription.BadObj;

        private ParameterInfo TryResolveName(string name) => _Locales.ContainsKey(Locale) && _Locales[Locale].TryGetValue(name.ToLower(), out var pi) ? pi : null;

        /// <summary>
        /// Sanity needs to run as part of unit-tests
        /// </summary>
        private void Sanity()
        {
            foreach (var kvLocale in _Locales)
            {
                if (kvLocale.Value == null)
                {
                    throw new Exception("Bad DB file " + kvLocale.Key + "!");
                }

                foreach (var kv in kvLocale.Value)
                {
                    var cmd = kv.Key.ToLower();
                    if (cmd != kv.Key)
                    {
                        throw new Exception($"Illegal parameter key: {kv.Key}: must be lower case!");
                    }
                    var pi = kv.Value;
                    if (cmd != pi.Name.ToLower())
                    {
                        throw new Exception($"Parameter key: {kv.Key}: must match parameter Name {pi.Name}!");
                    }
                    if (pi.Indexes.Count == 0)
                    {
                        throw new Exception($"Illegal entry {pi.Name}: No indexes defined! (define index '0' for bits-only)");
                    }
                    // Index 0 is reserved for a parameter without real indexes. It must be the
                    // only index and must carry Bits or Values.
                    if (pi.Indexes.ContainsKey(0))
                    {
                        if (pi.Indexes.Count > 1)
                        {
                            throw new Exception($"Ambiguous entry {pi.Name}: Index '0' exists, but NOT single!");
                        }
                        var index = pi.Indexes[0];
                        if ((index.Bits == null) && (index.Values == null))
                        {
                            throw new Exception($"Illegal entry {pi.Name}: Index '0' must provide either 'Bits' or 'Values'");
                        }
                    }
                    foreach (var index in pi.Indexes.Values)
                    {
                        if (index.IndexDesc == null)
                        {
                            throw new Exception($"Illegal entry {pi.Name}: Index must have an 'IndexDesc' field");
                        }
                        if ((index.Bits != null) && (index.Values != null))
                        {
                            throw new Exception($"Illegal entry {pi.Name}: 'Bits' and 'Values' are mutually exclusive!");
                        }
                    }
                }
            }
        }
    }
}
