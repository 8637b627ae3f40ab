/*
 * Maps controller product ids to display names and back. IdToName knows only the current names,
 * while NameToId also accepts two older naming schemes, so a name stored in an older form still
 * resolves to the same id. IsAGM800 and IsEtherCAT group ids into families.
 */
using System.Collections.Generic;
using SyvaZo.Extensions;

namespace SyvaZo.Shared
{
    public static class ProductTypes
    {
        public const int AGM400_ID = 6;
        public const string AGM400 = nameof(AGM400);
        public const int AGM800_ID = 10;
        public const string AGM800 = nameof(AGM800);
        public const int AGD155_ID = 9;
        public const string AGD155 = nameof(AGD155);
        public const int AGD200_AGC300_ID = 5;
        public const string AGD200_AGC300 = "AGD200orAGC300";
        public const int AGD301_AGC301_ID = 11;
        public const string AGD301_AGC301 = "AGD301orAGC301";
        public const int AGD155_EC_ID = 12;
        public const string AGD155_EC = "AGD155-EC";
        public const int AGD101_EC_ID = 13;
        public const string AGD101_EC = "AGD101-EC";
        public const int AGD156_EC_ID = 14;
        public const string AGD156_EC = "AGD156-EC";
        public const int PULSE_SYNC_ID = 15;
        public const string PULSE_SYNC = "Pulse-Sync";
        public const int DRV6_V3_ID = 8;
        public const string DRV6_V3 = "DRV6-V3";

        /// <summary>
        /// True for AGM400, AGM800 and Pulse-Sync, not only for AGM800 itself.
        /// </summary>
        public static bool IsAGM800(int type) => (AGM400_ID == type || AGM800_ID == type || PULSE_SYNC_ID == type);
        /// <summary>
        /// True for the three EtherCAT drive ids 12, 13 and 14.
        /// </summary>
        public static bool IsEtherCAT(int type) => (AGD101_EC_ID == type || AGD155_EC_ID == type || AGD156_EC_ID == type);

        /// <summary>
        /// Searches the current table first, then the two older ones, using exact case-sensitive
        /// comparison. A name that matches none gives -1. Example: "AGD200/AGC300" misses the
        /// current table and returns 5 from the second one.
        /// </summary>
        public static int NameToId(this string name)
        {
            foreach (var pair in ProductIdToName_V3)
            {
                if (pair.Value == name)
                {
                    return pair.Key;
                }
            }
            foreach (var pair in ProductIdToNameV_2) // allow for legacy support
            {
                if (pair.Value == name)
                {
                    return pair.Key;
                }
            }
            foreach (var pair in ProductIdToNameV_1) // allow for legacy support
            {
                if (pair.Value == name)
                {
                    return pair.Key;
                }
            }

            return -1;
        }

        /// <summary>
        /// Uses only the current table, so an unknown id such as 7 gives "NA (7)", and NameToId on
        /// that text returns -1.
        /// </summary>
        public static string IdToName(this int id) => 
            ProductIdToName_V3.TryGetValue(id, out string name)
            ? name
            : $"NA ({id})";

        /// <summary>
        /// The keys repeat the *_ID constants as literals, so a changed id must be updated in both
        /// places. Ids 8, 12, 13, 14 and 15 have no older names.
        /// </summary>
        internal static Dictionary<int, string> ProductIdToName_V3 { get; } = new Dictionary<int, string>
        {
            { 9, AGD155 },
            { 12, AGD155_EC },
            { 14, AGD156_EC },
            { 13, AGD101_EC },
            { 8, DRV6_V3 },

            { 5, AGD200_AGC300 },
            { 11, AGD301_AGC301 },
            { 6, AGM400 },
            { 10, AGM800 },
            { 15, PULSE_SYNC },
        };

        // For legacy support
        internal static Dictionary<int, string> ProductIdToNameV_2 { get; } = new Dictionary<int, string>
        {
            { 9, AGD155 },
            { 5, AGD200_AGC300.Replace("or", "/") },
            { 11, AGD301_AGC301.Replace("or", "/") },
            { 6, AGM400 },
            { 10, AGM800 },
        };

        /// <summary>
        /// Oldest names, covering the same five ids as the second table.
        /// </summary>
        internal static Dictionary<int, string> ProductIdToNameV_1 { get; } = new Dictionary<int, string>
        {
            { 9, "AG100-DRV50" },
            { 5, "AG300-CTL01" },
            { 11, "AG300-CTL02" },
            { 6, "CiG1-MAS01" },
            { 10, "CiG1-MAS02" },
        };
    }
}
