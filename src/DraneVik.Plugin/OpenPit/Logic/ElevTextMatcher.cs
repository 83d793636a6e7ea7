/*
 * Records describe placed elevation labels, the points to label and the problems found, and
 * CosTextMatchResult gathers the matching outcome: assignments, issues, counters and an optional
 * label offset. Per-kind issue totals are not stored; they are recomputed from Issues whenever
 * asked.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// Một cao độ đặt sẵn (TEXT/MTEXT).
/// </summary>
public readonly record struct ElevTextBox(
    int Index,
    double X,
    double Y,
    double Height,
    double Rotation,
    double Z,
    int Decimals)
{
    /// <summary>
    /// Dung sai so khớp: nửa đơn vị ở số chữ số thập phân ghi trên bản vẽ,
    /// không nhỏ hơn 0,0005.
    /// </summary>
    public double Tolerance => Math.Max(0.5 * Math.Pow(10.0, -Decimals), 0.0005);
}

/// <summary>
/// Một điểm cần gán nhãn cao độ.
/// </summary>
public readonly record struct CosTarget(int Index, double X, double Y, double Z)
{
    /// <summary>
    /// A Z within 0.001 of zero counts as zero, so Z = 0.0004 is zero but Z = 0.001 is not.
    /// </summary>
    public bool IsZero => Math.Abs(Z) < 1e-3;
}

public readonly record struct CosTextIssue(CosTextIssueKind Kind, int Target, double X, double Y, string Message);

/// <summary>
/// Kết quả ghép nhãn cao độ với các điểm.
/// </summary>
public sealed class CosTextMatchResult
{
    public int AlreadyOk { get; set; }
    public int NoLabelKept { get; set; }
    public int UnusedLabels { get; set; }
    public int IntegerLabelsDropped { get; set; }
    public (double dx, double dy)? Offset { get; set; }
    /// <summary>
    /// Scans the whole Issues list on every call.
    /// </summary>
    public int Count(CosTextIssueKind k) => Issues.Count(i => i.Kind == k);
    /// <summary>
    /// Invariant culture keeps the decimal point fixed, and up to two decimals are shown, so an
    /// offset of (0.5, -1.25) prints as "(0.5 ; -1.25)".
    /// </summary>
    public string OffsetText => Offset is (double dx, double dy)
        ? FormattableString.Invariant($"chữ đặt cách điểm ({dx:0.##} ; {dy:0.##}) × cỡ chữ")
        : "chữ đặt không theo một kiểu — ghép theo khoảng cách tới điểm chèn chữ";
    public List<(int Idx, int Label, double Dist)> Assign { get; } = new();
    public List<CosTextIssue> Issues { get; } = new();
    public Dictionary<int, int> LabelOfTarget { get; } = new();
}
