/*
 * Two string helpers: one rewrites decimal separators to the current thread culture's, the other
 * removes anything shaped like an HTML tag.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;

namespace DesktopCoreLib.Helpers
{
    public class StrConverters
    {
        public static string StrToDouble(string value)
        {
            var result = value;

            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // Both comma and dot become the culture separator. Under a comma culture "3.5" becomes
            // "3,5", and "1,234.5" under a dot culture becomes "1.234.5", so thousands grouping is
            // lost.
            result = result
                .Replace(",", Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator)
                .Replace(".", Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator);

            return result;
        }

        public static string StripHTML(string str)
        {
            // A null string throws here. Strings without "<" come back unchanged.
            if (str.Contains("<"))
            {
                string result;

                try
                {
                    var pattern = "<.*?>";
                    // The non-greedy pattern removes each "<...>" run, so "<b>x</b>" gives "x".
                    // "." does not match newlines, so a tag split across lines stays.
                    result = Regex.Replace(str, pattern, string.Empty);
                }
                catch
                {
                    result = string.Empty;
                }

                return result;
            }
            else
            {
                return str;
            }
        }
    }
}
