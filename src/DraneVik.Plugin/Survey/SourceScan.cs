/*
 * Pairs each linked drawing point with its recalculated result and the change between them. The
 * items derive the flags that the Excel note and the relabel step use. LinkedPoint is a snapshot
 * of the entity's coordinates, label and link.
 */
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Survey.Logic;
using Autodesk.AutoCAD.DatabaseServices;

namespace DraneVik.Plugin.Features.Survey {

    public sealed record LinkedPoint(ObjectId Id, SourceLinkData Link, double X, double Y, double Z, string Stt, string Layer);

    public sealed class SourcePlanItem(LinkedPoint p, SourceSolved s, SourceChange c, string bookName) {
        /// <summary>Điểm trên bản vẽ — đúng điểm cần tính lại và cần đổi tên.</summary>
        public LinkedPoint P { get; } = p;
        /// <summary>Điểm tính từ máy — kết quả sẽ ghi vào bản vẽ.</summary>
        public SourceSolved S { get; } = s;
        /// <summary>
        /// Holds the horizontal and vertical differences that are checked against the warning
        /// thresholds.
        /// </summary>
        public SourceChange C { get; } = c;
        public string BookName { get; } = bookName;

        public bool HandMoved => P.Link.State == SourceState.MovedByHand;
        /// <summary>
        /// True only for a solved point that has no computed height; an unsolved point is never
        /// flagged here.
        /// </summary>
        public bool NoHeight => S.Ok && !S.H.HasValue;

        /// <summary>Vượt ngưỡng & (điểm chưa dời tay hoặc chọn tính lại cả điểm đã dời tay).</summary>
        public bool Warns(SourceThresholds t, bool restoreHandMoved) => S.Ok && C.Exceeds(t) && (!HandMoved || restoreHandMoved);
        /// <summary>Cần sửa nhãn trên bản vẽ: đổi tên hoặc đổi trạng thái thiếu cao độ.</summary>
        public bool Relabel => S.Ok && (!string.Equals(S.Target, P.Stt, System.StringComparison.OrdinalIgnoreCase) || NoHeight != (P.Link.State == SourceState.NoHeight));
    }
}
