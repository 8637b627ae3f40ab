/*
 * Converts between zero-based axis indexes and axis letters, with index 0 as 'A': 2 gives 'C', and
 * 'c' or "c" gives 2.
 */
using System;

namespace SyvaZo.Services
{
    public static class AACommAxisHelper
    {
        #region Public Constants
        public const char AAxis = 'A';
        public const char PAxis = 'P';
        #endregion

        #region Public Methods

        public static char ToAxis(this int axisIdx) => (char)(AAxis + axisIdx);
        public static string ToAxisStr(this int axisIdx) => ToAxis(axisIdx).ToString();
        public static byte ToAxisIdx(this char axis) => (byte)(char.ToUpper(axis) - AAxis);
        public static byte ToAxisIdx(this string axis) => ToAxisIdx(axis.ToAxisChar());
        /// <summary>
        /// Only the first character counts, so "cx" gives 'C'; an empty string throws.
        /// </summary>
        public static char ToAxisChar(this string axis) => char.ToUpper(axis[0]);

        #endregion
    }
}
