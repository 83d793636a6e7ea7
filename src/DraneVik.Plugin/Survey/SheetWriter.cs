/*
 * Turns a list of titled row blocks into a result sheet, either as an Excel worksheet or as tables
 * stacked down the drawing. WriteExcel writes a heading, lays the blocks out one after another
 * through Block, and finishes with a three-column signature block. Insert moves downward from the
 * top-left point by each table's returned height and places the signers last. InsertAsk asks for
 * that point in the current UCS and converts it to world coordinates before calling Insert.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core.Excel;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Survey.Logic;
using CadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using ClosedXML.Excel;

namespace DraneVik.Plugin.Features.Survey;

/// <summary>Phiếu dạng khối — dùng chung cho Định hướng và Chuyển cao (mỗi mục một
/// bảng, có tiêu đề, phía dưới là khối ký như mọi phiếu khác).</summary>
public static class SheetWriter
{
    public static void WriteExcel(string path, string title, string cite,
        IReadOnlyList<SheetBlock> blocks, VolumeSigners s)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Phiếu");
        ws.Cell(1, 1).Value = "CÔNG TY ............ · PHÒNG ............";
        ws.Cell(2, 1).Value = title;
        ws.Cell(2, 1).Style.Font.Bold = true;
        ws.Cell(2, 1).Style.Font.FontSize = 14;
        ws.Cell(3, 1).Value = cite;

        // Rows 1–3 hold the heading and row 4 stays empty. Block returns the first free row, and
        // the +1 leaves one blank row between blocks. For example, a block starting at row 5 with
        // two data rows returns 9, so the next block starts at 10.
        var row = 5;
        foreach (var b in blocks)
            row = Block(ws, row, b) + 1;

        // This adds a second blank row, so the signature block sits further below the last table
        // than the tables sit from each other.
        row++;
        for (var i = 0; i < 3; i++)
        {
            // Signer titles go in columns 1, 3 and 5, with names five rows lower to leave room to
            // sign. The loop expects at least three titles and names.
            var cx = 1 + i * 2;
            ws.Cell(row, cx).Value = VolumeSigners.Titles[i];
            ws.Cell(row, cx).Style.Font.Bold = true;
            ws.Cell(row + 5, cx).Value = s.Names[i];
        }
        ws.Columns().AdjustToContents();
        // After autofit, column 1 is kept between 30 and 60 wide and columns 2–8 are capped at 50.
        ws.Column(1).Width = Math.Min(Math.Max(ws.Column(1).Width, 30), 60);
        for (var c = 2; c <= 8; c++) ws.Column(c).Width = Math.Min(ws.Column(c).Width, 50);
        XlKit.Save(wb, path);
    }

    /// <summary>
    /// Writes the title row, a grey bold header and then the data rows. It returns the row after
    /// the last written row.
    /// </summary>
    private static int Block(IXLWorksheet ws, int row, SheetBlock b)
    {
        ws.Cell(row, 1).Value = b.Title;
        ws.Cell(row, 1).Style.Font.Bold = true;
        row++;
        for (var i = 0; i < b.Header.Length; i++) ws.Cell(row, i + 1).Value = b.Header[i];
        ws.Range(row, 1, row, b.Header.Length).Style.Font.SetBold()
          .Fill.SetBackgroundColor(XLColor.LightGray);
        var top = row;
        foreach (var r in b.Rows)
        {
            row++;
            for (var j = 0; j < r.Length; j++) ws.Cell(row, j + 1).Value = r[j];
        }
        // The border spans the header and data rows, but only as wide as the header. Cells in a
        // data row beyond the header's length get values but no border.
        ws.Range(top, 1, row, b.Header.Length).Style.Border
            .SetOutsideBorder(XLBorderStyleValues.Thin)
            .Border.SetInsideBorder(XLBorderStyleValues.Thin);
        return row + 1;
    }

    /// <summary>Chèn các bảng xếp dọc vào bản vẽ rồi khối ký phía dưới cùng.</summary>
    public static int Insert(Document doc, string title,
        IReadOnlyList<SheetBlock> blocks, VolumeSigners s, Point3d at, string layer)
    {
        // y falls as each table is placed, because tables stack downward from the picked point.
        var th = SurveySettings.Load().TextHeight;
        var y = at.Y;
        var n = 0;
        // Blocks with no rows are skipped and not counted, so the return value is the number of
        // tables actually inserted.
        foreach (var b in blocks.Where(b => b.Rows.Count > 0))
        {
            // Chỉ bảng đầu mang tiêu đề phiếu.
            var heading = n == 0 ? title + " — " + b.Title : b.Title;
            // The value InsertTable returns is treated as the table's height, and two text heights
            // are added as the gap.
            y -= VolumeService.InsertTable(doc, new Point3d(at.X, y, 0), heading,
                b.Header, b.Rows, th, layer) + th * 2;
            n++;
        }
        // Signers always go one text height below the last table, on their own KL_KY layer rather
        // than the sheet layer.
        VolumeCheckService.InsertSigners(doc, s, new Point3d(at.X, y - th, 0), th, "KL_KY");
        return n;
    }

    public static bool InsertAsk(Document doc, string title, IReadOnlyList<SheetBlock> blocks,
        VolumeSigners s, string layer)
    {
        // Cancelling returns false and inserts nothing.
        var p = doc.Editor.GetPoint("\nĐiểm chèn phiếu (góc trên trái): ");
        if (p.Status != PromptStatus.OK) return false;
        Insert(doc, title, blocks, s, p.Value.TransformBy(doc.Editor.CurrentUserCoordinateSystem),
            layer);
        return true;
    }
}
