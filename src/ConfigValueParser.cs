/*
 * Turns configuration strings such as "64K" into numbers. ParseLong drops one trailing K, M or G,
 * parses the rest and scales it by a power of 1024. ParseInt then narrows that result to int.
 * Null, blank or unparsable input gives 0, with a warning on standard error instead of an
 * exception.
 */
using System;

namespace com.garsato.fms.servercache.proxy
{
    public class ConfigValueParser
    {
        /// <summary>
        /// Binary units: K, M and G are 1024, 1048576 and 1073741824.
        /// </summary>
        private static readonly long K = 1024;
        private static readonly long M = K * K;
        private static readonly long G = M * K;

        public static long ParseLong(string strValue)
        {
            long longValue = 0;
            long multiplier = 1;
            char lastChar;
            string remainingString = null;

            if (strValue == null)
            {
                return 0;
            }

            string trimString = strValue.Trim();
            if (trimString.Length == 0)
            {
                return 0;
            }

            // Only an upper-case K, M or G is stripped; any other last character stays in the text
            // given to Int64.Parse. Example: "16K" parses 16 and multiplies it by 1024, giving
            // 16384.
            lastChar = trimString[trimString.Length - 1];
            remainingString = trimString;
            switch (lastChar)
            {
                case 'K':
                    multiplier = K;
                    remainingString = trimString.Substring(0, trimString.Length - 1);
                    break;

                case 'M':
                    multiplier = M;
                    remainingString = trimString.Substring(0, trimString.Length - 1);
                    break;

                case 'G':
                    multiplier = G;
                    remainingString = trimString.Substring(0, trimString.Length - 1);
                    break;

                case 'L':
                    // nothing to do
                    break;
            }

            // Format and overflow failures from Int64.Parse are printed and give 0, so a result of
            // 0 can mean a real zero or bad input.
            try
            {
                longValue = Int64.Parse(remainingString) * multiplier;
            }
            catch (OverflowException)
            {
                System.Console.Error.WriteLine(
                    "WARNING: '"
                    + strValue
                    + "' does not parse to a valid long integer.");
                longValue = 0;
            }
            catch (FormatException)
            {
                System.Console.Error.WriteLine(
                    "WARNING: '"
                    + strValue
                    + "' does not parse to a valid long integer.");
                longValue = 0;
            }

            return longValue;
        }

        public static int ParseInt(string strValue)
        {
            long longValue = ParseLong(strValue);
            int intValue = 0;

            // A value outside int range gives 0 and is not truncated. Example: "2G" is 2147483648,
            // one above Int32.MaxValue, so the result is 0.
            if (longValue < Int32.MinValue || longValue > Int32.MaxValue)
            {
                System.Console.Error.WriteLine(
                    "WARNING: '"
                    + longValue
                    + "' is out of range for a valid integer.");
            }
            else
            {
                intValue = (int) longValue;
            }

            return intValue;
        }
    }
}
