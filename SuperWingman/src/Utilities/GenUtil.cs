/*
 * Extension method that cuts a string into consecutive pieces of a fixed length.
 */
using System;
using System.Collections.Generic;

namespace SuperWingman.Utilities
{
    internal static class GenUtil
    {
        /// <summary>
        /// split a long string into smaller strings
        /// </summary>
        /// <param name="s"></param>
        /// <param name="partLength"></param>
        /// <returns></returns>
        public static IEnumerable<string> SplitInParts(this string s, Int32 partLength)
        {
            // Because the method uses yield, these checks run only when enumeration starts, not at
            // the call.
            if (s == null)
                throw new ArgumentNullException("s");
            if (partLength <= 0)
                throw new ArgumentException("Part length has to be positive.", "partLength");

            // For "abcdefg" with length 3 this gives "abc", "def", "g"; an empty string gives
            // nothing.
            for (var i = 0; i < s.Length; i += partLength)
                yield return s.Substring(i, Math.Min(partLength, s.Length - i));
        }
    }
}
