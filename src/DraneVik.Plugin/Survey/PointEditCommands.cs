/*
 * The point tools of the map-editing panel ("Điểm & chữ", "Lọc điểm"): shift the elevation of a
 * set of points, erase the points inside or outside a closed polyline, hide points that are too
 * close, one a grid cell or by survey code on switched-off "_LOC" layers, show those layers again
 * or bring the points back, export points to a Name,X,Y,Z,Code file, and move overlapping
 * elevation labels. Points are what ThinService.Scan finds (POINTs with a Z, elevation blocks,
 * elevation texts) with the texts that label them; each command asks on the command line, then a
 * public static core method does the work in one transaction, so U undoes it as a whole.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Core.Geometry;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey;

public class PointEditCommands
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>Settings file of the point export (column order and decimals, kept for next time).</summary>
    public const string ExportSettingsName = "xuat-diem";

    // Last distance and grid side of the session (1:1000 ≈ 15–20 m, grid cells of 10 m).
    private static double _distance = 15, _cell = 10;

    /// <summary>Objects picked before the command, else a selection; null ids = the whole drawing (Enter). False = cancelled.</summary>
    private static bool AskArea(Editor ed, string message, out IReadOnlyList<ObjectId>? ids)
    {
        ids = null;
        var sel = ed.SelectImplied();
        if (sel.Status != PromptStatus.OK) sel = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = message });
        if (sel.Status == PromptStatus.OK) ids = sel.Value.GetObjectIds();
        return sel.Status is PromptStatus.OK or PromptStatus.Error;
    }

    private static List<ThinService.Item> Scan(Transaction tr, Database db, IReadOnlyList<ObjectId>? ids, bool skipHidden = false)
    {
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        return ThinService.Scan(tr, ids ?? ms.Cast<ObjectId>(), skipHidden);
    }

    // ==================== Đổi cao độ điểm ====================

    [CommandMethod("ZALDELIA_TD_DOICAO", CommandFlags.UsePickSet)]
    public void ShiftHeights() => CommandGuard.Run("ZALDELIA_TD_DOICAO", (doc, ed) =>
    {
        if (!AskArea(ed, "\nChọn điểm cần đổi cao độ (POINT, chữ cao độ, block cao độ) <Enter = cả bản vẽ>: ", out var ids)) return;
        var dz = ed.GetDouble(new PromptDoubleOptions("\nSố cộng thêm vào cao độ (m, âm = trừ): ") { AllowZero = false });
        if (dz.Status != PromptStatus.OK) return;
        int n = ShiftHeights(doc, ids, dz.Value);
        ed.WriteMessage($"\n[ZALDELIA] Đã đổi cao độ {n} điểm ({dz.Value.ToString("+0.###;-0.###", Inv)} m). U để hoàn tác.\n");
    });

    /// <summary>Adds dz to every point found: POINT Z, elevation blocks (insertion Z and labels), elevation texts and the texts that label a point.</summary>
    public static int ShiftHeights(Document doc, IReadOnlyList<ObjectId>? ids, double dz)
    {
        var db = doc.Database;
        int n = 0, decimals = CosAutoUpdater.SettingsOf(doc).Decimals;
        using (CosAutoUpdater.Suspend(db))
        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            foreach (var it in Scan(tr, db, ids))
            {
                double z = it.Z + dz;
                switch (tr.GetObject(it.Id, OpenMode.ForWrite))
                {
                    case DBPoint p: p.Position = new Point3d(p.Position.X, p.Position.Y, z); break;
                    case BlockReference br when CosPointBlock.IsCos(br, tr): CosPointBlock.SetZ(br, tr, db, z, decimals); break;
                    case BlockReference br:
                        if (Math.Abs(br.Position.Z) > 1e-9) br.Position = new Point3d(br.Position.X, br.Position.Y, br.Position.Z + dz);
                        foreach (ObjectId aid in br.AttributeCollection)
                            if (tr.GetObject(aid, OpenMode.ForRead) is AttributeReference ar && ElevationText.TryParse(ar.TextString, out var v))
                                ((AttributeReference)tr.GetObject(aid, OpenMode.ForWrite)).TextString = ElevationText.Reformat(ar.TextString, v + dz);
                        break;
                    case Entity e and (DBText or MText): Relabel(e, z); break;
                    default: continue;
                }
                foreach (var label in it.Labels) Relabel((Entity)tr.GetObject(label, OpenMode.ForWrite), z);
                n++;
            }
            tr.Commit();
        }
        return n;
    }

    /// <summary>Writes z into an elevation text in its own format.</summary>
    private static void Relabel(Entity e, double z)
    {
        if (e is DBText t) t.TextString = ElevationText.Reformat(t.TextString, z);
        else if (e is MText m) m.Contents = ElevationText.Reformat(m.Text, z);
    }

    // ==================== Xóa điểm trong / ngoài vùng ====================

    [CommandMethod("ZALDELIA_TD_XOADIEM")]
    public void EraseInside() => CommandGuard.Run("ZALDELIA_TD_XOADIEM", (doc, ed) => EraseByArea(doc, ed, true));

    [CommandMethod("ZALDELIA_TD_XOANGOAI")]
    public void EraseOutside() => CommandGuard.Run("ZALDELIA_TD_XOANGOAI", (doc, ed) => EraseByArea(doc, ed, false));

    private static void EraseByArea(Document doc, Editor ed, bool inside)
    {
        var pick = ed.GetEntity(ClosedCurve.Options(inside ? "\nChọn polyline kín bao vùng cần xóa điểm: " : "\nChọn polyline kín ranh giới khu đo (xóa điểm nằm ngoài): "));
        if (pick.Status != PromptStatus.OK) return;
        var ring = ClosedCurve.Xy(doc.Database, pick.ObjectId) ?? throw new UserException(ClosedCurve.NotClosedMessage);
        string? layer = null;
        if (inside)
        {
            var lr = ed.GetString(new PromptStringOptions("\nLayer điểm cần xóa <Enter = mọi layer>: ") { AllowSpaces = true });
            if (lr.Status != PromptStatus.OK) return;
            if (lr.StringResult.Trim().Length > 0) layer = lr.StringResult.Trim();
        }
        var where = inside ? "trong" : "ngoài";
        var (points, found) = PointsByArea(doc.Database, ring, inside, layer);
        if (points == 0) { ed.WriteMessage($"\n[ZALDELIA] Không có điểm nào {where} vùng.\n"); return; }
        if (!TinEditCommands.Ask(ed, $"\nXóa {points} điểm {where} vùng ({found.Count} đối tượng kể cả chữ cao độ)?")) return;
        using (doc.LockDocument()) DrawHelper.Erase(doc.Database, found);
        ed.WriteMessage($"\n[ZALDELIA] Đã xóa {points} điểm {where} vùng (U để hoàn tác).\n");
    }

    /// <summary>The points inside (or outside) a ring, on one layer or any, and their objects with their labels.</summary>
    public static (int Points, List<ObjectId> Ids) PointsByArea(Database db, IReadOnlyList<(double X, double Y)> ring, bool inside, string? layer)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var items = Scan(tr, db, null).Where(i => Polygon2D.Contains(ring, i.X, i.Y) == inside
            && (layer == null || string.Equals(i.Layer, layer, StringComparison.OrdinalIgnoreCase))).ToList();
        tr.Commit();
        return (items.Count, items.SelectMany(i => i.Labels.Prepend(i.Id)).ToList());
    }

    // ==================== Lọc điểm (ẩn sang layer _LOC) ====================

    [CommandMethod("ZALDELIA_TD_LOCDIEM", CommandFlags.UsePickSet)]
    public void Thin() => CommandGuard.Run("ZALDELIA_TD_LOCDIEM", (doc, ed) => Thin(doc, ed, ThinService.Mode.Distance));

    [CommandMethod("ZALDELIA_TD_LOCLUOI", CommandFlags.UsePickSet)]
    public void ThinGrid() => CommandGuard.Run("ZALDELIA_TD_LOCLUOI", (doc, ed) => Thin(doc, ed, ThinService.Mode.Grid));

    private static void Thin(Document doc, Editor ed, ThinService.Mode mode)
    {
        if (!AskArea(ed, "\nChọn vùng điểm cần lọc <Enter = cả bản vẽ>: ", out var ids)) return;
        bool grid = mode == ThinService.Mode.Grid;
        if (PointToolCommands.AskThin(ed, grid ? "\nCạnh ô lưới (m)" : "\nKhoảng cách tối thiểu giữa 2 điểm (m)", grid ? _cell : _distance) is not double d) return;
        if (grid) _cell = d; else _distance = d;
        var angle = PointToolCommands.ThinAngle;
        var r = ThinService.Run(doc, ids, d, mode, angle > 0, angle, PointToolCommands.ThinRange);
        ed.WriteMessage($"\n[ZALDELIA] {r.Total} điểm: giữ {r.Kept}, ẩn {r.Hidden} sang layer …{ThinService.Suffix} (đang tắt)"
            + (r.ByText > 0 ? $", trong đó {r.ByText} điểm để chữ cao độ không đè nhau" : "")
            + (r.Locked > 0 ? $"; {r.Locked} điểm trên layer khóa không chuyển được" : "")
            + ". Xem lại: ZALDELIA_TD_HIENLOC; trả về: ZALDELIA_TD_TRADIEM; U để hoàn tác.\n");
    }

    [CommandMethod("ZALDELIA_TD_LOCMA", CommandFlags.UsePickSet)]
    public void HideByCode() => CommandGuard.Run("ZALDELIA_TD_LOCMA", (doc, ed) =>
    {
        if (!AskArea(ed, "\nChọn vùng điểm cos <Enter = cả bản vẽ>: ", out var ids)) return;
        var codes = ThinService.CodeCounts(doc, ids).Where(kv => kv.Key.Length > 0).OrderByDescending(kv => kv.Value).ToList();
        if (codes.Count == 0) throw new UserException("Các điểm trong vùng không có mã.");
        ed.WriteMessage("\n[ZALDELIA] Mã đang có: " + string.Join(", ", codes.Select(kv => $"{kv.Key} ({kv.Value})")));
        var cr = ed.GetString(new PromptStringOptions("\nCác mã (cách nhau dấu phẩy): ") { AllowSpaces = true });
        if (cr.Status != PromptStatus.OK) return;
        var chosen = new HashSet<string>(TextSplit.SplitTrim(cr.StringResult, new[] { ',', ';' }, true), StringComparer.OrdinalIgnoreCase);
        if (chosen.Count == 0) return;
        var ko = new PromptKeywordOptions("\nẨn các mã đó hay chỉ giữ các mã đó [An/Giu]", "An Giu");
        ko.Keywords.Default = "An";
        var kr = ed.GetKeywords(ko);
        if (kr.Status != PromptStatus.OK) return;
        var r = ThinService.HideByCode(doc, ids, chosen, kr.StringResult == "Giu");
        ed.WriteMessage($"\n[ZALDELIA] {r.Total} điểm: ẩn {r.Hidden} sang layer …{ThinService.Suffix}"
            + (r.Locked > 0 ? $", {r.Locked} điểm trên layer khóa không chuyển được" : "") + ". Trả lại: ZALDELIA_TD_TRADIEM.\n");
    });

    [CommandMethod("ZALDELIA_TD_HIENLOC")]
    public void ToggleHidden() => CommandGuard.Run("ZALDELIA_TD_HIENLOC", (doc, ed) =>
    {
        var layers = ThinService.HiddenLayers(doc.Database);
        if (layers.Count == 0) throw new UserException($"Bản vẽ chưa có điểm đã lọc (layer …{ThinService.Suffix}).");
        // Any layer still off: all come on; all on: all go off again.
        bool show = layers.Values.Any(off => off);
        ThinService.SetHiddenLayers(doc, layers.Keys.ToDictionary(k => k, _ => !show));
        ed.WriteMessage(show
            ? $"\n[ZALDELIA] Đã bật {layers.Count} layer …{ThinService.Suffix} ({ThinService.HiddenCount(doc.Database)} đối tượng đã lọc) — gõ lại để ẩn.\n"
            : $"\n[ZALDELIA] Đã ẩn lại {layers.Count} layer …{ThinService.Suffix}.\n");
    });

    [CommandMethod("ZALDELIA_TD_TRADIEM", CommandFlags.UsePickSet)]
    public void RestoreHidden() => CommandGuard.Run("ZALDELIA_TD_TRADIEM", (doc, ed) =>
    {
        var layers = ThinService.HiddenLayers(doc.Database);
        if (layers.Count == 0) throw new UserException($"Bản vẽ chưa có điểm đã lọc (layer …{ThinService.Suffix}).");
        // The filtered points show while they are picked; their layers then go back as they were.
        ThinService.SetHiddenLayers(doc, layers.Keys.ToDictionary(k => k, _ => false));
        bool picked;
        IReadOnlyList<ObjectId>? ids;
        try { picked = AskArea(ed, "\nChọn vùng điểm đã lọc cần trả lại <Enter = cả bản vẽ>: ", out ids); }
        finally { ThinService.SetHiddenLayers(doc, layers); }
        if (!picked) return;
        var r = ThinService.Restore(doc, ids);
        ed.WriteMessage($"\n[ZALDELIA] Đã trả {r.Restored} đối tượng về layer gốc"
            + (r.LayersRemoved > 0 ? $", xóa {r.LayersRemoved} layer …{ThinService.Suffix} trống" : "")
            + (r.Locked > 0 ? $"; {r.Locked} đối tượng trên layer khóa giữ nguyên" : "") + ".\n");
    });

    // ==================== Xuất điểm ra tệp ====================

    [CommandMethod("ZALDELIA_TD_XUATDIEM", CommandFlags.UsePickSet)]
    public void ExportPoints() => CommandGuard.Run("ZALDELIA_TD_XUATDIEM", (doc, ed) =>
    {
        if (!AskArea(ed, "\nChọn vùng điểm cần xuất <Enter = cả bản vẽ>: ", out var ids)) return;
        var s = SettingsStore.Load<PointExportSettings>(ExportSettingsName);
        var ko = new PromptKeywordOptions("\nThứ tự cột: Bacdong = Tên,X=Bắc,Y=Đông,Z,Mã · Dongbac = Tên,X,Y như AutoCAD,Z,Mã [Bacdong/Dongbac]", "Bacdong Dongbac");
        ko.Keywords.Default = s.Order == ExportOrder.NorthEast ? "Bacdong" : "Dongbac";
        var kr = ed.GetKeywords(ko);
        if (kr.Status != PromptStatus.OK) return;
        s.Order = kr.StringResult == "Dongbac" ? ExportOrder.EastNorth : ExportOrder.NorthEast;
        var dr = ed.GetInteger(new PromptIntegerOptions($"\nSố chữ số thập phân (0–{PointExportFile.MaxDecimals})")
        { DefaultValue = s.Decimals, UseDefaultValue = true, LowerLimit = 0, UpperLimit = PointExportFile.MaxDecimals });
        if (dr.Status != PromptStatus.OK) return;
        s.Decimals = dr.Value;
        SettingsStore.Save(ExportSettingsName, s);
        var dlg = new Microsoft.Win32.SaveFileDialog { Title = "Xuất điểm ra tệp", Filter = "Tệp điểm (*.txt;*.csv)|*.txt;*.csv", FileName = "Diem.txt" };
        if (dlg.ShowDialog() != true) return;
        int n = ExportPoints(doc.Database, ids, s, dlg.FileName);
        ed.WriteMessage($"\n[ZALDELIA] Đã xuất {n} điểm ra {System.IO.Path.GetFileName(dlg.FileName)} ({s.Decimals} chữ số thập phân).\n");
    });

    /// <summary>Writes the points found as Name,X,Y,Z,Code lines (points without a number are named D1, D2…); returns how many.</summary>
    public static int ExportPoints(Database db, IReadOnlyList<ObjectId>? ids, PointExportSettings s, string path)
    {
        List<ExportPoint> points;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            points = Scan(tr, db, ids).Select(i => new ExportPoint(i.Name.Trim(), i.X, i.Y, i.Z, i.Code)).ToList();
            tr.Commit();
        }
        if (points.Count == 0) throw new UserException("Vùng chọn không có điểm cao độ nào.");
        System.IO.File.WriteAllText(path, PointExportFile.Format(PointExportFile.Prepare(points), s.Order, ',', s.Decimals), new UTF8Encoding(false));
        return points.Count;
    }

    // ==================== Dịch chữ đè ====================

    [CommandMethod("ZALDELIA_TD_DICHCHU", CommandFlags.UsePickSet)]
    public void SpreadLabels() => CommandGuard.Run("ZALDELIA_TD_DICHCHU", (doc, ed) =>
    {
        if (!AskArea(ed, "\nChọn vùng chữ cao độ <Enter = cả bản vẽ>: ", out var ids)) return;
        int moved = SpreadLabels(doc, ids);
        ed.WriteMessage(moved == 0 ? "\n[ZALDELIA] Không có chữ cao độ nào đè nhau.\n"
            : $"\n[ZALDELIA] Đã dịch {moved} chữ cao độ ra chỗ trống quanh điểm (U để hoàn tác).\n");
    });

    /// <summary>Moves elevation texts that overlap an earlier one to free room around their point; returns how many moved.</summary>
    public static int SpreadLabels(Document doc, IReadOnlyList<ObjectId>? ids)
    {
        var db = doc.Database;
        int moved = 0;
        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // A text that labels a point turns around the point; a text on its own around itself.
            var texts = new List<(Entity Text, TextBox2 Box)>();
            foreach (var it in Scan(tr, db, ids))
                foreach (var id in it.Labels.Count > 0 ? it.Labels : new List<ObjectId> { it.Id })
                    if (tr.GetObject(id, OpenMode.ForRead) is Entity t and (DBText or MText) && t.Bounds is Extents3d b)
                    {
                        double cx = (b.MinPoint.X + b.MaxPoint.X) / 2, cy = (b.MinPoint.Y + b.MaxPoint.Y) / 2;
                        texts.Add((t, new TextBox2(cx, cy, (b.MaxPoint.X - b.MinPoint.X) / 2, (b.MaxPoint.Y - b.MinPoint.Y) / 2,
                            it.Labels.Count > 0 ? it.X : cx, it.Labels.Count > 0 ? it.Y : cy)));
                    }
            var placed = MapTools.Deconflict(texts.Select(t => t.Box).ToList());
            for (int i = 0; i < texts.Count; i++)
            {
                if (!placed[i].off) continue;
                texts[i].Text.UpgradeOpen();
                texts[i].Text.TransformBy(Matrix3d.Displacement(new Vector3d(placed[i].x - texts[i].Box.Cx, placed[i].y - texts[i].Box.Cy, 0)));
                moved++;
            }
            tr.Commit();
        }
        return moved;
    }
}
