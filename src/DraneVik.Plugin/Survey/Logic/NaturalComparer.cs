/*
 * Orders strings so that runs of ASCII digits compare by numeric value and all other characters
 * compare without regard to case, which puts a9 before a10.
 */
using System;
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Survey.Logic
{
    /// <summary>So sánh chuỗi "tự nhiên": các cụm chữ số so theo giá trị số,
    /// phần còn lại không phân biệt hoa thường.</summary>
    public sealed class NaturalComparer : IComparer<string>
    {
        public static readonly NaturalComparer Instance = new NaturalComparer();

        public int Compare(string x, string y)
        {
            // Null is treated as an empty string, so null and "" compare equal.
            x ??= "";
            y ??= "";
            int i = 0, j = 0;
            while (i < x.Length && j < y.Length)
            {
                if (IsDigit(x[i]) && IsDigit(y[j]))
                {
                    int startX = i, startY = j;
                    while (i < x.Length && IsDigit(x[i])) i++;
                    while (j < y.Length && IsDigit(y[j])) j++;
                    // tối đa 18 chữ số để vừa kiểu long
                    long numX = long.Parse(x.Substring(startX, Math.Min(i, startX + 18) - startX));
                    long numY = long.Parse(y.Substring(startY, Math.Min(j, startY + 18) - startY));
                    int cmp = numX.CompareTo(numY);
                    if (cmp != 0) return cmp;
                }
                else
                {
                    int cmp = char.ToUpperInvariant(x[i]).CompareTo(char.ToUpperInvariant(y[j]));
                    if (cmp != 0) return cmp;
                    i++;
                    j++;
                }
            }
            // At least one string is used up at this point; the string with more characters left
            // sorts after, so abc comes before abc1.
            return (x.Length - i).CompareTo(y.Length - j);
        }

        private static bool IsDigit(char c) => c >= '0' && c <= '9';
    }
}
