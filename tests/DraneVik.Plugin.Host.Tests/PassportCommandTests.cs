using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Passport.Drawing;
using DraneVik.Plugin.Features.Passport.Logic;
using DraneVik.Plugin.Features.Text;
using DraneVik.Plugin.Features.Text.Logic;
using DraneVik.Plugin.Features.Utilities;
using DraneVik.Plugin.Features.Utilities.Logic;
using Xunit;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Host.Tests;

/// <summary>The jobs behind the passport, text and drafting-tool commands, on the stand-in drawing.</summary>
public class PassportCommandTests
{
    public PassportCommandTests() => Profile.Use();

    private static ObjectId Add(Database db, Entity e, string layer = "0")
    {
        using var tr = db.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        e.Layer = layer;
        var id = ms.AppendEntity(e);
        tr.AddNewlyCreatedDBObject(e, true);
        tr.Commit();
        return id;
    }

    private static T Read<T>(ObjectId id) where T : DBObject
    {
        using var tr = id.Database.TransactionManager.StartTransaction();
        return (T)tr.GetObject(id, OpenMode.ForRead);
    }

    private static ObjectId VnStyle(Database db)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var table = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForWrite);
        var ts = new TextStyleTableRecord { Name = "VN", Font = new FontDescriptor(".VnTime", false, false, 0, 0) };
        var id = table.Add(ts);
        tr.AddNewlyCreatedDBObject(ts, true);
        tr.Commit();
        return id;
    }

    [Fact]
    public void UnicodeConversionRewritesTcvn3TextAndItsFont()
    {
        var doc = CoreApp.DocumentManager.Add("");
        var style = VnStyle(doc.Database);
        var text = Add(doc.Database, new DBText { TextString = "MÆt c¾t", TextStyleId = style });

        var plan = UnicodeService.Scan(doc.Database, null, new UnicodeSettings { FixMissing = false }, TextDirection.ToUnicode);
        var r = UnicodeService.Apply(doc, plan);

        Assert.Equal((1, 1, 0), (r.Texts, r.Styles, r.NewStyles));
        Assert.Equal("Mặt cắt", Read<DBText>(text).TextString);
        Assert.Equal("Times New Roman", Read<TextStyleTableRecord>(style).Font.TypeFace);
    }

    [Fact]
    public void StyleStillUsedByLeftOutBlockTextIsKeptAndCopied()
    {
        var doc = CoreApp.DocumentManager.Add("");
        var db = doc.Database;
        var style = VnStyle(db);
        var text = Add(db, new DBText { TextString = "MÆt c¾t", TextStyleId = style });
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            var block = new BlockTableRecord { Name = "NHAN" };
            bt.Add(block);
            tr.AddNewlyCreatedDBObject(block, true);
            var inside = new DBText { TextString = "Lß", TextStyleId = style };
            block.AppendEntity(inside);
            tr.AddNewlyCreatedDBObject(inside, true);
            tr.Commit();
        }

        var plan = UnicodeService.Scan(db, null, new UnicodeSettings { IncludeBlocks = false, FixMissing = false }, TextDirection.ToUnicode);
        var r = UnicodeService.Apply(doc, plan);

        Assert.Equal((1, 1, 1), (plan.KeptStyles, plan.KeptTexts, r.NewStyles));
        Assert.Equal(".VnTime", Read<TextStyleTableRecord>(style).Font.TypeFace);
        var copy = Read<TextStyleTableRecord>(Read<DBText>(text).TextStyleId);
        Assert.Equal(("VN-Unicode", "Times New Roman"), (copy.Name, copy.Font.TypeFace));
    }

    [Fact]
    public void FindAndReplaceIgnoresMarksAndWritesOnlyTickedHits()
    {
        var doc = CoreApp.DocumentManager.Add("");
        var a = Add(doc.Database, new DBText { TextString = "Ngã ba số 1" });
        var b = Add(doc.Database, new MText { Contents = "{\\H2.5;nga ba} số 2" });

        var hits = ReplaceService.Find(doc.Database, null, new FindOptions { Find = "nga ba", Replace = "Ngã tư" }, out int scanned);
        Assert.Equal((2, 2), (scanned, hits.Count));
        hits.Single(h => h.Id == b).Apply = false;
        var (texts, matches, failed) = ReplaceService.Apply(doc, hits);

        Assert.Equal((1, 1, 0), (texts, matches, failed));
        Assert.Equal("Ngã tư số 1", Read<DBText>(a).TextString);
        Assert.Equal("{\\H2.5;nga ba} số 2", Read<MText>(b).Contents);
    }

    [Fact]
    public void DensifyAddsTheEstimatedVerticesTurnsLinesIntoPolylinesAndSparesLockedLayers()
    {
        var db = new Database(true, true);
        var pl = new Polyline();
        pl.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
        pl.AddVertexAt(1, new Point2d(10, 0), 0, 0, 0);
        var poly = Add(db, pl);
        var line = Add(db, new Line(new Point3d(0, 5, 0), new Point3d(5, 5, 0)));
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
            var locked = new LayerTableRecord { Name = "KHOA", IsLocked = true };
            layers.Add(locked);
            tr.AddNewlyCreatedDBObject(locked, true);
            tr.Commit();
        }
        var kept = Add(db, new Line(new Point3d(0, 9, 0), new Point3d(50, 9, 0)), "KHOA");
        var ids = new[] { poly, line, kept };

        var (total, affected) = VertexDensifyService.Estimate(db, ids, DensifyMode.Distance, 2.5);
        var r = VertexDensifyService.Run(db, ids, DensifyMode.Distance, 2.5, total);

        Assert.Equal((3 + 1 + 19, 3), (total, affected));
        Assert.Equal((2, 4L, 1), (r.Changed, r.Added, r.Locked));
        Assert.Equal(5, Read<Polyline>(poly).NumberOfVertices);
        Assert.Equal(new Point2d(2.5, 0), Read<Polyline>(poly).GetPoint2dAt(1));
        Assert.True(line.IsErased);
        Assert.Equal(3, Read<Polyline>(Assert.Single(r.Replaced)).NumberOfVertices);
    }

    [Fact]
    public void PatternIsBuiltFromTheStrokesInsideTheCellAndSaved()
    {
        var db = new Database(true, true);
        var cell = Add(db, new Line(new Point3d(10, 10, 0), new Point3d(12, 10, 0)));
        var stroke = Add(db, new Line(new Point3d(10, 10, 0), new Point3d(12, 11, 0)));
        var outside = Add(db, new Line(new Point3d(0, 0, 0), new Point3d(30, 30, 0)));

        var built = PatternLibrary.FromDrawing(db, (10, 10, 12, 11), new[] { cell, stroke, outside }, cell);

        var line = Assert.Single(built.Lines);
        Assert.Equal(Math.Atan2(1, 2) * 180 / Math.PI, line.Angle, 9);
        Assert.Contains(built.Warnings, w => w.Contains("ngoài ô mẫu"));
        var file = PatternLibrary.Save(new PatDefinition("CHEO", "thử", built.Lines));
        Assert.True(PatternLibrary.Exists("cheo"));
        Assert.Equal("CHEO", Assert.Single(PatternMaker.Parse(File.ReadAllText(file))).Name);
    }

    [Fact]
    public void JunctionSheetIsDrawnWithItsSupportBlocks()
    {
        // The template drawing that the sample-block style needs is not shipped, so the sheet is
        // drawn in the plain style: both template features closed in the user's feature settings.
        SettingsStore.Save("tinh-nang", new FeatureGate.Settings { Closed = { "kh53-ngaba", SupportBlocks.BarFeature } });
        try
        {
            var profile = ProfileCatalog.Defaults().Single(p => p.Code == "VC-13.2");
            var axis = JunctionBuilder.Normalize(new List<V2> { new(0, 0), new(10, 0), new(20, 8) }, new List<double> { 0, 0, 0 }, 1000, out _)!.Value;
            var spec = new JunctionSpec { OldProfile = profile, NewProfile = profile, PlanRotation = axis.rot };
            var plan = JunctionBuilder.Build(axis.axis, axis.angle, spec, out var error);
            Assert.True(plan != null, error);

            var db = new Database(true, true);
            using var tr = db.TransactionManager.StartTransaction();
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            SupportBlocks.Ensure(db, tr, profile);
            var (report, extents) = JunctionDrawer.Draw(db, tr, ms, Point3d.Origin, 75, plan, spec, new JunctionLabels("Lò cũ", "Lò mới", "HC-1", "5"));

            Assert.Contains($"{plan.NewSupports.Count} vì lò mới", report);
            Assert.True(ms.Cast<ObjectId>().Count() > 100);
            Assert.True(extents.MaxPoint.X - extents.MinPoint.X > 0);
            Assert.True(((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead)).Has(SupportBlocks.SectionName(profile)));
        }
        finally { File.Delete(SettingsStore.PathOf("tinh-nang")); }
    }

    [Fact]
    public void RenumberedTextsKeepTheirFormattingCodes()
    {
        // Only the plain number changes, not the same digits inside the codes before it.
        Assert.Equal(@"{\T1.1;3}", ThuongSheetTexts.Apply(ThuongSheetTexts.Ngam, @"{\T1.1;1}", "", "", "", ""));
        Assert.Equal(@"{\H122;5}", SequenceTexts.Apply(@"{\H122;12}", SequenceTexts.SheetNoHeight, new SequenceSettings(), new(), new() { [12] = 5 }));
    }
}
