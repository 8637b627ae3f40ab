/*
 * Describes one controller parameter or command: code, mnemonic, access and motion flags, value
 * type, limits, user-unit kind and scaling. The constructor fills the properties from XML node
 * name/text pairs. Once all nodes are read, it converts limits and default by the scaling factor
 * if one applies and attaches extended info by mnemonic. The type predicates built on ParamType
 * decide how FloatHelper decodes replies and how limits are rounded and formatted. GetCanMessage
 * packs code, axis and array index into one integer.
 */
using System;
using System.Collections.Generic;
using SyvaZo.InternalServices;
using SyvaZo.Services.ParamInfo;
using SyvaZo.Services.UserUnits;
using System.Text;
using YamlDotNet.Serialization;

namespace SyvaZo.Services
{
	public class MessageData
	{

		#region Static
		/// <summary>
		/// Values of ParamType.
		/// </summary>
		private const int TYPE_INT = 0;
		private const int TYPE_FLOAT = 1;
		private const int TYPE_DOUBLE = 2;
		private const int TYPE_LONG = 3;

		/// <summary>
		/// Values of InUserUnits; ToString names 0-3, and 4 together with a factor other than 1
		/// enables HasScaling.
		/// </summary>
		private const int USER_UNIT_NONE = 0;
		private const int USER_UNIT_POSITION = 1;
		private const int USER_UNIT_VELOCITY = 2;
		private const int USER_UNIT_PULSE = 3;
		private const int USER_UNIT_SCALING = 4;

		#endregion Static

		#region Properties

		public int CANCode { get; }

		public string Mnemonic { get; }

		public bool IsCommand { get; }

		public bool ParamWithFunc { get; }

		public bool ReadOnly { get; }

		public bool OKInMotion { get; }

		public bool OKMotorOn { get; }

		public bool IsArray { get; }

		public bool IsSaveToFlash { get; }

		public bool IsAxisRelated { get; }

		public int MaxArrayIndex { get; }

		public double MinValue { get; }

		public double MaxValue { get; }

		public double DefaultValue { get; }

		public int InUserUnits { get; }

		public int Implemented { get; }

		public float ScalingFact { get; }

		public int DynamicPtr { get; }

		/// <summary>
		/// Settable after construction: a change moves IsInt, IsDouble and IsLong, but not IsFloat,
		/// which the constructor fixes.
		/// </summary>
		public byte ParamType { get; set; }

		public string ParamTypeStr
		{
			get
			{
				if (IsFloat)  return "'float' 32 bit";
				if (IsDouble) return "'double' 64 bit";
				if (IsLong)   return "'long long' 64 bit";
				if (IsInt)    return "'long' 32 bit";

				// Any ParamType not covered by the predicates above.
				return "???";
			}
		}

		public bool IsFloatingPoint => IsFloat || IsDouble;

		public bool Is64_bit => IsDouble || IsLong;

		public bool IsInt => ParamType == TYPE_INT;

		public bool IsFloat { get; }

		public bool IsDouble => ParamType == TYPE_DOUBLE;

		public bool IsLong => ParamType == TYPE_LONG;

		public bool IsDynamicPtr => DynamicPtr != 0;

		public ParameterInfo ExtendedInfo { get; }

		internal UserUnitGroup UserUnits { get; set; }

		/// <summary>
		/// Math.Round rounds halves to even, so a limit of 2.5 gives 2.
		/// </summary>
		public int MinValueInt => RoundAndAssertInt(MinValue);

		public int MaxValueInt => RoundAndAssertInt(MaxValue);

		public int DefaultValueInt => RoundAndAssertInt(DefaultValue);

		public long MinValueLong => RoundAndAssertLong(MinValue);

		public long MaxValueLong => RoundAndAssertLong(MaxValue);

		public long DefaultValueLong => RoundAndAssertLong(DefaultValue);

		/// <summary>
		/// Always uses thousands separators and the default 7 digits.
		/// </summary>
		public string MinValueStr => MinValue.ValToString(IsFloatingPoint, true);

		public string MaxValueStr => MaxValue.ValToString(IsFloatingPoint, true);

		public string DefaultValueStr => DefaultValue.ValToString(IsFloatingPoint, true);

		internal bool NotAllowedInBulk
		{
			get
			{
				MsgTypeHelper mth;
				// Looks up the upper-cased mnemonic; mnemonics absent from the table count as
				// allowed in bulk.
				return
					MsgTypeHelper.MsgToParams.TryGetValue(Mnemonic.ToUpper(), out mth)
					&& !mth.AllowInBulk;
			}
		}

		/// <summary>
		/// Needs the scaling kind and a factor that is not exactly 1.
		/// </summary>
		internal bool HasScaling => InUserUnits == USER_UNIT_SCALING && ! (ScalingFact == 1f);

		#endregion Properties

		#region Constructors

		/// <summary>
		/// Nodes may come in any order and unknown names are ignored; a repeated node overwrites
		/// earlier ones, and bad numbers throw FormatException.
		/// </summary>
		internal MessageData(List<XmlHandler.TextNodeData> dataList)
		{
			foreach (var data in dataList)
			{
				switch (data.NodeName)
				{
					case "CANCode":
						CANCode = int.Parse(data.NodeText);
						break;

					case "Mnemonic":
						Mnemonic = data.NodeText;
						break;

					case "IsCommand":
						IsCommand = data.NodeText != "0";
						break;

					case "ParamWithFunc":
						ParamWithFunc = data.NodeText != "0";
						break;

					case "ReadOnly":
						ReadOnly = data.NodeText != "0";
						break;

					case "OKInMotion":
						OKInMotion = data.NodeText != "0";
						break;

					case "OKMotorOn":
						OKMotorOn = data.NodeText != "0";
						break;

					case "IsArray":
						IsArray = data.NodeText != "0";
						break;

					case "SaveToFlash":
						IsSaveToFlash = data.NodeText != "0";
						break;

					case "AxisRelated":
						IsAxisRelated = data.NodeText != "0";
						break;

					case "MaxArrayIndex":
						MaxArrayIndex = int.Parse(data.NodeText);
						break;

					case "MinValue":
						// The invariant culture is passed, so the decimal separator is always a dot.
						MinValue = double.Parse(data.NodeText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
						break;

					case "MaxValue":
						MaxValue = double.Parse(data.NodeText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
						break;

					case "DefaultValue":
						DefaultValue = double.Parse(data.NodeText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
						break;

					case "InUserUnits":
						InUserUnits = int.Parse(data.NodeText);
						break;

					case "Implemented":
						Implemented = int.Parse(data.NodeText);
						break;

					case "ScalingFact":
						// The XML holds the factor as the integer form of a float's bits.
						ScalingFact = CommCommons.IntToFloat(int.Parse(data.NodeText));
						break;

					case "DynamicPtr":
						DynamicPtr = int.Parse(data.NodeText);
						break;

					case "Float":
						IsFloat = data.NodeText != "0";
						// "Float" and "ParamType" both set the type, and whichever node comes
						// later wins.
						ParamType = (byte) (IsFloat ? 1:0);
						break;

					case "ParamType":
						ParamType = byte.Parse(data.NodeText);
						IsFloat = ParamType == 1;
						break;
				}
			}

			// Runs after every node is read, so the order of ScalingFact and the limit nodes
			// doesn't matter.
			if (HasScaling)
			{
				switch (ParamType)
				{
					case TYPE_FLOAT:
					case TYPE_DOUBLE:
						MinValue	/= ScalingFact;
						MaxValue	/= ScalingFact;
						DefaultValue /= ScalingFact;
						break;

					default: // For integers, we have to round according to ICD algorithm
						// Halves go toward zero and 0.0001 absorbs float error: 10/4 = 2.5 gives
						// 2, -10/4 gives -2, and 2.99995 gives 3.
						MinValue = ScaleAndRound(MinValue, ScalingFact);
						MaxValue = ScaleAndRound(MaxValue, ScalingFact);
						DefaultValue = ScaleAndRound(DefaultValue, ScalingFact);
						break;
				}
			}

			// Looked up after parsing so that Mnemonic is set.
			ExtendedInfo = ParametersInfoDB.Instance.TryGetParamInfo(Mnemonic);
		}

		#endregion Constructors

		#region Public Methods

		/// <summary>
		/// The axis index (from AACommAxisHelper.ToAxisIdx) is added from bit 10 and the array
		/// index from bit 16, the latter only for arrays: code 300, axis 2, index 5 gives 300 +
		/// 2048 + 327680 = 330028.
		/// </summary>
		public int GetCanMessage(string axis, int arrayIndex)
		{
			int canMsg;
			int axisIdx = AACommAxisHelper.ToAxisIdx(axis);
			canMsg = CANCode;

			canMsg += axisIdx << 10;

			if (IsArray)
				canMsg += arrayIndex << 16;

			return canMsg;
		}
		#endregion Public Methods

		#region Object Methods
		public override string ToString()
		{
			// Multi-line display text; dynamic-pointer parameters show a note in place of their
			// limits.
			var sb = new StringBuilder("Mnemonic (keyword):\t").Append(Mnemonic);

			sb.Append("\r\nCAN code:\t\t").Append(CANCode);

			sb.Append("\r\n");
			sb.Append("\r\nType:\t\t\t").Append(IsCommand ? "Command" : "Parameter");

			if (IsArray)
				sb.Append("\r\nArray index range:\t1 : ").Append(MaxArrayIndex);

			sb.Append("\r\nAccess:\t\t\t").Append(ReadOnly ? "Read only" : "Read / Write");

			sb.Append("\r\nAxis related:\t\t").Append(IsAxisRelated ? "Yes" : "No");

			sb.Append("\r\nValue type:\t\t").Append(ParamTypeStr);
		
			sb.Append("\r\nUser units:\t\t");
			switch (InUserUnits)
			{
				case USER_UNIT_NONE:
					sb.Append("No user units");
					break;

				case USER_UNIT_POSITION:
					sb.Append("In user units");
					break;

				case USER_UNIT_VELOCITY:
					sb.Append("Aux user units");
					break;

				case USER_UNIT_PULSE:
					sb.Append("Pulse direction user units");
					break;
			}

			sb.Append("\r\n");
			sb.Append("\r\nAllowed in motion:\t").Append(OKInMotion ? "Yes" : "No");

			sb.Append("\r\nAllowed in motor ON:\t").Append(OKMotorOn ? "Yes" : "No");

			sb.Append("\r\nSave to flash:\t\t").Append(IsSaveToFlash ? "Yes" : "No");

			sb.Append("\r\n");
			sb.Append("\r\nMin value:\t\t").Append(IsDynamicPtr ? "dynamic (depends on remote unit)" : MinValueStr);

			sb.Append("\r\nMax value:\t\t").Append(IsDynamicPtr ? "dynamic (depends on remote unit)" : MaxValueStr);

			sb.Append("\r\nDefault value:\t\t").Append(IsDynamicPtr ? "dynamic (depends on remote unit)" : DefaultValueStr);

			return sb.ToString();
		}

		#endregion Object Methods

		#region Private Methods
		private int RoundAndAssertInt(double val)
		{
			return (int)Math.Round(val);
		}

		private long RoundAndAssertLong(double val)
		{
			return (long)Math.Round(val);
		}

		private static double ScaleAndRound(double val, double factor)
		{
			var scaled = val / factor;
			if (scaled >= 0.0)
			{  //Round half down for positive numbers as required by ICD
				return Math.Floor(scaled + 0.0001);
			}
			else
			{ //Round half up for negative numbers as required by ICD
				return Math.Ceiling(scaled - 0.0001);
			}
		}


		#endregion Private Methods
	}
}
