/*
 * Builds the demo drawing of a practice lesson: the first survey period (points and breaklines),
 * the second period's breaklines, the lot boundary and the section axis on the DEMO-* layers, then
 * the lesson's own objects; it records the lesson in the drawing (DemoInfo) and writes the second
 * period's point file and the lesson's files beside it. Opening a demo makes it the active drawing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;

namespace DraneVik.Plugin.Features.Learning
{
    /// <summary>Tệp demo vừa tạo: bản vẽ và các tệp số liệu đi kèm.</summary>
    public sealed record DemoFiles(string DwgPath, IReadOnlyList<string> DataFiles);

    /// <summary>Dựng, mở và nhận diện tệp demo của bài học thực hành.</summary>
    public static class DemoDrawingBuilder
    {
        private const string InfoDict = "ZALDELIA_HOC";
        private const string InfoKey = "info";

        public static string DefaultFolder => LearningCommands.DemoFolder;

        /// <summary>Bài học ghi trong bản vẽ; null với bản vẽ thường.</summary>
        public static DemoInfo? ReadInfo(Database db) => DwgJsonStore.Get<DemoInfo>(db, InfoDict, InfoKey);

        /// <summary>Layer có sẵn hoặc tạo mới với màu <paramref name="colorIndex"/>.</summary>
        public static ObjectId EnsureLayer(Database db, Transaction tr, string name, int colorIndex)
        {
            var table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (table.Has(name)) return table[name];
            if (!table.IsWriteEnabled) table.UpgradeOpen();
            var layer = new LayerTableRecord { Name = name, Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, (short)colorIndex) };
            ObjectId id = table.Add(layer);
            tr.AddNewlyCreatedDBObject(layer, true);
            return id;
        }

        /// <summary>Tạo tệp demo mới của bài <paramref name="lessonKey"/> trong <paramref name="folder"/>.</summary>
        public static DemoFiles Create(string folder, string lessonKey)
        {
            ILessonRuntime rt = LessonRegistry.Get(lessonKey, includeLocked: true)
                ?? throw new UserException($"Không có bài \"{lessonKey}\".");
            DemoData data = DemoTerrain.Generate();
            Directory.CreateDirectory(folder);
            string baseName = DemoTerrain.UniqueBaseName(folder, DateTime.Now, File.Exists);
            string dwgPath = Path.Combine(folder, baseName + ".dwg");

            using (var db = new Database(true, true))
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    void Add(Entity e, ObjectId layer)
                    {
                        e.LayerId = layer;
                        ms.AppendEntity(e);
                        tr.AddNewlyCreatedDBObject(e, true);
                    }
                    ObjectId points1 = EnsureLayer(db, tr, "DEMO-KY1-DIEM", 3);
                    ObjectId lines1 = EnsureLayer(db, tr, "DEMO-KY1-MEP", 3);
                    ObjectId lines2 = EnsureLayer(db, tr, "DEMO-KY2-MEP", 4);
                    ObjectId boundary = EnsureLayer(db, tr, "DEMO-RANHGIOI", 1);
                    ObjectId axis = EnsureLayer(db, tr, "DEMO-TRUC", 6);
                    ObjectId notes = EnsureLayer(db, tr, "DEMO-GHICHU", 2);
                    foreach (DemoPoint p in data.Points1) Add(new DBPoint(new Point3d(p.East, p.North, p.Z)), points1);
                    foreach (var line in data.Lines1) Add(Poly3d(line), lines1);
                    foreach (var line in data.Lines2) Add(Poly3d(line), lines2);
                    Add(Poly2d(data.Boundary, true), boundary);
                    Add(Poly2d(data.Axis, false), axis);
                    Add(new DBText
                    {
                        Position = new Point3d(data.Extents.MinE, data.Extents.MaxN + 10, 0),
                        Height = 4,
                        TextString = $"ZALDELIA CAD - số liệu để học (ẩn danh, không phải toạ độ thật): kỳ {DemoSite.Period1Name} vẽ sẵn, kỳ {DemoSite.Period2Name} trong tệp {baseName}.txt",
                    }, notes);
                    tr.Commit();
                }
                if (rt is ILessonDemo demo) demo.DrawExtras(db, data);
                DwgJsonStore.Save(db, InfoDict, InfoKey, new DemoInfo
                {
                    DataVersion = DemoSite.DataVersion,
                    LessonKey = rt.Lesson.Key,
                    CreatedAt = DateTime.Now,
                    Steps = rt.Lesson.Steps.GroupBy(s => s.Key).ToDictionary(g => g.Key, g => g.First().Title),
                });
                db.SaveAs(dwgPath, DwgVersion.Current);
            }

            var files = new List<string> { Path.Combine(folder, baseName + ".txt") };
            File.WriteAllText(files[0], DemoTerrain.PointFileText(data), new UTF8Encoding(false));
            if (rt is ILessonDemo withFiles) files.AddRange(withFiles.WriteFiles(folder, baseName, data));
            return new DemoFiles(dwgPath, files);
        }

        /// <summary>Mở tệp demo và đặt làm bản vẽ hiện hành.</summary>
        public static Document Open(string path)
        {
            DocumentCollection dm = Application.DocumentManager;
            Document doc = dm.Open(path, false);
            dm.MdiActiveDocument = doc;
            return doc;
        }

        private static Polyline3d Poly3d(IEnumerable<(double X, double Y, double Z)> pts) =>
            new(Poly3dType.SimplePoly, new Point3dCollection(pts.Select(p => new Point3d(p.X, p.Y, p.Z)).ToArray()), false);

        private static Polyline Poly2d(IReadOnlyList<(double X, double Y)> pts, bool closed)
        {
            var pl = new Polyline();
            for (int i = 0; i < pts.Count; i++) pl.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), 0, 0, 0);
            pl.Closed = closed;
            return pl;
        }
    }
}
