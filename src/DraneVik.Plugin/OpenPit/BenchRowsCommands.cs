/*
 * Lays out a run of open-pit benches from one picked polyline and draws each bench's crest or toe
 * line at its own level. SpreadBenches reads the base line with ReadBase, resolves its level and
 * the spreading side, and lets AskParams edit the parameters in a loop. It then calls Execute to
 * draw and, if the user agrees, passes the new crest lines to the plan-surface dialog, filled in
 * by Preset. Settings are shared through SettingsStore under two keys: this command's own options
 * and the bench-edge options ("bo-tang"), whose period and surface name this command may rewrite.
 * Execute validates everything and builds the whole offset plan before it opens the document for
 * drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Layers.Logic;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Survey;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using DBPolyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>Rải hàng loạt bờ tầng từ một đường (ZALDELIA_LT_RAITANG).</summary>
public class BenchRowsCommands
{
    public const string Command = "ZALDELIA_LT_RAITANG";
    /// <summary>
    /// Key for the saved BenchRowsOptions; the bench-edge options live under the separate key
    /// "bo-tang".
    /// </summary>
    public const string SettingsName = "rai-tang";

    /// <summary>Tag gắn lên mọi bờ tầng của một lần rải — hoàn tác bằng U.</summary>
    internal static string Tag(string baseHandle) => "TK_RAITANG|" + baseHandle;

    /// <summary>Layer đường mép tầng vẽ mới (<c>TK-MEP_TANG-&lt;KỲ&gt;</c>).</summary>
    public static string CrestLayer(string period) => "TK-MEP_TANG-" + period;

    /// <summary>Layer đường chân tầng vẽ mới (<c>TK-CHAN_TANG-&lt;KỲ&gt;</c>).</summary>
    public static string ToeLayer(string period) => "TK-CHAN_TANG-" + period;

    [CommandMethod(Command)]
    public void SpreadBenches() => CommandGuard.Run(Command, (doc, ed) =>
    {
        var db = doc.Database;
        var pickOptions = new PromptEntityOptions("\nChọn đường mép / chân tầng làm gốc (hở hoặc kín): ");
        pickOptions.SetRejectMessage("\nChỉ chọn polyline (LWPOLYLINE, polyline 2D / 3D).");
        // With exactMatch set to true, only these three polyline classes themselves are accepted,
        // not classes derived from them.
        pickOptions.AddAllowedClass(typeof(DBPolyline), true);
        pickOptions.AddAllowedClass(typeof(Autodesk.AutoCAD.DatabaseServices.Polyline2d), true);
        pickOptions.AddAllowedClass(typeof(Autodesk.AutoCAD.DatabaseServices.Polyline3d), true);
        var pick = ed.GetEntity(pickOptions);
        if (pick.Status != PromptStatus.OK)
        {
            return;
        }

        // ReadBase returns null when the line cannot be read, has fewer than 2 vertices or has
        // near-zero length, and that null becomes the user error here.
        var baseLine = ReadBase(db, pick.ObjectId) ?? throw new UserException(
            "Đường chọn không dùng được (cần LWPOLYLINE / polyline 2D / 3D có ít nhất 2 đỉnh khác nhau).");
        var options = SettingsStore.Load<BenchRowsOptions>(SettingsName);
        // Saved options that fail validation are replaced by defaults, so a bad stored value never
        // blocks the command.
        if (options.Validate() != null)
        {
            options = new BenchRowsOptions();
        }
        var layers = SettingsStore.Load<BenchEdgeOptions>("bo-tang");
        // The period comes from the bench-edge settings and falls back to
        // BenchEdgeOptions.NextYear when the stored value is not a valid period.
        var period = LayerStandard.IsPeriod(layers.Period) ? layers.Period : BenchEdgeOptions.NextYear;
        // A kind inferred from the base line's layer wins; the saved kind is used only when
        // KindFromLayer finds none.
        var kind = BenchRows.KindFromLayer(baseLine.Layer) ?? options.Kind;
        var z0 = baseLine.Z;
        // Two sloped cases: with Slope known, each bench follows the base line vertex by vertex
        // (base Z ± H); without it, some vertices have no level and the bench is treated as flat
        // at the average z0.
        if (baseLine.Sloped && baseLine.Line.Slope.HasValue)
        {
            ed.WriteMessage(FormattableString.Invariant(
                $"\n[ZALDELIA] Đường gốc là polyline 3D dốc (cos {BenchRows.Level(baseLine.MinZ)} … {BenchRows.Level(baseLine.MaxZ)}) — các tầng rải ra dốc theo đường gốc (cos từng đỉnh ± H)."));
        }
        else if (baseLine.Sloped)
        {
            ed.WriteMessage(FormattableString.Invariant(
                $"\n[ZALDELIA] ⚠ Đường gốc 3D có đỉnh chưa có cos (cos 0) — coi mặt tầng nằm ngang ở cos trung bình {BenchRows.Level(z0)}. Gán cos cho mọi đỉnh để tầng dốc theo đường gốc."));
        }
        // A level within 1e-9 of zero counts as missing, so the user must type one; cancelling
        // ends the command with nothing drawn.
        if (Math.Abs(z0) < 1e-9)
        {
            var cos = ed.GetDouble(new PromptDoubleOptions("\nĐường gốc chưa có cos. Cos đường gốc (m): ")
                { AllowNone = false });
            if (cos.Status != PromptStatus.OK)
            {
                return;
            }
            z0 = cos.Value;
        }
        // Sau mỗi lần chỉnh "Thông số" thì hỏi lại điểm bấm (vòng lặp).
        int side;
        // Each "Thongso" keyword edits and saves the parameters, then the summary is printed again
        // and the point is asked for again; the loop exits only on a non-zero side or on cancel.
        while (true)
        {
            ed.WriteMessage("\n[ZALDELIA] " + BenchRows.Summary(options, kind, z0, period));
            // Chỉ cần một điểm bấm: tầng vẽ về phía đó; kèm tham số bờ tầng trên cùng dòng nhắc (keyword "Thongso").
            var prompt = new PromptPointOptions("\nBấm về phía rải tầng");
            prompt.Keywords.Add("Thongso", "Thongso", "Thông số");
            var point = ed.GetPoint(prompt);
            if (point.Status == PromptStatus.Keyword)
            {
                // A null result means the user cancelled one of the parameter prompts; the options
                // are not saved in that case.
                var asked = AskParams(ed, options, kind, period);
                if (asked == null)
                {
                    return;
                }
                kind = asked.Value.Kind;
                var askedPeriod = asked.Value.Period;
                // On a period change the bench-edge settings are reloaded, and the surface name is
                // renamed before Period is overwritten, because NameForPeriod needs the old
                // period: "KH-2026" with 2026 → 2027 becomes "KH-2027".
                if (askedPeriod != period)
                {
                    // Kỳ đổi: lưu vào thiết lập bờ tầng để lần sau khớp.
                    layers = SettingsStore.Load<BenchEdgeOptions>("bo-tang");
                    layers.SurfaceName = NameForPeriod(layers.SurfaceName, period, askedPeriod);
                    layers.Period = askedPeriod;
                    SettingsStore.Save("bo-tang", layers);
                    period = askedPeriod;
                }
                options.Kind = kind;
                // Saved at once, so edited parameters survive even if the following point prompt
                // is cancelled.
                SettingsStore.Save(SettingsName, options);
                continue;
            }
            if (point.Status != PromptStatus.OK)
            {
                return;
            }
            // The picked point is in the current UCS and is converted to world coordinates before
            // it is compared with the base line's XY vertices.
            var worldPoint = point.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            // Phía rải tầng = phía điểm bấm so với đường gốc.
            side = BenchEdge.SideOf(baseLine.Line.Xy, baseLine.Line.Closed,
                (worldPoint.X, worldPoint.Y));
            // SideOf returns 0 for a point on the line; Execute accepts only -1 or 1, so the user
            // is asked again.
            if (side != 0)
            {
                break;
            }
            ed.WriteMessage("\n[ZALDELIA] Điểm bấm nằm đúng trên đường gốc — bấm lệch hẳn sang phía cần rải tầng.");
        }
        options.Kind = kind;
        SettingsStore.Save(SettingsName, options);
        var report = Execute(doc, baseLine.Line, kind, z0, side, options, period);
        foreach (var warning in report.Warnings)
        {
            ed.WriteMessage("\n[ZALDELIA] ⚠ " + warning);
        }
        ed.WriteMessage("\n[ZALDELIA] " + report.Message);
        // Bề mặt kế hoạch & khối lượng: lấy các đường mép vừa vẽ (không lấy đường chân).
        var surfaceLines = report.Crests;
        var rootEdge = kind == BenchEdgeKind.Crest;
        // Đường gốc là mép và đã có cos thì tính vào bề mặt kế hoạch.
        if (rootEdge && Math.Abs(baseLine.Z) > 1e-9)
        {
            surfaceLines.Insert(0, baseLine.Id);
        }
        // There is no prompt when there is nothing to build from or when SurfaceStore lists no
        // surfaces in the drawing.
        if (surfaceLines.Count == 0 || SurfaceStore.List(db).Count == 0)
        {
            ed.WriteMessage("\n");
            return;
        }
        var ask = new PromptKeywordOptions(
            "\nDựng bề mặt kế hoạch ngay (Bờ tầng KH)?") { AllowNone = true };
        ask.Keywords.Add("Co", "Co", "Có");
        ask.Keywords.Add("Khong", "Khong", "Không");
        ask.Keywords.Default = "Khong";
        var answer = ed.GetKeywords(ask);
        // The default is "Khong", so Enter and cancel both end with the hint to run the bench-edge
        // command manually.
        if (answer.Status != PromptStatus.OK || answer.StringResult != "Co")
        {
            ed.WriteMessage("\n[ZALDELIA] Cần bề mặt kế hoạch + khối lượng thì chạy Bờ tầng KH (ZALDELIA_LT_BOTANG) "
                + "với các đường mép vừa vẽ.\n");
            return;
        }
        // Đường gốc chưa có cos mà cos đã nhập: gán cos vào đường gốc để nó vào bề mặt kế hoạch;
        // không gán được (layer khóa / đường dốc) thì báo rõ.
        if (rootEdge && Math.Abs(baseLine.Z) < 1e-9
            && Math.Abs(z0) > 1e-9)
        {
            var stamp = PolylineCosService.SetCos(db, [baseLine.Id], z0, false);
            if (stamp.Changed > 0)
            {
                surfaceLines.Insert(0, baseLine.Id);
                ed.WriteMessage("\n[ZALDELIA] Đã gán cos " + BenchRows.Level(z0) +
                    " cho đường gốc để đưa vào bề mặt kế hoạch (U để hoàn tác).");
            }
            else
            {
                ed.WriteMessage("\n[ZALDELIA] Không gán được cos cho đường gốc "
                    + "(layer khóa / đường dốc) — đường gốc không vào Bờ tầng KH.");
            }
        }
        // Hội thoại Bờ tầng KH điền sẵn theo lần rải vừa rồi: chiều cao, góc sườn, kỳ, mép và phía.
        BenchEdgeCommands.RunFor(doc, ed, surfaceLines,
            p => Preset(p, options, period, report.ToeSign));
    });

    /// <summary>Đổi "2027" ↔ "2026Q4" trong tên mặt kế hoạch — giữ nguyên khi tên không chứa kỳ cũ.</summary>
    internal static string NameForPeriod(string name, string oldPeriod, string newPeriod)
        => !string.IsNullOrWhiteSpace(name) && !string.IsNullOrEmpty(oldPeriod)
           && oldPeriod != newPeriod && name.Contains(oldPeriod)
            ? name.Replace(oldPeriod, newPeriod) : name;

    /// <summary>Tham số vẽ tầng của vòng rải vừa xong → preset hội thoại <c>ZALDELIA_LT_BOTANG</c>.</summary>
    internal static void Preset(BenchEdgeOptions p, BenchRowsOptions o, string period, int toeSign)
    {
        p.Height = o.Height;
        p.FaceAngle = o.FaceAngle;
        // Renamed before Period is replaced, because NameForPeriod compares the name with the
        // dialog's old period.
        p.SurfaceName = NameForPeriod(p.SurfaceName, p.Period, period);
        p.Period = period;
        p.Kind = BenchEdgeKind.Crest;   // bề mặt kế hoạch & khối lượng lấy đường mép
        // A positive toe sign from the report maps to the outside side, and any other value maps
        // to the inside side.
        p.Side = toeSign > 0 ? BenchSide.Outside : BenchSide.Inside;
    }

    /// <summary>Hỏi tham số bờ tầng, số tầng, hướng rải, loại đường chọn và kỳ.</summary>
    private static (BenchEdgeKind Kind, string Period)? AskParams(
        Editor ed, BenchRowsOptions o, BenchEdgeKind kind, string period)
    {
        // The prompt already rejects zero and negative values; this loop adds the 200 m cap and
        // retries until the value fits. The options object is changed in place as each prompt is
        // answered.
        while (true)
        {
            var h = ed.GetDouble(new PromptDoubleOptions("\nChiều cao tầng H (m)")
                { DefaultValue = o.Height, UseDefaultValue = true,
                AllowNegative = false, AllowZero = false });
            if (h.Status != PromptStatus.OK)
            {
                return null;
            }
            if (h.Value <= 200)
            {
                o.Height = h.Value;
                break;
            }
            ed.WriteMessage("\n[ZALDELIA] Chiều cao tầng H phải trong khoảng 0 … 200 m.");
        }
        while (true)
        {
            var a = ed.GetDouble(new PromptDoubleOptions("\nGóc sườn tầng α (độ, 5 … 89.5)")
                { DefaultValue = o.FaceAngle, UseDefaultValue = true,
                AllowNegative = false, AllowZero = false });
            if (a.Status != PromptStatus.OK)
            {
                return null;
            }
            // Both ends of the range are inclusive: 5 and 89.5 are accepted.
            if (a.Value is >= 5 and <= 89.5)
            {
                o.FaceAngle = a.Value;
                break;
            }
            ed.WriteMessage("\n[ZALDELIA] Góc sườn tầng α phải trong khoảng 5° … 89,5°.");
        }
        // A berm width of zero is allowed and has no upper cap here.
        var b = ed.GetDouble(new PromptDoubleOptions("\nBề rộng mặt tầng B (m)")
            { DefaultValue = o.Berm, UseDefaultValue = true,
            AllowNegative = false, AllowZero = true });
        if (b.Status != PromptStatus.OK)
        {
            return null;
        }
        o.Berm = b.Value;
        // The prompt itself enforces the 1 … 60 range, so no retry loop is needed.
        var n = ed.GetInteger(new PromptIntegerOptions("\nSố tầng (1 … 60)")
            { DefaultValue = o.Count, UseDefaultValue = true,
            LowerLimit = 1, UpperLimit = 60 });
        if (n.Status != PromptStatus.OK)
        {
            return null;
        }
        o.Count = n.Value;
        var up = new PromptKeywordOptions("\nHướng rải tầng") { AllowNone = true };
        up.Keywords.Add("Len", "Len", "Lên");
        up.Keywords.Add("Xuong", "Xuong", "Xuống");
        up.Keywords.Default = o.Up ? "Len" : "Xuong";
        var keyword = ed.GetKeywords(up);
        // AllowNone lets Enter (status None) keep the current direction; any other non-OK status
        // cancels the whole edit.
        if (keyword.Status == PromptStatus.OK)
        {
            o.Up = keyword.StringResult == "Len";
        }
        else if (keyword.Status != PromptStatus.None)
        {
            return null;
        }
        var chosenKind = kind;
        var kindPrompt = new PromptKeywordOptions("\nĐường chọn là") { AllowNone = true };
        kindPrompt.Keywords.Add("Mep", "Mep", "Mép");
        kindPrompt.Keywords.Add("Chan", "Chan", "Chân");
        kindPrompt.Keywords.Default = chosenKind == BenchEdgeKind.Crest ? "Mep" : "Chan";
        var kindResult = ed.GetKeywords(kindPrompt);
        // Same rule as the direction prompt: Enter keeps the current kind, and "Chan" selects toe
        // while anything else selects crest.
        if (kindResult.Status == PromptStatus.OK)
        {
            chosenKind = kindResult.StringResult == "Chan" ? BenchEdgeKind.Toe : BenchEdgeKind.Crest;
        }
        else if (kindResult.Status != PromptStatus.None)
        {
            return null;
        }
        while (true)
        {
            var p = ed.GetString(new PromptStringOptions(
                "\nKỳ (vd 2027, 2026Q4, 2027T03)")
                { DefaultValue = period, UseDefaultValue = true, AllowSpaces = false });
            if (p.Status != PromptStatus.OK)
            {
                return null;
            }
            // Empty input keeps the current period; typed text is trimmed and upper-cased, so "
            // 2026q4" becomes "2026Q4" before IsPeriod checks it.
            var askedPeriod = string.IsNullOrWhiteSpace(p.StringResult)
                ? period : p.StringResult.Trim().ToUpperInvariant();
            if (LayerStandard.IsPeriod(askedPeriod))
            {
                return (chosenKind, askedPeriod);
            }
            ed.WriteMessage($"\n[ZALDELIA] Kỳ \"{askedPeriod}\" không hợp lệ (vd 2027, 2026Q4, 2027T03).");
        }
    }

    /// <summary>Đọc đường gốc: LWPOLYLINE, polyline 2D hoặc polyline 3D — kèm cao độ (nếu có).</summary>
    internal static BenchRowsBase? ReadBase(Database db, ObjectId id)
    {
        // XY geometry comes from the shared reader, while the layer and vertex levels are read
        // separately in a read-only transaction.
        var lines = BenchEdgeCommands.ReadLines(db, [id]);
        if (lines.Count == 0 || lines[0].Xy.Count < 2 ||
            BenchEdge.Length(lines[0].Xy, lines[0].Closed) < 1e-6)
        {
            return null;
        }
        string layer;
        List<double> zs;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var entity = (Entity)tr.GetObject(id, OpenMode.ForRead);
            layer = entity.Layer;
            // LWPOLYLINE and 2D polylines give a single elevation; a 3D polyline gives each vertex
            // Z, skipping control vertices.
            zs = entity switch
            {
                DBPolyline lw2d => [lw2d.Elevation],
                Autodesk.AutoCAD.DatabaseServices.Polyline2d p2d => [p2d.Elevation],
                Autodesk.AutoCAD.DatabaseServices.Polyline3d p3d =>
                    p3d.Cast<ObjectId>()
                        .Select(v => (PolylineVertex3d)tr.GetObject(v, OpenMode.ForRead))
                        .Where(v => v.VertexType != Vertex3dType.ControlVertex)
                        .Select(v => v.Position.Z)
                        .ToList(),
                _ => [],
            };
            tr.Commit();
        }
        // BaseLevel reduces the vertex levels to one level, a sloped flag and the min/max used in
        // the messages.
        var (z, sloped, minZ, maxZ) = BenchRows.BaseLevel(zs);
        return new BenchRowsBase(id, lines[0], layer, z, sloped, minZ, maxZ);
    }

    /// <summary>Rải các tầng: offset liên tiếp của đường gốc về phía đã chọn, mỗi tầng một đường mép / chân ở cos của nó.</summary>
    internal static BenchRowsReport Execute(Document doc, BenchLineInput baseLine,
        BenchEdgeKind kind, double z0, int sign, BenchRowsOptions o, string period)
    {
        // Validation runs again here so that any caller gets a UserException before anything is
        // computed or drawn.
        var invalid = o.Validate();
        if (invalid != null)
        {
            throw new UserException(invalid);
        }
        if (!LayerStandard.IsPeriod(period))
        {
            throw new UserException($"Kỳ \"{period}\" không hợp lệ (vd 2027, 2026Q4, 2027T03).");
        }
        // Only -1 or 1 is accepted, matching the non-zero result of SideOf.
        if (sign is not (-1 or 1))
        {
            throw new UserException("Chưa rõ phía rải tầng — bấm lệch hẳn sang một bên đường gốc.");
        }
        if (baseLine.Xy.Count < 2)
        {
            throw new UserException("Đường gốc cần ít nhất 2 đỉnh.");
        }

        // A piece is reversed when its majority side relative to the base line equals the
        // spreading sign, so all offset pieces run in a consistent direction relative to the base.
        List<(double X, double Y)> AlignToMajority(List<(double X, double Y)> pts, bool closed)
        {
            if (BenchEdge.MajoritySide(pts, closed, baseLine.Xy) == sign)
            {
                pts.Reverse();
            }
            return pts;
        }

        // Each row carries its offset from the base line, its level Z, whether it is a toe, and
        // its bench number.
        var rows = BenchRows.Sequence(kind, o.Up, z0, o.Height, o.FaceAngle, o.Berm, o.Count);
        var warnings = new List<string>();
        var plan = new List<(BenchRow Row, List<(List<(double X, double Y)> Pts, bool Cl)> Pieces)>();
        foreach (var row in rows)
        {
            // A zero-offset row redraws a copy of the base line itself. Other rows keep only
            // offset pieces longer than 1 m that PieceFits accepts against the base line.
            var pieces = row.Offset < 1e-6
                ? new List<(List<(double X, double Y)> Pts, bool Cl)>
                {
                    (baseLine.Xy.ToList(), baseLine.Closed),
                }
                : BenchEdgeCommands.OffsetSide(baseLine.Xy, baseLine.Closed, row.Offset, sign)
                    .Where(c => BenchEdge.Length(c.xy, c.closed) > 1)
                    .Where(c => BenchRows.PieceFits(baseLine.Xy, baseLine.Closed, c.xy, c.closed, row.Offset))
                    // Đảo hướng các mảnh theo phía đa số so với đường gốc.
                    .Select(c => (Pts: AlignToMajority(c.xy, c.closed), Cl: c.closed))
                    .ToList();
            // The first row with no usable piece stops the loop, so the plan always holds a
            // leading run of rows and nothing after a gap.
            if (pieces.Count == 0)
            {
                warnings.Add(FormattableString.Invariant($"Không offset được đường gốc {row.Offset:0.##} m ") +
                    FormattableString.Invariant($"({(row.IsToe ? "chân" : "mép")} tầng {row.Bench}, cos {BenchRows.Level(row.Z)}) ") +
                    "— đường kín đã thu hết hoặc đường quá cong; dừng ở đây.");
                break;
            }
            plan.Add((row, pieces));
        }

        var tag = Tag(baseLine.Handle);
        var drawn = new List<(ObjectId Id, BenchRow Row)>();
        // All lines are drawn under one document lock with one DrawHelper carrying the run's tag
        // and committed once, so nothing is written when the plan is empty.
        if (plan.Count > 0)
        {
            var db = doc.Database;
            using (doc.LockDocument())
            using (var draw = new DrawHelper(db, tag))
            {
                foreach (var (row, pieces) in plan)
                {
                    foreach (var (pts, cl) in pieces)
                    {
                        var layerName = row.IsToe
                            ? ToeLayer(period) : CrestLayer(period);
                        // Example for a sloped base: z0 = 118, row Z = 128 gives dz = 10, so a
                        // point where ZAt returns 120 is drawn at 130.
                        if (baseLine.Slope.HasValue)
                        {
                            // Đường gốc dốc: mỗi đỉnh cao = cao độ đường gốc tại đó + Δ của tầng (Δ = cos tầng − cos gốc).
                            var dz = row.Z - z0;
                            var slopePoly = draw.Add(new Autodesk.AutoCAD.DatabaseServices.Polyline3d(
                                Poly3dType.SimplePoly,
                                new Point3dCollection(pts.Select(p => new Point3d(p.X, p.Y,
                                    baseLine.ZAt(p.X, p.Y, z0) + dz)).ToArray()), cl),
                                layerName);
                            drawn.Add((slopePoly.ObjectId, row));
                        }
                        else
                        {
                            // A flat base gives a 2D polyline whose elevation is the row level.
                            var flat = draw.Poly(pts, layerName, cl);
                            flat.Elevation = row.Z;
                            drawn.Add((flat.ObjectId, row));
                        }
                    }
                }
                draw.Commit();
            }
        }

        // Completed benches are worked out from the full row sequence and how many rows made it
        // into the plan, and are reported against the requested count.
        var completeBenches = BenchRows.CompleteBenches(rows, plan.Count);
        var toeCount = drawn.Count(x => x.Row.IsToe);
        var crestCount = drawn.Count - toeCount;
        // One entry per planned row, joined by " · ", with the piece count added when a row split
        // into several pieces.
        var cosList = string.Join(" · ", plan.Select(p =>
            (p.Row.IsToe ? "chân " : "mép ") + BenchRows.Level(p.Row.Z) +
            (p.Pieces.Count > 1 ? $" ({p.Pieces.Count} mảnh)" : "")));
        var message = FormattableString.Invariant(
            $"Rải tầng từ đường {baseLine.Handle} ({(kind == BenchEdgeKind.Crest ? "mép" : "chân")} tầng, cos {BenchRows.Level(z0)}), đi {(o.Up ? "lên" : "xuống")}: ") +
            $"vẽ được {completeBenches} / {o.Count} tầng — {drawn.Count} đường " +
            $"({toeCount} chân trên layer {ToeLayer(period)}, {crestCount} mép " +
            $"trên layer {CrestLayer(period)})" +
            (plan.Count > 0 ? ". Cos: " + cosList +
                (baseLine.Slope.HasValue ? " (cos trung bình — mỗi đường dốc theo đường gốc)." : ".") : ".") +
            " Đường gốc giữ nguyên; U để hoàn tác.";
        Log.Info($"ZALDELIA_LT_RAITANG {message}");
        // The report carries the requested and completed counts, the drawn ids with their rows,
        // the toe side used for the preset, the warnings and the message.
        return new BenchRowsReport(o.Count, completeBenches, drawn,
            BenchRows.ToeSide(o.Up, sign), warnings, message);
    }
}
