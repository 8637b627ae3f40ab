/*
 * Collects a controller's identity by sending the queries "AIdentity[1]" to "AIdentity[25]" one at
 * a time over CommAPI and storing each integer reply in a slot that the read-only properties
 * expose. GetIdentity builds the query list and sends the first query. Each reply arrives in
 * AACommEvent, which parses it, advances the shared index and sends the next query, and the
 * caller's handler runs once the list is used up. The firmware and FPGA version replies can append
 * more queries during the run, for extended version parts and the unit status.
 * ReadExtendedDataSync reads a few further items with blocking calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SyvaZo.Shared;

namespace SyvaZo.Services
{
    public class ControllerIdentityContainer
    {
        public const string BootPrefix = "BOOT";

        public const int NumOfIdentityItems = 25;
        public const int MaxNumOfRecParams = 8;
        public const int NumOfExtItems = 5;

        public int[] MACAddress { get; } = new int[6];

        public int ProductVariant { get; private set; } = -1;

        public int DrawMaxBlocksPerScheme { get; private set; } = -1;
        public int DrawMaxParamsPerBlocks { get; private set; } = -1;
        public int DrawNumOfSchemes { get; private set; } = -1;

        private CommAPI _API;
        private Action _WorkEndedEventHandler;

        /// <summary>
        /// Returns before any reply arrives. If the API is not connected, the handler runs at once
        /// and nothing is sent. List position i holds "AIdentity[i+1]", so position 0 fills
        /// ProductType. Calling again restarts the list and the index after Clear has wiped the
        /// previous values.
        /// </summary>
        public void GetIdentity(CommAPI api, Action workEndedEventHandler)
        {
            _API = api;
            Clear();

            if (!_API.IsConnected)
            {
                workEndedEventHandler?.Invoke();
                return;
            }

            _WorkEndedEventHandler = workEndedEventHandler;
            _ParametersList.Clear();

            for (var i = 1; i <= NumOfIdentityItems; ++i)
            {
                _ParametersList.Add($"AIdentity[{i}]");
            }

            _ParametersIndex = 0;
            SendNextParameter();
        }

        /// <summary>
        /// Resets only the values filled by the query run; ProductVariant, the Draw values and
        /// MACAddress keep whatever they held.
        /// </summary>
        public void Clear()
        {
            for (var i = 0; i < _IdentityArray.Length; i++)
            {
                _IdentityArray[i] = 0;
            }

            _FWVerExt = null;
            _FPGAVerExt = null;

            UnitStat = 0;

            IsInBootMode = false;
        }

        public const int NewVersioningNumber = 4444;

        public bool IsCiMaster => IsCiMasterExt(ProductType);
        public bool IsEtherCAT => IsEtherCATExt(ProductType);

        /// <summary>
        /// Product types 6 and 10 return true here; IsEtherCATExt accepts 12, 13 and 14.
        /// </summary>
        public static bool IsCiMasterExt(int type)
        {
            return type == 6 || type == 10;
        }

        public static bool IsEtherCATExt(int type)
        {
            switch (type)
            {
                case 12:
                case 13:
                case 14:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns 16000 for the types IsEtherCATExt accepts and 16384 for every other type.
        /// </summary>
        public static int DefaultSamplingRate(int type) => IsEtherCATExt(type) ? 16000 : 16384;

        #region IdentityItemsOffset = 25

        public bool IsInBootMode { get; private set; }
        /// <summary>
        /// Each slot is 0 after Clear until its reply is parsed, and it stays 0 if the reply was
        /// not an integer.
        /// </summary>
        public int ProductType => _IdentityArray[0]; //1
        public int SerialNumber => _IdentityArray[1]; //2
        public int HardwareVersion => _IdentityArray[2]; //3
        public int FirmwareVersion => _IdentityArray[3]; //4
        public int FPGAVersion => _IdentityArray[4]; //5
        public int ManufacturingDate => _IdentityArray[5]; //6
        public int TesterCode => _IdentityArray[6]; //7
        public int CustomerCode => _IdentityArray[7]; //8
        public int MaxContCurrent => _IdentityArray[8]; //9
        public int MaxPeakCurrent => _IdentityArray[9]; //10
        public int MinimalBusVoltage => _IdentityArray[10]; //11
        public int MaximalBusVoltage => _IdentityArray[11]; //12
        public int CurrentLoopSampleRate => _IdentityArray[12]; //13
        public int MaxDataRecordingPoints => _IdentityArray[13]; //14
        public int MaxNumOfRecVectors => _IdentityArray[14]; //15
        public int NumberOfAxes => _IdentityArray[15]; //16
        public int BootFirmwareVersion => _IdentityArray[16]; //17
        public int UP_NumOfThreads => _IdentityArray[17]; //18
        public int UP_DepthOfNumStack => _IdentityArray[18]; //19
        public int PWMMax => _IdentityArray[19]; //20
        public int NumberOfMessages => _IdentityArray[20]; //21
        public int ConnectedCableType => _IdentityArray[21]; //22
        public int NumOfServoAxes => _IdentityArray[22]; //23
        public int AnalogInputSampleRate => _IdentityArray[23]; //24
        public int NewFeatures_1 => _IdentityArray[24]; //25

        /// <summary>
        /// For product types 6 and 10 the count comes from slot 22; for all others it comes from
        /// slot 15.
        /// </summary>
        public int NumOfMotorAxes => IsCiMaster ? NumOfServoAxes : NumberOfAxes;

        /// <summary>
        /// Each flag tests one bit of NewFeatures_1. The list is not in bit order: bit value 2 is
        /// LearnProcess_Supported and bit value 4 is this one's neighbour below.
        /// </summary>
        public bool CNC_Feature_1_Supported => (NewFeatures_1 & 1) > 0;
        public bool CNC_Feature_2_Supported => (NewFeatures_1 & 4) > 0;
        public bool CNC_Feature_3_Supported => (NewFeatures_1 & 16) > 0;
        public bool LearnProcess_Supported => (NewFeatures_1 & 2) > 0;
        public bool DInFault_Supported => (NewFeatures_1 & 8) > 0;
        public bool AllStat_MotorTemp_Supported => (NewFeatures_1 & 64) > 0;
        public bool PwrTempMergedWithBoardTemp => (NewFeatures_1 & 128) > 0;
        public bool CNC_Feature_5_Supported => (NewFeatures_1 & 256) > 0;
        public bool HomingByLock_Supported => (NewFeatures_1 & 512) > 0;
        public bool VectorMotion_Supported => (NewFeatures_1 & 1024) > 0;
        public bool CNC_TrueJerk_Supported => (NewFeatures_1 & 2048) > 0;
        public bool UserProgVarNames_Supported => (NewFeatures_1 & 4096) > 0;
        public bool FullCurrDirOperation => (NewFeatures_1 & 8192) > 0;
        public bool CNC_Feature_6_Supported => (NewFeatures_1 & 16384) > 0;
        public bool DataLoggerByTime => (NewFeatures_1 & 32768) > 0;
        public bool GearMasterProfiler => (NewFeatures_1 & 65536) > 0;
        public bool SmoothAutophase => (NewFeatures_1 & 131072) > 0;
        public bool DynamicArrayIndexing => (NewFeatures_1 & 262144) > 0;
        public bool HallsOnlyCommutation => (NewFeatures_1 & 524288) > 0;
        public bool CNC_Feature_7_Supported => (NewFeatures_1 & 1048576) > 0;
        public bool DoubleFlash_Supported => (NewFeatures_1 & 2097152) > 0;
        public bool HomingSteps_17_18_Supported => (NewFeatures_1 & 4194304) > 0;
        public bool CNC_Feature_8_Supported => (NewFeatures_1 & 8388608) > 0;
        public bool MasterPWM_Supported => (NewFeatures_1 & 16777216) > 0;
        public bool FloatPhase_1_Supported => (NewFeatures_1 & 33554432) > 0;
        public bool MultipleGantry_Supported => (NewFeatures_1 & 67108864) > 0;

        #endregion

        #region IdentityExtendedItemsOffset = 30

        // Firmware Versions
        private int[] _FWVerExt;

        /// <summary>
        /// The extended form is used only when the extended firmware parts were requested, the unit
        /// is not in boot mode, and the base value is at least NewVersioningNumber. Otherwise the
        /// base value is divided by 1000 and shown with three decimals, so 2345 gives "2.345" with
        /// the current culture's decimal separator.
        /// </summary>
        public string FirmwareVersionStr => _FWVerExt != null && !IsInBootMode && FirmwareVersion >= NewVersioningNumber
            ? BuildVersionString(_FWVerExt)
            : (FirmwareVersion / 1000d).ToString("F3");

        public Version FirmwareSystemVersion
        {
            get
            {
                if (_FWVerExt == null || IsInBootMode || FirmwareVersion < NewVersioningNumber)
                {
                    var v = FirmwareVersion / 1000d;

                    // 2345 gives major 2 and minor 345. The double product is rounded to the
                    // nearest whole number.
                    int major = (int)v;
                    int minor = (int)Math.Round((v - major) * 1000);

                    return new Version(major, minor);
                }

                // Can be null when an extended part was read back as a negative number, because
                // BuildSystemVersion rejects negatives.
                return BuildSystemVersion(_FWVerExt);
            }
        }

        // FPGA Versions
        private int[] _FPGAVerExt;

        public string FPGAVersionStr
        {
            get
            {
                // Any of the three lowest UnitStat bits marks a fault. UnitStat stays 0 unless the
                // AUnitStat query was appended, which needs both base versions to be at least
                // NewVersioningNumber.
                if ((UnitStat & 1) > 0 || (UnitStat & 2) > 0 || (UnitStat & 4) > 0)
                {
                    return $"Fault: Unrecognized FPGA!!!";
                }

                if (_FPGAVerExt == null || IsInBootMode || FPGAVersion < NewVersioningNumber)
                {
                    return (FPGAVersion / 1000d).ToString("F3");
                }

                if (_FPGAVerExt != null && _FWVerExt == null)
                {
                    return "Inaccessible, old FW";
                }

                return BuildVersionString(_FPGAVerExt);
            }
        }


        #endregion

        #region UnitStat
        public int UnitStat { get; private set; }

        #endregion

        #region MAC Address

        public string MACAddressStr => $"{MACAddress[0]}.{MACAddress[1]}.{MACAddress[2]}.{MACAddress[3]}.{MACAddress[4]}.{MACAddress[5]}";

        #endregion

        public static string BuildVersionString(int[] verArr)
        {
            if (verArr == null || verArr.Length != 5)
            {
                return "";
            }

            var release = $"{verArr[0]}.{verArr[1]}.{verArr[2]}";

            if (verArr[3] != 0)        // if alpha
            {
                return $"{release}.{verArr[3]}-{verArr[4]} (ALPHA)";
            }

            return $"{release}";
        }

        /// <summary>
        /// Compares the first three entries in order and stops at the first that differs. Against a
        /// stored {2,5,1}, both {2,4,9} and {2,5,1} return true, while {2,5,2} returns false.
        /// Entries past index 2 are ignored.
        /// </summary>
        public bool IsFPGAVersionEqualOrGreater(int[] version)
        {
            if (_FPGAVerExt == null || version == null || version.Length < 3)
            {
                return false;
            }

            // Compare [0], then [1], then [2]
            if (_FPGAVerExt[0] > version[0])
            {
                return true;
            }

            if (_FPGAVerExt[0] == version[0] && _FPGAVerExt[1] > version[1])
            {
                return true;
            }

            if (_FPGAVerExt[0] == version[0] && _FPGAVerExt[1] == version[1] && _FPGAVerExt[2] >= version[2])
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Converts extended version indexes to .NET Version class
        /// <para>Expected to be <see cref="NewVersioningNumber"/>, <see langword="int"/>.<see langword="int"/>.<see langword="int"/>.<see langword="int"/>*10000+:<see langword="int"/></para>
        /// </summary>
        public static Version BuildSystemVersion(int[] verArr)
        {
            if (verArr == null || verArr.Length != 5 || verArr.Any(d => d < 0))
            {
                return null;
            }

            if (verArr[3] == 0)
            {
                return new Version(verArr[0], verArr[1], verArr[2]);
            }

            // For example, {1,2,3,4,5} gives 1.2.3.40005. The negative check above keeps Version's
            // constructor, which rejects negative parts, from throwing.
            return new Version(verArr[0], verArr[1], verArr[2], verArr[3] * 10000 + verArr[4]);
        }

        /// <summary>
        /// Read Identity Array indexes [54]-[58] synchronously and updates relevant data if available
        /// </summary>
        internal void ReadExtendedDataSync()
        {
            // GetIdentity must have run first, because _API is only set there. The highest index
            // the container reports for Identity decides which of these items are read.
            var msgData = _API.MessagesContainer.GetDataFromMnemonic("Identity");

            if (msgData == null)
            {
                // In case ProdId, etc failed
                return;
            }

            if (msgData.MaxArrayIndex >= 54)
            {
                ProductVariant = TryReadValSync(54);
            }

            if (msgData.MaxArrayIndex >= 58)
            {
                // Index 55 is not read, and these three are read only when index 58 exists.
                DrawMaxBlocksPerScheme = TryReadValSync(56);
                DrawMaxParamsPerBlocks = TryReadValSync(57);
                DrawNumOfSchemes = TryReadValSync(58);
            }
        }

        /// <summary>
        /// Blocks on SendReceive. Any reply that is not a plain integer gives -1, the same value
        /// these properties start with.
        /// </summary>
        private int TryReadValSync(int idx)
        {
            var reply = _API.SendReceive(new AACommMessage($"AIdentity[{idx}]"));

            if (!int.TryParse(reply.MsgReceived, out var res))
            {
                return -1;
            }

            return res;
        }

        // Process Identity sending/receiving
        private readonly int[] _IdentityArray = new int[NumOfIdentityItems];
        /// <summary>
        /// Grows during a run when the firmware or FPGA replies append queries, so
        /// SendNextParameter checks Count each time rather than a fixed 25.
        /// </summary>
        private readonly List<string> _ParametersList = new List<string>();

        /// <summary>
        /// nameof gives "AUnitStat", which serves both as the query text and to recognise its reply
        /// through MsgSent.
        /// </summary>
        private const string AUnitStat = nameof(AUnitStat);

        private int _ParametersIndex;

        /// <summary>
        /// Only one query is outstanding at a time, because the next send comes from the reply
        /// callback; replies therefore match list positions by order.
        /// </summary>
        private void SendNextParameter()
        {
            // more left to send
            if (_ParametersIndex < _ParametersList.Count)
            {
                _API.Send(new AACommMessage(AACommEvent, _ParametersList[_ParametersIndex]));
                return;
            }

            _WorkEndedEventHandler?.Invoke();
        }

        /// <summary>
        /// Parsing must come before the increment, because ParseReply uses the current index to
        /// choose the slot.
        /// </summary>
        private void AACommEvent(object sender, AACommEventArgs e)
        {
            ParseReply(e);

            ++_ParametersIndex;
            SendNextParameter();
        }

        private void ParseReply(AACommEventArgs e)
        {
            string reply = e.MsgReceived;

            // In boot mode, everything from "BOOT" onward is cut off before parsing. "1234 BOOT"
            // leaves "1234 ", which int.TryParse accepts despite the trailing space.
            if (e.IsBoot)
            {
                IsInBootMode = true;

                int idBoot = reply.IndexOf(BootPrefix, StringComparison.InvariantCulture);
                reply = reply.Substring(0, idBoot);
            }

            // A reply that is not an integer leaves the slot at its cleared value, but the run
            // still moves on to the next query.
            if (!int.TryParse(reply, out int value))
            {
                return;
            }

            // Checked before the index switch, because this query sits past the 25 base slots and
            // the default branch would drop it.
            if (e.MsgSent == AUnitStat)
            {
                UnitStat = value;
                return;
            }

            switch (_ParametersIndex)
            {
                case (int)IIdentityIndex.FIRMWARE_VERSION:
                    {
                        _IdentityArray[_ParametersIndex] = value;
                        // Five extended firmware queries, AIdentity[26] to AIdentity[30], go to
                        // the end of the list, so they are sent after all remaining base items.
                        if (value >= NewVersioningNumber)
                        {
                            _FWVerExt = new int[5];
                            for (int i = 1; i <= 5; i++)
                            {
                                _ParametersList.Add($"AIdentity[{NumOfIdentityItems + i}]");
                            }
                        }

                        break;
                    }

                case (int)IIdentityIndex.FPGA_VERSION:
                    {
                        _IdentityArray[_ParametersIndex] = value;

                        // FirmwareVersion only holds its value here if the firmware reply was
                        // parsed earlier in the list. Otherwise it is 0, and neither the extended
                        // FPGA queries (AIdentity[31] to AIdentity[35]) nor AUnitStat are added.
                        if (FirmwareVersion >= NewVersioningNumber && value >= NewVersioningNumber)
                        {
                            _FPGAVerExt = new int[5];

                            for (int i = 1; i <= 5; ++i)
                            {
                                _ParametersList.Add($"AIdentity[{NumOfIdentityItems + NumOfExtItems + i}]");
                            }

                            _ParametersList.Add(AUnitStat);
                        }
                        break;
                    }

                case (int)IIdentityIndex.MAX_NUM_OF_VECTORS:
                    {
                        _IdentityArray[_ParametersIndex] = value;
                        break;
                    }

                case (int)IIdentityIndex.BOARD_TYPE:
                    // On CAN and Ethernet connections this slot is stored as 2, whatever the
                    // controller replied.
                    _IdentityArray[_ParametersIndex] = _API.CurrentConnectionData.CommChannelType ==
                                                       ChannelType.CAN
                                                       || _API.CurrentConnectionData.CommChannelType ==
                                                       ChannelType.Ethernet
                        ? 2
                        : value;

                    break;

                case (int)IIdentityIndex.FW_VER_DAY:
                case (int)IIdentityIndex.FW_VER_MONTH:
                case (int)IIdentityIndex.FW_VER_YEAR:
                case (int)IIdentityIndex.FW_VER_ALPHA:
                case (int)IIdentityIndex.FW_VER_ALPHA_VAL:
                    // Subtracting 25 maps the five appended firmware queries at list positions 25
                    // to 29 onto entries 0 to 4 of _FWVerExt.
                    if (_FWVerExt != null)
                    {
                        _FWVerExt[_ParametersIndex - NumOfIdentityItems] = value;
                    }

                    break;

                case (int)IIdentityIndex.FPGA_VER_DAY:
                case (int)IIdentityIndex.FPGA_VER_MONTH:
                case (int)IIdentityIndex.FPGA_VER_YEAR:
                case (int)IIdentityIndex.FPGA_VER_ALPHA:
                case (int)IIdentityIndex.FPGA_VER_ALPHA_VAL:
                    if (_FPGAVerExt != null)
                    {
                        // Subtracting 30 maps list positions 30 to 34 onto entries 0 to 4, since
                        // the firmware queries appended before them take positions 25 to 29.
                        _FPGAVerExt[_ParametersIndex - NumOfIdentityItems - NumOfExtItems] = value;
                    }

                    break;

                default:

                    // Positions past the 25 base slots that no case handles are ignored, not
                    // written.
                    if (_ParametersIndex < _IdentityArray.Length)
                    {
                        _IdentityArray[_ParametersIndex] = value;
                    }

                    break;
            }
        }
    }
}
