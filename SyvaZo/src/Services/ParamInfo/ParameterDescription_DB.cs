using System;
using System.Collections.Generic;
using YamlDotNet.Serialization;

namespace SyvaZo.Services.ParamInfo
{
	/// <summary>
	/// Holds parsed YAML description that corresponds to a certain parameter + index-bit/value combination
	/// </summary>
	public class ParameterDescription
	{
		/// <summary>
		/// Formal description
		/// </summary>
		public string Desc { get; set; }
		
		/// <summary>
		/// Semi-formal short desc
		/// </summary>
		public string ShortDesc { get; set; }

		internal static ParameterDescription BadObj {
			get {
				// A new object is built on every call, so callers may change it without affecting
				// other callers.
				return new ParameterDescription { Desc = LocaleProvider.Instance.Unresolved };
			}
		}

		/// <summary>
		/// Returns either the full or short description in a null-safe manner
		/// </summary>
		/// <param name="isShort">false=full desc; true=short desc</param>
		/// <returns></returns>
		public string Get(bool isShort=false)
		{
			// The short text is used only when it was requested and is present. Otherwise the full
			// text is used, and an empty string is returned when both are null.
			return (isShort && ShortDesc != null) ? ShortDesc : Desc ?? "";
		}

	}

	public class ParameterIndexInfo
	{
		/// <summary>
		/// Describes the index parameter (if such).
		/// </summary>
		public ParameterDescription IndexDesc { get; set; }
		
		/// <summary>
		/// Keys are attribute positions in field order, not raw bit numbers.
		/// </summary>
		public Dictionary<byte, ParameterDescription> Bits { get; set; }

		public Dictionary<int, ParameterDescription> Values { get; set; }

	}

	public class ParameterInfo
	{
		/// <summary>
		/// The parameter name (matches the command/method name)
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Map of all indexes:
		/// 
		/// In case this parameter is a "stand-alone" command or a scalar, it has a single entry with
		/// index 0. In this case the index 0 may describe 'Bits' and 'Values'.
		/// 
		/// In case this parameter is an indexed array, an entry (or mnay entries) for the actual index/es
		/// may exist which then hold 'Bits' and/or 'Values'.
		/// </summary>
		public Dictionary<int, ParameterIndexInfo> Indexes { get; set; }
		
		/// <summary>
		/// Resolves the description of an index (no 'Bits' or 'Values' lookup)
		/// </summary>
		public ParameterDescription TryResolve(int index)
		{
			ParameterIndexInfo indexInfo;
			if (Indexes == null || !Indexes.TryGetValue(index, out indexInfo))
				return null; // index not defind (this is NOT an error)
			return indexInfo.IndexDesc;
		}

		/// <summary>
		/// Used for atributes (map "bit-offseted" value to a semantic string description). "bit-offseted" is the order of atribute (i.e. number of bits skipped), NOT real bit number
		/// </summary>
		public ParameterDescription TryResolve(int index, byte bit) {
			ParameterIndexInfo indexInfo;
			if (Indexes == null || !Indexes.TryGetValue(index, out indexInfo) || indexInfo.Bits == null)
				return null; // index/bits not defind (this is NOT an error)
			ParameterDescription bitDef;
			return indexInfo.Bits.TryGetValue(bit, out bitDef) ? bitDef : null /*bit def not found (this is an error)*/;
		}
		
		/// <summary>
		/// Used for non-atributes (map command-value to a semantic string description)
		/// </summary>
		public ParameterDescription TryResolve(int index, int value)
		{
			ParameterIndexInfo indexInfo;
			if (Indexes == null || !Indexes.TryGetValue(index, out indexInfo) || indexInfo.Values==null)
				return null; // index/values not defind (this is NOT an error)
			ParameterDescription valDef;
			return indexInfo.Values.TryGetValue(value, out valDef) ? valDef : null /*value def not found (this is an error)*/;
		}
	}

	public class ParametersInfoDB
	{
		public static ParametersInfoDB Instance { get { return _Lazy.Value; } }
		public string Locale {
			get { return _Locale; }
			// An unknown locale name falls back to "en-US" instead of throwing. A null value
			// throws from ContainsKey.
			set { _Locale = _Locales.ContainsKey(value) ? value : "en-US" ; }
		}

	    #region Base
		private string _Locale = "en-US";
        
	    private readonly Dictionary<String, Dictionary<String, ParameterInfo>> _Locales;

	    /// <summary>
	    /// Both locale tables are parsed once, when Instance is first read. Unknown YAML keys are
	    /// ignored, so extra fields in the data do not break loading.
	    /// </summary>
	    private ParametersInfoDB() {
			var yamlParser = new DeserializerBuilder().IgnoreUnmatchedProperties().Build();
			_Locales = new Dictionary<string, Dictionary<string, ParameterInfo>>{
				{"en-US", yamlParser.Deserialize<Dictionary<String, ParameterInfo>>(Resource1.en_US_ParamInfo)},
				{"zh-CN", yamlParser.Deserialize<Dictionary<String, ParameterInfo>>(Resource1.zh_CN_ParamInfo)}
			};
		}

		/// <summary>Singleton</summary>
		private static readonly Lazy<ParametersInfoDB> _Lazy = new Lazy<ParametersInfoDB>(() => new ParametersInfoDB());
	    #endregion

		/// <summary>
		/// Performs null-safe look up of parameter/method description
		/// </summary>
		/// <param name="name">Parameter/Method name</param>
		/// <returns></returns>
        public ParameterInfo TryGetParamInfo(string name)
        {
            ParameterInfo rval;
            // Keys are looked up in lower case, so the YAML keys must be lower case to be found. A
            // null name throws from ToLower.
            return _Locales.ContainsKey(Locale) ? 
				_Locales[Locale].TryGetValue(name.ToLower(), out rval) ? rval : null 
                : 
				null;
        }

		/// <summary>
		/// Performs null-safe look up of a simple description (that requires single entry defnining index '0' - neither 'Bits' or 'Values')
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public ParameterDescription TryResolve(string name) {
			// This reads index 0 only. A missing name or index gives the shared "unresolved"
			// placeholder, never null.
			return TryResolveName(name)?.TryResolve(0) ?? ParameterDescription.BadObj;
        }
       
		/// <summary>
		/// Performs null-safe look up by parameter index. Parameter, in this context, must be a parameter with multiple values by index
		/// </summary>
		public ParameterDescription TryResolve(string name, int index)
		{
			return TryResolveName(name)?.TryResolve(index) ?? ParameterDescription.BadObj;
		}
		
		/// <summary>
		/// Performs null-safe look up for a simple atribute (bit-mapped)
		/// </summary>
		/// <param name="name"></param>
		/// <param name="bit"></param>
		/// <returns></returns>
		public ParameterDescription TryResolveBit(string name, byte bit) {
			return TryResolveName(name)?.TryResolve(0, bit) ?? ParameterDescription.BadObj;
		}

		/// <summary>
		/// Performs null-safe look up by parameter index for an atribute (bit-mapped) parameter
		/// </summary>
		public ParameterDescription TryResolveBit(string name, int index, byte bit)
		{
			return TryResolveName(name)?.TryResolve(index, bit) ?? ParameterDescription.BadObj;
		}
		
		/// <summary>
		/// Performs null-safe look up for a simple value
		/// </summary>
		/// <param name="name">Message name</param>
		/// <param name="value">Value of parameter</param>
		public ParameterDescription TryResolveValue(string name, int value) {
			// This returns the placeholder when index 0 has no Values map or the value is not
			// listed.
			return TryResolveName(name)?.TryResolve(0, value) ?? ParameterDescription.BadObj;
		}

		/// <summary>
		/// Performs null-safe look up by parameter index a simple value (no atributes, but has an index)
		/// </summary>
		public ParameterDescription TryResolveValue(string name, int index, int value)
		{
			return TryResolveName(name)?.TryResolve(index, value) ?? ParameterDescription.BadObj;
		}

		private ParameterInfo TryResolveName(string name)
		{
			ParameterInfo rval;
			return _Locales.ContainsKey(Locale) ?
				_Locales[Locale].TryGetValue(name.ToLower(), out rval) ? rval : null :
				null;
		}
		
		/// <summary>
		/// Does some trivial syntax validation on a DB instance
		/// </summary>
		/// <exception cref="Exception"></exception>
		private void Sanity()
		{
			foreach (var kv in _Locales)
			{
				if(kv.Value==null)
					throw new Exception("Bad DB file "+kv.Key+"!");

				foreach (var entry in kv.Value)
				{
					// The keys must be lower case because lookups lower-case the requested name.
					var key = entry.Key.ToLower();
					if(key!=entry.Key)
						throw new Exception("Illegal parameter key: "+entry.Key+": must be lower case!");
					var parameter = entry.Value;
					if(key != parameter.Name.ToLower())
						throw new Exception("Parameter key: " + entry.Key + ": must match parameter Name "+parameter.Name+"!");
					if(parameter.Indexes.Count==0)
						throw new Exception("Illegal entry "+parameter.Name+": No indexes defined! (define index '0' for bits-only)");

					// Index 0 marks a scalar or stand-alone parameter, so it may not be mixed with
					// array indexes.
					if (parameter.Indexes.ContainsKey(0)) {
						if(parameter.Indexes.Count>1)
							throw new Exception("Ambiguous entry "+parameter.Name+": Index '0' exists, but NOT single!");
						
						var index = parameter.Indexes[0];
						if(index.Bits==null && index.Values==null)
							throw new Exception("Illegal entry "+parameter.Name+": Index '0' must provide either 'Bits' or 'Values'");                         
					}

					foreach (var index in parameter.Indexes.Values)
					{
						if(index.IndexDesc==null)
							throw new Exception("Illegal entry "+parameter.Name+": Index must have an 'IndexDesc' field");
						// An index describes either bit fields or enumerated values, never both.
						if(index.Bits!=null && index.Values!=null)
							throw new Exception("Illegal entry "+parameter.Name+": 'Bits' and 'Values' are mutually exclusive!");
					}
				}
			}
		}
	}
}
