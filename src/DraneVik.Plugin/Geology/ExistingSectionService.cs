/*
 * Cross-sections drawn earlier by hand or by another program: Scan finds them in the drawing by
 * their title text ("mặt cắt địa chất tuyến …"), with the closed frame around the title, the
 * scale, the elevation ruler fitted from the level labels inside the frame, the section line on
 * the plan (the line whose end carries the line's name) and its station within its set of
 * parallel lines. Save turns the rows the user kept into section frames, so the section commands
 * work on them. The layers whose lines close the rock regions of such a section (used when
 * tracing a region to fill) are kept per drawing too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Geology.Logic;

namespace DraneVik.Plugin.Features.Geology
{
    public static class ExistingSectionService
    {
        private const string Dict = "ZALDELIA_DIACHAT_MCCU";
        private const string LayersKey = "layer-bien";

        private sealed class BoundaryLayers
        {
            public List<string> Layers { get; set; } = new();
        }

        /// <summary>Các layer chứa đường bao vùng đá của mặt cắt có sẵn.</summary>
        public static List<string> LoadBoundaryLayers(Database db) =>
            DwgJsonStore.Get<BoundaryLayers>(db, Dict, LayersKey)?.Layers ?? new List<string>();

        public static void SaveBoundaryLayers(Database db, IEnumerable<string> layers) =>
            DwgJsonStore.Save(db, Dict, LayersKey, new BoundaryLayers { Layers = layers.Distinct().ToList() });

        private sealed record Label(string Text, double X, double Y, double Height, string Layer);

        /// <summary>Mặt cắt có sẵn trong bản vẽ, mỗi chữ tiêu đề một hàng; hàng đủ khung, thước và tuyến trên bình đồ được tick.</summary>
        public static List<ExistingSectionRow> Scan(Database db)
        {
            var labels = new List<Label>();
            var frames = new List<(double X0, double Y0, double X1, double Y1)>();
            var lines = new List<((double X, double Y) A, (double X, double Y) B)>();
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                    switch (tr.GetObject(id, OpenMode.ForRead))
                    {
                        case DBText t: labels.Add(new Label(t.TextString, t.Position.X, t.Position.Y, t.Height, t.Layer)); break;
                        case MText m: labels.Add(new Label(m.Text, m.Location.X, m.Location.Y, m.TextHeight, m.Layer)); break;
                        case Line l: lines.Add(((l.StartPoint.X, l.StartPoint.Y), (l.EndPoint.X, l.EndPoint.Y))); break;
                        case Polyline pl when pl.NumberOfVertices >= 2:
                            var a = pl.GetPoint2dAt(0);
                            var b = pl.GetPoint2dAt(pl.NumberOfVertices - 1);
                            if (pl.Closed || a.GetDistanceTo(b) < 1e-6)
                            {
                                var xs = Enumerable.Range(0, pl.NumberOfVertices).Select(i => pl.GetPoint2dAt(i)).ToList();
                                frames.Add((xs.Min(q => q.X), xs.Min(q => q.Y), xs.Max(q => q.X), xs.Max(q => q.Y)));
                            }
                            else lines.Add(((a.X, a.Y), (b.X, b.Y)));
                            break;
                    }
                tr.Commit();
            }
            static bool In((double X0, double Y0, double X1, double Y1) f, double x, double y) =>
                x >= f.X0 && x <= f.X1 && y >= f.Y0 && y <= f.Y1;
            // Lines lying inside a section frame belong to the section, not to the plan.
            var plan = lines.Where(l => !frames.Any(f => In(f, l.A.X, l.A.Y) && In(f, l.B.X, l.B.Y))).ToList();

            var rows = new List<ExistingSectionRow>();
            foreach (var title in labels)
            {
                var name = ExistingSection.TitleName(title.Text);
                if (name == null) continue;
                var key = ExistingSection.LineKey(name);
                var row = new ExistingSectionRow { Name = key, TitleX = title.X, TitleY = title.Y };
                rows.Add(row);
                // The smallest closed frame around the title is the section's frame.
                var frame = frames.Where(f => In(f, title.X, title.Y)).OrderBy(f => (f.X1 - f.X0) * (f.Y1 - f.Y0))
                    .Select(f => ((double X0, double Y0, double X1, double Y1)?)f).FirstOrDefault();
                if (frame is { } fr)
                {
                    (row.X0, row.Y0, row.X1, row.Y1) = fr;
                    var inside = labels.Where(l => In(fr, l.X, l.Y)).ToList();
                    row.Scale = inside.Select(l => ExistingSection.Scale(l.Text)).FirstOrDefault(v => v != null);
                    var marks = inside.Where(l => ExistingSection.Level(l.Text) != null)
                        .Select(l => (ExistingSection.Level(l.Text)!.Value, l.Y, l.Layer)).ToList();
                    if (marks.Count >= 3)
                        row.Ruler = ExistingSection.FitRuler(marks, 0.5 * inside.Where(l => ExistingSection.Level(l.Text) != null).Average(l => l.Height));
                }
                // The plan line is the line outside every frame with an end next to a label of the
                // same name ("KA1" or "KA1'"), within three label heights.
                var ends = labels.Where(l => l != title && !frames.Any(f => In(f, l.X, l.Y))
                        && ExistingSection.LineKey(l.Text.Trim().TrimEnd('\'')) == key)
                    .SelectMany(l => plan.Select(p => (p, d: Math.Min(Dist(p.A, l), Dist(p.B, l)) / Math.Max(l.Height, 1e-9))))
                    .Where(x => x.d <= 3).OrderBy(x => x.d).ToList();
                if (ends.Count > 0)
                {
                    var pl = ends[0].p;
                    row.PlanA = [pl.A.X, pl.A.Y];
                    row.PlanB = [pl.B.X, pl.B.Y];
                    row.Plan = $"({pl.A.X:0.#}; {pl.A.Y:0.#}) → ({pl.B.X:0.#}; {pl.B.Y:0.#}), {Math.Sqrt(Math.Pow(pl.B.X - pl.A.X, 2) + Math.Pow(pl.B.Y - pl.A.Y, 2)):0.#} m";
                }
            }
            // A second title of the same name in the same frame (or one without a frame) repeats the first.
            foreach (var g in rows.GroupBy(r => (r.Name, r.X0, r.Y0, r.X1, r.Y1)).Where(g => g.Count() > 1))
                foreach (var r in g.Skip(1)) r.Duplicate = true;
            // Lines of one family that run parallel form a set; the station is the offset across it.
            var located = rows.Where(r => r.PlanA != null && !r.Duplicate).ToList();
            var fams = located.Select(r => ExistingSection.Family(r.Name)).ToList();
            var st = ExistingSection.Stations(located.Select(r => ((r.PlanA[0], r.PlanA[1]), (r.PlanB[0], r.PlanB[1]))).ToList(), 15, fams);
            for (int i = 0; i < located.Count; i++)
            {
                located[i].Set = fams[i] + (st.Where((_, j) => fams[j] == fams[i]).Select(x => x.interval).Distinct().Count() > 1 ? "-" + st[i].interval : "");
                located[i].Station = Math.Round(st[i].chainage, 2);
                located[i].Direction = st[i].dirDeg;
            }
            foreach (var r in rows)
            {
                var miss = new List<string>();
                if (r.Duplicate) miss.Add("trùng mặt cắt khác");
                if (r.X1 <= r.X0) miss.Add("không có khung kín chứa tên");
                if (r.Ruler == null) miss.Add("chưa khớp được thước cao độ (coi cao độ = toạ độ Y)");
                if (r.PlanA == null) miss.Add("chưa thấy tuyến trên bình đồ");
                r.Use = !r.Duplicate && r.X1 > r.X0 && r.Ruler != null && r.PlanA != null;
                r.Status = miss.Count == 0 ? "đủ" : string.Join("; ", miss);
            }
            return rows;

            static double Dist((double X, double Y) p, Label l) => Math.Sqrt(Math.Pow(p.X - l.X, 2) + Math.Pow(p.Y - l.Y, 2));
        }

        /// <summary>
        /// Lưu các hàng được tick thành khung mặt cắt có sẵn (External); hàng bỏ tick thì xoá khung có sẵn
        /// cùng hệ / tên đã lưu trước. Giữ diện tích, mã và gióng tuyến của khung cũ. Trả số khung đã lưu.
        /// </summary>
        public static int Save(Database db, IReadOnlyList<ExistingSectionRow> rows)
        {
            int n = 0;
            foreach (var r in rows)
            {
                var old = GeologySectionService.Frame(db, r.Set, r.Name);
                if (!r.Use)
                {
                    if (old is { External: true }) GeologySectionService.DeleteFrame(db, old);
                    continue;
                }
                if (old is { External: false }) continue; // the add-in's own section of that name stays
                // The ruler gives y = A + K·z; without one the elevation is the drawing Y.
                double k = r.Ruler?.K ?? 1, a = r.Ruler?.A ?? 0;
                var f = old ?? new GeoSectionFrame();
                f.Set = r.Set;
                f.Line = r.Name;
                f.External = true;
                f.Station = r.Station ?? 0;
                f.StationKnown = r.Station.HasValue;
                f.Ox = r.X0;
                f.Oy = r.Y0;
                f.K = k;
                f.Bottom = (r.Y0 - a) / k;
                f.Top = (r.Y1 - a) / k;
                f.Length = r.X1 - r.X0;
                f.Scale = r.Scale ?? 1000;
                var planLine = r.PlanA != null && r.PlanB != null ? new List<double[]> { r.PlanA, r.PlanB } : new List<double[]>();
                // A plan line that changed must have its alignment confirmed again.
                if (string.Join(";", planLine.SelectMany(p => p)) != string.Join(";", f.PlanLine.SelectMany(p => p)))
                { f.PlanLine = planLine; f.PlanConfirmed = false; }
                GeologySectionService.SaveFrame(db, f);
                n++;
            }
            return n;
        }
    }
}
