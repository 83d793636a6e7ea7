/*
 * Rounds per-row volumes to whole numbers so that the rows add up exactly to the rounded column
 * total. RoundToTotal does the work. RoundNet first turns cut and fill into net volumes per row.
 * RoundCutCoal rounds the total and coal columns separately and derives the remainder row by row.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Làm tròn các dòng về số nguyên sao cho tổng các dòng bằng tổng đã làm tròn (phương pháp Hamilton:
/// phần hụt được cộng từng đơn vị theo thứ tự phần dư giảm dần).</summary>
public static class VolumeRounding
{
    public static long[] RoundToTotal(IReadOnlyList<double> values)
    {
        // Example: 1.6, 2.3 and 3.1 floor to 1, 2 and 3 (sum 6), while the total rounds to 7, so
        // one unit is missing.
        var floors = values.Select(v => (long)Math.Floor(v)).ToArray();
        long missing = (long)Math.Round(values.Sum(), MidpointRounding.AwayFromZero) - floors.Sum();
        // Rows with the largest fractional part get a unit first, and ties go to the lower index;
        // in the example only the 1.6 row rises, giving 2, 2, 3.
        foreach (var i in Enumerable.Range(0, values.Count)
                                     .OrderByDescending(i => values[i] - Math.Floor(values[i]))
                                     .ThenBy(i => i))
        {
            if (missing <= 0)
            {
                break;
            }
            floors[i]++;
            missing--;
        }
        return floors;
    }

    /// <summary>Khối lượng ròng = phần cắt − phần đắp ÷ hệ số k.</summary>
    public static double Net(double cut, double fill, double k) => cut - fill / k;

    /// <summary>
    /// fill is read by cut's index, so it must have at least as many rows as cut.
    /// </summary>
    public static long[] RoundNet(IReadOnlyList<double> cut, IReadOnlyList<double> fill, double k) =>
        RoundToTotal(cut.Select((c, i) => Net(c, fill[i], k)).ToList());

    /// <summary>Làm tròn riêng tổng và than; phần còn lại = tổng − than theo từng dòng.</summary>
    public static (long[] total, long[] coal, long[] mineral) RoundCutCoal(
        IReadOnlyList<double> cut, IReadOnlyList<double> coal)
    {
        var total = RoundToTotal(cut);
        var coal2 = RoundToTotal(coal);
        // A coal unit above its row's total moves to the row with room whose coal fraction is
        // largest, so no remainder is negative and the coal column keeps its sum.
        for (int i = 0; i < total.Length; i++)
        {
            while (coal2[i] > total[i])
            {
                int j = Enumerable.Range(0, total.Length)
                                  .Where(r => coal2[r] < total[r])
                                  .OrderByDescending(r => coal[r] - Math.Floor(coal[r]))
                                  .ThenBy(r => r)
                                  .DefaultIfEmpty(-1)
                                  .First();
                if (j < 0)
                {
                    break;
                }
                coal2[i]--;
                coal2[j]++;
            }
        }
        // Each column sums to its own rounded total, so the remainder column sums to their
        // difference.
        return (total, coal2, total.Select((v, i) => v - coal2[i]).ToArray());
    }
}
