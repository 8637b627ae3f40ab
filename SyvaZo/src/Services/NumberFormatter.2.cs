/*
 * Formats a double with the invariant culture. Whole-number output is either grouped or plain.
 * Floating output picks an exponent, fixed-decimal or grouped pattern from the magnitude, with
 * nDig setting the digit budget. The overload that takes nDig also trims surplus zeros before an
 * exponent.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SyvaZo.Services
{
    public static class NumberFormatter
    {
        /// <summary>
        /// Converts value to string, respecting type (int/float) and English formatting
        /// </summary>
        /// <param name="val">The number that should be converted to a string</param>
        /// <param name="isFloat">if true, converting to float (7 dig representation), if false - convert to int (Int32, across all platforms)</param>
        /// <param name="allowCommas">value string contains digit delimiters: "1,000,000"</param>
        /// <returns></returns>
        public static string ValToString(this double val, bool isFloat, bool allowCommas) =>
            BuildFormat(val, isFloat, allowCommas, 7);

        /// <summary>
        /// Converts value to string, respecting type (int/float, and the precision) and English formatting
        /// </summary>
        /// <param name="val"></param>
        /// <param name="isFloat"></param>
        /// <param name="allowCommas"></param>
        /// <param name="nDig"></param>
        /// <returns></returns>
        public static string ValToString(this double val, bool isFloat, bool allowCommas, int nDig)
        {
            var fmt = BuildFormat(val, isFloat, allowCommas, nDig);
            if (fmt.Contains("E"))
                fmt = Regex.Replace(fmt, @"(\.\d*?)0+E", m => m.Groups[1].Value + "0E");
            return fmt;
        }

        static string BuildFormat(this double val, bool isFloat, bool allowCommas, int nDig)
        {
            // "N0" rounds and groups, for example 1234567.6 gives "1,234,568". The plain branch
            // truncates through an int cast, giving "1234567".
            if (!isFloat) return allowCommas ? val.ToString("N0", CultureInfo.InvariantCulture) : ((int)val).ToString();
            // Zero always formats as "0.0", whatever nDig is.
            if (val == 0) return "0.0";
            var d = Math.Abs(val);
            string sFmt;
            // The exponent threshold is 10^-ceil(nDig/2). With nDig 7 that is 1e-4, so 0.00005
            // uses "0.#######E-0".
            if (d < Math.Pow(10, -(int)Math.Ceiling(nDig / 2.0)))
            {
                sFmt = "0." + new string('#', nDig) + "E-0";
            }
            else if (d < 1.0)
            {
                sFmt = "0." + new string('#', nDig);
            }
            else
            {
                var maxVal = (int)Math.Pow(10, nDig); // 10^nDig
                // prior to 10^nDig, left digits displayed will reduce as heading zeros plus tailing zeros totaling nDig
                if (d < maxVal) {
                    // The optional decimals are nDig minus the integer digit count. Example:
                    // d=1234.5 with nDig 7 gives Log10(1234)=3, so 3 '#' and a pattern of
                    // "0.0###", which prints "1234.5".
                    var tailZeros = new string('#', Math.Max(nDig - (int)Math.Log10((int)Math.Floor(d)) - 1, 0));
                    var tmpSFmt ="0.0" + tailZeros;
                    // With commas the pattern becomes "#,##0.0###", so 1234.5 prints "1,234.5".
                    sFmt = allowCommas ? "#,##" + tmpSFmt : tmpSFmt;
                }
                else // >= 10^nDig
                {
                    // scientific
                    sFmt = "0." + new string('0', nDig) + "E+0";
                }
            }
            return val.ToString(sFmt, CultureInfo.InvariantCulture);
        }
    }
}
