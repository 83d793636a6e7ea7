/*
 * Registers two drawing commands for tunnel geology and supplies their help and reference text.
 * The face command loads the rock code table and the surveyed drift list, then shows the face
 * dialog. That dialog may close and reopen any number of times while the user picks a closed
 * polyline as the face outline. The column command shows its dialog once. Both commands save the
 * record into the drawing, then, when asked to draw, request an upper-left sheet corner and hand
 * the record, rock table and corner to their drawing service. DriftGeologyGuide returns static
 * guide topics, formula clauses and one reference topic that ties the clauses and commands
 * together by key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Geology.Drift.Logic;
using DraneVik.Plugin.Features.Geology.Drift.UI;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Survey;
using DraneVik.Plugin.Features.Survey.Logic;
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Features.Geology.Drift
{
    /// <summary>
    /// Địa chất đường lò đào (kế hoạch 32): gương lò (vết lớp trên gương theo góc dốc biểu kiến,
    /// cắt theo ranh tiết diện, đứt gãy, bảng mã, vẽ tỷ lệ mm giấy) và cột địa tầng lò xuyên vỉa
    /// (chiều dày biểu kiến → thật từ thế nằm + độ dốc lò).
    /// </summary>
    public class DriftGeologyCommands
    {
        /// <summary>
        /// Formatting dates with the invariant culture keeps the '/' in "dd/MM/yyyy" literal; under
        /// some cultures the custom format would swap in the local date separator.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv =
            System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>Đường lò Trắc địa (kèm lần đo gương) để gắn một tờ gương.</summary>
        internal static List<DriftRef> DriftRefs(Database db)
        {
            // Builds one entry per surveyed drift, each holding one pick entry per recorded face
            // survey.
            var refs = new List<DriftRef>();
            foreach (var d in SurveyStore.ListDrifts(db))
            {
                // The chainage list is read as lys[i] alongside d.Faces, so it must hold at least
                // one value per face.
                var lys = DriftMath.Chainages(d);
                var face = new List<DriftFaceRef>();
                for (int i = 0; i < d.Faces.Count; i++)
                {
                    var f = d.Faces[i];
                    // The leg ending at face i starts at the drift start for the first face and at
                    // the previous face otherwise, so the azimuth offered is that of the last leg
                    // only.
                    NE from = i == 0 ? d.Start : d.Faces[i - 1].Pos;
                    // A leg of 1e-6 or shorter gives no azimuth, because the direction between two
                    // coincident points is undefined. A face recorded at the same spot as the
                    // previous one therefore carries null, and the user types the azimuth instead.
                    double? az = SurveyMath.Distance(from, f.Pos) > 1e-6
                        ? SurveyMath.Azimuth(from, f.Pos) : (double?)null;
                    // The label shows a 1-based survey number, while the stored index stays
                    // 0-based. Chainage is shown to one decimal, for example "lũy kế 12.5 m".
                    face.Add(new DriftFaceRef(i,
                        $"Lần {i + 1} · {f.Date.ToString("dd/MM/yyyy", Inv)} · lũy kế {lys[i]:0.0} m · vì {f.Vi}",
                        lys[i], f.Date.ToString("dd/MM/yyyy", Inv), az));
                }
                refs.Add(new DriftRef(d.Name, face));
            }
            return refs;
        }

        /// <summary>
        /// Returns the sheet corner in world coordinates, or null when the user cancels; both
        /// commands stop drawing on null.
        /// </summary>
        private static Point3d? PickCorner(Editor ed, string what, double? x, double? y)
        {
            // Enter is accepted only when a previous X is stored, so a first drawing always needs
            // a real pick.
            var opt = new PromptPointOptions(x != null
                ? $"\nĐiểm góc trên trái tờ {what} (Enter = chỗ cũ): "
                : $"\nĐiểm góc trên trái tờ {what}: ") { AllowNone = x.HasValue };
            var pr = ed.GetPoint(opt);
            // GetPoint answers in the current UCS, so the point is moved into world coordinates
            // before it is stored or drawn at.
            if (pr.Status == PromptStatus.OK) return pr.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            // Enter with a stored X but no stored Y falls through to null.
            if (pr.Status == PromptStatus.None && x != null && y != null) return new Point3d(x.Value, y.Value, 0);
            return null;
        }

        // ------------------------------------------------------------------ ZALDELIA_DC_GUONG

        /// <summary>ZALDELIA_DC_GUONG — gương lò: số liệu, chọn tiết diện (vòm/hình thang/chữ nhật/polyline vẽ sẵn),
        /// thế nằm, đứt gãy, lớp đá (bảng mã), vẽ mm giấy theo tỷ lệ.</summary>
        [CommandMethod("ZALDELIA_DC_GUONG")]
        public void FaceCmd()
        {
            CommandGuard.Run("ZALDELIA_DC_GUONG", (_, ed) =>
            {
                // The same rock table feeds the dialog and the drawing, so codes chosen in the
                // dialog match the fills drawn.
                var rocks = GeologyService.LoadRocks();
                var drifts = DriftRefs(_.Database);
                // These two values carry the unsaved record and its selection across the dialog
                // reopening after an outline pick.
                FaceLog editing = null;
                string selected = null;
                (FaceLog item, string selected, FaceAction act)? res;
                // Each pass shows the dialog. Null means cancel. Any action other than PickOutline
                // saves and leaves the loop. PickOutline asks for a polyline and loops back to
                // reopen the dialog.
                while (true)
                {
                    res = FaceLogDialog.Show(FaceLogService.List(_.Database), rocks, drifts, editing, selected);
                    if (res == null) return;
                    if (res.Value.act != FaceAction.PickOutline)
                    {
                        // Saving writes into the drawing database, so it runs under a document
                        // lock.
                        using (_.LockDocument())
                        {
                            FaceLogService.Save(_.Database, res.Value.item, res.Value.selected);
                        }
                        break;   // Lưu/Vẽ đều thoát hộp thoại
                    }
                    // The dialog's current values are kept even if the pick below fails or is
                    // cancelled, so the user's edits survive the reopen.
                    editing = res.Value.item;
                    selected = res.Value.selected;
                    var pe = new PromptEntityOptions("\nChọn polyline kín làm biên gương: ");
                    pe.SetRejectMessage("\nChỉ chọn polyline.");
                    // Exact matching admits only these two polyline classes and not types derived
                    // from them.
                    pe.AddAllowedClass(typeof(Polyline), exactMatch: true);
                    pe.AddAllowedClass(typeof(Polyline2d), exactMatch: true);
                    var pr = ed.GetEntity(pe);
                    if (pr.Status == PromptStatus.OK)
                    {
                        List<(double, double)> outline;
                        // The outline is only read here. The transaction is committed so it ends
                        // normally.
                        using (var tr = _.Database.TransactionManager.StartOpenCloseTransaction())
                        {
                            outline = DrawHelper.Xy((Entity)tr.GetObject(pr.ObjectId, OpenMode.ForRead), tr);
                            tr.Commit();
                        }
                        // Fewer than three vertices cannot bound an area. The outline stays
                        // unchanged and the dialog simply reopens.
                        if (outline == null || outline.Count < 3)
                            ed.WriteMessage("\n[ZALDELIA] Polyline cần ít nhất 3 đỉnh.");
                        else
                        {
                            // Vertices are scaled by OutlineUnit metres per drawing unit. For
                            // example, a polyline 80 units wide drawn in paper mm at 1:50, with a
                            // factor of 0.05, gives a face 4 m wide.
                            editing.Outline = FaceMath.OutlineFrom(outline, editing.OutlineUnit);
                            editing.Shape = FaceShape.Polyline;
                            // Width is the x span of the ring, but height is the top y alone, so
                            // it reads as height above the ring's y = 0 level.
                            var ring = editing.Ring();
                            ed.WriteMessage($"\n[ZALDELIA] Biên gương: {ring.Count} đỉnh, rộng {ring.Max(p => p.Item1) - ring.Min(p => p.Item1):0.00} m, " +
                                $"cao {ring.Max(p => p.Item2):0.00} m (hệ số {editing.OutlineUnit:0.###} m / đơn vị).");
                        }
                    }
                }
                // After the loop, res is non-null and its action is not PickOutline. Only Draw
                // goes on; any other action has already saved and stops here.
                if (res.Value.act != FaceAction.Draw)
                {
                    ed.WriteMessage($"\n[ZALDELIA] Đã lưu số liệu gương \"{res.Value.item.Name}\".\n");
                    return;
                }
                // The stored corner is offered as the Enter default so a redraw lands where the
                // sheet was.
                var ins = PickCorner(ed, "gương lò", res.Value.item.X, res.Value.item.Y);
                if (ins == null) return;

                // The service returns the count of filled patches and a list of warnings; each
                // warning is echoed below.
                var (nU, warnings) = FaceLogService.Draw(_, res.Value.item, rocks, ins.Value, res.Value.selected);
                // Recomputed only for the message. By the guide formula tan β = tan α · |sin(A_dốc
                // − A_lò)|, with α = 35° and A_dốc = 152°, a drift at 62° shows β = 35° and a
                // drift at 152° shows β = 0°.
                var dip = res.Value.item.ApparentDip();
                ed.WriteMessage($"\n[ZALDELIA] Đã vẽ gương \"{res.Value.item.Name}\" (tỷ lệ 1:{res.Value.item.Scale:0}, mm giấy): " +
                    $"{nU} mảng tô, góc dốc biểu kiến {dip.Beta:0.0}°.");
                foreach (var w in warnings) ed.WriteMessage($"\n[ZALDELIA] {w}");
                ed.WriteMessage("\n");
            });
        }

        // ------------------------------------------------------------------ ZALDELIA_DC_COTDIATANG

        /// <summary>ZALDELIA_DC_COTDIATANG — cột địa tầng lò xuyên vỉa: ranh giới từ thế nằm + độ dốc lò
        /// hoặc bảng tay, chiều dày biểu kiến → thật, vẽ cột 3-4 cột tỷ lệ 1:200/1:500.</summary>
        [CommandMethod("ZALDELIA_DC_COTDIATANG")]
        public void ColumnCmd()
        {
            CommandGuard.Run("ZALDELIA_DC_COTDIATANG", (_, ed) =>
            {
                var rocks = GeologyService.LoadRocks();
                // Existing wall logs are offered so boundaries can be taken from one instead of
                // typed.
                var res = StrataColumnDialog.Show(StrataColumnService.List(_.Database),
                    WallLogService.List(_.Database), rocks);
                if (res == null) return;
                // The record is saved before the draw check, so it is stored even when the user
                // only wants to save.
                using (_.LockDocument())
                {
                    StrataColumnService.Save(_.Database, res.Value.Column, res.Value.OldName);
                }
                // When no drawing is requested, the command reports the save and stops before
                // asking for a corner.
                if (!res.Value.Draw)
                {
                    ed.WriteMessage($"\n[ZALDELIA] Đã lưu số liệu cột địa tầng \"{res.Value.Column.Name}\".\n");
                    return;
                }
                var ins = PickCorner(ed, "cột địa tầng", res.Value.Column.X, res.Value.Column.Y);
                if (ins == null) return;

                // Total is the summed true thickness. For example, a 10 m level leg crossing
                // strike at right angles with α = 35° gives m = 10 · sin 35° ≈ 5.74 m.
                var (nU, warnings) = StrataColumnService.Draw(_, res.Value.Column, rocks, ins.Value, res.Value.OldName);
                ed.WriteMessage($"\n[ZALDELIA] Đã vẽ cột địa tầng \"{res.Value.Column.Name}\" (tỷ lệ 1:{res.Value.Column.Scale:0}): " +
                    $"{nU} lớp tô, tổng chiều dày thật {res.Value.Column.Total:0.00} m.");
                foreach (var w in warnings) ed.WriteMessage($"\n[ZALDELIA] {w}");
                ed.WriteMessage("\n");
            });
        }

        // ------------------------------------------------------------------

        private static int CountTag(Database db, string tag) =>
            DrawHelper.Collect(db, t => t == tag).Count;
    }

    /// <summary>Hướng dẫn + điều khoản tham chiếu Địa chất đường lò (kế hoạch 32).</summary>
    public static class DriftGeologyGuide
    {
        /// <summary>
        /// Domain label shared by every topic and reference entry below, so they group together.
        /// </summary>
        private const string D = "Địa chất";

        /// <summary>
        /// Command names quoted in these steps repeat the CommandMethod names above, so renaming a
        /// command means editing them here too.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<DraneVik.Plugin.UI.GuideTopic> Topics() => new[]
        {
            new DraneVik.Plugin.UI.GuideTopic(D, "Gương lò địa chất",
                "Ghi các lớp đá / than ở gương, thế nằm, đứt gãy; gắn lần đo gương của đường lò Trắc địa; vẽ tờ gương tô theo bảng mã.",
                new[]
                {
                    G.P("Số liệu gương lưu ngay trong bản vẽ theo tên gương (như thành lò). Toạ độ trên gương: đứng trong lò nhìn vào gương, x sang phải, lớp 1 bắt đầu từ nền ở giữa gương."),
                    G.Step("Tab ZALDELIA Địa chất → mục \"Địa chất đường lò\" → bấm \"Gương lò\". Chọn gương đã có hoặc (gương mới); bấm \"Dữ liệu mẫu\" để xem cách điền.", "ZALDELIA_DC_GUONG", "Gương lò"),
                    G.Step("Vị trí: chọn ĐƯỜNG LÒ Trắc địa (đã tạo bằng Đo gương) và LẦN ĐO GƯƠNG — ZALDELIA điền lý trình (lũy kế), ngày đo và phương vị lò (đoạn từ điểm trước tới gương). Lò chưa có trong Trắc địa thì chọn \"không gắn\" và gõ lý trình, phương vị lò."),
                    G.Step("Tiết diện: vòm (rộng nền, chiều cao — tường đứng + vòm bán nguyệt, thấp hơn nửa rộng thì vòm cung), hình thang (thêm rộng nóc), chữ nhật; hoặc \"Polyline kín vẽ sẵn\": nhập số m ứng với 1 đơn vị bản vẽ (vẽ theo m: 1; vẽ mm giấy tỷ lệ 1:50: 0,05), bấm \"Chọn polyline kín…\" rồi bấm vào polyline biên gương."),
                    G.Step("Thế nằm: phương vị lò, phương vị HƯỚNG DỐC và góc dốc vỉa → ZALDELIA tính góc dốc biểu kiến trên gương (hiện ngay dưới ô). Đo được góc trên gương thì tick \"Nhập tay góc dốc biểu kiến\" (+ lớp hạ về phải, − hạ về trái)."),
                    G.Step("Thẻ \"Lớp (từ nền lên)\": mỗi dòng một lớp — mã nham thạch (bảng mã), chiều dày, tên vỉa, mô tả. Chiều dày đo THEO PHƯƠNG ĐỨNG tại giữa gương, hoặc chọn \"Chiều dày thật\" (vuông góc mặt lớp). Lớp trên cùng để 0 = tới hết gương."),
                    G.Step("Thẻ \"Đứt gãy\": tên, chỗ vết đứt gãy cắt nền (m tính từ giữa gương, + về bên phải), góc nghiêng trên gương, hạ về phải hay trái, biên độ (m, phương đứng), cánh hạ, ghi chú. Các lớp ở cánh hạ dịch xuống đúng biên độ."),
                    G.Step("Bấm \"Vẽ…\", chọn góc trên trái tờ (Enter = chỗ cũ). Tờ vẽ theo mm giấy (1 m = 1000 / tỷ lệ mm, mặc định 1:50): biên gương, lớp tô theo bảng mã cắt theo biên, ranh giới nghiêng, đứt gãy + mũi tên cánh hạ, thế nằm + ký hiệu, bảng mô tả lớp kiêm chú giải. Sửa rồi vẽ lại sẽ thay đúng tờ cũ."),
                    G.Tip("Góc dốc biểu kiến trên gương: tan β = tan α · |sin(A_dốc − A_lò)| — lò dọc vỉa (song song đường phương) thấy góc dốc thật, lò xuyên vỉa vuông góc đường phương thấy lớp nằm ngang."),
                }),
            new DraneVik.Plugin.UI.GuideTopic(D, "Cột địa tầng lò xuyên vỉa",
                "Chiều dày thật từng lớp từ ranh giới theo lý trình dọc lò, thế nằm và độ dốc lò; vẽ cột địa tầng tỷ lệ 1:200 / 1:500.",
                new[]
                {
                    G.Step("Tab ZALDELIA Địa chất → mục \"Địa chất đường lò\" → bấm \"Cột địa tầng\". Bấm \"Dữ liệu mẫu\" để xem cách điền.", "ZALDELIA_DC_COTDIATANG", "Cột địa tầng"),
                    G.Step("Đã có thành lò địa chất (ZALDELIA_DC_THANHLO) của lò này: chọn lò ở ô \"Lấy từ thành lò địa chất\" (tick thành phải nếu cần) → \"Lấy ranh giới\": ZALDELIA lấy ranh giới lớp ở giữa chiều cao lò, mã đá, mô tả theo đoạn, thế nằm (152°∠35°), phương vị lò, độ dốc lò từ cao độ điểm đo. Chưa có thì gõ bảng lớp: TỪ – ĐẾN (m lý trình), mã, vỉa / tuổi, mô tả."),
                    G.Step("Thế nằm: phương vị lò (theo chiều lý trình tăng) + phương vị hướng dốc, hoặc góc θ giữa trục lò và đường phương + tick lò đi về phía hướng dốc. Góc dốc vỉa α; độ dốc lò γ (+ dốc lên theo chiều lý trình tăng). Lớp có thế nằm khác thì ghi góc dốc / hướng dốc riêng ở dòng đó."),
                    G.Step("Bấm \"Tính thử\" xem chiều dày thật từng lớp và góc gặp φ (φ nhỏ — lò gần song song mặt lớp — số rất nhạy với thế nằm, kiểm lại)."),
                    G.Step("Chọn tỷ lệ (200 hoặc 500), bấm \"Vẽ…\", chọn góc trên trái tờ (Enter = chỗ cũ): cột Vỉa / tuổi · Cột địa tầng tô theo bảng mã (cao = chiều dày thật) · Dày thật · Lý trình · Mô tả; dưới là bảng tính chiều dày (L, α, A_dốc, φ, m, m đứng) và công thức căn cứ. Vẽ lại thay đúng tờ cũ."),
                    G.Tip("Chiều dày thật m = L · |sin α · cos γ · cos(A_lò − A_dốc) + cos α · sin γ|. Lò nằm ngang vuông góc đường phương: m = L · sin α; lò theo hướng dốc, dốc γ: m = L · sin(α ± γ)."),
                    G.P("Thứ tự cột tự xác định: lò đi từ trụ sang vách thì lớp đầu theo lý trình nằm dưới cùng; ngược lại thì nằm trên cùng. Lớp quá mỏng ở tỷ lệ tờ vẫn vẽ cao 5 mm (số ghi là chiều dày thật)."),
                }),
        };

        /// <summary>
        /// The clause keys "dc.guong" and "dc.cotdiatang" are referenced by string from RefTopics
        /// below and must stay identical. Worked check of the vertical-thickness formula: m = 2 m
        /// and α = 60° give h = 2 / 0.5 = 4 m.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<DraneVik.Plugin.Core.Reference.RefClause> Clauses() => new[]
        {
            DraneVik.Plugin.Core.Reference.R.Practice("dc.guong", "Hình học thế nằm — vết lớp trên gương lò (kế hoạch 32)",
                "Góc dốc biểu kiến của vỉa trên gương lò",
                "Gương là mặt phẳng đứng vuông góc trục lò; phương nằm ngang của gương = A_lò + 90°. Mặt lớp góc dốc thật α, hướng dốc A_dốc cắt gương theo đường có góc dốc biểu kiến β. Lớp hạ về bên phải (đứng trong lò nhìn vào gương) khi sin(A_dốc − A_lò) > 0.",
                new[]
                {
                    DraneVik.Plugin.Core.Reference.R.F("tan β = tan α · |sin(A_dốc − A_lò)| = tan α · |cos(A_lò − A_đường phương)|", "",
                        ("α", "góc dốc thật của vỉa (°)"), ("A_dốc", "phương vị hướng dốc (°)"), ("A_lò", "phương vị trục lò theo hướng đào (°)"), ("β", "góc dốc biểu kiến trên gương (°)")),
                    DraneVik.Plugin.Core.Reference.R.F("h = m / cos α;  d = m / √(1 − sin²α · cos²(A_dốc − A_lò))", "",
                        ("m", "chiều dày thật (vuông góc mặt lớp)"), ("h", "chiều dày theo phương đứng"), ("d", "khoảng cách giữa hai vết ranh giới trên gương, đo vuông góc với vết")),
                },
                sub: "Lò dọc vỉa: β = α. Lò xuyên vỉa vuông góc đường phương: β = 0 (lớp nằm ngang trên gương). Chiều dày theo phương đứng không phụ thuộc hướng lò."),

            DraneVik.Plugin.Core.Reference.R.Practice("dc.cotdiatang", "Hình học thế nằm — chiều dày thật lớp cắt bởi đường lò (kế hoạch 32)",
                "Chiều dày thật trên cột địa tầng lò xuyên vỉa",
                "Trục lò là vectơ đơn vị u (phương vị A_lò, độ dốc γ); mặt lớp có pháp tuyến hướng lên n (góc dốc α, hướng dốc A_dốc). Đoạn lò dài L giữa hai ranh giới cắt lớp có chiều dày thật m = L · |u · n|.",
                new[]
                {
                    DraneVik.Plugin.Core.Reference.R.F("m = L · |sin α · cos γ · cos(A_lò − A_dốc) + cos α · sin γ| = L · sin φ", "",
                        ("L", "chiều dài đoạn lò dọc trục giữa hai ranh giới (m)"), ("α", "góc dốc vỉa (°)"), ("A_dốc", "phương vị hướng dốc (°)"),
                        ("A_lò", "phương vị lò theo chiều lý trình tăng (°)"), ("γ", "độ dốc lò, + dốc lên (°)"), ("φ", "góc gặp giữa trục lò và mặt lớp (°)")),
                    DraneVik.Plugin.Core.Reference.R.F("cos(A_lò − A_dốc) = ± sin θ", "",
                        ("θ", "góc giữa trục lò và đường phương (°)"), ("±", "+ khi lò đi về phía hướng dốc")),
                },
                table: new string[][]
                {
                    new[] { "Trường hợp", "Chiều dày thật" },
                    new[] { "Lò nằm ngang, vuông góc đường phương", "m = L · sin α" },
                    new[] { "Lò theo hướng dốc, dốc γ", "m = L · sin(α ± γ)" },
                    new[] { "Lò nằm ngang, xiên θ với đường phương", "m = L · sin α · sin θ" },
                    new[] { "Lò song song đường phương", "m = L · cos α · |sin γ|" },
                },
                sub: "Chiều dày theo phương đứng = m / cos α. Góc gặp φ nhỏ (lò gần song song mặt lớp) thì kết quả rất nhạy với sai số thế nằm."),
        };

        /// <summary>
        /// Groups both clauses and both commands under one topic; its Clauses and Commands arrays
        /// are plain strings matched against the keys and command names defined in this file.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<DraneVik.Plugin.Core.Reference.RefTopic> RefTopics() =>
            new[]
            {
                new DraneVik.Plugin.Core.Reference.RefTopic
                {
                    // Key of the reference topic; it must differ from the clause keys it lists.
                    Key = "dc.duonglo",
                    Domain = D,
                    Title = "Địa chất đường lò: gương lò, cột địa tầng",
                    Summary = "Góc dốc biểu kiến trên gương lò; chiều dày thật các lớp trên cột địa tầng lò xuyên vỉa.",
                    Steps = new[]
                    {
                        "Gương: vết lớp trên gương nghiêng theo góc dốc biểu kiến β; lớp 1 từ nền tại giữa gương, chiều dày đứng (hoặc thật → đổi qua cos α); đứt gãy dịch lớp ở cánh hạ theo biên độ đứng.",
                        "Cột địa tầng: chiều dài đoạn lò giữa hai ranh giới nhân |u · n| ra chiều dày thật; thứ tự cột theo dấu u · n (lò đi vào vách hay trụ).",
                    },
                    Clauses = new[] { "dc.guong", "dc.cotdiatang" },
                    Commands = new[] { "ZALDELIA_DC_GUONG", "ZALDELIA_DC_COTDIATANG" },
                },
            };
    }
}
