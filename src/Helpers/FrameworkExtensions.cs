/*
 * Supplies the two newer-framework helpers that the views call and .NET Framework 4.8 lacks, so
 * those call sites stay as written: a dictionary lookup with a default and a substring test with a
 * chosen comparison.
 */
using System;
using System.Collections.Generic;

namespace AttendanceManager
{
    static class FrameworkExtensions
    {
        /// <summary>
        /// The value stored under the key, or the type's default when the key is absent.
        /// </summary>
        public static TValue GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dict, TKey key)
            => dict.TryGetValue(key, out var value) ? value : default;

        /// <summary>
        /// True when value occurs in s under the given comparison.
        /// </summary>
        public static bool Contains(this string s, string value, StringComparison comparison)
            => s.IndexOf(value, comparison) >= 0;
    }
}
