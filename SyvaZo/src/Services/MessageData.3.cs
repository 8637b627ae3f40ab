using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using SyvaZo.Services.ParamInfo;

namespace SyvaZo.Services
{
    // DB for parameters and commands
    public class MessageData
    {
        /// <summary>
        /// CAN code of message. May contain axis and array index!
        /// </summary>
        public int CANCode { get; }

        /// <summary>
        /// Mnemonic (keyword) of the parameter or command.
        /// </summary>
        public string Mnemonic { get; }

        /// <summary>
        /// Is this a command or a parameter?
        /// </summary>
        public bool IsCommand { get; }

        /// <summary>
        /// Does the parameter return additional message (function) when queried?
        /// </summary>
        public bool ParamWithFunc { get; }

        /// <summary>
        /// Is this parameter read only (as opposed to read/write)?
        /// </summary>
        public bool ReadOnly { get; }

        /// <summary>
        /// Is execution of this command/setting of this parameter allowed while controller motor is in motion?
        /// </summary>
        public bool OKInMotion { get; }

        /// <summary>
        /// Is execution of this command/setting of this parameter allowed while controller motor is on?
        /// </summary>
        public bool OKMotorOn { get; }

        /// <summary>
        /// Is this an array (as opposed to non-array)?
        /// </summary>
        public bool IsArray { get; }

        /// <summary>
        /// Does the command/parameter get stored to flash to preserve across power loss?
        /// </summary>
        public bool IsSaveToFlash { get; }

        /// <summary>
        /// Does the command/parameter get relavant axis defined in its address?
        /// </summary>
        public bool IsAxisRelated { get; }

        /// <summary>
        /// If this is an array then this indicated the maximum allowed index.
        /// </summary>
        public int MaxArrayIndex { get; }

        /// <summary>
        /// The minimum allowed integer we can used for this command/parameter
        /// </summary>
        public int MinValue { get; }

        /// <summary>
        /// The maximum allowed integer we can used for this command/parameter
        /// </summary>
        public int MaxValue { get; }

        /// <summary>
        /// 0 - Not in user units
        /// 1 - In user units
        /// 2 - In Aux //clicks
        /// </summary>
        public int InUserUnits { get; }

        /// <summary>
        /// 1 - Implemented
        /// 2 - Partially implemented
        /// 0 - Not implemented
        /// </summary>
        public int Implemented { get; }

        /// <summary>
        /// Factory value for parameters. Algining with (sometmes inconsistent) manual.
        /// </summary>
        public int DefaultValue { get; }

        /// <summary>
        /// If parameter is relevant to user unit then this is its scaling factor used to scale a float to it's integral value.
        /// </summary>
        public int ScalingFact { get; }

        /// <summary>
        /// If this parameter value depends on another parameters, then that parameter is pointed out by this value.
        /// An example is the builtin Maximum user units per second value, which is based on the Motor resolution parameter.
        /// If DynamicPtr is not 0, then the Min and Max limits are set to 0, meaning that while they still need to be
        /// properly derived, they are not calculated.
        /// </summary>
        public int DynamicPtr { get; }

        /// <summary>
        /// Indicates that this paramer defined Float as type
        /// </summary>
        public bool IsFloat { get; }

        /// <summary>
        /// If this command/parameter is immproved with a description, then an instance holds the improved data.
        /// </summary>
        public ParameterInfo ExtendedInfo { get; }
        public bool IsDynamicPtr => this.DynamicPtr != 0;

        private const double ErrFolder = 0.0001;
        internal MessageData(List<XmlHandler.TextNodeData> dataList)
        {
            foreach (var t in dataList)
            {
                switch (t.NodeName)
                {
                    case "CANCode":
                        this.CANCode = int.Parse(t.NodeText);
                        break;
                    case "Mnemonic":
                        this.Mnemonic = t.NodeText;
                        break;
                    case "IsCommand":
                        this.IsCommand = t.NodeText != "0";
                        break;
                    case "ParamWithFunc":
                        this.ParamWithFunc = t.NodeText != "0";
                        break;
                    case "ReadOnly":
                        this.ReadOnly = t.NodeText != "0";
                        break;
                    case "OKInMotion":
                        this.OKInMotion = t.NodeText != "0";
                        break;
                    case "OKMotorOn":
                        this.OKMotorOn = t.NodeText != "0";
                        break;
                    case "IsArray":
                        this.IsArray = t.NodeText != "0";
                        break;
                    case "SaveToFlash":
                        this.IsSaveToFlash = t.NodeText != "0";
                        break;
                    case "AxisRelated":
                        this.IsAxisRelated = t.NodeText != "0";
                        break;
                    case "MaxArrayIndex":
                        this.MaxArrayIndex = int.Parse(t.NodeText);
                        break;
                    case "MinValue":
                        this.MinValue = (int)Double.Parse(t.NodeText, CultureInfo.InvariantCulture);
                        break;
                    case "MaxValue":
                        this.MaxValue = (int)Double.Parse(t.NodeText, CultureInfo.InvariantCulture);
                        break;
                    case "InUserUnits":
                        this.InUserUnits = int.Parse(t.NodeText);
                        break;
                    case "Implemented":
                        this.Implemented = int.Parse(t.NodeText);
                        break;
                    case "DefaultValue":
                        this.DefaultValue = (int)Double.Parse(t.NodeText, CultureInfo.InvariantCulture);
                        break;
                    case "ScalingFact":
                        this.ScalingFact = int.Parse(t.NodeText);
                        break;
                    case "DynamicPtr":
                        this.DynamicPtr = int.Parse(t.NodeText);
                        break;
                    case "Float":
                        this.IsFloat = t.NodeText != "0";
                        break;
                }
            }
            // For unit type 4 the scaling factor's int bits are read as a float, and the limits
            // and default are divided by it.
            if (this.InUserUnits == 4 && this.ScalingFact != 0)
            {
                float f = BitConverter.ToSingle(BitConverter.GetBytes(this.ScalingFact), 0);
                this.MinValue = ScaleAndRound(this.MinValue, f);
                this.MaxValue = ScaleAndRound(this.MaxValue, f);
                this.DefaultValue = ScaleAndRound(this.DefaultValue, f);
            }
            ExtendedInfo = ParametersInfoDB.Instance.TryGetParamInfo(Mnemonic);
        }

        public int GetCanMessage(string axisLeter, int arrayIndex)
        {
            // Axis 'A' gives 0 and 'B' gives 1, etc.; the axis occupies bits 10 and up and the
            // array index bits 16 and up, e.g. code 5, axis 'B', index 3 on an array gives 5 +
            // 1024 + 196608 = 197637.
            int axisOrd = axisLeter.ToUpper()[0] - (byte)'A';
            var msg = this.CANCode;
            msg += axisOrd << 10;
            if (this.IsArray)
                msg += arrayIndex << 16;
            return msg;
        }

        public override string ToString()
        {
            var sb = new StringBuilder("Mnemonic (keyword):\t").Append(this.Mnemonic);
            sb.Append("\r\nCAN code:\t\t").Append(this.CANCode);
            sb.Append("\r\nImplementation status:\t");
            switch (this.Implemented)
            {
                case 0:
                    sb.Append("For future implementation");
                    break;
                case 1:
                case 2:
                    sb.Append("Implemented");
                    break;
                default:
                    sb.Append("Not implemented");
                    break;
            }

            sb.Append("\r\n");
            sb.Append("\r\nType:\t\t\t").Append(this.IsCommand ? "Command" : "Parameter");
            if (this.IsArray)
                sb.Append("\r\nArray with index range of:\t1 : ").Append(this.MaxArrayIndex);
            sb.Append("\r\nAccess:\t\t\t").Append(this.ReadOnly ? "Read only" : "Read / Write");
            sb.Append("\r\nAxis related:\t\t").Append(this.IsAxisRelated ? "Yes" : "No");
            sb.Append("\r\nUser units:\t\t");
            switch (this.InUserUnits)
            {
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
                default:
                    break;
            }

            sb.Append("\r\n");
            sb.Append("\r\nAllowed in motion:\t").Append(this.OKInMotion ? "Yes" : "No");
            sb.Append("\r\nAllowed with motor on:\t").Append(this.OKMotorOn ? "Yes" : "No");
            sb.Append("\r\nSave to flash:\t\t").Append(this.IsSaveToFlash ? "Yes" : "No");
            sb.Append("\r\n");
            sb.Append("\r\nMin value:\t\t").Append(!this.IsDynamicPtr 
                                                     ? this.MinValue.ToString("N0", CultureInfo.InvariantCulture) 
                                                     : "dynamic (depends on remote unit)");
            sb.Append("\r\nMax value:\t\t").Append(!this.IsDynamicPtr 
                                                     ? this.MaxValue.ToString("N0", CultureInfo.InvariantCulture) 
                                                     : "dynamic (depends on remote unit)");
            sb.Append("\r\nDefault value:\t\t").Append(!this.IsDynamicPtr
                                                     ? this.DefaultValue.ToString("N0", CultureInfo.InvariantCulture) 
                                                     : "dynamic (depends on remote unit)");
            return sb.ToString();
        }


        /// <summary>
        /// Divides and then truncates toward zero, with a 0.0001 allowance so float error cannot
        /// drop a whole unit: 2.99995 becomes 3, while -2.99995 becomes -3.
        /// </summary>
        private static int ScaleAndRound(int val, double factor)
        {
            double scaled = val / factor;
            if (scaled < 0)
                return (int)Math.Ceiling(scaled - ErrFolder);
            return (int)Math.Floor(scaled + ErrFolder);
        }
    }
}
