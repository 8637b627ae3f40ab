/*
 * Maps controller product codes to names and back. IdToName reads only the current name table.
 * NameToId also accepts older names by searching the current table, then the second, then the
 * first, and returns -1 when none matches. IsAGM800 and IsEtherCAT test whether a code belongs to
 * a group.
 */
using System.Collections.Generic;

namespace SyvaZo.Shared;

public static class ProductTypes
{
    public const int AGM400_ID = 6;
    public const string AGM400 = "AGM400";
    public const int AGM800_ID = 10;
    public const string AGM800 = "AGM800";

    public const int AGD155_ID = 9;
    public const string AGD155 = "AGD155";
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
    /// True only for codes 6, 10 and 15 (AGM400, AGM800 and Pulse-Sync).
    /// </summary>
    public static bool IsAGM800(int type) => type == AGM400_ID || type == AGM800_ID || type == PULSE_SYNC_ID;

    public static bool IsEtherCAT(int type) => type == AGD101_EC_ID || type == AGD155_EC_ID || type == AGD156_EC_ID;

    /// <summary>
    /// Matching is exact and case-sensitive. "AG300-CTL01" returns 5 through the oldest table, and
    /// "AGD200/AGC300" returns 5 through the middle one. A name found in several tables resolves in
    /// the first table searched.
    /// </summary>
    public static int NameToId(this string name)
    {
        foreach (var kv in ProductIdToName_V3) if (kv.Value == name) return kv.Key;
        foreach (var kv in ProductIdToNameV_2) if (kv.Value == name) return kv.Key;
        foreach (var kv in ProductIdToNameV_1) if (kv.Value == name) return kv.Key;

        return -1;
    }

    public static string IdToName(this int id)
    {
        // Unknown codes give "NA (id)", so 7 gives "NA (7)". Older names are never returned here.
        return ProductIdToName_V3.TryGetValue(id, out var name) ? name : $"NA ({id})";
    }

    internal static Dictionary<int, string> ProductIdToName_V3 { get; } = new Dictionary<int, string>
    {
        { AGD155_ID, AGD155 },
        { AGD155_EC_ID, AGD155_EC },
        { AGD156_EC_ID, AGD156_EC },
        { AGD101_EC_ID, AGD101_EC },
        { DRV6_V3_ID, DRV6_V3 },
        {AGD200_AGC300_ID, AGD200_AGC300 },
        {AGD301_AGC301_ID, AGD301_AGC301 },
        { AGM400_ID, AGM400 }, { AGM800_ID, AGM800 }, { PULSE_SYNC_ID, PULSE_SYNC }
    };

    /// <summary>
    /// Uses the same codes as the current table, but the combined names use "/": "AGD200orAGC300"
    /// becomes "AGD200/AGC300".
    /// </summary>
    internal static Dictionary<int, string> ProductIdToNameV_2 { get; } = new Dictionary<int, string>
    {
        { AGD155_ID, AGD155 },
        { AGD200_AGC300_ID, AGD200_AGC300.Replace("or", "/") },
        { AGD301_AGC301_ID, AGD301_AGC301.Replace("or", "/") },
        { AGM400_ID, AGM400 }, { AGM800_ID, AGM800 }
    };

    internal static Dictionary<int, string> ProductIdToNameV_1 { get; } = new Dictionary<int, string>
    {
        { AGD155_ID, "AG100-DRV50" },
        { AGD200_AGC300_ID, "AG300-CTL01" },
        { AGD301_AGC301_ID, "AG300-CTL02" }, { AGM400_ID, "CiG1-MAS01" }, { AGM800_ID, "CiG1-MAS02" }
    };
}
