/*
 * Compares the text that each item's ToString gives, null items counting as empty text, by walking
 * both strings with two indexes at once. When both indexes sit on a digit, the whole run of digits
 * in each string is compared as one number, otherwise the two characters are compared. The first
 * difference decides the result.
 */
using System;
using System.Collections.Generic;

namespace ImportExportLib.ReprojectionHelpers
{
    /// <summary>
    /// Orders items by their text with runs of digits compared by value, so "Zone 2" comes before
    /// "Zone 10"; letters are compared ignoring case. inAscendingOrder false reverses the order.
    /// </summary>
    public class NaturalSortComparer<T> : IComparer<T>
    {
        private readonly bool _inAscendingOrder;

        public NaturalSortComparer(bool inAscendingOrder = true)
        {
            _inAscendingOrder = inAscendingOrder;
        }

        public int Compare(T x, T y)
        {
            var result = compare(x?.ToString() ?? string.Empty, y?.ToString() ?? string.Empty);
            return _inAscendingOrder ? result : -result;
        }

        private static int compare(string a, string b)
        {
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    // Each end index runs to the end of its own digit run, and the two runs may
                    // differ in length.
                    int endA = i, endB = j;
                    while (endA < a.Length && char.IsDigit(a[endA]))
                    {
                        endA++;
                    }
                    while (endB < b.Length && char.IsDigit(b[endB]))
                    {
                        endB++;
                    }
                    // Leading zeros aside, the longer run of digits is the larger number.
                    var digitsA = a.Substring(i, endA - i).TrimStart('0');
                    var digitsB = b.Substring(j, endB - j).TrimStart('0');
                    // For example, "007" against "12" trims to "7" and "12", and the shorter one
                    // is the smaller. Runs of equal length are compared digit by digit. A run of
                    // only zeros trims to empty, so "0" and "000" tie here.
                    var byValue = digitsA.Length != digitsB.Length
                        ? digitsA.Length.CompareTo(digitsB.Length)
                        : string.CompareOrdinal(digitsA, digitsB);
                    if (byValue != 0)
                    {
                        return byValue;
                    }
                    // Runs with equal values but different widths, such as "05" and "5", leave i
                    // and j at different positions, so each index moves on separately.
                    i = endA;
                    j = endB;
                    continue;
                }

                var byLetter = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                if (byLetter != 0)
                {
                    return byLetter;
                }
                i++;
                j++;
            }
            // When one string runs out first, the one with more text left sorts later. A full tie
            // such as "a05" against "a5", or "A" against "a", is settled by the ordinal
            // comparison, so only identical text compares equal.
            var byLength = (a.Length - i).CompareTo(b.Length - j);
            return byLength != 0 ? byLength : string.CompareOrdinal(a, b);
        }
    }
}
