/*
 * Turns the version-related identity items into numbers, display strings and System.Version
 * values. Firmware and FPGA use a legacy single number read as thousandths until that number
 * reaches NewVersioningNumber outside boot mode. From then on they use a five-item extended array:
 * major, minor, build and two alpha parts. The table length picks the base index of the CM and ESI
 * items, and UnitStat bits can override the FPGA string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyvaZo.Services
{
    public class ControllerIdentityVersions
    {
        public const int NewVersioningNumber = 4444;

        /// <summary>
        /// Length of every extended version array; BuildVersionString and BuildSystemVersion accept
        /// only arrays of exactly this length.
        /// </summary>
        internal const int NumOfVersionItems = 5;

        private readonly bool _InBootMode;
        private readonly int _UnitStat;
        private readonly List<int> _IdentityArray;
        /// <summary>
        /// True when the table has fewer than 72 items; CM and ESI items then come from lower
        /// indexes, and the ESI minor versions report -1.
        /// </summary>
        private readonly bool _OldVersions;

        public int HardwareVersion => GetIdentityItem(3);
        public int FirmwareVersion => GetIdentityItem(4);
        public int FPGAVersion => GetIdentityItem(5);
        public int BootFirmwareVersion => GetIdentityItem(17);
        public int ProductVariant => GetIdentityItem(54);

        private int[] FWVerExt => IdentityHelper.SubArray(_IdentityArray, 26, NumOfVersionItems);
        private int[] FPGAVerExt => IdentityHelper.SubArray(_IdentityArray, 31, NumOfVersionItems);
        private int[] CMVerExt => IdentityHelper.SubArray(_IdentityArray, _OldVersions ? 55 : 63, NumOfVersionItems);

        public string FirmwareVersionStr
        {
            get
            {
                // Example: in the legacy scheme a FirmwareVersion of 1234 gives "1.234", formatted
                // with the current culture's decimal separator.
                if (!_InBootMode && FirmwareVersion >= NewVersioningNumber)
                    return BuildVersionString(FWVerExt);

                return LegacyFirmwareVersionStr(FirmwareVersion);
            }
        }

        public Version FirmwareSystemVersion
        {
            get
            {
                if (_InBootMode || FirmwareVersion < NewVersioningNumber)
                {
                    // Example: 1234 gives d = 1.234, major 1 and minor 234; Math.Round absorbs
                    // binary error such as 233.99999 left by the subtraction.
                    double d = (double)FirmwareVersion / 1000;
                    int major = (int)d;
                    int minor = (int)Math.Round((d - major) * 1000);
                    return new Version(major, minor);
                }

                return BuildSystemVersion(FWVerExt);
            }
        }

        public string FPGAVersionStr
        {
            get
            {
                // Any of the three lowest UnitStat bits turns the result into a fault message,
                // ahead of every version check.
                if ((_UnitStat & 1) > 0 ||
                    (_UnitStat & 2) > 0 ||
                    (_UnitStat & 4) > 0)
                    return "Fault: Unrecognized FPGA!!!";

                if (_InBootMode || FPGAVersion < NewVersioningNumber)
                    return ((double)FPGAVersion / 1000).ToString("F3");

                // A new-scheme FPGA number is shown only when the firmware also uses the new
                // scheme.
                return FirmwareVersion >= NewVersioningNumber ? BuildVersionString(FPGAVerExt) : "Inaccessible, old FW";
            }
        }

        public string CMFirmwareVersionStr => BuildVersionString(CMVerExt);
        public int CMBootFirmwareVersion => GetIdentityItem(_OldVersions ? 60 : 68);
        public int ESIVersionMajor => GetIdentityItem(_OldVersions ? 61 : 69);
        public int ESIVersionMinor => _OldVersions ? -1 : GetIdentityItem(70);
        public int ESIExpectedVersionMajor => GetIdentityItem(_OldVersions ? 62 : 71);
        public int ESIExpectedVersionMinor => _OldVersions ? -1 : GetIdentityItem(72);

        internal ControllerIdentityVersions(List<int> identityArray, bool inBootMode, int unitStat)
        {
            _IdentityArray = identityArray;
            _InBootMode = inBootMode;
            _UnitStat = unitStat;
            // Decided once from the item count, so a list refilled later keeps the layout chosen
            // here.
            _OldVersions = identityArray.Count < 72;
        }

        private int GetIdentityItem(int at) => IdentityHelper.ItemAt(_IdentityArray, at, -1);

        public static string BuildVersionString(int[]verArr)
        {
            if (verArr == null || verArr.Length != NumOfVersionItems)
                return string.Empty;

            string result = $"{verArr[0]}.{verArr[1]}.{verArr[2]}";
            if (verArr[3] != 0)
                result += $".{verArr[3]}-{verArr[4]} (ALPHA)";

            return result;
        }

        public bool IsFPGAVersionEqualOrGreater(int[] version)
        {
            // Compares only the first three parts in order and ignores the alpha parts. FPGA 1.4.0
            // against {1, 3, 9} returns true at the minor step.
            if (_InBootMode || FirmwareVersion < NewVersioningNumber || FPGAVersion < NewVersioningNumber || version == null || version.Length < 3)
                return false;

            var fpgaver = FPGAVerExt;
            if (fpgaver == null)
                return false;

            // fpgaver[3] is -alpha version
            if (fpgaver[0] > version[0])
                return true;
            if (fpgaver[0] == version[0] && fpgaver[1] > version[1])
                return true;
            if (fpgaver[0] == version[0] && fpgaver[1] == version[1] && fpgaver[2] >= version[2])
                return true;
            return false;
        }

        public static Version BuildSystemVersion(int[] verArr)
        {
            // Returns null for negative parts, since System.Version rejects negative components.
            // An alpha version packs both alpha parts into Revision, so {2, 1, 3, 4, 7} gives
            // 2.1.3.40007.
            if (verArr == null || verArr.Length != 5 || verArr.Any(d => d < 0))
                return null;

            // display versions
            if (verArr[3] == 0)
                return new Version(verArr[0], verArr[1], verArr[2]);

            // alpha versions
            return new Version(verArr[0], verArr[1], verArr[2], verArr[3] * 10000 + verArr[4]);
        }

        internal static string LegacyFirmwareVersionStr(int identity_4) => 
            ((double)identity_4 / 1000).ToString("F3");
    }
}
