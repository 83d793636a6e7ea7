/*
 * Turns one source plan item and its thresholds into a read-only grid row. The note and warning
 * are fixed when the row is built, while the coordinate columns are formatted each time they are
 * read.
 */
using System.Globalization;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey.UI;

/// <summary>
/// Bound dòng của bảng SOURCE&THRESHOLDS PREVIEW — SAU tái định danh
/// (NEW TARGET / NEW STATION), kèm NOTE. Đọc model, chưa đụng trên vẽ.
/// </summary>
public sealed class SourcePreviewRow
{
    public SourcePreviewRow(SourcePlanItem it, SourceThresholds t)
    {
        Item = it;
        Note = SourceExcel.Note(it, t);
        // Flags the row when the limits are exceeded or when S.Ok is false, so a failed point is
        // flagged even if it is within limits.
        Warn = it.C.Exceeds(t) || !it.S.Ok;
    }

    public SourcePlanItem Item { get; }
    public string Name => Item.S.Target;
    public string Station => Item.S.Station;
    public string Book => Item.BookName;
    public string OldX => F(Item.P.Y);
    public string OldY => F(Item.P.X);
    public string OldZ => Item.P.Link.State == SourceState.NoHeight ? "?" : F(Item.P.Z);
    public string NewX => Item.S.N is double n ? F(n) : "";
    public string NewY => Item.S.E is double e ? F(e) : "";
    /// <summary>
    /// Blank unless S.Ok is true; a successful point without a height shows "?".
    /// </summary>
    public string NewZ => Item.S.Ok ? (Item.S.H is double h ? F(h) : "?") : "";
    public string DXY => Item.S.Ok ? F(Item.C.DXY) : "";
    public string DZ => Item.S.Ok && Item.S.H is not null && Item.C.DZ is double d ? F(d) : "";
    public string Note { get; }
    public bool Warn { get; }

    /// <summary>
    /// Invariant culture keeps the dot as the decimal separator, so 1.23456 shows as "1.235".
    /// </summary>
    private static string F(double v) => v.ToString("0.000", CultureInfo.InvariantCulture);
}
