/*
 * Enumerates a sequence while skipping elements whose fetch throws. Any exception from MoveNext is
 * swallowed and the next element is requested.
 */
using System.Collections.Generic;

namespace DesktopCoreLib.Extensions
{
    public static class EnumerableExtensions
    {
        public static IEnumerable<T> SkipExceptions<T>(this IEnumerable<T> values)
        {
            using (var enumerator = values.GetEnumerator())
            {
                var next = true;

                while (next)
                {
                    try
                    {
                        next = enumerator.MoveNext();
                    }
                    catch
                    {
                        // next keeps its earlier true value, so the loop calls MoveNext again.
                        // Whether this skips one element depends on the source enumerator having
                        // already advanced before it threw.
                        continue;
                    }

                    if (next)
                    {
                        yield return enumerator.Current;
                    }
                }
            }
        }
    }
}
