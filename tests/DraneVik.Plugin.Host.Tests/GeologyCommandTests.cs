using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Features.Cartography;
using DraneVik.Plugin.Features.Cartography.Logic;
using DraneVik.Plugin.Features.Geology;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.Geology.Mapping;
using DraneVik.Plugin.Features.Geology.Reserve;
using DraneVik.Plugin.Features.Geology.Reserve.Logic;
using DraneVik.Plugin.Features.Layers;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Survey.Logic;
using Xunit;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Host.Tests;

/// <summary>The jobs behind the geology, map-symbol and MapInfo import commands, on the stand-in drawing.</summary>
public class GeologyCommandTests
{
    public GeologyCommandTests() => Profile.Use();

    private static ObjectId Append(Database db, Entity e)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var id = ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite)).AppendEntity(e);
        tr.AddNewlyCreatedDBObject(e, true);
        tr.Commit();
        return id;
    }

    private static ObjectId Poly(Database db, bool closed, params (double X, double Y)[] pts)
    {
        var pl = new Polyline { Closed = closed };
        for (int i = 0; i < pts.Length; i++) pl.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), 0, 0, 0);
        return Append(db, pl);
    }

    private static void Text(Database db, string s, double x, double y) =>
        Append(db, new DBText { TextString = s, Position = new Point3d(x, y, 0), Height = 2.5 });

    [Fact]
    public void SectionsAlreadyDrawnAreFoundWithRulerAndStationAndSavedAsFrames()
    {
        var db = new Database(true, true);
        // Two sections 1:1000 with the ruler y = -190 + 2·z, and their lines on the plan 50 m apart.
        foreach (var (x0, name, px) in new[] { (0.0, "KA1", 1000.0), (300.0, "KA2", 1050.0) })
        {
            Poly(db, true, (x0, 0), (x0 + 200, 0), (x0 + 200, 100), (x0, 100));
            Text(db, "Mặt cắt địa chất tuyến " + name, x0 + 20, 90);
            Text(db, "TỶ LỆ 1:1000", x0 + 100, 5);
            foreach (var z in new[] { 100, 110, 120, 130 }) Text(db, z.ToString(), x0 + 5, -190 + 2 * z);
            Poly(db, false, (px, 0), (px, 300));
            Text(db, name, px, -5);
            Text(db, name + "'", px, 305);
        }

        var rows = ExistingSectionService.Scan(db).OrderBy(r => r.Name).ToList();

        Assert.Equal(new[] { "KA1", "KA2" }, rows.Select(r => r.Name));
        Assert.All(rows, r => Assert.True(r.Use, r.Status));
        Assert.All(rows, r => Assert.Equal((2.0, 1000.0, "KA"), (r.Ruler!.K, r.Scale!.Value, r.Set)));
        Assert.Equal(new double?[] { 0, 50 }, rows.Select(r => r.Station));
        Assert.Equal(2, ExistingSectionService.Save(db, rows));
        var f = GeologySectionService.FrameAt(db, 50, 50)!;
        Assert.True(f.External);
        Assert.Equal(("KA1", 95.0, 145.0, 0.0), (f.Line, f.Bottom, f.Top, f.Station));
        Assert.Equal((100.0, 30.0), f.ToXy(100, 110));

        rows[1].Use = false;
        ExistingSectionService.Save(db, rows);
        Assert.Single(GeologySectionService.Frames(db));
    }

    private const string Mif = "Version 300\nCharset \"UTF-8\"\nDelimiter \",\"\n"
        + "CoordSys Earth Projection 8, 104, \"m\", 105, 0, 0.9999, 500000, 0\nColumns 2\n  Ten Char(20)\n  Loai Char(10)\nData\n\n"
        + "Region 2\n  4\n500000 2300000\n500100 2300000\n500100 2300100\n500000 2300100\n  4\n500040 2300040\n500060 2300040\n500060 2300060\n500040 2300060\n"
        + "    Pen (1,2,0)\n    Brush (2,16711680)\n"
        + "Pline 3\n500000 2300200\n500050 2300250\n500100 2300200\n    Pen (1,2,0)\n"
        + "None\n"
        + "Point 500010 2300010\n    Symbol (35,0,12)\n"
        + "Text\n    \"Hồ Tây\"\n    500020 2300020 500060 2300030\n    Font (\"Arial\",0,0,0)\n";
    private const string Mid = "\"Ao 1\",\"Nuoc\"\n\"Duong\",\"Giao thong\"\n\"Trong\",\"\"\n\"Moc\",\"Diem\"\n\"\",\"Chu\"\n";

    [Fact]
    public void MapInfoFileIsDrawnOnLayersByColumnWithFillsLabelsAndAttributesAndReplacedOnReimport()
    {
        var doc = CoreApp.DocumentManager.Add("");
        var mif = MifReader.Read(Encoding.UTF8.GetBytes(Mif), Encoding.UTF8.GetBytes(Mid));
        var o = new MifImportOptions(LayerColumn: "Loai", LabelColumn: "Ten");

        var r = MifImportService.Import(doc, "ban do.mif", mif, o, MifStyleMap.Default());

        Assert.False(r.CoordWarn, r.CoordMessage);
        Assert.Equal("UTF-8", r.Encoding);
        Assert.Equal("Hồ Tây", mif.Objects[3].Text);
        Assert.Equal(new[] { "MIF-BAN_DO-CHU", "MIF-BAN_DO-DIEM", "MIF-BAN_DO-GIAO_THONG", "MIF-BAN_DO-NUOC" }, r.Layers);
        Assert.Equal((1, 1, 1, 1), (r.Counts[MifKind.Region], r.Counts[MifKind.Polyline], r.Counts[MifKind.Point], r.Counts[MifKind.Text]));
        Assert.Equal((1, 3), (r.Hatches, r.Labels));
        var tag = MifImportService.TagOf("ban do.mif");
        var ids = DrawHelper.Collect(doc.Database, t => t == tag);
        Assert.Equal(r.Entities, ids.Count);
        using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
        {
            var hatch = ids.Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<Hatch>().Single();
            Assert.Equal(100 * 100 - 20 * 20, CartoService.HatchArea(hatch), 6);
            var outline = ids.Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).First(e => e is Polyline { Closed: true } && e.Layer == "MIF-BAN_DO-NUOC");
            var dict = (DBDictionary)tr.GetObject(outline.ExtensionDictionary, OpenMode.ForRead);
            var xr = (Xrecord)tr.GetObject(dict.GetAt(MifImportService.AttributeDict), OpenMode.ForRead);
            Assert.Equal(new[] { "Ten", "Ao 1", "Loai", "Nuoc" }, xr.Data.AsArray().Select(v => (string)v.Value));
        }

        var again = MifImportService.Import(doc, "ban do.mif", mif, o, MifStyleMap.Default());
        Assert.Equal(r.Entities, again.Replaced);
        Assert.Equal(r.Entities, DrawHelper.Collect(doc.Database, t => t == tag).Count);

        var utm = MifReader.Read(Encoding.UTF8.GetBytes(Mif.Replace("0.9999", "0.9996")), null);
        Assert.True(MifReader.Assess(utm).Warn);
        Assert.Throws<MifException>(() => MifReader.Read(Encoding.UTF8.GetBytes("Version 300\nPoint 1 2\n"), null));
    }

    [Fact]
    public void NewUserLineSymbolIsSavedOfferedAmongLineStylesAndSharedAsABundle()
    {
        var raw = new List<RawPrim> { new(SymPrimKind.Line, [(10, 10), (30, 10)]), new(SymPrimKind.Circle, [(20, 15)], 5) };
        var ex = UserSymbolLibrary.Extents(raw)!.Value;
        Assert.Equal((10.0, 10.0, 30.0, 20.0), ex);
        // 20 drawing units drawn for a 2 mm symbol: 10 units per paper millimetre.
        var def = new UserSymbolDef
        {
            Kind = "duong", Key = UserSymbolLibrary.KeyFromName("Cột điện 35kV"), Name = "Cột điện 35kV",
            Prims = UserSymbolLibrary.Normalize(raw, 20, 10, 10).Select(PrimDto.From).ToList(),
        };
        Assert.Equal("u_cot_dien_35kv", def.Key);

        UserSymbolLibrary.Save(def);
        var style = LineSymbols.Find(def.Key)!;
        var line = style.Decos[0].Prims[0];
        Assert.Equal((-1.0, 0.0, 1.0, 0.0), (line.X1, line.Y1, line.X2, line.Y2));
        Assert.Equal(0.5, style.Decos[0].Prims[1].R, 9);

        var bundle = Path.Combine(Profile.Folder, "goi.thgkh.json");
        UserSymbolLibrary.Export([def], bundle);
        UserSymbolLibrary.Delete(def.Key);
        Assert.Null(LineSymbols.Find(def.Key));
        var notes = new List<string>();
        Assert.Equal((1, 0), UserSymbolLibrary.Import(bundle, notes));
        Assert.Empty(notes);
        Assert.Contains(LineSymbols.Available(), s => s.Key == def.Key);
    }

    [Fact]
    public void LineAreaAndHouseSymbolsAreDrawnOnTheirOutlines()
    {
        var doc = CoreApp.DocumentManager.Add("");
        var db = doc.Database;
        var road = Poly(db, false, (0, 0), (100, 0));
        var line = CartoService.ApplyLine(doc, road, LineSymbols.All[0], new LineInstance(LineSymbols.All[0].Key, 1000, 1, false));
        Assert.True(line.Symbols > 0);
        Assert.False(line.Copied);

        var outer = Poly(db, true, (0, 50), (100, 50), (100, 150), (0, 150));
        var hole = Poly(db, true, (40, 90), (60, 90), (60, 110), (40, 110));
        var st = AreaSymbols.Find("ruong_lua");
        var (parts, _, _) = CartoService.ApplyArea(doc, outer, [hole], st,
            new AreaInstance(st.Key, 1000, 1, AreaFill.Symbols, 2, 45, false, [], st.Border));
        Assert.True(parts > 0);

        var house = Poly(db, true, (200, 0), (210, 0), (210, 10), (200, 10));
        var hs = new HouseSettings().Normalize();
        Assert.Equal(100, CartoService.ApplyHouse(doc, house, hs.Types[0], new HouseInstance(hs.Types[0].Key, 2, 500, 2)), 6);

        var kinds = CartoService.Scan(db).Instances.Select(i => i.Kind).OrderBy(k => k).ToList();
        Assert.Equal(new[] { CartoKind.Line, CartoKind.Area, CartoKind.House }.OrderBy(k => k), kinds);
        Assert.Single(AreaInstance.Parse(CartoService.Scan(db).Instances.Single(i => i.Kind == CartoKind.Area).Params).Holes);
    }

    [Fact]
    public void WallLogIsStoredInTheDrawingAndDrawnWithItsRockBands()
    {
        var doc = CoreApp.DocumentManager.Add("");
        var log = WallLogService.Example();
        using (doc.LockDocument()) WallLogService.Save(doc.Database, log);

        var (hatches, _) = WallLogService.Draw(doc, log, GeologyService.LoadRocks(), new Point3d(0, 0, 0));

        Assert.Equal(log.Name, Assert.Single(WallLogService.List(doc.Database)).Name);
        Assert.True(hatches >= log.Left.Count + 1);
        Assert.NotEmpty(DrawHelper.Collect(doc.Database, t => t.StartsWith(WallLogService.TagOf(log.Name), StringComparison.Ordinal)));
    }

    /// <summary>Two borehole text files (seam V11 from 30 to 32.5 m) read back through the add-in's reader.</summary>
    private static (List<Borehole> Holes, List<BoreProblem> Problems) ReadBoreholes(RockTable rocks)
    {
        var folder = Directory.CreateDirectory(Path.Combine(Profile.Folder, "lk")).FullName;
        var coal = rocks.Codes.First(c => c.Coal).Code;
        foreach (var (name, x) in new[] { ("LK1", 0.0), ("LK2", 100.0) })
        {
            var h = new Borehole { Name = name, X = 2300000, Y = 500000 + x, Z = 120, Source = name + ".txt" };
            h.Rows.AddRange([new BoreRow { Depth = 0, Code = rocks.Codes.First(c => !c.Coal).Code }, new BoreRow { Depth = 30, Code = coal, Seam = "V11" }, new BoreRow { Depth = 32.5 }]);
            File.WriteAllText(Path.Combine(folder, name + ".txt"), BoreholeFile.Write(h, false));
        }
        return GeologyService.ReadFiles(Directory.GetFiles(folder, "LK*.txt"), false);
    }

    [Fact]
    public void BoreholeFilesAreReadIntoTheSavedProjectAndDrawnOnThePlan()
    {
        var doc = CoreApp.DocumentManager.Add("");
        var rocks = GeologyService.LoadRocks();
        var (holes, problems) = ReadBoreholes(rocks);
        Assert.DoesNotContain(problems, p => p.Error);
        var p = new GeoProject();
        Assert.Equal((2, 0), p.Merge(holes));
        var path = Path.Combine(Profile.Folder, "du an" + GeoProject.Extension);
        GeologyService.Save(path, p);
        var back = GeologyService.Open(path);

        Assert.Equal(new[] { "V11" }, GeologyService.SeamNames(back, rocks));
        Assert.Equal(2, GeologyService.DrawPlan(doc, back, back.Holes, new GeoPlanStyle(), rocks));
    }

    [Fact]
    public void ReserveBlockOnTheBlockLayerGetsItsTonnageFromTheBoreholeInside()
    {
        var doc = CoreApp.DocumentManager.Add("");
        var rocks = GeologyService.LoadRocks();
        var p = new GeoProject();
        p.Merge(ReadBoreholes(rocks).Holes);
        var s = new ReserveSettings { DipSource = ReserveDipSource.Manual, DefaultDensity = 1.4 };
        // On the plan X is east and Y north, so LK1 stands at (500000, 2300000).
        var block = Poly(doc.Database, true, (499980, 2299980), (500020, 2299980), (500020, 2300020), (499980, 2300020));
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            LayerService.EnsureStandard(doc.Database, tr, s.Layer);
            ((Entity)tr.GetObject(block, OpenMode.ForWrite)).Layer = s.Layer;
            tr.Commit();
        }

        Assert.Empty(ReserveBlockService.Sync(doc.Database, s, "V11"));
        Assert.Single(s.Blocks).Dip = 0;
        var row = Assert.Single(ReserveBlockService.Compute(doc, p, rocks, s));

        Assert.Equal(new[] { "LK1" }, row.Holes.Select(h => h.Hole));
        Assert.Equal(40 * 40 * 2.5 * 1.4, row.Tonnes!.Value, 6);
        // A seam typed with a trailing space still sums into its seam's subtotal in the workbook.
        s.Blocks[0].Seam = "V11 ";
        var xlsx = Path.Combine(Profile.Folder, "tru-luong.xlsx");
        ReserveBlockService.WriteExcel(xlsx, ReserveBlockService.Compute(doc, p, rocks, s), [], "Trữ lượng");
        using (var wb = new ClosedXML.Excel.XLWorkbook(xlsx))
            Assert.Equal(row.Tonnes!.Value, wb.Worksheet(1).CellsUsed().Single(c => c.GetString() == "Cộng vỉa").CellRight(4).Value.GetNumber(), 6);
        Assert.Single(ReserveBlockService.Sync(doc.Database, new ReserveSettings { Blocks = { new ReserveBlock { Handle = "FFFF" } } }, "V11"));
    }

    [Fact]
    public void FaultsDrawnOnASectionKeepTheirOwnNumbersAfterAnEarlierOneIsErased()
    {
        var doc = CoreApp.DocumentManager.Add("");
        var f = new GeoSectionFrame { Set = "MC", Line = "T1" };
        string Tag(int n) => $"{MappingService.FaultTag}MC|MC|T1|{n}";
        MappingService.DrawSectionFault(doc, f, [(0, 0), (10, -20)], "", 2);
        MappingService.DrawSectionFault(doc, f, [(30, 0), (40, -20)], "", 2);
        DrawHelper.Clear(doc.Database, Tag(1));
        MappingService.DrawSectionFault(doc, f, [(60, 0), (70, -20)], "", 2);
        Assert.Equal((1, 1), (DrawHelper.Collect(doc.Database, t => t == Tag(2)).Count, DrawHelper.Collect(doc.Database, t => t == Tag(3)).Count));
    }
}
