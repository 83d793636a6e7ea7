/*
 * Registers the open-pit commands for cross-section volumes by elevation band, totals over several
 * line sets, coal seam surfaces, volume periods and table refreshes. Each command runs inside
 * CommandGuard.Run, so a UserException thrown anywhere in its body ends the command. Before any
 * volume is computed, a line set is re-synced from the drawing with SyncLines and SyncDesigns, and
 * its surfaces are built through SectionPlanCommands.Tins. Drawing writes happen under
 * doc.LockDocument(). Earlier output is found by tag strings such as "KL_BANG|" plus the title,
 * "LT_VIA|" plus the seam name and "KL_VUNG|" plus the period name; it is cleared by that tag
 * before it is redrawn, so rerunning a command replaces objects instead of stacking duplicates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Layers.Logic;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.OpenPit.UI;

namespace DraneVik.Plugin.Features.OpenPit
{
    /// <summary>
    /// Các lệnh mặt cắt đứng nhiều tầng (mỏ lộ thiên): tổng hợp khối lượng nhiều hệ tuyến, bảng tổng hợp
    /// các kỳ, cập nhật lại bảng, và dựng bề mặt vách / trụ vỉa.
    /// </summary>
    public class VolumeExtraCommands
    {
        /// <summary>
        /// Title of the multi-set summary table; InsertTable receives it as the table title.
        /// </summary>
        public const string SumTitle = "TỔNG HỢP KHỐI LƯỢNG THEO MẶT CẮT NHIỀU HỆ TUYẾN";
        /// <summary>
        /// Title of the period summary table; the InsertTable action clears the tag "KL_BANG|" +
        /// this title first, so only one such table exists at a time.
        /// </summary>
        public const string PeriodTitle = "TỔNG HỢP KHỐI LƯỢNG CÁC KỲ";
        /// <summary>
        /// Layer that receives every period area polygon, hatch and label drawn by DrawAreas.
        /// </summary>
        public const string AreaLayer = "KL-VUNG_KY";

        /// <summary>
        /// Invariant culture makes every number shown or written use a dot as the decimal
        /// separator, whatever the Windows locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// ZALDELIA_LT_KLMUCMC — khối lượng đào / than / đắp phân theo mức cho hệ tuyến mặt cắt (mỏ lộ thiên);
        /// có thể vẽ lại mặt cắt, chèn bảng vào bản vẽ và xuất Excel.
        /// </summary>
        [CommandMethod("ZALDELIA_LT_KLMUCMC")]
        public void StrataVolumes()
        {
            // The command body is a lambda, so errors are raised as UserException and handled by
            // CommandGuard rather than by this method.
            CommandGuard.Run("ZALDELIA_LT_KLMUCMC", (doc, ed) =>
            {
                var doc_ = doc;
                var ed_ = ed;
                // Lists the line sets stored in the drawing; with none, nothing can be computed,
                // so the command stops with a message.
                var sets = SectionService.List(doc_.Database);
                if (sets.Count == 0)
                    throw new UserException("Chưa có hệ tuyến mặt cắt. Tạo hệ tuyến (ZALDELIA_LT_TUYEN) và vẽ mặt cắt (ZALDELIA_LT_MATCAT) trước.");
                var defs = SurfaceStore.List(doc_.Database);
                // The dialog preselects the first set that has at least one line with a Frame.
                // When no line has a Frame, it preselects the first set. A null return means the
                // user cancelled.
                var choice = StrataDialog.Show(
                    sets, defs.Select(d => d.Name).ToList(), SectionCommands.LayerNames(doc_.Database),
                    sets.FirstOrDefault(s => s.Lines.Any(l => l.Frame != null))?.Name ?? sets[0].Name);
                if (choice == null)
                    return;
                var set_ = choice.Set;
                // Syncing must come before Tins and Compute, because both read the line geometry
                // and the slice assignment on set_.
                SectionService.SyncLines(doc_.Database, set_);       // quét lại theo điểm bấm (tag / handle / khung)
                SectionService.SyncDesigns(doc_.Database, set_, ed_); // gán lát theo vùng hiện tại — bám theo vỉa thi công
                // Saves the synced set back to the drawing. Saving writes to the database, so it
                // needs the document lock.
                using (doc_.LockDocument()) SectionService.Save(doc_.Database, set_, null);
                var tins = SectionPlanCommands.Tins(doc_, set_, defs);
                // With a seam, both the roof and the floor surface must have been built, because
                // StrataService.Compute needs them to separate coal from rock.
                if (set_.HasSeam)
                    if (!tins.ContainsKey(set_.SeamRoof) || !tins.ContainsKey(set_.SeamFloor))
                        throw new UserException("Không dựng được bề mặt vách / trụ vỉa đã chọn.");
                // The banded report holds the cut, coal and fill totals used in the message, the
                // Excel file and the tables.
                var rep = StrataService.Compute(set_, tins);
                if (choice.Redraw)
                {
                    // Only lines that have a Frame are redrawn, and the count of redrawn sections
                    // comes from the result list.
                    var res = SectionService.Redraw(doc_, set_, tins, set_.Lines.Where(l => l.Frame != null));
                    ed_.WriteMessage($"\n[ZALDELIA] Đã vẽ lại {res.Count} mặt cắt{(set_.HasSeam ? " (vách / trụ vỉa, tô than)" : "")}.");
                }
                // Kiểm chứng: tổng đào theo mặt cắt không chia mức.
                var sum = SectionService.Volumes(set_, SectionService.Compute(set_, tins), tins, null).Sum(v => v.Cut);
                // Describes the band scheme for the message. A custom list is shown by its count
                // of bands; otherwise the base level and the step are shown, for example base 100
                // and step 10 print as "gốc …, bước 10 m".
                var useStrata = set_.StrataCustom
                    ? $"danh sách {set_.StrataLevels.Count} dải"
                    : "gốc " + SectionService.FormatLevel(set_.StrataBase) + ", bước " + set_.StrataStep.ToString("0.##", Inv) + " m";
                // Rock is derived as Cut minus Coal. For example, cut 12,000 and coal 3,000 give
                // rock 9,000 m³. The coal and rock part appears only when the report has a seam.
                var cap = $"\"{set_.Name}\" theo mức ({useStrata}): đào {VolumeService.N(rep.Cut)} m³"
                    + (rep.HasSeam ? $", trong đó than {VolumeService.N(rep.Coal)} m³, đất đá {VolumeService.N(rep.Cut - rep.Coal)} m³" : "")
                    + $", đắp {VolumeService.N(rep.Fill)} m³ — tổng theo mặt cắt không chia mức {VolumeService.N(sum)} m³.";
                ed_.WriteMessage("\n[ZALDELIA] " + cap + "\n");
                Log.Info("ZALDELIA_LT_KLMUCMC " + cap);
                // The Excel export runs before the table prompt, so cancelling the point pick does
                // not cancel the export.
                if (choice.Excel)
                    ExportStrata(doc_, ed_, set_, rep);
                if (!choice.Table)
                    return;
                var pr = ed_.GetPoint("\nChọn điểm đặt bảng (góc trên trái): ");
                if (pr.Status != PromptStatus.OK)
                    return;
                // Editor points are in UCS; transforming by CurrentUserCoordinateSystem gives the
                // WCS point the table is placed at.
                InsertStrataTables(doc_, set_, rep, pr.Value.TransformBy(ed_.CurrentUserCoordinateSystem));
            });
        }

        /// <summary>Xuất Excel khối lượng theo mức của một hệ tuyến (ghi số, không công thức).</summary>
        private static void ExportStrata(Document doc, Editor ed, SectionSet set, StrataReport rep)
        {
            // WPF SaveFileDialog returns bool?, so only an explicit true counts as confirmation.
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Xuất Excel khối lượng theo mức (mặt cắt)",
                Filter = "Excel (*.xlsx)|*.xlsx",
                FileName = StrataFileName(set.Name),
            };
            // InitialDirectory is set only for a saved drawing, because doc.Name of an unsaved
            // drawing does not hold its real folder.
            if (doc.IsNamedDrawing) dlg.InitialDirectory = System.IO.Path.GetDirectoryName(doc.Name);
            if (dlg.ShowDialog() != true) return;
            try
            {
                // The drawing file name is passed to WriteStrata. A UserException from the write
                // is shown on the command line; any other exception goes on to CommandGuard.
                ExcelExport.WriteStrata(dlg.FileName, set, rep, System.IO.Path.GetFileName(doc.Name));
                ed.WriteMessage("\n[ZALDELIA] Đã xuất Excel (số liệu dạng số): " + dlg.FileName + "\n");
            }
            catch (UserException ex) { ed.WriteMessage("\n[ZALDELIA] " + ex.Message + "\n"); }
        }

        internal static string StrataFileName(string setName)
        {
            // Replaces every character that is invalid in a file name with '_'. For example, set
            // "T1/2" gives "KL theo mức MC - T1_2.xlsx".
            var safe = new string(setName.Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            return "KL theo mức MC - " + safe + ".xlsx";
        }

        /// <summary>
        /// Khối lượng theo mức của MỘT hệ tuyến cho Excel hàng loạt — theo bản vẽ hiện hành,
        /// null kèm lý do nếu không tính được.
        /// </summary>
        internal static (SectionSet Set, StrataReport Report)? StrataForExcel(Document doc, string setName, out string why)
        {
            // Contract: the tuple is returned on success. Null with why == null means there was no
            // set name to look up. Null with why set means the set is gone or a UserException
            // stopped the computation.
            why = null;
            if (setName.Length == 0) return null;
            // Sets are matched by exact, case-sensitive name against the current drawing, so a
            // renamed set is reported as missing.
            var set_ = SectionService.List(doc.Database).FirstOrDefault(s => s.Name == setName);
            if (set_ == null) { why = "không còn hệ tuyến \"" + setName + "\""; return null; }
            try
            {
                // Same sync as the interactive command, but with doc.Editor, and the set is not
                // saved back to the drawing.
                SectionService.SyncLines(doc.Database, set_);
                SectionService.SyncDesigns(doc.Database, set_, doc.Editor);
                var tins = SectionPlanCommands.Tins(doc, set_, SurfaceStore.List(doc.Database));
                return (set_, StrataService.Compute(set_, tins));
            }
            catch (UserException ex) { why = ex.Message; return null; }
        }

        /// <summary>
        /// Chèn vào bản vẽ bảng khối lượng theo mức và, khi có vách / trụ vỉa, bảng theo mặt cắt đặt ngay
        /// bên dưới. Bộ bảng cũ cùng tiêu đề bị xóa trước.
        /// </summary>
        internal static void InsertStrataTables(Document doc, SectionSet set, StrataReport rep, Point3d at)
        {
            // Both titles are read before clearing, so the old banded table and the old
            // per-section table are removed together, even when the new report has no seam.
            var title1 = StrataService.Title(set);
            var title2 = StrataService.SectionTitle(set);
            using (doc.LockDocument())
            {
                // Xóa cả bộ bảng cũ trùng tiêu đề.
                DrawHelper.Clear(doc.Database, t => t == "KL_BANG|" + title1 || t == "KL_BANG|" + title2);
            }
            // LevelTable turns the level fields into the header, the rows and the column sizes.
            // FillSwell from the set's Sheet is passed into the level fields.
            var (hdr, rows, sizes) = VolumeService.LevelTable(StrataService.LevelFields(rep, set.Sheet.FillSwell), set.TextHeight);
            // InsertTable returns the height of the table it inserted, and that height places the
            // second table.
            var h = VolumeService.InsertTable(doc, at, title1, hdr, rows, set.TextHeight, "KL-BANG",
                StrataService.LevelNote(set), null, sizes);
            // The per-section table is inserted only with a seam, four text heights below the
            // first table. For example, h = 60 and TextHeight = 2.5 put its top 70 units below at.
            if (rep.HasSeam)
                VolumeService.InsertTable(doc, new Point3d(at.X, at.Y - h - set.TextHeight * 4, 0), title2,
                    StrataService.SectionHeader, StrataService.SectionRows(rep), set.TextHeight, "KL-BANG");
        }

        /// <summary>
        /// ZALDELIA_LT_DUNGVIA — dựng bề mặt vách vỉa và bề mặt trụ vỉa từ một đường lộ vỉa do kỹ sư chọn trên
        /// bình đồ, theo hướng dốc + góc dốc + chiều dày vỉa, rồi đăng ký 2 bề mặt vào danh sách bề mặt.
        /// </summary>
        [CommandMethod("ZALDELIA_LT_DUNGVIA")]
        public void BuildSeam()
        {
            CommandGuard.Run("ZALDELIA_LT_DUNGVIA", (doc, ed) =>
            {
                // The outcrop may be a 3D or a 2D polyline, or a line. With 2D input, elevations
                // are taken later from a surface.
                var po = new PromptEntityOptions("\nChọn đường lộ VÁCH vỉa trên bình đồ (polyline 3D, hoặc 2D thì lấy cao độ theo bề mặt địa hình): ");
                po.SetRejectMessage("\nChỉ chọn polyline / line.");
                // The true argument also accepts classes derived from the listed ones.
                foreach (var t in new[] { typeof(Autodesk.AutoCAD.DatabaseServices.Polyline), typeof(Autodesk.AutoCAD.DatabaseServices.Polyline2d), typeof(Autodesk.AutoCAD.DatabaseServices.Polyline3d), typeof(Autodesk.AutoCAD.DatabaseServices.Line) })
                    po.AddAllowedClass(t, true);
                var r = ed.GetEntity(po);
                if (r.Status != PromptStatus.OK)
                    return;
                List<P3> outcrop;
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    // Vertices is read inside a short transaction; only the point list (Item1) is
                    // kept after commit.
                    outcrop = SurfaceToolCommands.Vertices(tr, (Entity)tr.GetObject(r.ObjectId, OpenMode.ForRead)).Item1;
                    tr.Commit();
                }
                // At least two vertices are needed to define an outcrop trace for SeamModel.
                if (outcrop.Count < 2)
                    throw new UserException("Đường lộ vỉa cần ít nhất 2 đỉnh.");
                // If every vertex has Z within 1e-9 of zero, the line is treated as flat 2D and is
                // draped onto the chosen terrain.
                if (outcrop.All(p => Math.Abs(p.Z) < 1e-9))
                {   // polyline 2D — lấy cao độ từ bề mặt địa hình (mặc định hoặc chọn bề mặt)
                    var how = SurfaceToolCommands.ChooseSurface(doc, ed, "\nLấy cao độ lộ vỉa theo bề mặt địa hình");
                    if (how == null)
                        return;
                    // The lookup returns null where the TIN has no elevation. Drape reports those
                    // points in Outside, and if every point is outside, the command stops.
                    var dr = Drape.Run(outcrop, 10, (x, y) => how.Tin.TryGetZ(x, y, out var z) ? z : (double?)null);
                    if (dr.Outside == dr.Points.Count)
                        throw new UserException("Đường lộ vỉa nằm ngoài bề mặt địa hình.");
                    outcrop = dr.Points;
                }
                var pr = ed.GetString(new PromptStringOptions("\nTên vỉa <V1>: ") { AllowSpaces = true, DefaultValue = "V1", UseDefaultValue = true });
                if (pr.Status != PromptStatus.OK)
                    return;
                // Blank or whitespace-only input falls back to "V1", because the name builds both
                // the layer token and the surface names.
                var name = pr.StringResult.Trim().Length > 0 ? pr.StringResult.Trim() : "V1";
                var prAz = new PromptPointOptions("\nHướng dốc vỉa: bấm điểm trên đường lộ vỉa rồi điểm về phía vỉa cắm xuống [Goc]: ");
                // AppendKeywordsToMessage is off because the prompt text already shows [Goc].
                prAz.AppendKeywordsToMessage = false;
                prAz.Keywords.Add("Goc");
                var pp = ed.GetPoint(prAz);
                double az;
                if (pp.Status == PromptStatus.Keyword)
                {
                    var ang = ed.GetDouble(new PromptDoubleOptions("\nPhương vị hướng dốc (độ, từ Bắc thuận chiều kim đồng hồ)") { AllowNegative = false });
                    if (ang.Status != PromptStatus.OK)
                        return;
                    // Negative input is disallowed, and the modulo folds larger angles into 0–360.
                    // For example, 450 becomes 90.
                    az = ang.Value % 360;
                }
                else if (pp.Status == PromptStatus.OK)
                {
                    var pp2 = ed.GetPoint(new PromptPointOptions("\nĐiểm về phía hướng dốc: ") { UseBasePoint = true, BasePoint = pp.Value });
                    if (pp2.Status != PromptStatus.OK)
                        return;
                    // Both picked points are moved from UCS to WCS first, so the azimuth holds in
                    // world coordinates even under a rotated UCS.
                    var ucs = ed.CurrentUserCoordinateSystem;
                    var p1 = pp.Value.TransformBy(ucs);
                    var p2 = pp2.Value.TransformBy(ucs);
                    // The azimuth is taken from the vector p1 → p2, that is, from the outcrop
                    // point toward the side where the seam dips.
                    az = SectionPlan.Azimuth(p2.X - p1.X, p2.Y - p1.Y);
                }
                else
                    return;
                // Dip is kept between 0.1 and 89.9 degrees, so tan(dip) in BuildSeamSurfaces is
                // never zero or infinite.
                var dip = Num(ed, "\nGóc dốc vỉa (độ)", 30, 0.1, 89.9);
                if (dip == null) return;
                var thick = Num(ed, "\nChiều dày thật của vỉa (m)", 5, 0.01, 500);
                if (thick == null) return;
                var depth = Num(ed, "\nDựng sâu tới (m dưới lộ vỉa)", 200, 1, 5000);
                if (depth == null) return;
                // The out roof and floor names are discarded here; they are used by other callers
                // of BuildSeamSurfaces.
                var msg = BuildSeamSurfaces(doc, name, outcrop, az, dip.Value, thick.Value, depth.Value,
                    out _, out _);
                ed.WriteMessage("\n[ZALDELIA] " + msg + "\n");
            });
        }

        /// <summary>Hỏi một số thực trong khoảng, Enter = mặc định (hỏi lại nếu sai).</summary>
        private static double? Num(Editor ed, string msg, double def, double min, double max)
        {
            // Loops until the value is in range or the prompt is cancelled. Enter takes the
            // default, and the default must itself lie in [min, max].
            while (true)
            {
                var r = ed.GetDouble(new PromptDoubleOptions(msg) { DefaultValue = def, UseDefaultValue = true });
                if (r.Status != PromptStatus.OK)
                    return null;
                // Both bounds are inclusive.
                if (r.Value >= min && r.Value <= max)
                    return r.Value;
                ed.WriteMessage($"\n  Nhập trong khoảng {min.ToString("0.##", Inv)} – {max.ToString("0.##", Inv)}.");
            }
        }

        /// <summary>
        /// Dựng bề mặt vách vỉa + trụ vỉa từ một đường lộ vỉa 3D: vẽ các polyline 3D vào layer
        /// DC-VACH_VIA-{Token} / DC-TRU_VIA-{Token} (xóa rồi vẽ lại theo tag LT_VIA|{tên}), rồi đăng ký
        /// 2 bề mặt vào bản vẽ và dựng ngay.
        /// </summary>
        internal static string BuildSeamSurfaces(Document doc, string name, List<P3> outcrop, double az, double dip,
            double thick, double depth, out string roofName, out string floorName)
        {
            // The step passed to SeamModel is depth/20, with a floor of 2. For example, depth 200
            // gives 10, and depth 30 gives 2.
            var seam = SeamModel.Build(outcrop, az, dip, thick, depth, Math.Max(depth / 20, 2));
            // The token is what makes the name fit in a layer name; the raw name is still used in
            // the tag and in the surface names.
            var token = LayerStandard.ToToken(name);
            var roofLayer = "DC-VACH_VIA-" + token;   // bề mặt vách vỉa
            var floorLayer = "DC-TRU_VIA-" + token;   // bề mặt trụ vỉa
            // 1) Layer cho từng bề mặt + xóa rồi vẽ lại theo tag LT_VIA của vỉa này.
            const string VTag = "LT_VIA";
            using (doc.LockDocument())
            {
                // Clears the polylines of the earlier build of this seam name before the new ones
                // are drawn under the same tag.
                DrawHelper.Clear(doc.Database, VTag + "|" + name);
                using (var dh = new DrawHelper(doc.Database, VTag + "|" + name))
                {
                    dh.Layer(roofLayer, 1, LineWeight.LineWeight025);
                    dh.Layer(floorLayer, 1, LineWeight.LineWeight025);
                    // Each roof line goes to the roof layer and each floor line to the floor
                    // layer, as open SimplePoly 3D polylines.
                    foreach (var (lines_, layer) in new[] { (seam.Roof, roofLayer), (seam.Floor, floorLayer) })
                        foreach (var line in lines_)
                            dh.Add(new Polyline3d(Poly3dType.SimplePoly,
                                new Point3dCollection(line.Select(q => new Point3d(q.X, q.Y, q.Z)).ToArray()), false), layer);
                    dh.Commit();
                }
            }
            // 2) Cạnh tam giác tối đa suy từ bước dọc hướng dốc và đoạn dài nhất của đường lộ vỉa.
            var stepH = Math.Max(depth / 20, 2) / Math.Tan(dip * Math.PI / 180);
            // Horizontal lengths of consecutive outcrop segments. DefaultIfEmpty guards Max,
            // though the caller requires at least two vertices.
            var widths = outcrop.Zip(outcrop.Skip(1), (p, q) => Math.Sqrt((p.X - q.X) * (p.X - q.X) + (p.Y - q.Y) * (p.Y - q.Y)));
            // maxEdge is twice the larger of stepH and the longest segment, and at least 50. For
            // example, stepH 17.3 and a longest segment of 40 give 80, while stepH 10 and a
            // segment of 15 give 50.
            var maxEdge = Math.Max(50, 2 * Math.Max(stepH, widths.DefaultIfEmpty(0).Max()));  // ≥ bước nhảy: lưới đủ dày lên tới lộ vỉa

            // 3) Đăng ký 2 bề mặt vào bản vẽ và dựng ngay để dòng lệnh báo kết quả.
            roofName = "Vách vỉa " + name;
            floorName = "Trụ vỉa " + name;
            var built_ = new List<string>();
            foreach (var (vName, vLayer) in new[] { (roofName, roofLayer), (floorName, floorLayer) })
            {
                // An existing definition with the same name is reused, so its other settings are
                // kept. Otherwise a new one is made with contour interval 10 and a major contour
                // every 5.
                var def = SurfaceStore.List(doc.Database).FirstOrDefault(d => d.Name == vName) ?? new SurfaceDefinition
                {
                    Name = vName, ContourInterval = 10, MajorEvery = 5,
                };
                // The layer and edge settings are always overwritten, so the surface is rebuilt
                // only from this seam's polylines and never from point layers.
                def.BreaklineLayers = new List<string> { vLayer };
                def.PointLayers = new List<string>();   // chỉ dựng từ layer polyline đã vẽ
                def.MaxEdge = maxEdge;
                using (doc.LockDocument()) SurfaceStore.Save(doc.Database, def, null);
                // Building right away gives the triangle count for the message and checks that the
                // surface builds at all.
                var built = SurfaceService.Build(doc, def);   // dựng ngay
                built_.Add($"\"{vName}\" {VolumeService.N(built.Tin.TriangleCount)} tam giác");
            }
            // Refreshes the open-pit controller for this document.
            OpenPitController.Instance.Refresh(doc);

            return $"Đã dựng vỉa {name}: hướng dốc {az.ToString("0.#", Inv)}°, góc dốc {dip.ToString("0.#", Inv)}°, "
                + $"dày {thick.ToString("0.##", Inv)} m, sâu {depth.ToString("0", Inv)} m — "
                + string.Join(", ", built_) + $" (layer {roofLayer}, {floorLayer}). Chọn 2 bề mặt này làm vách / trụ vỉa trong \"Khối lượng theo mức (mặt cắt)\" hoặc hộp thoại Khối lượng.";
        }

        /// <summary>ZALDELIA_LT_CONGTRUC — cộng khối lượng các hệ tuyến mặt cắt thành một bảng TỔNG HỢP.</summary>
        [CommandMethod("ZALDELIA_LT_CONGTRUC")]
        public void SumSets()
        {
            CommandGuard.Run("ZALDELIA_LT_CONGTRUC", (doc, ed) =>
            {
                var sets = SectionService.List(doc.Database);
                if (sets.Count == 0)
                    throw new UserException("Chưa có hệ tuyến mặt cắt.");
                // Chọn các mặt cắt / hệ tuyến cần cộng — chọn trống = toàn bộ hệ.
                var po = new PromptSelectionOptions { MessageForAdding = "\nChọn mặt cắt / tuyến của các hệ cần cộng (Enter = tất cả hệ tuyến): " };
                var sel = ed.GetSelection(po);
                var chosen = new List<SectionSet>();
                // An empty Enter comes back as Error status here, and the code treats it as all
                // sets. Cancel or any other status ends the command.
                if (sel.Status == PromptStatus.Error)
                    chosen.AddRange(sets);
                else if (sel.Status == PromptStatus.OK)
                {
                    using (var tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        foreach (var id in sel.Value.GetObjectIds())
                            if (tr.GetObject(id, OpenMode.ForRead) is Entity ent)
                            {
                                (double, double)? mid = null;
                                // Tâm hộp bao của đối tượng (nếu có) để dò hệ tuyến.
                                try { var ext = ent.GeometricExtents; mid = ((ext.MinPoint.X + ext.MaxPoint.X) / 2, (ext.MinPoint.Y + ext.MaxPoint.Y) / 2); }
                                catch (Autodesk.AutoCAD.Runtime.Exception) { /* không có extents */ }
                                var loc = SectionService.Locate(sets, DrawHelper.TagOf(ent), ent.Handle.ToString(), mid);
                                // Each set is added once, however many of its objects were picked.
                                if (loc != null && !chosen.Contains(loc.Value.Item1)) chosen.Add(loc.Value.Item1);
                            }
                        tr.Commit();
                    }
                }
                else return;
                if (chosen.Count == 0)
                    throw new UserException("Không nhận ra hệ tuyến nào trong các đối tượng đã chọn.");
                var defs = SurfaceStore.List(doc.Database);
                var (rows, notes) = SumRows(doc, chosen, defs);
                foreach (var n in notes) ed.WriteMessage("\n  " + n);
                // SumRows always appends the total row, so a count of 1 or less means no set
                // produced a volume.
                if (rows.Count <= 1) throw new UserException("Không hệ tuyến nào tính được khối lượng (chưa chọn bề mặt trước / sau trong hộp thoại Mặt cắt).");
                // The total row is last; columns 3, 4 and 5 hold its formatted cut, coal and fill
                // strings.
                ed.WriteMessage($"\n[ZALDELIA] Cộng {rows.Count - 1} hệ tuyến: đào {rows[rows.Count - 1][3]} m³, than {rows[rows.Count - 1][4]} m³, đắp {rows[rows.Count - 1][5]} m³.");
                var pr = ed.GetPoint("\nChọn điểm đặt bảng tổng hợp (góc trên trái) <Esc = không chèn>: ");
                if (pr.Status != PromptStatus.OK) return;
                // The table text height is taken from the first chosen set.
                VolumeService.InsertTable(doc, pr.Value.TransformBy(ed.CurrentUserCoordinateSystem), SumTitle, SumHeader, rows, chosen[0].TextHeight, "KL-BANG");
                ed.WriteMessage("\n[ZALDELIA] Đã chèn bảng tổng hợp nhiều hệ tuyến (layer KL-BANG).\n");
            });
        }

        /// <summary>Tiêu đề cột bảng tổng hợp nhiều hệ tuyến.</summary>
        public static readonly string[] SumHeader =
            { "Hệ tuyến", "Trước → sau", "Số mặt cắt", "Khối lượng đào (m³)", "Khối lượng than (m³)", "Khối lượng đắp (m³)" };

        /// <summary>Tính hàng bảng tổng hợp cho danh sách hệ tuyến (kèm dòng Tổng) và các ghi chú bỏ qua.</summary>
        internal static (List<string[]> Rows, List<string> Notes) SumRows(Document doc, List<SectionSet> sets, List<SurfaceDefinition> defs)
        {
            var rows = new List<string[]>();
            var notes = new List<string>();
            double sCut = 0, sCoal = 0, sFill = 0;
            // Sets are processed in name order, so the table order does not depend on selection
            // order. Each skipped set adds a note instead of a row.
            foreach (var s_ in sets.OrderBy(s => s.Name))
            {
                // Before names the earlier surface; without it there is nothing to difference, so
                // the set is skipped.
                if (s_.Before.Length == 0) { notes.Add($"\"{s_.Name}\": chưa chọn bề mặt trước / sau — bỏ qua."); continue; }
                SectionService.SyncLines(doc.Database, s_);                 // quét lại theo điểm bấm (tag / handle / khung)
                SectionService.SyncDesigns(doc.Database, s_, null);         // gán lát theo vùng hiện tại — bám theo vỉa thi công
                var tins = SectionPlanCommands.Tins(doc, s_, defs);
                var rep = SectionService.Volumes(s_, SectionService.Compute(s_, tins), tins, null);
                // An empty volume list means the set had fewer than two sections with cut or fill;
                // it is skipped and not counted in the totals.
                if (rep.Count == 0) { notes.Add($"\"{s_.Name}\": chưa đủ 2 mặt cắt có đào / đắp — bỏ qua."); continue; }
                var cut = rep.Sum(v => v.Cut);
                var fill = rep.Sum(v => v.Fill);
                var coal = 0d;
                // Coal needs a banded computation, and it is done only when both seam surfaces
                // were built. Otherwise the coal is 0 and is added as 0 to the total.
                if (s_.HasSeam && tins.ContainsKey(s_.SeamRoof) && tins.ContainsKey(s_.SeamFloor))
                    coal = StrataService.Compute(s_, tins).Coal;
                rows.Add(new[]
                {
                    s_.Name, s_.Before + " → " + (s_.After.Length > 0 ? s_.After : "kế hoạch trên MC"),
                    SectionService.SectionCount(rep).ToString(Inv),
                    VolumeService.N(cut), s_.HasSeam ? VolumeService.N(coal) : "", VolumeService.N(fill),
                });
                sCut += cut; sCoal += coal; sFill += fill;
            }
            // The total row has blank text columns. Its coal total is always filled, even when no
            // set has a seam.
            rows.Add(new[] { "Tổng", "", "", VolumeService.N(sCut), VolumeService.N(sCoal), VolumeService.N(sFill) });
            return (rows, notes);
        }

        /// <summary>ZALDELIA_LT_CAPNHATBANG — chèn lại / cập nhật các bảng KL cũ theo số liệu hiện tại.</summary>
        [CommandMethod("ZALDELIA_LT_CAPNHATBANG")]
        public void RefreshTables()
        {
            CommandGuard.Run("ZALDELIA_LT_CAPNHATBANG", (doc, ed) =>
            {
                // Each group is one inserted table set, with its titles, its request, its
                // insertion point X/Y and its text height H.
                var all = VolumeTables.List(doc.Database);
                if (all.Count == 0)
                    throw new UserException("Bản vẽ chưa có bộ bảng khối lượng nào chèn bằng ZALDELIA CAD (hộp thoại Khối lượng → Chèn bảng).");
                var targets = all;
                // With a single group nothing is asked; with several, Enter (None status) keeps
                // all of them, and cancel ends the command.
                if (all.Count > 1)
                {
                    var po = new PromptEntityOptions($"\nChọn một bảng của bộ cần cập nhật <Enter = cập nhật cả {all.Count} bộ>: ") { AllowNone = true };
                    var pr = ed.GetEntity(po);
                    if (pr.Status == PromptStatus.OK)
                    {
                        string tag;
                        using (var tr = doc.Database.TransactionManager.StartTransaction())
                        {
                            tag = DrawHelper.TagOf(tr.GetObject(pr.ObjectId, OpenMode.ForRead) as Entity);
                            tr.Commit();
                            // A picked object belongs to a group if its tag equals "KL_BANG|" plus
                            // one of the group's titles, or the group's sign tag.
                            targets = all.Where(g => g.Titles.Any(t => "KL_BANG|" + t == tag) || VolumeTables.SignTag(g.Name) == tag).ToList();
                            if (targets.Count == 0)
                                throw new UserException("Đối tượng chọn không thuộc bộ bảng khối lượng nào.");
                        }
                    }
                    else if (pr.Status != PromptStatus.None) return;
                }
                var notes = new List<string>();
                foreach (var g in targets)
                {
                    VolumeReport rep;
                    // Passing false skips writing the Last* request, so refreshing old tables does
                    // not replace the user's last computation.
                    try { rep = VolumeService.Compute(doc, g.Request, false); }   // không ghi Last* khi cập nhật nền
                    catch (UserException ex) { notes.Add(g.Name + ": " + ex.Message); continue; }
                    // The tables are reinserted at the stored position and with the stored text
                    // height.
                    SectionCommands.InsertTables(doc, rep, new Point3d(g.X, g.Y, 0), g.H);
                    notes.Add(g.Name + ": đào " + VolumeService.N(rep.Grid.Cut) + " m³, đắp " + VolumeService.N(rep.Grid.Fill) + " m³");
                }
                ed.WriteMessage($"\n[ZALDELIA] Đã cập nhật {targets.Count} bộ bảng theo số liệu hiện tại:\n  " + string.Join("\n  ", notes) + "\n");
            });
        }

        /// <summary>ZALDELIA_LT_KYTINH — tính / lưu / chèn bảng khối lượng các kỳ tính toán trong quá trình thi công.</summary>
        [CommandMethod("ZALDELIA_LT_KYTINH")]
        public void Periods()
        {
            CommandGuard.Run("ZALDELIA_LT_KYTINH", (doc, ed) =>
            {
                var doc_ = doc;
                var ed_ = ed;
                var db = doc_.Database;
                // Loop: saving or deleting a period redisplays the dialog with the new list; every
                // other action ends the command.
                while (true)
                {
                    var periods = VolumePeriods.List(db);
                    var last = VolumeService.LoadLast(db);
                    // A last computation counts only when both its Before and After surfaces are
                    // named.
                    var have = last.Before.Length > 0 && last.After.Length > 0;
                    var lastPair = have ? last.Before + " → " + last.After : "";
                    // The suggested name for a new period is "Kỳ " followed by the number of saved
                    // periods plus one.
                    var (action, dlg) = PeriodDialog.Show(periods, lastPair, $"Kỳ {periods.Count + 1}");
                    if (dlg == null) return;
                    if (action == PeriodAction.SaveLast)
                    {
                        if (!have) throw new UserException("Chưa có lần tính khối lượng nào trong bản vẽ — tính bằng \"Khối lượng\" trước.");
                        // The last request is recomputed with writeLast true, so the saved period
                        // reflects the current surfaces and not a cached result.
                        var rep = VolumeService.Compute(doc_, last, true);
                        // Overwriting an existing name keeps that period's color; a new period
                        // takes the palette entry at its index modulo the palette length. For
                        // example, with a 6-color palette and 7 saved periods, index 1 is used.
                        var color = periods.FirstOrDefault(p => p.Name == dlg.NewName)?.Color ?? VolumePeriods.Palette[periods.Count % VolumePeriods.Palette.Length];
                        var per = VolumePeriods.From(dlg.NewName, rep, color);
                        per.Date = dlg.NewDate;
                        using (doc_.LockDocument()) VolumePeriods.Save(db, per, null);
                        ed_.WriteMessage($"\n[ZALDELIA] Đã lưu kỳ \"{per.Name}\" ({lastPair}): đào {VolumeService.N(per.Cut)} m³, than {VolumeService.N(per.Coal)} m³, đắp {VolumeService.N(per.Fill)} m³"
                            + (per.Sections.Count > 0 ? $", {per.Sections.Count(x => !x.Edge) + 1} mặt cắt" : "") + ".");
                        continue;
                    }
                    if (action == PeriodAction.Delete)
                    {
                        using (doc_.LockDocument())
                            foreach (var name_ in dlg.Chosen) { VolumePeriods.Delete(db, name_); DrawHelper.Clear(db, AreaTag(name_)); }
                        ed_.WriteMessage($"\n[ZALDELIA] Đã xóa {dlg.Chosen.Count} kỳ."); continue;
                    }
                    if (action == PeriodAction.DrawAreas)
                    {
                        var areaPeriods = periods.Where(p => dlg.Chosen.Contains(p.Name)).ToList();
                        // Only the selected periods are drawn; the message reports how many were
                        // actually drawn, not how many were selected.
                        var n = DrawAreas(doc_, areaPeriods);
                        ed_.WriteMessage($"\n[ZALDELIA] Đã vẽ vùng tính {n} kỳ theo màu kỳ (layer {AreaLayer}).\n");
                        return;
                    }
                    if (action == PeriodAction.InsertTable)
                    {
                        var chosen_ = periods.Where(p => dlg.Chosen.Contains(p.Name)).ToList();
                        var pr = ed_.GetPoint("\nChọn điểm đặt bảng tổng hợp các kỳ (góc trên trái): ");
                        if (pr.Status != PromptStatus.OK) return;
                        // Clearing by title first means a new period table replaces any earlier
                        // one.
                        using (doc_.LockDocument()) DrawHelper.Clear(db, "KL_BANG|" + PeriodTitle);
                        // The text height comes from the last computation's request, not from a
                        // period.
                        VolumeService.InsertTable(doc_, pr.Value.TransformBy(ed_.CurrentUserCoordinateSystem), PeriodTitle,
                            VolumePeriods.Header, VolumePeriods.Rows(chosen_), last.TableTextHeight, "KL-BANG");
                        ed_.WriteMessage($"\n[ZALDELIA] Đã chèn bảng tổng hợp {chosen_.Count} kỳ (layer KL-BANG).\n");
                        return;
                    }
                    if (action == PeriodAction.Reopen)
                    {
                        // Loads the first selected period's request as the last computation, then
                        // sends the volume command so the user can recompute it.
                        var one = periods.First(x => x.Name == dlg.Chosen[0]);
                        using (doc_.LockDocument()) VolumeService.SaveLast(db, one.Request);
                        ed_.WriteMessage($"\n[ZALDELIA] Đã nạp thông số kỳ \"{one.Name}\" ({one.Request.Before} → {one.Request.After}) — mở hộp thoại Khối lượng để tính lại.\n");
                        DraneVik.Plugin.Core.AcadCommand.Send("ZALDELIA_LT_KHOILUONG");
                        return;
                    }
                    return;
                }
            });
        }

        /// <summary>
        /// The tag is shared by DrawAreas and Delete, so both address the same objects of a period.
        /// </summary>
        private static string AreaTag(string period) => "KL_VUNG|" + period;

        /// <summary>Vẽ polygon vùng tính từng kỳ lên bình đồ theo màu kỳ + nhãn khối lượng. Trả số vùng vẽ được.</summary>
        internal static int DrawAreas(Document doc, IReadOnlyList<VolumePeriod> ps)
        {
            var db = doc.Database;
            // Surface definitions are indexed by name to find a period's Before and After
            // surfaces. Duplicate names would make ToDictionary throw.
            var defs = SurfaceStore.List(db).ToDictionary(d => d.Name);
            var drawn = 0;
            using (doc.LockDocument())
            {
                foreach (var p in ps)
                {
                    // A stored boundary handle takes priority. If the handle gives no points, the
                    // ring stays null and the fallback below applies.
                    List<(double X, double Y)> ring = p.Request.BoundaryHandle.Length > 0 ? DrawHelper.XyByHandle(db, p.Request.BoundaryHandle) : null;
                    // Without a boundary, the ring is the overlap of the two surfaces' bounding
                    // boxes, and it is drawn only if both surfaces are still defined and overlap.
                    if (ring == null && defs.TryGetValue(p.Request.Before, out var a) && defs.TryGetValue(p.Request.After, out var b_))
                    {
                        // Không có ranh: lấy phần giao hộp bao của hai bề mặt.
                        var ta = SurfaceService.GetOrBuild(doc, a).Tin;
                        var tb = SurfaceService.GetOrBuild(doc, b_).Tin;
                        double x0 = Math.Max(ta.MinX, tb.MinX), x1 = Math.Min(ta.MaxX, tb.MaxX);
                        double y0 = Math.Max(ta.MinY, tb.MinY), y1 = Math.Min(ta.MaxY, tb.MaxY);
                        if (x1 > x0 && y1 > y0)
                            ring = new List<(double X, double Y)> { (x0, y0), (x1, y0), (x1, y1), (x0, y1) };
                    }
                    // Fewer than three points cannot form a polygon, so that period is skipped and
                    // not counted.
                    if (ring == null || ring.Count < 3) continue;
                    // Each period's old area is cleared just before it is redrawn, so periods that
                    // are skipped keep their earlier area.
                    DrawHelper.Clear(db, AreaTag(p.Name));
                    using (var dh = new DrawHelper(db, AreaTag(p.Name)))
                    {
                        dh.Layer(AreaLayer, p.Color, LineWeight.ByLineWeightDefault);
                        dh.Poly(ring, AreaLayer, true, p.Color, 0.5);
                        // The size scales with the polygon's linear size, at least 1. For example,
                        // a 400 × 400 ring has area 160,000, √ = 400, so the size is 10 (hatch
                        // scale 40, text height 10). A 20 × 20 ring gives 0.5, raised to 1.
                        var hatch = Math.Max(Math.Sqrt(Math.Abs(Area(ring))) / 40d, 1);
                        dh.Hatch(ring, AreaLayer, "ANSI31", hatch * 4, p.Color);
                        // The label goes at the vertex average. For rectangles this is the centre,
                        // and for other shapes it can fall elsewhere.
                        var cx = ring.Average(q => q.X);
                        var cy = ring.Average(q => q.Y);
                        // The coal figure is added only when the period has coal greater than
                        // zero.
                        dh.Text(p.Name + ": đào " + VolumeService.N(p.Cut) + " m³" + (p.Coal > 0 ? ", than " + VolumeService.N(p.Coal) + " m³" : ""),
                            cx, cy, hatch, AreaLayer, TextHorizontalMode.TextMid, TextVerticalMode.TextVerticalMid, 0, p.Color);
                        dh.Commit();
                        drawn++;
                    }
                }
            }
            return drawn;
        }

        /// <summary>
        /// Shoelace formula: the sum of cross products of consecutive vertices, with the last
        /// vertex wrapping to the first, halved. It is positive for counter-clockwise rings, which
        /// is why the caller takes the absolute value. For example, (0,0), (4,0), (4,3), (0,3)
        /// gives 12.
        /// </summary>
        private static double Area(IReadOnlyList<(double X, double Y)> r)
        {
            double a = 0;
            for (int i = 0; i < r.Count; i++)
                a += r[i].X * r[(i + 1) % r.Count].Y - r[(i + 1) % r.Count].X * r[i].Y;
            return a / 2;
        }
    }
}
