/*
 * Static string helpers for number text and HTML removal.
 */
using System;
using System.Text.RegularExpressions;

namespace IxleZo.Tools {
    internal class StrConverters {

        public static string StrToDouble(string value) {
            string result = value;

            if (string.IsNullOrEmpty(value)) {
                return value;
            }
            // Both separators become the current culture's decimal separator, and the result stays
            // a string. Under a comma culture, "1.5" gives "1,5" and "1,234.5" gives "1,234,5".
            result = result.
                Replace(",", System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator).
                Replace(".", System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator);

            return result;
        }

        public static string StripHTML(string str) {

            if (!str.Contains("<")) {
                return str;
            }

            string result;
            try {

                // The pattern is non-greedy, so each tag is removed separately: "<b>x</b>" gives
                // "x". Any exception gives an empty string.
                string pattern = @"<.*?>";
                result = Regex.Replace(str, pattern, string.Empty);
            } catch {
                result = string.Empty;
            }
            return result;
        }
    }
}
