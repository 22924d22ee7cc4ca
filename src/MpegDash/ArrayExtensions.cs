/*
 * Tests whether an array begins with the same elements as another, comparing pairs through
 * CompareTo.
 */
using System;

namespace aTubeCatcher.MpegDash
{
    internal static class ArrayExtensions
    {
        public static bool StartsWith<T>(this T[] first, T[] second) where T : IComparable<T>
        {

            var result = true;

            // The loop stops at the first mismatch, and an empty second array returns true.
            for (int i = 0; i < second.Length && result; i++)
            {

                result = first[i].CompareTo(second[i]) == 0;

            }

            return result;

        }
    }
}
