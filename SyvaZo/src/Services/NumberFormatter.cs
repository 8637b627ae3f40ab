/*
 * Formats parameter values for display, always with the invariant culture. Non-floating values are
 * truncated to long and may get thousands separators. Floating values keep about nDig digits, and
 * very small or very large magnitudes switch to exponent form. The overload that takes nDig also
 * trims extra zeros before the exponent.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

using static System.Math;

namespace SyvaZo.Services
{
	public static class NumberFormatter
	{
		/// <summary>
		/// Uses 7 digits and skips the zero trimming of the other overload.
		/// </summary>
		public static string ValToString(this double val, bool isFloat, bool allowCommas) => BuildFormat(val, isFloat, allowCommas, 7);

		public static string ValToString(this double val, bool isFloat, bool allowCommas, int nDig)
		{
			var result = BuildFormat(val, isFloat, allowCommas, nDig);

			// This handles the edge case where the number is so small to get rounded to 0.000#E-0
			if (result.Contains("E"))
			{
				// Lazy matching keeps one zero: "1.2300E-5" becomes "1.230E-5".
				result = Regex.Replace(result, "(\\.\\d*?)0+E", m => m.Groups[1].Value + "0E");
			}

			return result;
		}

		private static string BuildFormat(this double val, bool isFloat, bool allowCommas, int nDig)
		{
			if (!isFloat)
			{
				// The cast truncates toward zero, so 2.9 gives "2"; "N0" writes 1234 as "1,234".
				var num = (long)val;
				return !allowCommas ? num.ToString() : num.ToString("N0", CultureInfo.InvariantCulture);

			}

			if (val == 0)
				return "0.0";

			var allAbs = Abs(val);

			// If below 1E-(Ceiling(nDig / 2)) convert to E notation to save space
			if (allAbs < Pow(10, -(int)Ceiling(nDig / 2.0)))
			{
				// With nDig 7 the limit is 10^-4, so 0.00005 gives "5E-5".
				return val.ToString($"0.{new string('#', nDig)}E-0", CultureInfo.InvariantCulture); // 'E' stands for scientific/exponential format
			}
			// Regular format when absolute value is below 1
			if (allAbs < 1)
			{
				// Up to nDig decimals with trailing zeros dropped, so 0.5 gives "0.5".
				return val.ToString($"0.{new string('#', nDig)}", CultureInfo.InvariantCulture);
			}

			// Above 1, floating point format
			var threshold = (int)Pow(10, nDig);
			if (allAbs < threshold)
			{
				// Digits left after the integer part: 123.456789 with nDig 7 has 3 integer digits,
				// leaving 4 optional decimals after the fixed one, and gives "123.45679".
				var remainingNDig = nDig - (int)Log10(Floor(allAbs)) - 1;
				var remainingHashTags = Max(remainingNDig, 0);
				var format = $"0.0{new string('#', remainingHashTags)}"; // All hashtags accounted for the latter digits
				var fmtWithComment = allowCommas ? "#,##" + format : format;
				return val.ToString(fmtWithComment, CultureInfo.InvariantCulture);
			}

			// From 10^nDig up, a mantissa with nDig fixed decimals: 12345678 with nDig 7 gives
			// "1.2345678E+7".
			return val.ToString($"0.{new string('0', nDig)}E+0", CultureInfo.InvariantCulture);
		}
	}
}
