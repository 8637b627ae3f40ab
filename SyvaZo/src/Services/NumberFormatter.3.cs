/*
 * Formats numbers as invariant-culture text, choosing a pattern by magnitude. The static
 * constructor builds the thresholds and a table of patterns indexed by integer part, once.
 * ValToString then uses them, so larger values show fewer decimals.
 */
using System;
using System.Globalization;

namespace SyvaZo.Services
{
    public static class NumberFormatter
    {
        const int NDig = 5;
        static double Floor;
        static int Ceil;

        static string ExpM, ExpP, Small;
        static string[] FormatStrings;
    
        static NumberFormatter()
        {
            // With NDig at 5, Ceiling(2.5) is 3, so Floor is 0.001 and Ceil is 100000.
            Floor = Math.Pow(10, -(int)Math.Ceiling(NDig / 2.0f)); // Only use scientific notation for abs values smaller than this
            Small = "0." + new string('#', NDig);                       // Finally fix at some number of decimal points
            ExpM = "0." + new string('#', NDig) + "E-0";           // Fix sci notation even for small abs values
            ExpP = "0." + new string('0', NDig) + "E+0";           // Fix sci notation for large abs values

            Ceil = (int)Math.Pow(10, NDig);
            FormatStrings = new string[Ceil];

            // Index 0 stays unset because values under 1 never reach the table. For 42, Log10
            // gives 1, which leaves 3 optional decimals after the required one: "0.0###".
            for (int eachDigit = 1; eachDigit < Ceil; eachDigit++)
                FormatStrings[eachDigit] = "0.0" + new string('#', Math.Max(NDig - (int)Math.Log10(eachDigit) - 1, 0));
        }

        internal static string ValToString(this float val, bool allowCommas) { return ValToString(val, true, allowCommas); }

        public static string ValToString(this double val, bool isFloat, bool allowCommas)
        {
            // Without commas, the int cast truncates toward zero.
            if (!isFloat) return allowCommas? val.ToString("N0", CultureInfo.InvariantCulture) : ((int)val).ToString();

            if (val == 0) return "0.0";
            double val2 = Math.Abs(val);

            string f;
            // Absolute value picks the band. For example, 42.123456 selects "0.0###" and prints
            // 42.1235.
            if (val2 < Floor) f = ExpM;
            else if (val2 < 1) f = Small;
            else if (val2 < Ceil) f = allowCommas? "#,##"+FormatStrings[(int)Math.Floor(val2)]: FormatStrings[(int)Math.Floor(val2)];
            else f = ExpP;
            
            return val.ToString(f, CultureInfo.InvariantCulture);
        }
    }
}
