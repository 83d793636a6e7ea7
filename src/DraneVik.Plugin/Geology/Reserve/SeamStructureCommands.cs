/*
 * Lets the user edit a seam structure set in a dialog, stores it in the drawing database, then
 * draws it from a top-left point and reports totals on the command line. The command first
 * resolves a project file through TryLinked, then passes the project, its path, the rock table and
 * the sets already saved in the drawing to the dialog. The set is saved before the point prompt,
 * so a cancelled pick still keeps the edited numbers. Sample builds a fixed three-site set from
 * whatever rock codes the table holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.Geology.Reserve.Logic;
using DraneVik.Plugin.Features.Geology.Reserve.UI;

namespace DraneVik.Plugin.Features.Geology.Reserve;

/// <summary>
/// ZALDELIA_DC_CAUTAOVIA — vẽ CẤU TẠO VỈA: mỗi vị trí (lỗ khoan / hào / mặt cắt) là một CỘT thước tỷ lệ 1:N đặt đúng
/// ở vị trí đó trong GH, giếng cạnh CÔNG THỨC xếp từng lớp từ trần, tô mẫu xen kẽ và NỐI ĐƯỜNG giữa các giếng lặp tên.
/// </summary>
public class SeamStructureCommands
{
    /// Nguồn số của dựng: dự án đã liên kết, không có thì dự án gợi ý cho bản vẽ —
    /// để "Lấy từ dự án" và các nút nối đường vẫn hoạt động khi bản vẽ chưa hề được liên kết dự án.
    /// <returns>
    /// Nguồn số và ĐƯỜNG DẪN THỰC của nó — trả kèm để cửa nhập dùng ĐÚNG dự án vừa đọc khi liên kết.
    /// </returns>
    private static (GeoProject? Project, string Path) TryLinked(Document doc, Editor ed)
    {
        // The linked path wins; the suggested path is tried only when there is no link or its file
        // is gone.
        var path = GeologyService.LinkedPath(doc);
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            path = GeologyService.SuggestPath(doc) ?? "";
        // With neither file on disk the dialog gets no project and an empty path, so every layer
        // has to be typed by hand.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            return (null, "");
        try
        {
            // A suggested file is linked to the drawing when first opened; the case-insensitive
            // compare skips relinking the path already stored.
            if (!string.Equals(path, GeologyService.LinkedPath(doc), StringComparison.OrdinalIgnoreCase))
                GeologyService.Link(doc, path);
            return (GeologyService.Open(path), path);
        }
        catch (UserException e)
        {
            // Only UserException from Link or Open is reported here; any other exception
            // propagates to the command guard.
            ed.WriteMessage($"\n[ZALDELIA] Không mở được dự án {path}: {e.Message} — nhập cấu tạo vỉa bằng tay.");
            return (null, "");
        }
    }

    [CommandMethod("ZALDELIA_DC_CAUTAOVIA")]
    public void Structure() => CommandGuard.Run("ZALDELIA_DC_CAUTAOVIA", ed =>
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        var (project, projectPath) = TryLinked(doc, ed);
        var rocks = GeologyService.LoadRocks();
        // A null result means the dialog was closed without a set, so nothing is saved or drawn.
        var set = SeamStructureDialog.Show(project, projectPath, rocks, SeamStructureDrawer.List(doc.Database), "");
        if (set == null) return;
        SeamStructureDrawer.Save(doc.Database, set);
        // BẤM ĐÚNG CHỖ CŨ là vẽ THẲNG — cột cấu tạo là thứ người ta đặt lại theo ĐÚNG một vị trí được chỉ trong GH,
        // mỗi lần vẽ lại đều phải tìm lại chỗ đó rất phiền.
        bool sameSpot = set.X.HasValue && set.Y.HasValue;
        // Enter is accepted only when the set already carries both X and Y.
        var opts = new PromptPointOptions(sameSpot
            ? "\nGóc trên trái bộ cột cấu tạo vỉa <Enter = chỗ cũ>"
            : "\nGóc trên trái bộ cột cấu tạo vỉa") { AllowNone = sameSpot };
        var res = ed.GetPoint(opts);
        Point3d o;
        // The remembered point is rebuilt at Z = 0 without any transform, while a picked point
        // comes in UCS and is moved to WCS; any other status, such as Escape, ends the command
        // without drawing.
        if (res.Status == PromptStatus.None && sameSpot) o = new Point3d(set.X!.Value, set.Y!.Value, 0);
        else if (res.Status == PromptStatus.OK) o = res.Value.TransformBy(ed.CurrentUserCoordinateSystem);
        else return;
        var result = SeamStructureDrawer.Draw(doc, set, rocks, o);
        ed.WriteMessage($"\n[ZALDELIA] Cấu tạo vỉa {set.Seam}: {result.Columns} cột (tỷ lệ 1:{set.Scale}, {SeamStructureDrawer.DatumName(set.Datum)}), " +
            $"{result.Hatches} mảng tô, {result.Links} đường nối" + " — layer DC-CTV_KHUNG, DC-CTV_NHAM_THACH, DC-CTV_CHU, DC-CTV_NOI.");
        // Works with no layers get no formula line; FromFloor decides which end Summarize stacks
        // from.
        foreach (var w in set.Works.Where(x => x.Layers.Count > 0))
        {
            var s = SeamStructure.Summarize(w, rocks.IsCoal, set.FromFloor);
            ed.WriteMessage($"\n  {w.Name}: {s.Formula}");
        }
        foreach (var n in result.Notes) ed.WriteMessage("\n  " + n);
        ed.WriteMessage("\n");
    });

    /// Bộ số MẪU theo mô hình vỉa V.THU — ba vị trí lỗ khoan, hào và mặt cắt.
    internal static StructSet Sample(RockTable rocks, int scale)
    {
        // Codes fall back in order: coal is the first coal code, else 10; parting is 6 when 6
        // exists and is not coal, else the first non-coal code, else 6.
        int coal = rocks.Codes.FirstOrDefault(c => c.Coal)?.Code ?? 10;
        int parting = rocks.Find(6) is { Coal: false } ? 6
            : rocks.Codes.FirstOrDefault(c => !c.Coal)?.Code ?? 6;
        // Example: a table without a non-coal code 5 gives dirt the parting code, so both partings
        // in each column share one pattern.
        int dirt = rocks.Find(5) is { Coal: false } ? 5 : parting;
        // C and P keep the layer lists short; a null ash is passed through as is, as in the second
        // coal layer of G.T2.
        StructLayer C(double t, double? a) => new()
        {
            Code = coal, Thickness = t, Ash = a
        };
        StructLayer P(int code, double t) => new() { Code = code, Thickness = t };
        return new StructSet
        {
            Seam = "V.THU", Scale = scale, Datum = StructDatum.Floor, FromFloor = false,
            LinkPartings = true, DrawTable = true, PartingCode = parting,
            Works =
            [
                new()
                {
                    // Only this borehole gets a tag, and the face entry has no roof elevation and
                    // a single coal layer.
                    Name = "LK.T1", Kind = StructWorkKind.Borehole, Tag = "(K)",
                    RoofZ = -120.5,
                    Layers =
                    [
                        C(0.85, 20), P(parting, 0.12), C(1.40, 15), P(dirt, 0.08), C(0.60, 30)
                    ]
                },
                new()
                {
                    Name = "G.T2", Kind = StructWorkKind.Pit, RoofZ = -118,
                    Layers =
                    [
                        C(1.20, 22), P(parting, 0.30), C(0.50, null), P(dirt, 0.15), C(0.95, 25)
                    ]
                },
                new()
                {
                    Name = "GL-150", Kind = StructWorkKind.Face, RoofZ = null,
                    Layers = [C(2.10, 18)]
                },
            ]
        };
    }
}

/// <summary>Kết quả dựng — trả về để mặt lệnh liệt kê ra dòng lệnh.</summary>
public sealed record StructDrawResult(int Columns, int Hatches, int Links, int Formulas, List<string> Notes);
