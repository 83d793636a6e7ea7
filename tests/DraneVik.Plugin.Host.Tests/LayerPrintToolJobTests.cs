using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Features.Layers;
using DraneVik.Plugin.Features.Printing;
using DraneVik.Plugin.Features.Printing.Logic;
using DraneVik.Plugin.Features.Survey;
using DraneVik.Plugin.Features.Utilities;
using DraneVik.Plugin.Features.Utilities.Logic;
using PdfSharp.Pdf.IO;
using Xunit;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Host.Tests;

/// <summary>The layer, printing and drafting-tool commands, run with answers to their prompts on hand-made stand-in drawings.</summary>
public class LayerPrintToolJobTests
{
    public LayerPrintToolJobTests() => Profile.Use();

    private static LayerTableRecord Layer(Database db, string name)
    {
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        return (LayerTableRecord)tr.GetObject(((LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))[name], OpenMode.ForRead);
    }

    private static void Lock(Database db, string name)
    {
        using var tr = db.TransactionManager.StartTransaction();
        ((LayerTableRecord)tr.GetObject(((LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))[name], OpenMode.ForWrite)).IsLocked = true;
        tr.Commit();
    }

    [Fact]
    public void ObjectsAreErasedByLayerExceptOnLockedOnesThenLayersAreUnlockedAndSwitchedOff()
    {
        var doc = Job.New();
        var db = doc.Database;
        var a = Job.Add(db, new Line(new Point3d(0, 0, 0), new Point3d(10, 0, 0)), "A");
        Job.Add(db, new Circle(new Point3d(5, 5, 0), Vector3d.ZAxis, 2), "A");
        var b = Job.Add(db, new Line(new Point3d(0, 20, 0), new Point3d(10, 20, 0)), "B");
        var l = Job.Add(db, new Line(new Point3d(0, 40, 0), new Point3d(10, 40, 0)), "L");
        Lock(db, "L");
        var line = Job.Run(doc, new LayerQuickCommands().EraseByLayer, $"{Job.Pick(a)},{Job.Pick(l)}", "", "Co");
        Assert.Contains("Sẽ xóa 2 đối tượng trên layer A", line);
        Assert.Contains("Đã xóa 2 đối tượng. Bỏ qua 1 đối tượng trên layer đang khóa (L).", line);
        Assert.True(a.IsErased && !b.IsErased && !l.IsErased);

        Assert.Contains("Đã mở khóa 1 layer.", Job.Run(doc, new LayerQuickCommands().UnlockAll));
        Assert.False(Layer(db, "L").IsLocked);
        Assert.Contains("Không có layer nào đang khóa.", Job.Run(doc, new LayerQuickCommands().UnlockAll));

        Assert.Contains("Đã tắt 3 layer (giữ layer hiện hành).", Job.Run(doc, new LayerQuickCommands().AllOff));
        Assert.True(Layer(db, "A").IsOff && Layer(db, "L").IsOff);
        Assert.False(Layer(db, "0").IsOff);
    }

    [Fact]
    public void StandardLayersAreCreatedWithThePeriodAndNonStandardOnesAreListed()
    {
        var doc = Job.New();
        var db = doc.Database;
        Job.Add(db, new Line(new Point3d(0, 0, 0), new Point3d(10, 0, 0)), "lung tung");
        var line = Job.Run(doc, new LayerCommands().Create, "2027");
        Assert.Contains("layer chuẩn còn thiếu (danh mục", line);
        Assert.Contains(", kỳ 2027)", line);
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            var names = ((LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead)).Cast<ObjectId>()
                .Select(id => ((LayerTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name).ToList();
            Assert.Contains(names, n => n.EndsWith("-2027"));
        }
        line = Job.Run(doc, new LayerCommands().Check);
        Assert.Contains("1 layer chưa đúng chuẩn ZALDELIA:", line);
        Assert.Contains("   lung tung", line);
        Assert.Contains("Kỳ \"2027X\" không hợp lệ", Job.Run(doc, new LayerCommands().Create, "2027x"));
    }

    [Fact]
    public void PickedFramesArePlottedToOnePdfASheetAtTheSheetSizeBesideTheDrawing()
    {
        // The command's sheet list lives on a WPF palette, which the test host lacks: its steps run here as it joins them.
        var path = Path.Combine(Profile.Folder, "in", "mat bang.dwg");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var db = new Database(true, true);
        var ids = new[]
        {
            Job.Poly(db, "0", true, (0, 0), (420, 0), (420, 297), (0, 297)),
            Job.Poly(db, "0", true, (500, 0), (797, 0), (797, 420), (500, 420)),
        };
        db.SaveAs(path, DwgVersion.Current);
        var doc = CoreApp.DocumentManager.Open(path);
        var frames = FrameScanner.DetectFromSelection(doc.Database, ids, null);
        var profile = new PrintProfile();
        var (jobs, skipped) = PrintWorkflow.Prepare(doc, frames, profile, MapLayoutCommands.Device);
        Assert.Empty(skipped);
        var result = PrintWorkflow.PlotPdf(doc, jobs, profile, MapLayoutCommands.Device);
        Assert.True(result.Completed);
        Assert.Equal(Path.Combine(Path.GetDirectoryName(path)!, "mat bang_PDF"), result.Folder);
        var pages = result.Files.Select(f => PdfReader.Open(f, PdfDocumentOpenMode.Import))
            .Select(pdf => (pdf.PageCount, Math.Round(pdf.Pages[0].Width.Millimeter), Math.Round(pdf.Pages[0].Height.Millimeter))).ToList();
        Assert.Equal([(1, 420.0, 297.0), (1, 297.0, 420.0)], pages);
    }

    [Fact]
    public void RepeatedObjectsAreErasedOnceEachAndADrawingWithoutRepeatsIsLeftAlone()
    {
        var doc = Job.New();
        var db = doc.Database;
        var first = Job.Add(db, new Line(new Point3d(0, 0, 0), new Point3d(10, 0, 0)));
        var twin = Job.Add(db, new Line(new Point3d(10, 0, 0), new Point3d(0, 0, 0)));
        Job.Add(db, new Circle(new Point3d(5, 5, 0), Vector3d.ZAxis, 2));
        Job.Add(db, new Circle(new Point3d(5, 5, 0), Vector3d.ZAxis, 2));
        Job.Add(db, new Circle(new Point3d(5, 5, 0), Vector3d.ZAxis, 3));
        var line = Job.Run(doc, new ToolCommands().DeleteDuplicates, "");
        Assert.Contains("Đã xóa 2 đối tượng trùng", line);
        Assert.Contains("kiểm 5 đối tượng", line);
        Assert.NotEqual(first.IsErased, twin.IsErased);
        Assert.Equal(2, Job.All<Circle>(db).Count);
        Assert.Contains("Kiểm 3 đối tượng: không có đối tượng trùng.", Job.Run(doc, new ToolCommands().DeleteDuplicates, ""));
    }

    [Fact]
    public void PolylinesWhoseWidthsSitOnOtherSegmentsAreNotRepeats()
    {
        var doc = Job.New();
        var db = doc.Database;
        foreach (var wide in new[] { 0, 1 })
        {
            var pl = new Polyline();
            for (int i = 0; i < 3; i++) pl.AddVertexAt(i, new Point2d(10 * i, 0), 0, 0, 0);
            pl.SetStartWidthAt(wide, 1);
            pl.SetEndWidthAt(wide, 1);
            Job.Add(db, pl);
        }
        Assert.Contains("Kiểm 2 đối tượng: không có đối tượng trùng.", Job.Run(doc, new ToolCommands().DeleteDuplicates, ""));
    }

    [Fact]
    public void LineLabelsAreMaskedOnlyWhenAMaskIsChosen()
    {
        // The command's dialog needs WPF: its settings are handed to the service as the command does.
        var db = Job.New().Database;
        var id = Job.Level(db, "0", 125, (0, 0), (300, 0));
        LineLabelService.LabelAlong(db, [id], new LineLabelSettings { Mask = LabelMask.None });
        Assert.NotEmpty(Job.All<DBText>(db));
        Assert.Empty(Job.All<MText>(db));
        LineLabelService.LabelAlong(db, [id], new LineLabelSettings { Mask = LabelMask.Matte });
        Assert.Empty(Job.All<DBText>(db));
        Assert.NotEmpty(Job.All<MText>(db));
        Assert.All(Job.All<MText>(db), m => Assert.True(m.BackgroundFill));
    }

    [Fact]
    public void BlocksAreCountedByNameAndAttributeIntoTheMaterialTable()
    {
        // The command's dialog needs WPF, which the test host lacks: its steps run here as it joins them.
        var db = new Database(true, true);
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            var ms = (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            foreach (var (block, power) in new[] { ("BOM", "5kW"), ("BOM", "5kW"), ("BOM", "10kW"), ("VAN", "") })
            {
                if (!bt.Has(block))
                {
                    var def = new BlockTableRecord { Name = block };
                    bt.Add(def);
                    tr.AddNewlyCreatedDBObject(def, true);
                }
                var br = new BlockReference(Point3d.Origin, bt[block]);
                ms.AppendEntity(br);
                tr.AddNewlyCreatedDBObject(br, true);
                var att = new AttributeReference { Tag = "CS", TextString = power };
                br.AttributeCollection.AppendAttribute(att);
                tr.AddNewlyCreatedDBObject(att, true);
            }
            tr.Commit();
        }
        var items = MaterialService.Collect(db, MaterialService.AllInCurrentSpace(db));
        var rows = BlockCount.TableRows(BlockCount.Group(items, "CS"));
        Assert.Equal([["1", "BOM - 5kW", "cái", "2", ""], ["2", "BOM - 10kW", "cái", "1", ""], ["3", "VAN", "cái", "1", ""]],
            rows.Select(r => r.Select(c => c ?? "").ToArray()));
        var table = Job.Read<Table>(MaterialService.InsertTable(db, Point3d.Origin, "VẬT TƯ", rows, 2.5));
        Assert.Equal((5, 5), (table.Rows.Count, table.Columns.Count));
    }

    [Fact]
    public void NonStandardLayersAreSuggestedWithTheYearTheirNamesCarry()
    {
        var doc = Job.New();
        var db = doc.Database;
        Job.Add(db, new Line(new Point3d(0, 0, 0), new Point3d(10, 0, 0)), "TALUY N2025");
        Job.Add(db, new Line(new Point3d(0, 5, 0), new Point3d(10, 5, 0)), "KH2025 TALUY Q2");
        var line = Job.Run(doc, new LayerCommands().Check);
        // "N2025" is the year 2025, not "N20"; a year glued to letters goes before a quarter written apart.
        Assert.Contains("→ KH-TALUY-2025\n", line);
        Assert.Contains("→ KH-TALUY-2025Q2\n", line);
    }
}
