/*
 * Looks up readable descriptions of controller parameters, their indexes, bits and values in the
 * current language. A lazily built singleton deserializes one YAML table per locale from embedded
 * resources into dictionaries keyed by lower-case parameter name. Each parameter holds a
 * description per index, and each index may map bit numbers or integer values to further
 * descriptions. The public TryResolve methods never return null: a miss at any level yields a
 * fresh placeholder whose text is the locale's unresolved string.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using YamlDotNet.Core;
using YamlDotNet.Serialization;

namespace SyvaZo.Services.ParamInfo
{
    public class ParameterDescription
    {
        public string Desc { get; set; }
        public string ShortDesc { get; set; }
        /// <summary>
        /// Returns ShortDesc only when it is asked for and present; otherwise Desc, or an empty
        /// string when Desc is missing too.
        /// </summary>
        public string Get(bool isShort = false) { return (isShort && (ShortDesc != null)) ? ShortDesc : Desc ?? ""; }
        /// <summary>
        /// A new object on every access, so changing one placeholder never changes another.
        /// </summary>
        internal static ParameterDescription BadObj { get { return new ParameterDescription() { Desc = LocaleProvider.Instance.Unresolved }; } }
    }

    public class ParameterIndexInfo
    {
        public ParameterDescription IndexDesc { get; set; }
        /// <summary>
        /// Keyed by bit number; Sanity requires each index to have either Bits or Values, never
        /// both.
        /// </summary>
        public Dictionary<byte, ParameterDescription> Bits { get; set; }
        public Dictionary<int, ParameterDescription> Values { get; set; }
    }
    
    public class ParameterInfo
    {
        public string Name { get; set; }
        public Dictionary<int, ParameterIndexInfo> Indexes { get; set; }

        public ParameterDescription TryResolve(int index)
        {
            return (Indexes == null) || !Indexes.TryGetValue(index, out ParameterIndexInfo pii) ? null : pii.IndexDesc;
        }
        /// <summary>
        /// An int passed as the second argument binds to the value overload below, so a bit lookup
        /// needs a byte argument.
        /// </summary>
        public ParameterDescription TryResolve(int index, byte bit)
        {
            return (Indexes == null) || !Indexes.TryGetValue(index, out ParameterIndexInfo pii) || (pii.Bits == null) || (!pii.Bits.TryGetValue(bit, out var s)) ? null : s;
        }
        public ParameterDescription TryResolve(int index, int value)
        {
            return (Indexes == null) || !Indexes.TryGetValue(index, out ParameterIndexInfo pii) || (pii.Values == null) || (!pii.Values.TryGetValue(value, out var s)) ? null : s;
        }
    }

    public class ParametersInfoDB
    {
        private readonly Dictionary<string, Dictionary<string, ParameterInfo>> _Locales;

        public static ParametersInfoDB Instance { get { return _Lazy.Value; } }

        /// <summary>
        /// Unknown locale names fall back to en-US rather than failing, so later lookups always
        /// find a table.
        /// </summary>
        public string Locale { get { return _Locale; } set { _Locale = _Locales.ContainsKey(value) ? value : "en-US"; } }
        private string _Locale = "en-US";

        private ParametersInfoDB()
        {
            // YAML properties the classes lack are skipped instead of failing the load; a
            // malformed resource throws here, on the first access to Instance.
            var deserializer = new DeserializerBuilder().IgnoreUnmatchedProperties().Build();
            _Locales = new Dictionary<string, Dictionary<string, ParameterInfo>> {{ "en-US", deserializer.Deserialize<Dictionary<string, ParameterInfo>>(Resource1.en_US_ParamInfo) },
                                                                                {"zh-CN", deserializer.Deserialize<Dictionary<string, ParameterInfo>>(Resource1.zh_CN_ParamInfo)},
                                                                                };
        }

        public ParameterInfo TryGetParamInfo(string name)
        {
            // Keys are stored lower case, so the name is lowered before the lookup; an unknown
            // name gives null.
            return _Locales.ContainsKey(Locale) && _Locales[Locale].TryGetValue(name.ToLower(), out var pi) ? pi : null;
        }

        public ParameterDescription TryResolve(string name)
        {
            // A parameter without real indexes keeps its text under index 0, so the plain name
            // lookup reads that entry.
            return TryResolveName(name)?.TryResolve(0) ?? ParameterDescription.BadObj;
        }

        public ParameterDescription TryResolve(string name, int index)
        {
            return TryResolveName(name)?.TryResolve(index) ?? ParameterDescription.BadObj;
        }
        public ParameterDescription TryResolveBit(string name, byte bit)
        {
            // Bit and value lookups without an index also read index 0, which Sanity allows only
            // as a parameter's sole index.
            return TryResolveName(name)?.TryResolve(0, bit) ?? ParameterDescription.BadObj;
        }
        public ParameterDescription TryResolveBit(string name, int index, byte bit)
        {
            return TryResolveName(name)?.TryResolve(index, bit) ?? ParameterDescription.BadObj;
        }
        public ParameterDescription TryResolveValue(string name, int value)
        {
            return TryResolveName(name)?.TryResolve(0, value) ?? ParameterDescription.BadObj;
        }
        public ParameterDescription TryResolveValue(string name, int index, int value)
        {
            return TryResolveName(name)?.TryResolve(index, value) ?? ParameterDescription.BadObj;
        }

        private ParameterInfo TryResolveName(string name)
        {
            return _Locales.ContainsKey(Locale) && _Locales[Locale].TryGetValue(name.ToLower(), out var pi) ? pi : null;
        }
        /// <summary>
        /// Checks each locale table against the layout the lookups expect and throws on the first
        /// violation: lower-case keys equal to the Name, at least one index, index 0 only when it
        /// is alone and has Bits or Values, an IndexDesc on every index, and never both Bits and
        /// Values.
        /// </summary>
        private void Sanity()
        {
            foreach (var l in _Locales)
            {
                if (l.Value == null) { throw new Exception("Bad DB file " + l.Key + "!"); }
                foreach (var p in l.Value)
                {
                    var lk = p.Key.ToLower();
                    if (lk != p.Key) { throw new Exception("Illegal parameter key: " + p.Key + ": must be lower case!"); }
                    var pi = p.Value;
                    if (lk != pi.Name.ToLower()) { throw new Exception($"Parameter key: {p.Key}: must match parameter Name {pi.Name}!"); }
                    if (pi.Indexes.Count == 0) { throw new Exception("Illegal entry " + pi.Name + ": No indexes defined! (define index '0' for bits-only)"); }

                    if (pi.Indexes.ContainsKey(0))
                    {
                        if (pi.Indexes.Count > 1) { throw new Exception("Ambiguous entry " + pi.Name + ": Index '0' exists, but NOT single!"); }
                        var ii = pi.Indexes[0];
                        if ((ii.Bits == null) && (ii.Values == null)) { throw new Exception("Illegal entry " + pi.Name + ": Index '0' must provide either 'Bits' or 'Values'"); }
                    }
                    foreach (var ii in pi.Indexes.Values)
                    {
                        if (ii.IndexDesc == null) { throw new Exception("Illegal entry " + pi.Name + ": Index must have an 'IndexDesc' field"); }
                        if ((ii.Bits != null) && (ii.Values != null)) { throw new Exception("Illegal entry " + pi.Name + ": 'Bits' and 'Values' are mutually exclusive!"); }
                    }
                }
            }
        }

        /// <summary>
        /// Lazy builds the database once, on first use of Instance, even when several threads ask
        /// at the same time.
        /// </summary>
        private static readonly Lazy<ParametersInfoDB> _Lazy = new Lazy<ParametersInfoDB>(() => { return new ParametersInfoDB(); });
    }
}
