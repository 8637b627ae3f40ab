/*
 * Reads connection settings out of a controller's identity list, where each value sits at a fixed
 * one-based position. IdentityHelper converts those positions to list indexes. It returns a
 * default instead of throwing when a position lies outside the list, so every property can be read
 * from a short or partial list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyvaZo.Services
{
    public class ControllerIdentityConnectivity
    {
        internal const int CableTypeIdentityIndex = 22;
        private readonly List<int> _IdentityArray;

        /// <summary>
        /// Each single value falls back to -1 when its position lies outside the list.
        /// </summary>
        public int ConnectedCableType => GetIdentityItem(CableTypeIdentityIndex);
        public int DIP_Switches => GetIdentityItem(36);
        public int CAN_Address => GetIdentityItem(37);
        public int CAN_Baud => GetIdentityItem(38);
        public int RS232_MiniUSB_Baud => GetIdentityItem(39);
        public int RS232_RJ45_Baud => GetIdentityItem(40);
        public int RS485_Address => GetIdentityItem(41);

        /// <summary>
        /// Four entries starting at position 42. When SubArray returns null this returns four zeros
        /// instead, so callers always get four items.
        /// </summary>
        public List<int> EthernetIP
        {
            get
            {
                List<int> res = IdentityHelper.SubArray(_IdentityArray, 42, 4)?.ToList();
                if (res == null)
                {
                    res = new List<int>();
                    res.Add(0);
                    res.Add(0);
                    res.Add(0);
                    res.Add(0);
                }
                return res;
            }
        }

        /// <summary>
        /// Six entries starting at position 46, or six zeros when SubArray returns null.
        /// </summary>
        public List<int> MACAddress
        {
            get
            {
                List<int> res = IdentityHelper.SubArray(_IdentityArray, 46, 6)?.ToList();
                if (res == null)
                {
                    res = new List<int>();
                    res.Add(0);
                    res.Add(0);
                    res.Add(0);
                    res.Add(0);
                    res.Add(0);
                    res.Add(0);
                }
                return res;
            }
        }

        /// <summary>
        /// Entries are joined as decimal numbers separated by dots, e.g. 0.0.0.0.0.0 for the
        /// fallback.
        /// </summary>
        public string MACAddressStr => string.Join(".", MACAddress);

        public int EthernetPort => GetIdentityItem(52);

        internal ControllerIdentityConnectivity(List<int> identityArray)
        {
            _IdentityArray = identityArray;
        }

        private int GetIdentityItem(int at)
        {
            return IdentityHelper.ItemAt(_IdentityArray, at);
        }
    }

    static class IdentityHelper
    {
        /// <summary>
        /// Position 1 maps to list[0]; positions below 1 or above Count return defaultVal.
        /// </summary>
        public static int ItemAt(this List<int> list, int oneIdx, int defaultVal = -1)
        {
            if (oneIdx < 1 || oneIdx > list.Count)
            {
                return defaultVal;
            }

            return list[oneIdx - 1];
        }

        /// <summary>
        /// Returns count entries starting at the one-based position, or null when the start is
        /// below 1 or the entries run past the end of the list.
        /// </summary>
        public static int[] SubArray(this List<int> list, int oneIdx, int count)
        {
            if (oneIdx < 1 || oneIdx + count - 1 > list.Count)
            {
                return null;
            }

            return list.GetRange(oneIdx - 1, count).ToArray();
        }
    }
}
