/*
 * Wraps a DataIssue for a table row, turning its kind into a short Vietnamese label and its point
 * elevation into text.
 */
#nullable enable
using System.Runtime.CompilerServices;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>A suspect point, shown as a table row from a <see cref="DataIssue"/>.</summary>
public sealed class IssueRow(DataIssue issue)
{
    public DataIssue Issue { get; } = issue;

    /// <summary>
    /// Kinds not listed here fall through to a generic label rather than failing.
    /// </summary>
    public string Kind => Issue.Kind switch
    {
        IssueKind.ZeroZ => "Cao độ 0",
        IssueKind.Duplicate => "Trùng điểm",
        IssueKind.Spike => "Đột biến",
        IssueKind.Sparse => "Điểm thưa",
        IssueKind.Island => "Vùng tách rời",
        IssueKind.Outside => "Ngoài bề mặt",
        IssueKind.BreaklineOff => "Đường gãy lệch",
        IssueKind.NoLabel => "Thiếu chữ cos",
        IssueKind.LabelAmbiguous => "Chữ cos mơ hồ",
        IssueKind.LabelMismatch => "Cos ≠ chữ",
        IssueKind.BreaklineCross => "Đường gãy cắt nhau",
        _ => "Bất thường",
    };
    /// <summary>
    /// At most two decimals are shown: 105.456 shows as 105.46 and 0 as 0.
    /// </summary>
    public string Z => Issue.Point.Z.ToString("0.##");
    public string Message => Issue.Message;
}
