/*
 * Builds one command or parameter descriptor from the leaf child nodes of an XML entry. Flags are
 * set from "0" or non-"0" text and the limits are parsed as numbers. For entries with InUserUnits
 * 4 and a nonzero ScalingFact, the limits are divided by the factor obtained from ScalingFact.
 * ParamType drives the int, long and formatted views of the limits. Extended metadata is looked up
 * by mnemonic once every node is read. GetCanMessage packs the axis and the array index into the
 * CAN code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SyvaZo.InternalServices;
using SyvaZo.Services.UserUnits;
using SyvaZo.Services.ParamInfo;
using static SyvaZo.Services.XmlHandler;

namespace SyvaZo.Services {
    public class MessageData {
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
        public int ScalingFact { get; }
        public int DynamicPtr { get; }
        /// <summary>
        /// Type codes: 0 is 32-bit long, 1 is float, 2 is double, 3 is long long. Any other value
        /// reads as "???".
        /// </summary>
        public byte ParamType { get; set; }
        public string ParamTypeStr =>
                IsFloat ? "'float' 32 bit" :
                IsDouble ? "'double' 64 bit" :
                IsLong ? "'long long' 64 bit" :
                IsInt ? "'long' 32 bit" : "???";

        public bool IsFloatingPoint => IsFloat || IsDouble;
        public bool Is64_bit => IsDouble || IsLong;
        public bool IsInt => ParamType == 0;
        /// <summary>
        /// IsFloat is stored, not derived. Both the "Float" and "ParamType" nodes set it together
        /// with ParamType, so whichever node comes later wins.
        /// </summary>
        public bool IsFloat { get; }
        public bool IsDouble => ParamType == 2;
        public bool IsLong => ParamType == 3;
        public ParameterInfo ExtendedInfo { get; }
        /// <summary>
        /// UserUnits is not set by the constructor and stays null until assigned.
        /// </summary>
        internal UserUnitGroup UserUnits { get; set; }


        public bool IsDynamicPtr => DynamicPtr != 0;

        public int MinValueInt => RoundAndAssertInt(MinValue);
        public int MaxValueInt => RoundAndAssertInt(MaxValue);
        public int DefaultValueInt => RoundAndAssertInt(DefaultValue);

        public long MinValueLong => RoundAndAssertLong(MinValue);
        public long MaxValueLong => RoundAndAssertLong(MaxValue);
        public long DefaultValueLong => RoundAndAssertLong(DefaultValue);

        public string MinValueStr => MinValue.ValToString(IsFloatingPoint, true);
        public string MaxValueStr => MaxValue.ValToString(IsFloatingPoint, true);
        public string DefaultValueStr => DefaultValue.ValToString(IsFloatingPoint, true);
        /// <summary>
        /// True only when the upper-cased mnemonic is in MsgToParams and its entry disallows bulk;
        /// mnemonics absent from that map are treated as allowed.
        /// </summary>
        internal bool NotAllowedInBulk => MsgTypeHelper.MsgToParams.TryGetValue(Mnemonic.ToUpper(), out var prm) && prm.AllowInBulk == false;

        /// <summary>
        /// Unknown node names are ignored, and absent nodes leave 0, false or null.
        /// </summary>
        internal MessageData(List<TextNodeData> dataList) {
            foreach (var node in dataList) {
                switch (node.NodeName) {
                case "CANCode":
                    CANCode = int.Parse(node.NodeText);
                    break;
                case "Mnemonic":
                    Mnemonic = node.NodeText;
                    break;
                case "IsCommand":
                    IsCommand = node.NodeText != "0";
                    break;
                case "ParamWithFunc":
                    ParamWithFunc = node.NodeText != "0";
                    break;
                case "ReadOnly":
                    ReadOnly = node.NodeText != "0";
                    break;
                case "OKInMotion":
                    OKInMotion = node.NodeText != "0";
                    break;
                case "OKMotorOn":
                    OKMotorOn = node.NodeText != "0";
                    break;
                case "IsArray":
                    IsArray = node.NodeText != "0";
                    break;
                case "SaveToFlash":
                    IsSaveToFlash = node.NodeText != "0";
                    break;
                case "AxisRelated":
                    IsAxisRelated = node.NodeText != "0";
                    break;
                case "MaxArrayIndex":
                    MaxArrayIndex = int.Parse(node.NodeText);
                    break;
                case "MinValue":
                    MinValue = double.Parse(node.NodeText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case "MaxValue":
                    MaxValue = double.Parse(node.NodeText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case "DefaultValue":
                    DefaultValue = double.Parse(node.NodeText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case "InUserUnits":
                    InUserUnits = int.Parse(node.NodeText);
                    break;
                case "Implemented":
                    Implemented = int.Parse(node.NodeText);
                    break;
                case "ScalingFact":
                    ScalingFact = int.Parse(node.NodeText);
                    break;
                case "DynamicPtr":
                    DynamicPtr = int.Parse(node.NodeText);
                    break;
                case "Float":
                    IsFloat = node.NodeText != "0";
                    // A "Float" node can express only type 1 or type 0, never double or long.
                    ParamType = (byte)(IsFloat ? 1 : 0);
                    break;
                case "ParamType":
                    ParamType = byte.Parse(node.NodeText);
                    IsFloat = ParamType == 1;
                    break;
                }
            }

            // some parameters are using scaling factor:
            if (InUserUnits == 4 && ScalingFact != 0) {
                var factor = CommCommons.IntToFloat(ScalingFact);
                // Float and double limits are divided exactly. Int and long limits go through
                // ScaleAndRoundLong, so they stay whole numbers. Example: 100 with a factor of 0.5
                // becomes 200.
                if (ParamType is 1 or 2) { // float / double
                    MinValue /= factor;
                    MaxValue /= factor;
                    DefaultValue /= factor;
                }
                else
                {
                    MinValue = ScaleAndRoundLong(MinValue, factor);
                    MaxValue = ScaleAndRoundLong(MaxValue, factor);
                    DefaultValue = ScaleAndRoundLong(DefaultValue, factor);
                }
            }
            // Runs after the loop so that Mnemonic is already set.
            ExtendedInfo = ParametersInfoDB.Instance.TryGetParamInfo(Mnemonic);
        }

        #region Methods
        /// <summary>
        /// The axis index is added at bit 10 and, for arrays only, the array index at bit 16.
        /// Example: CANCode 100, axis index 2 and index 3 on an array give 100+2048+196608 =
        /// 198756. This is addition, not OR, so a CANCode of 1024 or more carries into the axis
        /// bits.
        /// </summary>
        public int GetCanMessage(string axis, int arrayIndex) {
            var iAxis = AACommAxisHelper.ToAxisIdx(axis);
            var cm = CANCode;
            cm += iAxis << 10; // only in arrays the CAN message uses pointers to table items!
            if (IsArray)
                cm += arrayIndex << 16;
            return cm;
        }

        public override string ToString() {
            var sb = new StringBuilder("Mnemonic (keyword):\t").Append(Mnemonic);
            sb.Append("\r\nCAN code:\t\t").Append(CANCode);
            sb.Append("\r\n");
            sb.Append("\r\nType:\t\t\t").Append(IsCommand ? "Command" : "Parameter");
            if (IsArray)
                sb.Append("\r\nArray with index range of:\t1 : ").Append(MaxArrayIndex);
            sb.Append("\r\nAccess:\t\t\t").Append(ReadOnly ? "Read only" : "Read / Write");
            sb.Append("\r\nAxis related:\t\t").Append(IsAxisRelated ? "Yes" : "No");
            sb.Append("\r\nValue type:\t\t").Append(ParamTypeStr);
            sb.Append("\r\nUser units:\t\t");
            // InUserUnits 4 and any other value add nothing after the label.
            switch (InUserUnits) {
            case 0:
                sb.Append("No user units");
                break;
            case 1:
                sb.Append("In user units");
                break;
            case 2:
                sb.Append("Aux user units");
                break;
            case 3:
                sb.Append("Pulse direction user units");
                break;
            }
            sb.Append("\r\n");
            sb.Append("\r\nAllowed in motion:\t").Append(OKInMotion ? "Yes" : "No");
            sb.Append("\r\nAllowed with motor on:\t").Append(OKMotorOn ? "Yes" : "No");
            sb.Append("\r\nSave to flash:\t\t").Append(IsSaveToFlash ? "Yes" : "No");
            sb.Append("\r\n");
            // Entries with a nonzero DynamicPtr show text instead of their parsed limits.
            sb.Append("\r\nMin value:\t\t").Append(IsDynamicPtr ? "dynamic (depends on remote unit)" : MinValueStr);
            sb.Append("\r\nMax value:\t\t").Append(IsDynamicPtr ? "dynamic (depends on remote unit)" : MaxValueStr);
            sb.Append("\r\nDefault value:\t\t").Append(IsDynamicPtr ? "dynamic (depends on remote unit)" : DefaultValueStr);
            return sb.ToString();
        }
        #endregion

        int RoundAndAssertInt(double val) {
            // Math.Round defaults to rounding half to even, so 2.5 becomes 2 and 3.5 becomes 4.
            return (int)Math.Round(val);
        }

        long RoundAndAssertLong(double val) {
            return (long)Math.Round(val);
        }

        /// <summary>
        /// Scales a value by the scaling factor and rounds it towards zero, with a small epsilon.
        /// corner case: .4 / 1e-7f = 3999999.744;      .4 / 1e-6f = 400000.0
        ///              .9 / 1e-7f = 8999999.488;      .9 / 1e-6f = 900000.0
        /// </summary>
        static int ScaleAndRound(double val, double factor) {
            // The value is nudged 0.0001 away from zero and then truncated toward zero. Example:
            // 3999999.744 becomes 3999999, and -3.99995 becomes Ceiling(-4.00005), which is -4.
            return (int)ScaleAndRoundLong(val, factor);
        }

        static long ScaleAndRoundLong(double val, double factor) {
            var d = val / factor;
            if (d >= 0) return (long)Math.Floor(d + 0.0001); // 0.0001: adjust too small epsilon inflicted by double operations
            return (long)Math.Ceiling(d - 0.0001);
        }
    }
}
